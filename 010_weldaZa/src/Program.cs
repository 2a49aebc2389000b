/*
 * Starts the Windows Forms application with Polish culture and picks the settings file from the
 * arguments. When no settings exist, it runs the installation wizard elevated, then shows the
 * connection dialog if the file is missing or "--konfiguracja" is passed. It then loops: test the
 * database, run the update check, log in, remember the login and show the main form. The loop
 * starts again when the connection is changed or a re-login is requested.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;
using weldaZa.Core.Dane;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Logika;

namespace weldaZa;

internal static class Program
{
    public const string PlikIni = "weldaza.ini";

    /// <summary>Ścieżka do używanego weldaza.ini (ustawiana na podstawie argumentu).</summary>
    public static string SciezkaIni { get; private set; } = Path.Combine(AppContext.BaseDirectory, PlikIni);

    [STAThread]
    private static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends exceptions on the UI thread to the ThreadException handler below,
        // which shows the message instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            Wspolne.Ui.Blad(null, "Nieoczekiwany błąd programu:\n\n" + e.Exception.Message, "weldaZa – błąd");

        // Formatowanie dat i liczb – globalnie, także dla nowych wątków.
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        CultureInfo.DefaultThreadCurrentUICulture = pl;
        CultureInfo.DefaultThreadCurrentCulture = pl;
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("pl-PL");

        var konfiguracja = args.Any(a => a.Equals("--konfiguracja", StringComparison.OrdinalIgnoreCase));
        // Argument w postaci ścieżki do pliku .ini – używany zamiast domyślnego.
        var argIni = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
        // The first argument not starting with "--" that names an existing file is used as the
        // settings file; otherwise weldaza.ini next to the executable.
        SciezkaIni = argIni is not null ? Path.GetFullPath(argIni) : Path.Combine(AppContext.BaseDirectory, PlikIni);

        // "--instalacja" runs only the installation form and exits; the elevated child process
        // below is started in this mode.
        if (args.Any(a => a.Equals("--instalacja", StringComparison.OrdinalIgnoreCase)))
        {
            Application.Run(new Formy.FormInstalacja(SciezkaIni));
            return;
        }

        // Pierwsze uruchomienie bez ustawień: kreator instalacji uruchamiany z uprawnieniami administratora,
        // po jego zakończeniu ustawienia są wczytywane ponownie.
        var ini = new IniFile(SciezkaIni);
        // The wizard is started only when the settings are incomplete, no configuration was
        // requested and no explicit settings path was given.
        if (!Formy.FormInstalacja.MaUstawienia(ini) && !konfiguracja && argIni is null)
        {
            try
            {
                // The same executable is started again with the "runas" verb, which asks for
                // elevation, and this process waits for it to finish; a refused elevation raises
                // Win32Exception, which is ignored.
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--instalacja")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                using var proces = System.Diagnostics.Process.Start(start);
                proces?.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { }
            // The file is re-read because the child process may have written it.
            ini = new IniFile(SciezkaIni);
        }

        UstawieniaPolaczenia ust = UstawieniaPolaczenia.ZPlikuIni(ini);
        // Cancelling this dialog ends the program before any database access.
        if (!ini.Istnieje || konfiguracja)
        {
            using var fp = new Formy.FormPolaczenie(ini, ust);
            if (fp.ShowDialog() != DialogResult.OK) return;
        }
        var ostatniLogin = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "weldaZa", "ostatni_login.txt");
        // The last login is offered on the login form; it is empty when the file does not exist.
        var ostatni = File.Exists(ostatniLogin) ? File.ReadAllText(ostatniLogin).Trim() : "";
        while (true)
        {
            // Each pass creates a new Baza from ust, so a retry after the connection dialog tests
            // again from scratch.
            var baza = new Baza(ust);
            var blad = baza.Testuj();
            if (blad is not null)
            {
                Wspolne.Ui.Blad(null, "Wystąpił błąd podczas podłączania programu do bazy danych:\n\n" + blad, "weldaZa – błąd");
                using var fp = new Formy.FormPolaczenie(ini, ust);
                // Cancelling the connection dialog after an error leaves the loop and ends the
                // program.
                if (fp.ShowDialog() != DialogResult.OK) break;
                continue;
            }
            // If the startup update check returns false, the program ends.
            if (!Formy.FormAktualizacjaBazy.PrzyStarcie(baza, ini)) return;

            var ctx = new Kontekst(baza) { Ini = ini };
            using (var fl = new Formy.FormLogowanie(ctx, ostatni))
            {
                var w = fl.ShowDialog();
                // Retry together with ZmienPolaczenie means the user asked to change the
                // connection, not to quit.
                if (w == DialogResult.Retry && fl.ZmienPolaczenie)
                {
                    using var fp = new Formy.FormPolaczenie(ini, ust);
                    // The dialog result is ignored; the loop always tests the connection again.
                    fp.ShowDialog();
                    continue;
                }
                if (w != DialogResult.OK || fl.Uzytkownik is null) break;
                ctx.Pracownik = fl.Uzytkownik;
            }
            ostatni = ctx.Pracownik.Login;
            // Saving the last login is best effort; any failure is swallowed and login continues.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ostatniLogin)!);
                File.WriteAllText(ostatniLogin, ostatni);
            }
            catch { }

            using var form = new Formy.FormGlowna(ctx);
            Application.Run(form);
            // Only Przeloguj set by the main form restarts the loop; the remembered login is then
            // prefilled.
            if (!form.Przeloguj) break;
        }
    }
}
