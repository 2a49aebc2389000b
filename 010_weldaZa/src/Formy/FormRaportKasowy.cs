/*
 * Shows the cash-report rows for the report number typed in the field, along with the previous
 * balance, the summed receipts and payments, and the resulting current balance. On load it reads
 * the open report number, puts it in the field and loads it; the "Pokaż" button reloads whatever
 * number is entered. Printing uses the data, number and balance from the last successful load
 * rather than the field's present value. Closing the open report advances the local counter and
 * reloads, and an OK from the deposit/withdrawal dialog also reloads.
 */
using System.Data;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Raport kasowy.</summary>
public sealed class FormRaportKasowy : Form
{
    private readonly Core.Logika.Kontekst _k;
    /// <summary>
    /// Accepts whole numbers from 0 to 99999999; every assignment below goes through Math.Clamp
    /// because NumericUpDown.Value throws outside Minimum..Maximum.
    /// </summary>
    private readonly NumericUpDown _nr = FormularzPol.Liczba(0, 99999999, 0);
    private readonly Label _lblStan = new()
    {
        AutoSize = true,
        Font = Ui.CzcionkaPogrubiona,
        Padding = new Padding(10, 8, 0, 0)
    };
    private readonly CustomGrid.CustomDataGridView _grid;
    /// <summary>
    /// _dane, _stanPoprzedni and _nrDanych are set together only after a successful load, so a
    /// print always matches the rows on screen even if the field was edited afterwards.
    /// </summary>
    private DataTable? _dane;
    private decimal _stanPoprzedni;
    /// <summary>
    /// Number of the open report; it decides the "current"/"closed" label and the numbers shown in
    /// the close prompt.
    /// </summary>
    private long _biezacy;
    private long _nrDanych;

    public FormRaportKasowy(Core.Logika.Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Raport kasowy", new Size(1050, 640), false);

        _grid = Gridy.Nowy("grdRaportKasowy", "Raport kasowy",
            new Kol("nrpoz", "Poz.", 45),
            new Kol("nr", "Dokument", 90),
            new Kol("data", "Data", 85, "yyyy-MM-dd"),
            new Kol("kontrahent", "Kontrahent", 220),
            new Kol("cynk", "Tytułem", 230),
            new Kol("przychod", "Przychód", 95, "N2"),
            new Kol("rozchod", "Rozchód", 95, "N2"),
            new Kol("dokument", "Dok. sprzedaży", 100),
            new Kol("prac", "Prac.", 45));

        var gora = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 8, 10, 6),
            BackColor = Ui.TloPaska
        };
        gora.Controls.Add(new Label
        {
            Text = "Raport kasowy nr:",
            AutoSize = true,
            Margin = new Padding(0, 7, 4, 0)
        });
        _nr.Width = 90;
        gora.Controls.Add(_nr);
        gora.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => Wczytaj(), 80));
        gora.Controls.Add(_lblStan);

        var dol = Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
            Ui.Przycisk("Drukuj raport", (_, _) => Drukuj(), 110),
            Ui.Przycisk("Zamknij raport kasowy…", (_, _) => ZamknijRaport(), 160),
            Ui.Przycisk("Wpłata / wypłata…", (_, _) => Wplata(), 130));

        Controls.Add(_grid);
        Controls.Add(gora);
        Controls.Add(dol);

        Load += (_, _) =>
        {
            // Read once when the form loads; afterwards it changes only through the local
            // increment after a successful close.
            _biezacy = Ui.Bezpiecznie(this, () => _k.Kasa.NumerRaportu(), "Odczyt danych");
            _nr.Value = Math.Clamp(_biezacy, _nr.Minimum, _nr.Maximum);
            Wczytaj();
        };
    }

    private void Wczytaj()
    {
        var nr = (long)_nr.Value;
        DataTable? dt = null;
        decimal stan = 0;
        // Both queries run inside one guarded call; if either fails, the method returns and the
        // previous grid, label and stored data stay as they were.
        if (!Ui.Bezpiecznie(this, () =>
        {
            dt = _k.Kasa.RaportKasowy(nr);
            stan = _k.Kasa.StanPoprzedni(nr);
        }, "Operacja na bazie danych"))
        {
            return;
        }
        _dane = dt;
        _stanPoprzedni = stan;
        _nrDanych = nr;
        _grid.DataSource = dt;

        // Example: previous balance 100.00, receipts 50.00, payments 30.00 gives a current balance
        // of 100 + 50 − 30 = 120.00.
        var przychod = dt!.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["przychod"]));
        var rozchod = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["rozchod"]));
        _lblStan.Text = $"Stan poprzedni: {Ui.Kwota(stan)}    Przychód: {Ui.Kwota(przychod)}    Rozchód: {Ui.Kwota(rozchod)}    "
                        + $"Stan obecny: {Ui.Kwota(stan + przychod - rozchod)}"
                        + (nr == _biezacy ? "   (raport bieżący)" : "   (raport zamknięty)");
    }

    private void Drukuj()
    {
        // Nothing is printed until a load has succeeded.
        if (_dane is null)
        {
            return;
        }
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujRaportKasowy(this, _k, _nrDanych, _dane, _stanPoprzedni),
            "Wydruk raportu kasowego");
    }

    private void ZamknijRaport()
    {
        if (!Ui.Pytanie(this, $"Zamknąć raport kasowy nr {_biezacy}?\n\nKolejne wpłaty i wypłaty gotówkowe trafią do raportu nr {_biezacy + 1}.", "weldaZa", true))
        {
            return;
        }
        // The journal entry and the counter change happen only when closing succeeded.
        if (!Ui.Bezpiecznie(this, () => _k.Kasa.ZamknijRaport(), "Zamknięcie raportu kasowego"))
        {
            return;
        }
        _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Zamknięto raport kasowy {_biezacy}|net");
        // The counter is advanced locally rather than read again, e.g. closing report 15 makes 16
        // the current one, as the prompt announced.
        _biezacy++;
        _nr.Value = Math.Clamp(_biezacy, _nr.Minimum, _nr.Maximum);
        Wczytaj();
    }

    private void Wplata()
    {
        using var f = new FormDokumentKasowy(_k, TrybKasy.WplataWyplata, 0, 0, 0, 0, "");
        // The report is reloaded only when the dialog ends with OK; cancelling leaves the view
        // untouched.
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            Wczytaj();
        }
    }
}
