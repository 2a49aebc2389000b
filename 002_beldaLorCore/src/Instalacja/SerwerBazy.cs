/*
 * Sets up a local MariaDB server for the workstations. It builds the installer name from the fixed
 * version, downloads it from the first source that answers, and runs a silent msiexec install as a
 * named service. It then connects as root to create the workstation user and opens inbound
 * firewall rules. The port probe and wait loop let callers confirm that the service is listening
 * before they connect. The root password given to Instaluj is the one Root must later receive for
 * user creation.
 */
using System.Diagnostics;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using beldaLor.Core.Konfiguracja;

namespace beldaLor.Core.Instalacja;

/// <summary>
/// Pobranie i instalacja serwera bazy MariaDB, założenie użytkownika stanowisk
/// i otwarcie zapory.
/// </summary>
public static class SerwerBazy
{
    public const string Wersja = "11.4.9";
    /// <summary>
    /// Example: with the version above the name is mariadb-11.4.9-winx64.msi, and each download
    /// source ends with that same name.
    /// </summary>
    public static string PlikMsi => $"mariadb-{Wersja}-winx64.msi";
    public const string Usluga = "OblavikMariaDB";

    /// <summary>Źródła instalatora w kolejności prób: serwer Oblavik, potem
    /// MariaDB Archive i lustro.</summary>
    public static IReadOnlyList<string> Zrodla(string adresOblavik) =>
    [
        $"{adresOblavik.TrimEnd('/')}/{PlikMsi}",
        $"https://archive.mariadb.org/mariadb-{Wersja}/winx64-packages/{PlikMsi}",
        $"https://ftp.nl.freebsd.org/pub/db/mariadb/mariadb-{Wersja}/winx64-packages/{PlikMsi}",
    ];

    // ------------------------------------------------------------------ testy

    /// <summary>Czy ktoś już nasłuchuje na porcie – mowa o serwerze bazy.</summary>
    public static bool PortZajety(int port)
    {
        try
        {
            using var t = new TcpClient();
            // A faulted connect surfaces from Wait as an exception and becomes false below; a
            // one-second timeout also gives false.
            return t.ConnectAsync("127.0.0.1", port).Wait(TimeSpan.FromSeconds(1)) && t.Connected;
        }
        catch { return false; }
    }

