/*
 * Shows a contractor's documents with their value, amount paid and remainder, and lists the cash
 * payments linked to the selected document. It lets the user add a top-up payment and print either
 * document. Choosing a contractor or toggling the unpaid-only filter reloads the left grid through
 * Wczytaj, which also refreshes the totals and the right grid. A top-up opens FormDokumentKasowy
 * in Doplata mode. After it is confirmed, the list reloads and the same document is selected
 * again.
 */
using System.Data;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Dopłaty do rachunków kontrahenta – dokumenty kontrahenta i ich płatności.
/// Wybiera się dokument, wyświetlają się jego wpłaty, dopłaca kolejną wpłatę.
/// </summary>
public sealed class FormDoplaty : Form
{
    private readonly Kontekst _k;
    private Gosc? _kontrahent;
    private readonly CustomDataGridView _gDokumenty;
    private readonly CustomDataGridView _gWplaty;

    private readonly Label _lblKontrahent = new()
    { AutoSize = true, Font = Ui.CzcionkaNaglowka, Text = "— wybierz kontrahenta —" };
    private readonly Label _lblSumy = new()
    { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(10, 8, 0, 0) };
    private readonly Label _lblWplaty = new()
    { Dock = DockStyle.Top, Height = 26, Font = Ui.CzcionkaPogrubiona, TextAlign = ContentAlignment.MiddleLeft, Text = "  Płatności do dokumentu" };
    private readonly CheckBox _tylkoNiezaplacone = new()
    { Text = "tylko niezapłacone", Checked = true, AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
    private Dictionary<string, string> _formy = new();

    public FormDoplaty(Kontekst k, long kontrahentId = 0)
    {
        _k = k;
        Ui.UstawFormularz(this, "Dopłaty do rachunków", new Size(1050, 640));

        // The "id" column holds the document key read by WczytajWplaty, Doplata and
        // DrukujDokument.
        _gDokumenty = Gridy.Nowy("grdDoplatyDokumenty", "Dokumenty kontrahenta", new[]
        {
            new Kol("typ_symbol", "Typ", 45),
            new Kol("sdow", "Dokument", 120),
            new Kol("data", "Data", 85, "yyyy-MM-dd"),
            new Kol("kwota", "Wartość", 95, "N2"),
            new Kol("zaplata", "Zapłacono", 95, "N2"),
            new Kol("pozostalo", "Pozostało", 95, "N2"),
            new Kol("termin", "Termin płat.", 85, "yyyy-MM-dd"),
            new Kol("dni_po_terminie", "Dni po terminie", 80),
            new Kol("spzaplaty", "Forma płat.", 60),
            new Kol("id", "Id", 60, "", false),
        });
        _gWplaty = Gridy.Nowy("grdDoplatyWplaty", "Płatności do dokumentu", new[]
        {
            new Kol("nr", "Dokument", 100),
            new Kol("data", "Data", 85, "yyyy-MM-dd"),
            new Kol("kwota", "Kwota", 90, "N2"),
            new Kol("rodzaj", "Forma", 50),
            new Kol("cynk", "Treść", 200),
            new Kol("nrrap", "Nr rap.", 55),
            new Kol("nrpoz", "Nr poz.", 55),
        });

        // Each change of the current document refetches its payments, so the right grid follows
        // the selection.
        _gDokumenty.SelectionChanged += (_, _) => WczytajWplaty();
        _gDokumenty.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Doplata(); };
        _gDokumenty.CellFormatting += (_, e) =>
        {
            // DBNull values are skipped before Convert. Positive overdue days are shown in red,
            // and a zero is blanked so only overdue rows show a number.
            if (e.RowIndex >= 0 && _gDokumenty.Columns[e.ColumnIndex].Name == "dni_po_terminie"
                && e.Value is not DBNull && Convert.ToInt32(e.Value) > 0)
                e.CellStyle!.ForeColor = Color.Firebrick;
            if (e.RowIndex >= 0 && _gDokumenty.Columns[e.ColumnIndex].Name == "dni_po_terminie"
                && e.Value is not DBNull && Convert.ToInt32(e.Value) == 0)
                e.Value = "";
        };

        // --- pasek kontrahenta ---
        var pasek = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 8, 10, 6), BackColor = Ui.TloPaska,
        };
        pasek.Controls.Add(_lblKontrahent);
        pasek.Controls.Add(Ui.Przycisk("Kontrahent…", (_, _) => WybierzKontrahenta(), 110));
        pasek.Controls.Add(_tylkoNiezaplacone);
        // The filter is passed to DokumentyKontrahenta, so toggling it refetches instead of
        // filtering locally.
        _tylkoNiezaplacone.CheckedChanged += (_, _) => Wczytaj();

        var sc = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 650,
        };
        sc.Panel1.Controls.Add(_gDokumenty);
        sc.Panel2.Controls.Add(_gWplaty);
        sc.Panel2.Controls.Add(_lblWplaty);

        var btnDoplata = Ui.PrzyciskGlowny("Zrób dopłatę…", (_, _) => Doplata(), 130);
        var pasekDol = Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
            btnDoplata,
            Ui.Przycisk("Drukuj dokument", (_, _) => DrukujDokument(), 120),
            Ui.Przycisk("Drukuj KP/KW", (_, _) => DrukujKasowy(), 110));
        pasekDol.Controls.Add(_lblSumy);

        Controls.Add(sc);
        Controls.Add(pasek);
        Controls.Add(pasekDol);

        Load += (_, _) =>
        {
            _formy = Ui.Bezpiecznie(this, () => _k.Parametry.FormyPlatnosci()) ?? new();
            if (kontrahentId > 0 && Ui.Bezpiecznie(this, () => _k.Goscie.Pobierz(kontrahentId)) is { } g)
            {
                _kontrahent = g;
                Wczytaj();
            }
        };
        // Opens the picker only when Load set no contractor. If it is cancelled, the grids stay
        // empty and Wczytaj does nothing.
        Shown += (_, _) => { if (_kontrahent is null) WybierzKontrahenta(); };
    }

    private void WybierzKontrahenta()
    {
        if (FormGoscie.Wybierz(this, _k) is not { } g) return;
        _kontrahent = g;
        Wczytaj();
    }

    private void Wczytaj(long zaznacz = 0)
    {
        if (_kontrahent is null) return;
        _lblKontrahent.Text = $"Kontrahent nr {_kontrahent.Id}: {_kontrahent.NazwaPelna}";
        if (Ui.Bezpiecznie(this, () => _k.Kasa.DokumentyKontrahenta(_kontrahent.Id, _tylkoNiezaplacone.Checked)) is not { } dt) return;
        // zaznacz is the document id to select again after refilling, 0 when none is requested.
        Gridy.Zasil(_gDokumenty, dt, zaznacz);

        // Both sums cover only the rows fetched, so with the unpaid-only filter on, the value
        // total counts unpaid documents alone.
        decimal razem = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["kwota"]));
        decimal doZaplaty = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["pozostalo"]));
        _lblSumy.Text = "Razem wartość: " + Ui.Kwota(razem) + "     Łącznie do uregulowania: " + Ui.Kwota(doZaplaty);
        // Called explicitly after the refill so the payments grid and its caption match the new
        // rows.
        WczytajWplaty();
    }

    private void WczytajWplaty()
    {
        var biezacy = Gridy.WierszBiezacy(_gDokumenty);
        if (biezacy is null)
        {
            // With no current document, the right grid and its caption are reset instead of
            // showing another document's payments.
            _gWplaty.DataSource = null;
            _lblWplaty.Text = "  Płatności do dokumentu";
            return;
        }
        long id = Convert.ToInt64(biezacy["id"]);
        if (Ui.Bezpiecznie(this, () => _k.Kasa.DokumentyKasoweDoDokumentu(id)) is not { } dt) return;
        _gWplaty.DataSource = dt;
        _lblWplaty.Text = $"  Płatności do {biezacy["sdow"].ToString()!.Trim()} – pozostało " + Ui.Kwota(Convert.ToDecimal(biezacy["pozostalo"]));
    }

    private void Doplata()
    {
        var biezacy = Gridy.WierszBiezacy(_gDokumenty);
        if (biezacy is null || _kontrahent is null) return;
        long id = Convert.ToInt64(biezacy["id"]);
        decimal pozostalo = Convert.ToDecimal(biezacy["pozostalo"]);
        // Builds the payment description from the document symbol and its date, e.g. "Rozliczenie
        // do FV 12 z dnia 2024-01-05".
        string tresc = $"Rozliczenie do {biezacy["sdow"].ToString()!.Trim()} z dnia {biezacy["data"]:yyyy-MM-dd}";

        // A negative remainder (an overpaid document) is clamped, so the dialog opens with 0 to
        // pay instead of a negative amount.
        using var f = new FormDokumentKasowy(_k, TrybKasy.Doplata, _kontrahent.Id, Math.Max(0, pozostalo),
            dokumentId: id, tresc: tresc);
        // The reload passes the document id so the same row stays selected and its updated
        // payments show.
        if (f.ShowDialog(this) == DialogResult.OK) Wczytaj(id);
    }

    private void DrukujDokument()
    {
        if (Gridy.WierszBiezacy(_gDokumenty) is { } r)
            Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokument(this, _k, Convert.ToInt64(r["id"]), _formy, null), "Wydruk dokumentu");
    }

    private void DrukujKasowy()
    {
        // KP/KW printing uses the selected payment row in the right grid, not the document on the
        // left.
        if (Gridy.WierszBiezacy(_gWplaty) is not { } r)
        {
            Ui.Uwaga(this, "Wybierz płatność w tabeli po prawej.");
            return;
        }
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokumentKasowy(this, _k, Convert.ToInt64(r["id"]), _formy), "Wydruk dokumentu kasowego");
    }
}
