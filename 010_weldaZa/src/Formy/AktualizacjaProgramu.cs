/*
 * Checks a version manifest on the update server and, when it lists a newer release than the
 * running one, offers it to the user; it can also download and launch the installer. The
 * background check at startup fails silently, changes the status label to a clickable link, and
 * opens the dialog on its own only for an administrator who has not skipped that version. The
 * manual check reports errors and the "up to date" result in message boxes. The dialog downloads
 * with progress and cancellation, starts the installer and then exits the application.
 */
using System.Diagnostics;
using System.Windows.Forms;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Konfiguracja;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Aktualizacja programu.
/// Na serwerze aktualizacji leży manifest wersji (wersja.json) i instalator.
/// Przy starcie program zagląda na manifest; gdy jest nowsza wersja – pokazuje
/// info na pasku stanu i okno z opisem zmian. Instalacja pobiera instalator, zamyka program
/// i uruchamia instalator z wymaganymi uprawnieniami.
/// </summary>
internal static class AktualizacjaProgramu
{
    /// <summary>Wersja z pliku wykonywalnego.</summary>
    public static string Zainstalowana =>
        Application.ProductVersion.Split('+')[0];

    /// <summary>
    /// A new IniFile is built on every access, so each read sees the file as it is at that moment,
    /// including a skipped version saved by the dialog.
    /// </summary>
    private static IniFile Ini => new(Program.SciezkaIni);
    /// <summary>
    /// A configured address that is empty or only whitespace falls back to the built-in manifest
    /// address.
    /// </summary>
    private static string Adres => Ini.Czytaj("NET", "AdresAktualizacji", "").Trim() is { Length: > 0 } a
        ? a : "https://pobieranie.example/weldaza/wersja.json";

    /// <summary>Sprawdzenie w tle po starcie. Nic nie robi, gdy się nie uda.</summary>
    public static void SprawdzWTle(Form glowna, bool administrator, ToolStripStatusLabel napis)
    {
        // The default "1" leaves checks on when the key is missing; any value starting with '0',
        // such as "0" or "00", turns them off.
        if (Ini.Czytaj("NET", "Aktualizacje", "1").Trim().StartsWith('0'))
            return;
        // The address is read once, before the work moves to a thread-pool thread.
        var adres = Adres;
        _ = Task.Run(async () =>
        {
            WersjeNaSerwerze wersje;
            // Any failure, including the 8-second timeout, ends the check with nothing shown.
            try { wersje = await Aktualizacje.Sprawdz(adres, TimeSpan.FromSeconds(8)); }
            catch { return; }       // brak dostępu do serwera aktualizacji – bez komunikatów
            var nowa = wersje.WeldaZa;
            // A missing entry, or one that is not newer than the installed version, leaves the
            // status bar unchanged.
            if (nowa == null || !Aktualizacje.Nowsza(nowa.Wersja, Zainstalowana))
                return;
            if (glowna.IsDisposed)
                return;
            // Control updates must run on the UI thread, so the rest is queued to the main form.
            glowna.BeginInvoke((Action)(() =>
            {
                napis.Text = "   ⬆ Dostępna wersja " + nowa.Wersja + " – kliknij";
                napis.ForeColor = Color.Firebrick;
                napis.IsLink = true;
                // The link stays available to every user, even when the dialog is not opened
                // automatically; the active form is used as owner so the dialog appears above it.
                napis.Click += (_, _) => Pokaz(Form.ActiveForm ?? glowna, nowa);
                var pominieta = Ini.Czytaj("NET", "PominWersje", "").Trim() == nowa.Wersja;
                if (administrator && !pominieta)
                    Pokaz(Form.ActiveForm ?? glowna, nowa);
            }));
        });
    }

    /// <summary>Ręczne sprawdzenie aktualizacji.</summary>
    public static async void SprawdzTeraz(Form w)
    {
        // The finally block clears the wait cursor on both the success path and the error path.
        w.UseWaitCursor = true;
        WersjeNaSerwerze wersje;
        try
        {
            wersje = await Aktualizacje.Sprawdz(Adres, TimeSpan.FromSeconds(20));
        }
        catch (Exception e)
        {
            Ui.Blad(w, "Nie udało się sprawdzić wersji (" + Adres + "):\n\n" + e.Message, "Aktualizacja programu");
            return;
        }
        finally
        {
            w.UseWaitCursor = false;
        }
        var nowa = wersje.WeldaZa;
        if (nowa == null || !Aktualizacje.Nowsza(nowa.Wersja, Zainstalowana))
            Ui.Info(w, "Masz aktualną wersję programu (" + Zainstalowana + ").", "Aktualizacja programu");
        else
            Pokaz(w, nowa);
    }

    private static void Pokaz(IWin32Window w, WydanieProgramu nowa)
    {
        // The dialog is disposed once its modal loop ends.
        using var okno = new FormAktualizacjaProgramu(nowa);
        okno.ShowDialog(w);
    }
}

