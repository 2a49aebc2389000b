using weldaZa.Core.Model;

namespace weldaZa.Core.Logika;

/// <summary>Parametry rezerwacji grupowej.</summary>
public sealed class ParametryRezerwacjiGrupowej
{
    /// <summary>
    /// Input for creating several reservations at once, one for each room in Pokoje.
    /// </summary>
    public long PlatnikId { get; set; }
    public DateTime? WaznaDoDnia { get; set; }
    public DateTime Od { get; set; } = DateTime.Today;
    public int Doby { get; set; } = 1;
    public string WaznaDoGodz { get; set; } = "1800";
    public decimal? Cena { get; set; }
    public bool Sniadanie { get; set; }
    public string Opis { get; set; } = "";
    /// <summary>0 – nowa grupa; &gt; 0 – dołączanie do już istniejącej grupy o podanym identyfikatorze.</summary>
    public long DolaczDoGrupy { get; set; }
    /// <summary>0 – każdy pokój wg ustawień pojedynczo; w przeciwnym razie liczba osób w pokoju.</summary>
    public int OsobWPokoju { get; set; }
    public List<Pokoj> Pokoje { get; set; } = new();
}
