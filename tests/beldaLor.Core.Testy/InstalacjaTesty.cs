/*
 * Drives installation and database copying against a live MySQL-compatible server on local port
 * 3306 whose root account has no password. The first test creates a dedicated user, writes service
 * data and an ini file, and then shows the program can reconnect and log in from that ini alone.
 * The second test copies a test database and compares tables, row counts and CP1250 text.
 * AktualizacjeTesty gets a fresh local HTTP server and temporary directory for each test instance
 * and removes both in Dispose.
 */
using System.Data;
using System.IO;
using beldaLor.Core.Dane;
using beldaLor.Core.Instalacja;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Repozytoria;
using MySql.Data.MySqlClient;
using Testy;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Kreator instalacji (komputer główny) i kopia bazy – drogą FormInstalacja.Glowny i FormAktualizacjaBazy.</summary>
public sealed class InstalacjaTesty
{
    [Fact]
    public void Glowny_SerwerLokalnyRootBezHasla_UzytkownikStanowiskSerwisIIni()
    {
        // serwer na 3306 z rootem bez hasła – kreator nie pobiera wtedy MariaDB (MSI/msiexec tylko w Windows)
        Assert.False(SerwerBazy.Polacz(SerwerBazy.Root(3306, "zle-haslo")));
        var root = SerwerBazy.Root(3306, "");
        Assert.True(SerwerBazy.PortZajety(3306) && SerwerBazy.Polacz(root));

        using var b = BazaTestowa.Nowa("kre");
        Assert.True(InstalacjaBazy.Istnieje(root, b.Nazwa));
        // The random eight-hex-digit suffix keeps the MySQL user and the temporary directory
        // unique per run. Both are removed in finally.
        var uzytkownik = "t_bl_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var haslo = SerwerBazy.Haslo(20);
        var katalog = Path.Combine(Path.GetTempPath(), uzytkownik);
        try
        {
            SerwerBazy.UtworzUzytkownika(root, uzytkownik, haslo);
            // Service data written to the directory must read back with the same user, password
            // and port.
            new DaneSerwisowe(root.Port, root.Haslo, "", uzytkownik, haslo).Zapisz(katalog);
            Assert.Equal((uzytkownik, haslo, 3306), DaneSerwisowe.Wczytaj(katalog) is { } s ? (s.Uzytkownik, s.Haslo, s.Port) : default);

            // latin1 together with PrzekodujLatin1NaCp1250 stores Polish text as single CP1250
            // bytes. Testuj must return null for this new user before the ini is written.
            var u = new UstawieniaPolaczenia
            {
                Host = "127.0.0.1", Port = root.Port, Baza = b.Nazwa, Uzytkownik = uzytkownik, Haslo = haslo,
                CharSet = "latin1", PrzekodujLatin1NaCp1250 = true, Sterownik = RodzajSterownika.MySqlData,
            };
            Assert.Null(new Baza(u).Testuj());
            var ini = new IniFile(Path.Combine(katalog, "oblavik.ini"));
            ini.Ustaw("Root", "stanowisko", "1");
            ini.Ustaw("Root", "Filia", "0");
            ini.Ustaw("Serwer", "Autostart", "1");
            InstalacjaBazy.ZapiszIni(ini, u);

            // program uruchomiony z tym ini łączy się pod nowym użytkownikiem i loguje hasłem administratora
            var zIni = UstawieniaPolaczenia.ZPlikuIni(new IniFile(ini.Sciezka));
            Assert.Equal((b.Nazwa, uzytkownik, haslo, "127.0.0.1", "latin1"), (zIni.Baza, zIni.Uzytkownik, zIni.Haslo, zIni.Host, zIni.CharSet));
            Assert.NotNull(new PracownicyRepo(new Baza(zIni)).Zaloguj("1234", out _));
        }
        finally
        {
            // ClearAllPools closes idle pooled connections that would otherwise stay open under
            // the user being dropped.
            MySqlConnection.ClearAllPools();
            var r = new Baza(BazaTestowa.Polaczenie(b.Nazwa));
            // The user is dropped for both the % and localhost hosts, with IF EXISTS. Cleanup
            // therefore succeeds whichever host UtworzUzytkownika used, and also when creation
            // failed partway.
            foreach (var host in new[] { "%", "localhost" })
                r.Wykonaj($"DROP USER IF EXISTS '{uzytkownik}'@'{host}'");
            if (Directory.Exists(katalog)) Directory.Delete(katalog, true);
        }
    }

