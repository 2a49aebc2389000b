/*
 * Starts the WinForms application: it sets up exception handling and a fixed Polish culture, picks
 * the ini file from the arguments, and may run only the installer form. If no ini exists, it
 * relaunches itself elevated with --instalacja. It shows the connection dialog when settings are
 * missing or requested, then loops: test the database, update its structure, log in, log the start
 * and run the main window. The loop repeats when the user changes connection from the login form
 * or the main window asks for a re-login. SciezkaIni is set before any form opens, so all later
 * code sees the same ini path.
 */
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Formy;
using beldaLor.Wspolne;

namespace beldaLor;

/// <summary>Punkt wejściowy programu – konfiguracja, logowanie, okno główne.</summary>
internal static class Program
{
    /// <summary>Plik konfiguracji połączenia z bazą danych.</summary>
    public const string PlikIni = "oblavik.ini";

    /// <summary>Pełna ścieżka używanego pliku oblavik.ini (domyślna: obok programu).</summary>
    public static string SciezkaIni { get; private set; } = Path.Combine(AppContext.BaseDirectory, PlikIni);

    [STAThread]
    private static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends exceptions thrown on the UI thread to the ThreadException handler
        // below instead of ending the process; this has to be set before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += (_, e) =>
            Ui.Blad(null, "Nieoczekiwany błąd programu:\n\n" + e.Exception.Message);

        // jednolita kultura: daty w polskim formacie niezależnie od ustawień Windows
        var kultura = CultureInfo.GetCultureInfo("pl-PL");
        // The Default* properties only cover threads created later, so the thread already running
        // Main is switched separately on the next line.
        CultureInfo.DefaultThreadCurrentUICulture = kultura;
        CultureInfo.DefaultThreadCurrentCulture = kultura;
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("pl-PL");

        // This flag forces the connection dialog and blocks the automatic installation.
        bool parametrKonfiguracji = args.Any(a => a.Equals("--konfiguracja", StringComparison.OrdinalIgnoreCase));
        // alternatywna konfiguracja: ścieżka do pliku .ini podana w wierszu poleceń
        string? plikPodany = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
        // Takes the first argument that does not start with "--" and names an existing file;
        // GetFullPath resolves a relative name against the current working directory. With no such
        // argument it falls back to oblavik.ini next to the executable.
        string sciezkaIni = plikPodany != null ? Path.GetFullPath(plikPodany) : Path.Combine(AppContext.BaseDirectory, PlikIni);
        SciezkaIni = sciezkaIni;

        if (args.Any(a => a.Equals("--instalacja", StringComparison.OrdinalIgnoreCase)))
        {
            // Installer mode shows only the installer form and exits; the elevated relaunch below
            // starts the program this way.
            Application.Run(new FormInstalacja(sciezkaIni));
            return;
        }

        var plik = new IniFile(sciezkaIni);
        var poł = UstawieniaPolaczenia.ZPlikuIni(plik);

        // Pierwszy start na stanowisku (brak oblavik.ini): auto-instalacja
        // z uprawnieniami administratora.
        // Świadoma zmiana konfiguracji (--konfiguracja, podany plik) nie odpala auto-instalacji
        if (!plik.Istnieje && !parametrKonfiguracji && plikPodany == null)
        {
            try
            {
                // The "runas" verb asks Windows for administrator rights, and it works only with
                // UseShellExecute = true; WaitForExit keeps this process paused until the
                // installer closes.
                var si = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--instalacja")
                { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory };
                using var proc = System.Diagnostics.Process.Start(si);
                proc?.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { /* anulowano UAC */ }
            // The ini is read again because the installer may have written it; if it still does
            // not exist, the connection dialog below is shown.
            plik = new IniFile(sciezkaIni);
            poł = UstawieniaPolaczenia.ZPlikuIni(plik);
        }

        // połączenie BEZ logowania (bez komunikatu): brak oblavik.ini, jego braki albo --konfiguracja
        if (!plik.Istnieje || !poł.Kompletne || parametrKonfiguracji)
        {
            using var f0 = new FormPolaczenie(plik, poł);
            if (f0.ShowDialog() != DialogResult.OK) return;
        }

        // Every pass builds a new Baza from the same poł object that the connection dialogs
        // receive.
        while (true)
        {
            var baza = new Baza(poł);
            // Testuj returns null on success and error text otherwise; the text is appended to the
            // message.
            var błądBazy = baza.Testuj();
            if (błądBazy != null)
            {
                Ui.Blad(null, "Wystąpił błąd podczas podłączania programu do bazy danych:\n\n" + błądBazy);
                using var f = new FormPolaczenie(plik, poł);
                // Cancelling the dialog ends the program; OK tests the connection again.
                if (f.ShowDialog() != DialogResult.OK) break;
                continue;
            }

            // aktualizacja struktury bazy wymagana przez bieżącą wersję programu
            if (!FormAktualizacjaBazy.PrzyStarcie(baza)) return;

            // Program settings are read from the ini again on every pass, so edits made in the
            // connection dialog are picked up.
            var kontekst = new Kontekst(baza, UstawieniaProgramu.ZPlikuIni(new IniFile(sciezkaIni)));

            using (var fLog = new FormLogowanie(kontekst, false))
            {
                var wynik = fLog.ShowDialog();
                // Retry with ZmienPolaczenie set means the user asked to change the connection;
                // the dialog's own result is ignored and the loop tests the connection again.
                if (wynik == DialogResult.Retry && fLog.ZmienPolaczenie)
                {
                    using var f = new FormPolaczenie(plik, poł);
                    f.ShowDialog(); // po zmianie połączenia – ponowne logowanie
                    continue;
                }
                if (wynik != DialogResult.OK || fLog.Pracownik == null) break;
                kontekst.Pracownik = fLog.Pracownik;
            }

            // Split('+')[0] keeps only the part of the version before any "+" suffix, for example
            // "1.4.0+abc" becomes "1.4.0"; {Stanowisko,2} pads the value to width 2.
            kontekst.Dziennik.Zapisz(kontekst.IdPracownika, Kontekst.Zdarzenia.Start, 0, $"Wersja:{Application.ProductVersion.Split('+')[0]} .NET  Stanowisko:{kontekst.Ustawienia.Stanowisko,2}");
            using var okno = new FormGlowna(kontekst);
            Application.Run(okno);
            // When Przeloguj is set, the loop starts again with a fresh database test, context and
            // login.
            if (!okno.Przeloguj) break;
        }
    }
}
