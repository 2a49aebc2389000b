/*
 * Shows an available program release with its change list and lets the user install it now,
 * postpone, or skip that version. Installing downloads the package through Aktualizacje.Pobierz,
 * reports progress to the bar and status label, then starts the downloaded installer with silent
 * switches and exits the application. One cancellation source is shared by the download, the
 * "Później" button and form closing, so leaving the window stops a running download. Skipping
 * records the version in the INI file under NET/PominWersje.
 */
using System.Diagnostics;
using beldaLor.Core.Instalacja;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

internal sealed class FormAktualizacjaProgramu : Form
{
    private readonly WydanieProgramu _w;
    private readonly Button _instaluj, _pozniej, _pomin;
    private readonly ProgressBar _pasek = new() { Dock = DockStyle.Bottom, Height = 18, Visible = false };
    private readonly Label _stan = new() { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(10, 4, 0, 0) };
    /// <summary>
    /// Created on each install attempt and null before the first one, which is why the cancel calls
    /// use the null-conditional operator.
    /// </summary>
    private CancellationTokenSource? _anuluj;

    public FormAktualizacjaProgramu(WydanieProgramu w)
    {
        _w = w;
        Ui.UstawFormularz(this, "Aktualizacja programu", new Size(580, 420), true);

        var naglowek = new Label { Dock = DockStyle.Top, Height = 58,
            Padding = new Padding(10, 10, 10, 0), Font = Ui.CzcionkaNaglowka,
            Text = $"Dostępna jest nowa wersja beldaLor: {w.Wersja}" +
                   (w.Data.Length > 0 ? $" z {w.Data}" : "") +
                   $"\nZainstalowana: {AktualizacjaProgramu.Zainstalowana}" };
        var zmiany = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, BackColor = Color.White,
            Text = w.Zmiany.Count == 0 ? "(brak opisu zmian)" : string.Join(Environment.NewLine, w.Zmiany.Select(z => "• " + z)) };
        var info = new Label { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10, 6, 10, 0),
            ForeColor = Color.DimGray,
            Text = "Instalacja zamknie program (także serwer telefonów na tym komputerze) i uruchomi go ponownie. " +
                   "Potrzebne są uprawnienia administratora Windows. Przy pierwszym starcie zostanie sprawdzona struktura bazy – " +
                   "najlepiej aktualizować na wszystkich stanowiskach." };
        Controls.Add(zmiany);
        Controls.Add(naglowek);
        Controls.Add(info);
        Controls.Add(_stan);
        Controls.Add(_pasek);

        _instaluj = Ui.PrzyciskGlowny("Zainstaluj teraz", async (_, _) => await Instaluj(), 140);
        _pozniej = Ui.Przycisk("Później", (_, _) => { _anuluj?.Cancel(); Close(); }, 90);
        _pomin = Ui.Przycisk("Pomiń tę wersję", (_, _) =>
        {
            // Any failure while saving the INI is swallowed, and the window closes either way.
            try
            {
                var ini = new Core.Konfiguracja.IniFile(Program.SciezkaIni);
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
        // "Później" stays enabled so the user can still cancel the download and close the window.
        _instaluj.Enabled = _pomin.Enabled = false;
        _pasek.Visible = true;
        _stan.Text = "Pobieranie…";
        _anuluj = new CancellationTokenSource();
        string sciezka;
        try
        {
            var postep = new Progress<(long bajty, long razem)>(p =>
            {
                // A total of zero means the size is unknown, so the bar is left unchanged and the
                // label shows only the downloaded amount. The multiplication is done in long
                // before dividing, so 5 MB of 20 MB gives 25. The clamp holds the value in 0–100
                // even if more bytes arrive than the reported total.
                if (p.razem > 0) _pasek.Value = (int)Math.Clamp(p.bajty * 100 / p.razem, 0, 100);
                _stan.Text = $"Pobieranie… {p.bajty / 1048576.0:0.0} MB" +
                    (p.razem > 0 ? $" z {p.razem / 1048576.0:0.0} MB" : "");
            });
            sciezka = await Aktualizacje.Pobierz(_w, null, postep, _anuluj.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _stan.Text = "";
            _pasek.Visible = false;
            _instaluj.Enabled = _pomin.Enabled = true;
            Ui.Blad(this, "Nie udało się pobrać aktualizacji:\n\n" + ex.Message, "Aktualizacja programu");
            return;
        }
        // A close that arrives just after the download finishes must still stop the installer from
        // launching.
        if (_anuluj.IsCancellationRequested) return;
        _stan.Text = "Uruchamianie instalatora…";
        try
        {
            // Shell execution lets Windows show its elevation prompt. Declining that prompt raises
            // Win32Exception.
            Process.Start(new ProcessStartInfo(sciezka, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /PROGRAM=beldalor")
                { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _stan.Text = "Anulowano (brak zgody administratora).";
            _instaluj.Enabled = true;
            return;
        }
        // The process ends here so the installer can replace the program files.
        Application.Exit();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _anuluj?.Cancel();
        base.OnFormClosed(e);
    }
}