    [Fact]
    public void KopiaBazy_NowaBazaZTaSamaStrukturaIDanymi()
    {
        using var b = BazaTestowa.Nowa("kop");
        var log = new List<string>();
        // KopiaBazy returns the new database name and calls the log callback once per table, which
        // the count check below relies on.
        var kopia = AktualizacjaBazy.KopiaBazy(b.Baza, log.Add);
        try
        {
            Assert.StartsWith("wrest" + DateTime.Today.ToString("yyyyMMdd"), kopia);
            var k = new Baza(BazaTestowa.Polaczenie(kopia));
            var tabele = b.Baza.Zapytanie("SHOW TABLES").Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            Assert.Equal(tabele.Count, log.Count);
            foreach (var t in tabele)
                Assert.Equal(b.Baza.Skalar($"SELECT COUNT(*) FROM `{t}`"), k.Skalar($"SELECT COUNT(*) FROM `{t}`"));
            // Sprawdz on the copy must return an empty result, the same as for the source
            // structure.
            Assert.Empty(new AktualizacjaBazy(k).Sprawdz());
            // tekst CP1250 przeniesiony bajt w bajt
            Assert.Equal("Rachunek wewnętrzny", k.Skalar("SELECT nazwa FROM dokseth WHERE symbol='RW'"));
        }
        finally
        {
            MySqlConnection.ClearAllPools();
            // The copy's name is passed explicitly because the copy was created outside
            // BazaTestowa.Nowa.
            BazaTestowa.Usun(b.Ustawienia, kopia);
        }
    }
}

/// <summary>
/// Aktualizacja programu drogą AktualizacjaProgramu (009): plik wersji z [NET] AdresAktualizacji, porównanie
/// z wersją programu, pobranie i sprawdzenie. Pliki zastępnika stubs/aktualizacje podaje po HTTP na 127.0.0.1
/// prosty serwer w procesie testów (tests/wspolne/SerwerAktualizacji.cs).
/// </summary>
public sealed class AktualizacjeTesty : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own server and
    /// directory.
    /// </summary>
    private readonly SerwerAktualizacji _serwer = new();
    /// <summary>
    /// Only the path is chosen here. The directory exists after Pobierz even when the download is
    /// rejected, because the failing test lists its files.
    /// </summary>
    private readonly string _katalog = Path.Combine(Path.GetTempPath(), "t_bl_akt_" + Guid.NewGuid().ToString("N").Substring(0, 8));

    [Fact]
    public async Task Sprawdz_NowszaWersja_PobranaISprawdzona()
    {
        var wersje = await Aktualizacje.Sprawdz(_serwer.Adres + "wersja.json", TimeSpan.FromSeconds(20));
        // BeldaLor is nullable in the parsed version file, and ! asserts that the served file
        // provides it.
        var nowa = wersje.BeldaLor!;
        // 1.0.0 – wersja, którą podaje zbudowany beldaLor.exe (AktualizacjaProgramu.Zainstalowana)
        Assert.True(Aktualizacje.Nowsza(nowa.Wersja, "1.0.0"));
        // Nowsza is strict, so an equal version is not newer.
        Assert.False(Aktualizacje.Nowsza(nowa.Wersja, nowa.Wersja));

        var sciezka = await Aktualizacje.Pobierz(nowa, _katalog);
        // The saved file name is built from the offered version, here 1.0.1.
        Assert.Equal(Path.Combine(_katalog, "beldaLorSetup_v1.0.1.exe"), sciezka);
        Assert.Equal(nowa.Rozmiar, new FileInfo(sciezka).Length);
        Assert.Equal(nowa.Sha256, Aktualizacje.Sha256(sciezka));
    }

    [Fact]
    public async Task Pobierz_ZlaSumaKontrolna_OdrzuconyZKomunikatem()
    {
        var nowa = (await Aktualizacje.Sprawdz(_serwer.Adres + "wersja.json", TimeSpan.FromSeconds(20))).BeldaLor!;
        // Overwriting the expected hash makes it differ from the hash of the served file.
        nowa.Sha256 = new string('0', 64);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Aktualizacje.Pobierz(nowa, _katalog));
        Assert.StartsWith("Suma kontrolna pobranego pliku się nie zgadza", e.Message);
        // A rejected download must leave no file in the directory.
        Assert.Empty(Directory.GetFiles(_katalog));
    }

    /// <summary>
    /// Stops the server and deletes the directory with its contents if a test created it.
    /// </summary>
    public void Dispose()
    {
        _serwer.Dispose();
        if (Directory.Exists(_katalog)) Directory.Delete(_katalog, true);
    }
}