/// <summary>Okno z wersją, listą zmian i przyciskami.</summary>
internal sealed class FormAktualizacjaProgramu : Form
{
    private readonly WydanieProgramu _w;
    private readonly Button _instaluj;
    private readonly Button _pozniej;
    private readonly Button _pomin;
    private readonly ProgressBar _pasek = new() { Dock = DockStyle.Bottom, Height = 18, Visible = false };
    private readonly Label _stan = new() { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(10, 4, 0, 0) };
    /// <summary>
    /// Stays null until a download starts; "Later" and closing the window cancel it.
    /// </summary>
    private CancellationTokenSource? _anuluj;

    public FormAktualizacjaProgramu(WydanieProgramu w)
    {
        _w = w;
        Ui.UstawFormularz(this, "Aktualizacja programu", new Size(580, 420), dialog: true);
        var naglowek = new Label
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(10, 10, 10, 0),
            Font = Ui.CzcionkaNaglowka,
            Text = "Dostępna jest nowa wersja weldaZa: " + w.Wersja
                + (w.Data.Length > 0 ? " z " + w.Data : "")
                + "\nZainstalowana: " + AktualizacjaProgramu.Zainstalowana,
        };
        var zmiany = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Text = w.Zmiany.Count == 0 ? "(brak opisu zmian)" : string.Join(Environment.NewLine, w.Zmiany.Select(z => "• " + z)),
        };
        var opis = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10, 6, 10, 0),
            ForeColor = Color.DimGray,
            Text = "Instalacja zamknie program (także aplikację dla pokojowych na tym komputerze) i uruchomi go ponownie. "
                + "Potrzebne są uprawnienia administratora Windows. Przy pierwszym starcie zostanie sprawdzona struktura bazy – najlepiej aktualizować na wszystkich stanowiskach.",
        };
        // Docking is laid out in reverse order of addition, so the Fill text box, added first,
        // takes whatever space the top and bottom controls leave.
        Controls.Add(zmiany);
        Controls.Add(naglowek);
        Controls.Add(opis);
        Controls.Add(_stan);
        Controls.Add(_pasek);

        _instaluj = Ui.PrzyciskGlowny("Zainstaluj teraz", async (_, _) => await Instaluj(), 140);
        _pozniej = Ui.Przycisk("Później", (_, _) => { _anuluj?.Cancel(); Close(); }, 90);
        // The skipped version is stored so the automatic dialog stops opening for it; a failed
        // write is ignored and the window still closes.
        _pomin = Ui.Przycisk("Pomiń tę wersję", (_, _) =>
        {
            try
            {
                var ini = new IniFile(Program.SciezkaIni);
                ini.Ustaw("NET", "PominWersje", w.Wersja);
                ini.Zapisz();
            }
            catch { }
            Close();
        }, 130);
        Controls.Add(Ui.PasekPrzyciskow(_pozniej, _pomin, _instaluj));
    }

    private async Task Instaluj()
    {
        // Install and skip are disabled for the whole download, while "Later" stays active so the
        // user can cancel.
        _instaluj.Enabled = _pomin.Enabled = false;
        _pasek.Visible = true;
        _stan.Text = "Pobieranie…";
        _anuluj = new CancellationTokenSource();
        string sciezka;
        try
        {
            // The callback runs on the UI thread that created the Progress; for 5242880 of
            // 20971520 bytes it shows 25% and "5.0 MB z 20.0 MB". With an unknown total (0) only
            // the downloaded size is shown.
            var postep = new Progress<(long Pobrane, long Suma)>(p =>
            {
                if (p.Suma > 0)
                    _pasek.Value = (int)Math.Clamp(p.Pobrane * 100 / p.Suma, 0, 100);
                _stan.Text = $"Pobieranie… {p.Pobrane / 1048576.0:0.0} MB"
                    + (p.Suma > 0 ? $" z {p.Suma / 1048576.0:0.0} MB" : "");
            });
            sciezka = await Aktualizacje.Pobierz(_w, postep: postep, ct: _anuluj.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from closing the window, so nothing is reported.
            return;
        }
        catch (Exception e)
        {
            _stan.Text = "";
            _pasek.Visible = false;
            _instaluj.Enabled = _pomin.Enabled = true;
            Ui.Blad(this, "Nie udało się pobrać aktualizacji:\n\n" + e.Message, "Aktualizacja programu");
            return;
        }

        // Catches a cancel that arrives after the download has already finished.
        if (_anuluj.IsCancellationRequested)
            return;
        _stan.Text = "Uruchamianie instalatora…";
        var argumenty = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /PROGRAM=weldaza";
        try
        {
            // Shell execution lets Windows show the elevation prompt for the installer.
            Process.Start(new ProcessStartInfo(sciezka, argumenty) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // anulowano UAC – instalacja nie ruszyła, program zostaje
            _stan.Text = "Anulowano (brak zgody administratora).";
            // Only Install is re-enabled; the skip button stays off.
            _instaluj.Enabled = true;
            return;
        }
        // The program exits so the installer can replace its files.
        Application.Exit();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops a download still running when the window closes.
        _anuluj?.Cancel();
        base.OnFormClosed(e);
    }
}
