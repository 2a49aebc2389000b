using System.IO;
using weldaZa.Core.Konfiguracja;

namespace weldaZa.Core.Instalacja;

/// <summary>
/// Dane dostępowe do serwera bazy MariaDB instalowanego przez Oblavik.
///
/// <para>Plik serwisowy żyje we wspólnym katalogu, nie w danych użytkownika.</para>
/// </summary>
public sealed record DaneSerwisowe(
    int Port,
    string HasloRoot,
    string Usluga,
    string Uzytkownik,
    string Haslo)
{
    public const string Plik = "serwis.ini";

    /// <summary>Użytkownik, pod którym stanowiska łączą się z serwerem.</summary>
    public const string UzytkownikDomyslny = "oblavik";

    /// <summary>Wspólny katalog danych programu (ProgramData), nie dane użytkownika.</summary>
    public static string KatalogWspolny =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Oblavik");

    public static DaneSerwisowe? Wczytaj(string? katalog = null)
    {
        // An explicit directory is the only place searched; otherwise the shared directory wins
        // over the program directory, and the first existing file is used even if its keys are
        // missing.
        string[] kand = katalog != null ? [katalog] : [KatalogWspolny, AppContext.BaseDirectory];
        foreach (var kat in kand)
        {
            var ini = new IniFile(Path.Combine(kat, Plik));
            if (!ini.Istnieje) continue;

            // Missing keys fall back to defaults: port 3306 when absent or not a number, empty
            // passwords, the default service and user.
            return new DaneSerwisowe(
                int.TryParse(ini.Czytaj("MariaDB", "Port", "3306"), out var p) ? p : 3306,
                ini.Czytaj("MariaDB", "HasloRoot", ""),
                ini.Czytaj("MariaDB", "Usluga", SerwerBazy.Usluga),
                ini.Czytaj("MariaDB", "Uzytkownik", UzytkownikDomyslny),
                ini.Czytaj("MariaDB", "Haslo", ""));
        }
        // Null means no settings file was found in any candidate directory, not that it was
        // unreadable.
        return null;
    }

    /// <exception cref="UnauthorizedAccessException">katalog nie jest
    /// dostępny do zapisu.</exception>
    public void Zapisz(string? katalog = null)
    {
        // Without an argument the file goes to the shared directory, which needs write access
        // there.
        katalog ??= KatalogWspolny;
        Directory.CreateDirectory(katalog);

        var ini = new IniFile(Path.Combine(katalog, Plik));
        ini.Ustaw("MariaDB", "Port", Port.ToString());
        ini.Ustaw("MariaDB", "Usluga", Usluga);
        ini.Ustaw("MariaDB", "HasloRoot", HasloRoot);
        ini.Ustaw("MariaDB", "Uzytkownik", Uzytkownik);
        ini.Ustaw("MariaDB", "Haslo", Haslo);
        // The server version is stored alongside the access data but Wczytaj never reads it back.
        ini.Ustaw("MariaDB", "Wersja", SerwerBazy.Wersja);
        ini.Zapisz();
    }
}
