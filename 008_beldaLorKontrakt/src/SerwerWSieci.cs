/*
 * Describes a server found by LAN discovery, deriving its HTTP base address and display label.
 */
namespace beldaLor.Kontrakt;

/// <summary>Serwer wykryty w sieci lokalnej.</summary>
public sealed record SerwerWSieci(string Ip, int Port, string Komputer, string Restauracja, int Kontrakt)
{
    public string Adres => $"http://{Ip}:{Port}";

    public override string ToString() => Restauracja.Length > 0 ? $"{Komputer} – {Restauracja}" : Komputer;
}
