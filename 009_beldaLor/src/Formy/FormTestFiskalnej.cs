/*
 * Tests the fiscal printer configured for this station. Each button hands an action to Wykonaj,
 * which first checks the configuration. It then opens the printer channel on a background task
 * behind a waiting dialog and runs the action on a DrukarkaPosnet. Afterwards the printer's
 * journal and an OK or error line are appended to the log box.
 */
using beldaLor.Core.Fiskalne;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Test drukarki fiskalnej (POSNET) – połączenie z portu, status, otwarcie szuflady, raport
/// dobowy fiskalny. Obsługiwany typ 4 i 5 wg konfiguracji stanowiska.</summary>
public sealed class FormTestFiskalnej : Form
{
    private readonly Kontekst _k;
    private readonly TextBox _log;

    public FormTestFiskalnej(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Test drukarki fiskalnej", new Size(640, 400), dialog: false);
        var konf = k.KonfiguracjaFiskalna();
        // The header adds the unsupported-type note only when a printer is configured but its type
        // is not handled.
        var gora = new Label
        {
            Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 0),
            Text = $"Stanowisko {k.Ustawienia.Stanowisko}: " + (konf.Brak ? "brak drukarki fiskalnej" : konf.Opis)
                 + (konf.Obslugiwana || konf.Brak ? "" : "  – typ nieobsługiwany w wersji .NET (POSNET: typ 4 lub 5)")
                 + (konf.SerwisFiskalny ? "   [tryb serwisowy SerFis]" : "")
        };
        _log = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 9.5f), WordWrap = false
        };
        // The filled log is added before the top label and the button bar because WinForms docks
        // controls in reverse order of addition, so the log gets only the space the others leave.
        Controls.Add(_log);
        Controls.Add(gora);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close()),
            Ui.Przycisk("Raport dobowy…", (_, _) => RaportDobowy(), 120),
            Ui.Przycisk("Otwórz szufladę", (_, _) => Wykonaj(d => d.Szuflada()), 120),
            Ui.Przycisk("Status drukarki", (_, _) => Wykonaj(d => { foreach (var l in d.Status().Opis()) d.Dziennik.Add("   " + l); }), 120),
            Ui.PrzyciskGlowny("Sprawdź połączenie", (_, _) => Wykonaj(d => d.DataGodzina()), 150)));
    }

    private void RaportDobowy()
    {
        // Asks for confirmation because the report zeroes the printer's daily totals; the report
        // is dated today.
        if (!Ui.Pytanie(this, $"Wydrukować RAPORT DOBOWY FISKALNY z datą {DateTime.Today:yyyy-MM-dd}?\n\n" +
            "Raport zeruje totalizery dobowe drukarki.", "Raport dobowy")) return;
        Wykonaj(d => d.RaportDobowy(DateTime.Today));
    }

    private void Wykonaj(Action<DrukarkaPosnet> akcja)
    {
        // The configuration is read again on every call, so changed station settings apply without
        // reopening the window.
        var konf = _k.KonfiguracjaFiskalna();
        if (konf.Brak || !konf.Obslugiwana) { Ui.Uwaga(this, "Brak obsługiwanej drukarki fiskalnej (parametry programu → Stanowisko → drukarka fiskalna).", "beldaLor"); return; }
        string? blad = null;
        DrukarkaPosnet? drukarka = null;
        using (var czekaj = new FormCzekaj("Łączenie z drukarką fiskalną…"))
        {
            czekaj.Zadanie = Task.Run(() =>
            {
                try
                {
                    // The channel is closed when the task ends, but the printer object is kept so
                    // that its journal can be shown afterwards.
                    using var kanal = konf.Otworz();
                    var d = new DrukarkaPosnet(kanal, konf);
                    drukarka = d;
                    akcja(d);
                }
                catch (Exception ex) { blad = ex.Message; }
            });
            czekaj.ShowDialog(this);
        }
        // The journal is shown even after an error, so the steps done before the failure stay
        // visible. drukarka is null only when opening the channel or creating the printer object
        // failed.
        if (drukarka is not null)
            foreach (var l in drukarka.Dziennik) _log.AppendText($"{DateTime.Now:HH:mm:ss}  {l}\r\n");
        _log.AppendText(blad is null ? "OK\r\n\r\n" : "BŁĄD: " + blad + "\r\n\r\n");
    }
}
