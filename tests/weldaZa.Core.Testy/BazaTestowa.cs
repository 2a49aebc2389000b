using MySql.Data.MySqlClient;
using weldaZa.Core.Dane;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Konfiguracja;

namespace weldaZa.Core.Testy;

/// <summary>
/// Baza testowa o niepowtarzalnej nazwie (t_wz_&lt;losowe&gt;) zakładana tak jak przez użytkownika:
/// <see cref="InstalacjaBazy.Utworz"/> ze skryptu dostarczanego z programem. Po teście usuwana.
/// Serwer: MariaDB na 127.0.0.1:3306, root bez hasła (skrypty/baza.sh).
/// </summary>
public sealed class BazaTestowa : IDisposable
{
    public UstawieniaPolaczenia Ustawienia { get; }
    public Baza Baza { get; }
    public string Nazwa => Ustawienia.Baza;

    public BazaTestowa()
    {
        Ustawienia = Polaczenie("t_wz_" + Guid.NewGuid().ToString("N")[..10]);
        var skrypt = InstalacjaBazy.ZnajdzSkrypt()
            ?? throw new InvalidOperationException("Brak instalacja/weldaza_instalacja.sql obok testów.");
        InstalacjaBazy.Utworz(Ustawienia, Nazwa, skrypt);
        Baza = new Baza(Ustawienia);
    }

    /// <summary>Ustawienia połączenia z serwerem testowym dla podanej bazy.</summary>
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