    /// <summary>Czeka, aż serwer zacznie przyjmować połączenia.</summary>
    public static bool Czekaj(int port, TimeSpan czas)
    {
        // UTC keeps clock changes from stretching or cutting the deadline; each round can spend up
        // to a second probing plus a second sleeping, so the real wait may pass czas by about two
        // seconds.
        var do_ = DateTime.UtcNow + czas;
        while (DateTime.UtcNow < do_)
        {
            if (PortZajety(port)) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>Hasło trudno przewidzieć; bez znaków mylonych (l/1/I, O/0).</summary>
    public static string Haslo(int dlugosc = 20)
    {
        // 57 characters: letters without I, O and lowercase l, plus digits 2–9, so the default 20
        // characters give about 117 bits.
        const string Zbior = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        return new string(Enumerable
            .Range(0, dlugosc)
            .Select(_ => Zbior[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Zbior.Length)])
            .ToArray());
    }

    /// <summary>
    /// Loopback address with the MySqlData driver, for the root account whose password went to the
    /// installer.
    /// </summary>
    public static UstawieniaPolaczenia Root(int port, string haslo) => new()
    {
        Host = "127.0.0.1", Port = port, Uzytkownik = "root", Haslo = haslo,
        Sterownik = RodzajSterownika.MySqlData,
    };

    public static bool Polacz(UstawieniaPolaczenia u)
    {
        try
        {
            // Any failure, whether a wrong password or a server not yet up, yields false and the
            // exception detail is dropped.
            using var pol = new MySqlConnection(InstalacjaBazy.PolaczenieSerwera(u));
            pol.Open();
            return true;
        }
        catch { return false; }
    }

    // --------------------------------------------------------- pobieranie

    public static async Task<string> Pobierz(
        string adresOblavik, IProgress<(long, long)>? postep, CancellationToken ct = default)
    {
        var bledy = new List<string>();
        // Sources are tried in order, and the first successful download's result is returned.
        foreach (var url in Zrodla(adresOblavik))
        {
            try
            {
                var wydanie = new WydanieProgramu { Wersja = Wersja, Plik = url, Adres = new Uri(url) };
                // Cancellation is rethrown at once instead of moving on to the next source; other
                // errors are collected per URL.
                return await Aktualizacje.Pobierz(wydanie, null, postep, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { bledy.Add($"{url}: {e.Message}"); }
        }
        // Reached only when every source failed; the message lists each URL with its error.
        throw new InvalidOperationException(
            "Nie udało się pobrać serwera bazy MariaDB – sprawdź połączenie z internetem.\n\n" +
            string.Join("\n", bledy));
    }

    // --------------------------------------------------------- instalacja

    /// <summary>
    /// Instalacja cicha przez msiexec z właściwościami MSI (SERVICENAME, PORT, PASSWORD…).
    /// </summary>
    public static void Instaluj(string msi, int port, string hasloRoot, string plikLogu)
    {
        // Quotes in the root password are doubled for the msiexec command line; /l*v writes a
        // verbose log to plikLogu, which the error below points to.
        var args = $"/i \"{msi}\" /qn /norestart /l*v \"{plikLogu}\" " +
                   $"SERVICENAME={Usluga} PORT={port} PASSWORD=\"{hasloRoot?.Replace("\"", "\"\"")}\" " +
                   "ALLOWREMOTEROOTACCESS=false UTF8=0";

        var ps = new ProcessStartInfo("msiexec.exe", args) { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(ps)!;
        // Blocks until msiexec ends, with no timeout.
        p.WaitForExit();

        // 0 – ok; 3010 – wymagany restart; 1641 – zainicjowano restart
        if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1641)
            throw new InvalidOperationException(
                $"Instalacja serwera bazy MariaDB nie powiodła się (kod {p.ExitCode}). Szczegóły: {plikLogu}");
    }

    /// <summary>
    /// Tworzy (lub aktualizuje) użytkownika, pod jakim będą łączyły się stanowiska,
    /// i nadaje mu pełne uprawnienia.
    /// </summary>
    public static void UtworzUzytkownika(UstawieniaPolaczenia root, string uzytkownik, string haslo)
    {
        using var pol = new MySqlConnection(InstalacjaBazy.PolaczenieSerwera(root));
        void W(string sql)
        {
            using var c = pol.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        pol.Open();

        // Escaped because the user and password go into the statements as literals, not
        // parameters.
        var uz = MySqlHelper.EscapeString(uzytkownik ?? "");
        var has = MySqlHelper.EscapeString(haslo ?? "");

        // Accounts are made for '%' and for 'localhost', so the user can log in over the network
        // and locally.
        foreach (var host in new[] { "%", "localhost" })
        {
            // IF NOT EXISTS keeps repeated runs from failing, and the ALTER then resets the
            // password of an existing account, so every call leaves the given password in place.
            W($"CREATE USER IF NOT EXISTS '{uz}'@'{host}' IDENTIFIED BY '{has}'");
            W($"ALTER USER '{uz}'@'{host}' IDENTIFIED BY '{has}'");
            W($"GRANT ALL PRIVILEGES ON *.* TO '{uz}'@'{host}'");
        }
        W("FLUSH PRIVILEGES");
    }

    // ----------------------------------------------------------- zapora

    /// <summary>
    /// Otwiera serwer na klientów w sieci: bazę danych, serwer telefonów
    /// (HTTP) i wyszukiwanie stanowisk (UDP).
    ///
    /// <para>Reguły są ograniczone do podsieci lokalnej (<c>remoteip=localsubnet</c>).
    /// Zwraca listę reguł, których nie udało się założyć.</para>
    /// </summary>
    public static List<string> OtworzZapore(int portBazy, int portHttp, int portUdp)
    {
        var problemy = new List<string>();

        foreach (var (nazwa, protokol, port) in new[]
        {
            ("beldaLor – baza danych",           "TCP", portBazy),
            ("beldaLor – serwer telefonów",      "TCP", portHttp),
            ("beldaLor – wyszukiwanie serwera",  "UDP", portUdp),
        })
        {
            // Deleting by name first keeps repeated runs from piling up duplicate rules; its
            // result is ignored because the rule may not exist yet.
            Netsh($"advfirewall firewall delete rule name=\"{nazwa}\"");
            var wynik = Netsh($"advfirewall firewall add rule name=\"{nazwa}\" dir=in action=allow " +
                              $"protocol={protokol} localport={port} remoteip=localsubnet profile=any");

            // A failure doesn't stop the loop; each failed rule is reported with the netsh exit
            // code, or -1 when netsh could not be started.
            if (wynik != 0)
                problemy.Add($"{nazwa} ({protokol} {port}): netsh {wynik}");
        }

        return problemy;
    }

    private static int Netsh(string argumenty)
    {
        try
        {
            var ps = new ProcessStartInfo("netsh.exe", argumenty)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = Process.Start(ps)!;
            // Output is read to the end before waiting, because a full redirected pipe would keep
            // netsh from exiting.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
        catch { return -1; }
    }
}
