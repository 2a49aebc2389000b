using beldaLor.Core.Dane;
using beldaLor.Core.Instalacja;
using beldaLor.Core.Konfiguracja;
using MySql.Data.MySqlClient;

namespace beldaLor.Core.Testy;

/// <summary>
/// Baza testowa o niepowtarzalnej nazwie (t_&lt;skrót&gt;_&lt;losowe&gt;) zakładana tak jak przez użytkownika:
/// <see cref="InstalacjaBazy.Utworz"/> ze skryptu dostarczanego z programem (instalacja/beldalor_instalacja.sql
/// obok testów). Po teście usuwana. Serwer: MariaDB na 127.0.0.1:3306, root bez hasła (skrypty/baza.sh).
/// </summary>
public sealed class BazaTestowa : IDisposable
{
    public UstawieniaPolaczenia Ustawienia { get; }
    public Baza Baza { get; }
    public string Nazwa => Ustawienia.Baza;

    public BazaTestowa() : this("bl") { }

    /// <summary>Baza dla jednego testu; <paramref name="skrot"/> w nazwie pokazuje, który test ją założył.</summary>
    public static BazaTestowa Nowa(string skrot) => new(skrot);

    private BazaTestowa(string skrot)
    {
        Ustawienia = Polaczenie("t_" + skrot + "_" + Guid.NewGuid().ToString("N").Substring(0, 10));
        var skrypt = InstalacjaBazy.ZnajdzSkrypt()
            ?? throw new InvalidOperationException("Brak instalacja/beldalor_instalacja.sql obok testów.");
        InstalacjaBazy.Utworz(Ustawienia, Nazwa, skrypt);
        Baza = new Baza(Ustawienia);
    }

    /// <summary>Ustawienia połączenia z serwerem testowym dla podanej bazy (latin1, tekst CP1250 – jak w programie).</summary>
    public static UstawieniaPolaczenia Polaczenie(string baza) => new()
    {
        Host = "127.0.0.1", Port = 3306, Uzytkownik = "root", Haslo = "", Baza = baza,
    };

    /// <summary>Usuwa bazę, jeśli istnieje.</summary>
    public static void Usun(UstawieniaPolaczenia u, string nazwa)
    {
        using var c = new MySqlConnection(InstalacjaBazy.PolaczenieSerwera(u));
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DROP DATABASE IF EXISTS `" + nazwa + "`";
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        MySqlConnection.ClearAllPools();
        Usun(Ustawienia, Nazwa);
    }
}
