/*
 * Browses sales documents filtered by the filter control, a date range and a payment status, and
 * shows the items of the current document in a second grid. Szukaj loads the results into
 * _dokumenty, and that DataTable is then shared by row selection, the totals label and the batch
 * actions. A bool "zaznacz" column, the only editable one, marks rows for the collective invoice
 * and for list printing. A change of selection restarts a 150 ms timer, so items are read only
 * once the cursor rests on a row. Actions that change data run through Ui.Bezpiecznie and rerun
 * Szukaj; in selection mode, the current row's id goes to WybraneId and the form closes with OK.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Przegląd dokumentów sprzedaży z filtrem i pozycjami wybranego dokumentu: wydruk dokumentu i listy,
/// korekta, storno, usunięcie, zmiana rodzaju i płatnika, paragon fiskalny do dokumentu, faktura
/// zbiorcza do zaznaczonych; w trybie wyboru zwraca <see cref="WybraneId"/>.
/// </summary>
public sealed class FormDokumenty : Form
{
    private readonly Kontekst _k;
    private readonly bool _trybWyboru;
    /// <summary>
    /// When set, Szukaj restricts the query to these ids and removes the date limits.
    /// </summary>
    private readonly long[]? _idDokumentow;
    private readonly CustomGrid.CustomDataGridView _gridDokumenty;
    private readonly CustomGrid.CustomDataGridView _gridPozycje;
    /// <summary>
    /// Null until the first successful search; Zaznacz, Zaznaczone, Podsumuj and DrukujListe each
    /// handle that case.
    /// </summary>
    private DataTable? _dokumenty;
    /// <summary>
    /// True while a new table is being bound, so the burst of SelectionChanged events during
    /// binding does not start the timer; Szukaj calls PokazPozycje itself afterwards.
    /// </summary>
    private bool _ladowanie;

    private readonly CustomGrid.Filtr _filtr = new() { Dock = DockStyle.Fill };
    private readonly DateTimePicker _od = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 110 };
    private readonly DateTimePicker _do = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 110 };
    private readonly RadioButton _wszystkie = new() { Text = "Wszystkie", AutoSize = true, Checked = true };
    private readonly RadioButton _zaplacone = new() { Text = "Zapłacone", AutoSize = true };
    private readonly RadioButton _niezaplacone = new() { Text = "Niezapłacone", AutoSize = true };
    private readonly Label _podsumowanie = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
    private readonly System.Windows.Forms.Timer _opoznieniePozycji = new() { Interval = 150 };
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, SplitterWidth = 6 };
    /// <summary>
    /// Maps payment-form symbols to names and is filled on Load; until then FormatujDokument shows
    /// raw symbols.
    /// </summary>
    private Dictionary<string, string> _formyPlatnosci = new();

    /// <summary>Identyfikator dokumentu wybranego w trybie wyboru.</summary>
    public long WybraneId { get; private set; }

    /// <param name="trybWyboru">Okno wyboru dokumentu (przycisk „Wybierz”, dwuklik, Enter).</param>
    /// <param name="ostatniePiecLat">Od razu lista z ostatnich pięciu lat.</param>
    /// <param name="idDokumentow">Tylko wskazane dokumenty (np. wystawione do rezerwacji), wyszukane od razu.</param>
    public FormDokumenty(Kontekst k, bool trybWyboru, bool ostatniePiecLat, long[]? idDokumentow = null)
    {
        _k = k;
        _trybWyboru = trybWyboru;
        _idDokumentow = idDokumentow;
        Ui.UstawFormularz(this, trybWyboru ? "Wybierz dokument sprzedaży" : "Dokumenty sprzedaży", new Size(1150, 720));

        _gridDokumenty = Gridy.Nowy("grdDokumenty", "Dokumenty sprzedaży",
            new Kol("zaznacz", "", 28), new Kol("id", "Id", 60),
            new Kol("typ_symbol", "Typ", 45), new Kol("sdow", "Numer", 110), new Kol("data", "Data", 85, "yyyy-MM-dd"),
            new Kol("datasp", "Data sprzedaży", 85, "yyyy-MM-dd", false), new Kol("kod", "Kod", 55),
            new Kol("platnik", "Płatnik", 210), new Kol("k_miasto", "Miasto", 110), new Kol("k_nip", "NIP", 100),
            new Kol("kwota", "Kwota", 85, "N2"), new Kol("zaplata", "Zapłata", 85, "N2"),
            new Kol("dozaplaty", "Do zapłaty", 85, "N2"), new Kol("spzaplaty", "Forma płatności", 110),
            new Kol("termin", "Termin płatności", 95, "yyyy-MM-dd", false), new Kol("prac", "Prac.", 45),
            new Kol("nrorig", "Nr oryginału", 100, "", false), new Kol("dokument", "Dokument", 100, "", false),
            new Kol("k_ulica", "Ulica", 150, "", false), new Kol("k_kodpocz", "Kod pocztowy", 70, "", false),
            new Kol("k_grupa", "Grupa", 60, "", false), new Kol("dopisy1", "Dopisy", 200, "", false));
        // The grid must be editable for the checkbox to toggle, and Szukaj then makes every other
        // column read-only.
        _gridDokumenty.ReadOnly = false;

        _gridPozycje = Gridy.Nowy("grdDokumentyPozycje", "Pozycje dokumentu",
            new Kol("ind_typ", "Indeks", 65), new Kol("usluga", "Opis", 220), new Kol("nazwa", "Usługa (słownik)", 170),
            new Kol("ilosc", "Ilość", 65, "N3"), new Kol("jm", "J.m.", 40), new Kol("cena", "Cena", 80, "N2"),
            new Kol("upust", "Upust %", 55, "N2"), new Kol("wartosc", "Wartość", 90, "N2"),
            new Kol("vat", "VAT", 40), new Kol("pkwiu", "PKWiU", 70, "", false), new Kol("grupa", "Grupa", 55, "", false));

        _split.Panel1.Controls.Add(_gridDokumenty);
        _split.Panel2.Controls.Add(_gridPozycje);
        // Podział ustawiany po nadaniu rozmiaru – przy zerowej szerokości SplitterDistance rzuca wyjątek.
        Load += (_, _) => _split.SplitterDistance = Math.Clamp((int)(_split.Width * 0.6), 100, Math.Max(100, _split.Width - 100));
        Controls.Add(_split);
        Controls.Add(BudujPanelFiltrow());
        Controls.Add(BudujPasekDolny());

        var menu = new ContextMenuStrip();
        menu.Items.Add("Zaznacz wszystkie", null, (_, _) => Zaznacz(_ => true));
        menu.Items.Add("Odznacz wszystkie", null, (_, _) => Zaznacz(_ => false));
        menu.Items.Add("Odwróć zaznaczenie", null, (_, _) => Zaznacz(v => !v));
        if (!trybWyboru)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Faktura zbiorcza do zaznaczonych dokumentów…", null, (_, _) => FakturaZbiorcza());
            menu.Items.Add("Drukuj listę dokumentów…", null, (_, _) => DrukujListe());
            menu.Items.Add(new ToolStripSeparator());
            // Either right 5 or right 6 enables the item, and ZmienRodzaj narrows the choice of
            // types when only right 6 is held.
            menu.Items.Add("Zmień rodzaj dokumentu…", null, (_, _) => ZmienRodzaj()).Enabled = Prawo(5) || Prawo(6);
            menu.Items.Add("Zmień płatnika…", null, (_, _) => ZmienPlatnika()).Enabled = Prawo(7);
            menu.Items.Add("Paragon fiskalny do dokumentu…", null, (_, _) => ParagonFiskalny()).Enabled = Prawo(9);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Wzór wydruku dla tego rodzaju dokumentu…", null, (_, _) =>
            {
                // Opens the print-template editor for the current row's document type symbol, and
                // does nothing when no row is current.
                if (Biezacy is { } r) Ui.Bezpiecznie(this, () => WydrukiDokumentow.OtworzEdytorDlaSymbolu(this, _k, r["typ_symbol"]?.ToString() ?? ""), "Edytor wydruków");
            });
        }
        _gridDokumenty.ContextMenuStrip = menu;

        // Stop followed by Start restarts the 150 ms countdown, so quick scrolling through rows
        // reads the items only for the row where the cursor stops.
        _gridDokumenty.SelectionChanged += (_, _) =>
        {
            // Pozycje czytane dopiero, gdy kursor zatrzyma się na wierszu.
            if (!_ladowanie) { _opoznieniePozycji.Stop(); _opoznieniePozycji.Start(); }
        };
        // The timer stops first, so each pause loads the items once instead of repeating every 150
        // ms.
        _opoznieniePozycji.Tick += (_, _) => { _opoznieniePozycji.Stop(); PokazPozycje(); };
        _gridDokumenty.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Commits the checkbox edit straight away, so CellValueChanged fires and the totals
            // update on the click itself rather than when the cell is left.
            if (_gridDokumenty.IsCurrentCellDirty) _gridDokumenty.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _gridDokumenty.CellValueChanged += (_, e) =>
        {
            // Only changes in the selection column recalculate the totals.
            if (e.ColumnIndex >= 0 && _gridDokumenty.Columns[e.ColumnIndex].DataPropertyName == "zaznacz") Podsumuj();
        };
        _gridDokumenty.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // Outside selection mode, a double-click prints the document.
            if (_trybWyboru) Wybierz();
            else Drukuj();
        };
        _gridDokumenty.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _trybWyboru) { Wybierz(); e.Handled = true; }
            // Space toggles the selection on the data row directly. Because "is not true" treats
            // both false and DBNull as unchecked, either becomes true.
            if (e.KeyCode == Keys.Space && _gridDokumenty.CurrentRow?.DataBoundItem is DataRowView drv)
            {
                drv.Row["zaznacz"] = drv.Row["zaznacz"] is not true;
                Podsumuj();
                e.Handled = true;
            }
        };
        _gridDokumenty.CellFormatting += FormatujDokument;
        _filtr.Szukaj += (_, _) => Szukaj();
        _od.Value = DateTime.Today;
        _do.Value = DateTime.Today;
        // With ostatniePiecLat, the start date moves five years back, while the end date stays
        // today.
        if (ostatniePiecLat) _od.Value = DateTime.Today.AddYears(-5);
        Load += (_, _) =>
        {
            Ui.Bezpiecznie(this, () =>
            {
                _formyPlatnosci = _k.Parametry.FormyPlatnosci();
                _filtr.AddColumns(_k.Dokumenty.KolumnyFiltra().Select(x => new CustomGrid.Kolumna(x.Naglowek, x.Sql)).ToArray());
            }, "Przygotowanie filtra");
            // Without the five-year option or an id list, no query runs until the user searches.
            if (ostatniePiecLat || _idDokumentow != null) Szukaj();
        };
    }

    /// <summary>Uprawnienie pracownika z perm_prac (4–9: usuwanie, zmiana rodzaju, paragon→faktura,
    /// zmiana odbiorcy, storno, paragon fiskalny); brak zalogowanego pracownika nie ogranicza.</summary>
    private bool Prawo(int n) => _k.Pracownik == null || _k.Pracownik.Uprawnienie(n) == '1';

    private Control BudujPanelFiltrow()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 136, ColumnCount = 3, RowCount = 1,
            BackColor = Ui.TloPaska, Padding = new Padding(6, 4, 6, 4),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));

        var grFiltr = new GroupBox { Text = "Filtr", Dock = DockStyle.Fill };
        grFiltr.Controls.Add(_filtr);
        panel.Controls.Add(grFiltr, 0, 0);

        var grOkres = new GroupBox { Text = "Okres i status", Dock = DockStyle.Fill };
        var okres = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        okres.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30f));
        okres.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        okres.Controls.Add(new Label { Text = "od:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
        okres.Controls.Add(_od, 1, 0);
        okres.Controls.Add(new Label { Text = "do:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
        okres.Controls.Add(_do, 1, 1);
        var statusy = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        statusy.Controls.AddRange([_wszystkie, _zaplacone, _niezaplacone]);
        okres.Controls.Add(statusy, 0, 2);
        okres.SetColumnSpan(statusy, 2);
        grOkres.Controls.Add(okres);
        panel.Controls.Add(grOkres, 1, 0);

        var przyciski = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(4, 8, 0, 0) };
        var btnSzukaj = Ui.PrzyciskGlowny("Szukaj", (_, _) => Szukaj(), 120);
        przyciski.Controls.Add(btnSzukaj);
        przyciski.Controls.Add(Ui.Przycisk("Dziś", (_, _) => { _od.Value = _do.Value = DateTime.Today; Szukaj(); }, 120));
        przyciski.Controls.Add(Ui.Przycisk("Bieżący miesiąc", (_, _) =>
        {
            _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The last day of the current month: on any day in January, 1 February minus one day
            // gives 31 January.
            _do.Value = _od.Value.AddMonths(1).AddDays(-1);
            Szukaj();
        }, 120));
        panel.Controls.Add(przyciski, 2, 0);
        // Pressing Enter anywhere on the form that does not consume the key starts a search.
        AcceptButton = btnSzukaj;
        return panel;
    }

    private Control BudujPasekDolny()
    {
        var pasek = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 2, Padding = new Padding(8, 4, 8, 4) };
        pasek.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pasek.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pasek.Controls.Add(_podsumowanie, 0, 0);
        var przyciski = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        przyciski.Controls.Add(Ui.Przycisk("Zamknij", (_, _) => Close(), 100));
        if (_trybWyboru)
            przyciski.Controls.Add(Ui.PrzyciskGlowny("Wybierz", (_, _) => Wybierz(), 110));
        else
        {
            var btnUsun = Ui.Przycisk("Usuń", (_, _) => Usun(), 80);
            var btnStorno = Ui.Przycisk("Storno", (_, _) => Storno(), 90);
            // Deleting needs right 4 and storno needs right 8, while correction and printing are
            // not gated.
            btnUsun.Enabled = Prawo(4);
            btnStorno.Enabled = Prawo(8);
            przyciski.Controls.Add(btnUsun);
            przyciski.Controls.Add(btnStorno);
            przyciski.Controls.Add(Ui.Przycisk("Korekta…", (_, _) => Korekta(), 100));
            przyciski.Controls.Add(Ui.PrzyciskGlowny("Drukuj", (_, _) => Drukuj(), 100));
        }
        pasek.Controls.Add(przyciski, 1, 0);
        return pasek;
    }

    private StatusZaplaty Status => _zaplacone.Checked ? StatusZaplaty.Zaplacone : _niezaplacone.Checked ? StatusZaplaty.Niezaplacone : StatusZaplaty.Wszystkie;

    private void Szukaj()
    {
        // A reversed date range is rejected before any query runs.
        if (_do.Value.Date < _od.Value.Date) { Ui.Uwaga(this, "Data końcowa jest wcześniejsza niż początkowa."); return; }
        string warunek;
        // Reading the filter condition can throw on invalid filter input, and that case is
        // reported as a warning instead of being queried.
        try { warunek = _filtr.WarunekSql; }
        catch (Exception ex) { Ui.Uwaga(this, "Nieprawidłowy warunek filtra: " + ex.Message); return; }
        var od = _od.Value.Date;
        var @do = _do.Value.Date;
        // Dokumenty wskazane przez wywołującego: tylko one, bez ograniczenia dat.
        if (_idDokumentow != null)
        {
            // An empty id array becomes "IN (0)" to keep the SQL valid. For example, ids {5, 9}
            // with filter "x" produce "(x) AND d.id IN (5,9)", while an empty or "1=1" filter
            // leaves only the id condition.
            var ids = "d.id IN (" + (_idDokumentow.Length > 0 ? string.Join(",", _idDokumentow) : "0") + ")";
            warunek = string.IsNullOrWhiteSpace(warunek) || warunek.Trim() == "1=1" ? ids : $"({warunek}) AND {ids}";
            // The wide date bounds mean the date range excludes none of the listed documents.
            od = new DateTime(1900, 1, 1);
            @do = new DateTime(2999, 12, 31);
        }
        var dt = Ui.Bezpiecznie(this, () => _k.Dokumenty.Lista(warunek, od, @do, Status), "Wyszukiwanie dokumentów");
        if (dt == null) return;
        // Pole wyboru pod Mono pokazuje i przełącza tylko wartości bool (int 1 widzi jako puste).
        dt.Columns.Remove("zaznacz");
        // The default of false makes every loaded row start unselected.
        dt.Columns.Add(new DataColumn("zaznacz", typeof(bool)) { DefaultValue = false });
        // Rebinding inside the _ladowanie window keeps the items timer from starting.
        _ladowanie = true;
        _dokumenty = dt;
        _gridDokumenty.DataSource = dt;
        // Edytowalna jest tylko kolumna zaznaczenia.
        foreach (DataGridViewColumn c in _gridDokumenty.Columns) c.ReadOnly = c.DataPropertyName != "zaznacz";
        _ladowanie = false;
        _gridDokumenty.PrintHeader = $"Dokumenty sprzedaży {_od.Value:yyyy-MM-dd} – {_do.Value:yyyy-MM-dd}";
        // Reaching the repository row limit means the list may be cut off, so the user is told to
        // narrow the filter.
        if (dt.Rows.Count >= DokumentyRepo.LimitWierszy)
            Ui.Uwaga(this, $"Warunek zbyt ogólny – ograniczono liczbę wierszy do {DokumentyRepo.LimitWierszy}.");
        Podsumuj();
        // Called directly because the timer was suppressed while binding.
        PokazPozycje();
        _gridDokumenty.Focus();
    }

    private DataRow? Biezacy => (_gridDokumenty.CurrentRow?.DataBoundItem as DataRowView)?.Row;

    private void PokazPozycje()
    {
        var r = Biezacy;
        // With no current row, the items grid is emptied; if a read fails further down, the
        // previous document's items stay shown.
        if (r == null) { _gridPozycje.DataSource = null; return; }
        var id = Convert.ToInt64(r["id"]);
        var dt = Ui.Bezpiecznie(this, () => _k.Dokumenty.Pozycje(id), "Odczyt pozycji dokumentu");
        if (dt == null) return;
        _gridPozycje.DataSource = dt;
        _gridPozycje.PrintHeader = $"Pozycje dokumentu {r["sdow"]}".Trim();
    }

    /// <summary>
    /// Deleted rows are skipped, and the result is empty before the first search.
    /// </summary>
    private IEnumerable<DataRow> Zaznaczone() => _dokumenty?.Rows.Cast<DataRow>()
        .Where(r => r.RowState != DataRowState.Deleted && r["zaznacz"] is true) ?? [];

    private void Zaznacz(Func<bool, bool> zmiana)
    {
        if (_dokumenty == null) return;
        // Ends any pending checkbox edit first, so it does not conflict with the values set below.
        _gridDokumenty.EndEdit();
        foreach (DataRow r in _dokumenty.Rows) r["zaznacz"] = zmiana(r["zaznacz"] is true);
        Podsumuj();
    }

    private void Podsumuj()
    {
        // DBNull amounts count as zero.
        decimal Suma(IEnumerable<DataRow> rr, string kol) => rr.Sum(r => r[kol] is DBNull ? 0m : Convert.ToDecimal(r[kol]));
        if (_dokumenty == null) { _podsumowanie.Text = ""; return; }
        var wszystkie = _dokumenty.Rows.Cast<DataRow>().ToList();
        var zaz = Zaznaczone().ToList();
        // The first part sums the whole list, and the selection part is appended only when at
        // least one row is marked.
        _podsumowanie.Text = $"Dokumentów: {wszystkie.Count}   •   kwota {Ui.Kwota(Suma(wszystkie, "kwota"))}   •   zapłacono {Ui.Kwota(Suma(wszystkie, "zaplata"))}   •   do zapłaty {Ui.Kwota(Suma(wszystkie, "dozaplaty"))}" +
            (zaz.Count > 0 ? $"      |   zaznaczonych: {zaz.Count} na kwotę {Ui.Kwota(Suma(zaz, "kwota"))}" : "");
    }

    /// <summary>Forma płatności jako symbol i nazwa, daty z 1900 puste, niezapłacone na czerwono.</summary>
    private void FormatujDokument(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var kol = _gridDokumenty.Columns[e.ColumnIndex].DataPropertyName;
        if (kol == "spzaplaty" && e.Value is string symbol && _formyPlatnosci.TryGetValue(symbol.Trim(), out var nazwa))
        {
            e.Value = symbol.Trim() + " – " + nazwa;
            e.FormattingApplied = true;
        }
        // Dates in or before 1900 are shown blank.
        if (kol is "data" or "termin" or "datasp" && e.Value is DateTime d && d.Year <= 1900)
        {
            e.Value = "";
            e.FormattingApplied = true;
        }
        // Any non-zero remaining amount, including a negative one, colours the whole row red.
        if (_gridDokumenty.Rows[e.RowIndex].DataBoundItem is DataRowView drv && drv["dozaplaty"] is decimal reszta && reszta != 0)
            e.CellStyle.ForeColor = Color.Firebrick;
    }

    private void Wybierz()
    {
        if (Biezacy is not { } r) { Ui.Uwaga(this, "Najpierw wyszukaj i wskaż dokument."); return; }
        WybraneId = Convert.ToInt64(r["id"]);
        DialogResult = DialogResult.OK;
        Close();
    }

    private long? BiezaceId()
    {
        // Warns and returns null when no row is current, so callers just return.
        if (Biezacy is not { } r) { Ui.Uwaga(this, "Wybierz dokument."); return null; }
        return Convert.ToInt64(r["id"]);
    }

    private string NumerBiezacego => Biezacy?["sdow"]?.ToString()?.Trim() ?? "";

    private void Drukuj()
    {
        if (BiezaceId() is not { } id) return;
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokument(this, _k, id, _formyPlatnosci), "Wydruk dokumentu");
    }

    private void DrukujListe()
    {
        if (_dokumenty == null) { Ui.Uwaga(this, "Najpierw wyszukaj dokumenty."); return; }
        var zaz = Zaznaczone().ToList();
        // Zaznaczone dokumenty, a bez zaznaczenia – cała lista.
        var wiersze = zaz.Count > 0 ? zaz : _dokumenty.Rows.Cast<DataRow>().ToList();
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujListe(this, _k, wiersze,
            $"{_od.Value:yyyy-MM-dd} – {_do.Value:yyyy-MM-dd}", _filtr.WarunekTekstowy), "Wydruk listy dokumentów");
    }

    /// <summary>Korekta: okno rachunku z pozycjami dokumentu korygowanego.</summary>
    private void Korekta()
    {
        // Biezacy supplies the date and payer, and BiezaceId is still called so that a missing row
        // produces its warning.
        if (Biezacy is not { } r || BiezaceId() is not { } id) return;
        var pozycje = Ui.Bezpiecznie(this, () => _k.Korekty.PozycjeDoKorekty(id), "Odczyt pozycji dokumentu");
        if (pozycje == null) return;
        if (pozycje.Count == 0) { Ui.Uwaga(this, "Dokument nie ma pozycji do korekty."); return; }
        var data = r["data"] is DateTime d ? d : DateTime.Today;
        // A document without a payer code opens the bill form with payer 0.
        using var form = new FormRachunek(_k, TrybRachunku.ZaUslugi, r["kod"] is DBNull ? 0 : Convert.ToInt64(r["kod"]))
        {
            Korekta = new FormRachunek.DaneKorekty(NumerBiezacego, data, pozycje),
        };
        if (form.ShowDialog(this) == DialogResult.OK) Szukaj();
    }

    /// <summary>Pytanie o korektę kasy, gdy do dokumentu wpłacono gotówkę; null – rezygnacja.</summary>
    private bool? KorygujKase(long id)
    {
        var gotowka = Ui.Bezpiecznie(this, () => _k.Korekty.GotowkaDoDokumentu(id), "Odczyt danych");
        // When no cash was paid to the document, no question is asked and the correction goes
        // ahead without a cash refund.
        if (gotowka.Kwota == 0) return false;
        var w = MessageBox.Show(this, $"Do dokumentu wpłacono gotówką {Ui.Kwota(gotowka.Kwota)} zł. Wystawić zwrot w raporcie kasowym?",
            "Korekta kasy", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        // Cancel gives null, which callers treat as aborting the whole operation; Yes gives true
        // and No gives false.
        return w == DialogResult.Cancel ? null : w == DialogResult.Yes;
    }

    private void PokazKorekteKasy(DokumentKasowy? dk)
    {
        if (dk == null) return;
        Ui.Info(this, $"Wystawiono dokument kasowy {dk.Nr} na {Ui.Kwota(dk.Kwota)} zł.");
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokumentKasowy(this, _k, dk.Id, _formyPlatnosci), "Wydruk dokumentu kasowego");
    }

    private void Storno()
    {
        if (BiezaceId() is not { } id) return;
        if (!Ui.Pytanie(this, $"Czy jesteś pewien, że chcesz wystornować dokument {NumerBiezacego}?", "Uwaga")) return;
        // Cancelling the cash question aborts the storno before anything is written.
        if (KorygujKase(id) is not { } kasa) return;
        (long Id, string Numer, DokumentKasowy? Korekta) wynik = default;
        // When the guarded block fails, no success message is shown and the list is not reloaded.
        if (!Ui.Bezpiecznie(this, () =>
        {
            wynik = _k.Korekty.Storno(id, _k.IdPracownika, kasa);
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Storno {NumerBiezacego}: {wynik.Numer}|net");
        }, "Storno dokumentu")) return;
        Ui.Info(this, "Wystawiono dokument " + wynik.Numer + ".");
        PokazKorekteKasy(wynik.Korekta);
        Szukaj();
    }

    private void Usun()
    {
        if (BiezaceId() is not { } id) return;
        // The number is taken before deletion, so the prompt and the journal entry use the same
        // value.
        var numer = NumerBiezacego;
        if (!Ui.Pytanie(this, $"Czy jesteś pewien, że chcesz skasować dokument {numer}?", "Uwaga")) return;
        if (KorygujKase(id) is not { } kasa) return;
        DokumentKasowy? korekta = null;
        if (!Ui.Bezpiecznie(this, () =>
        {
            korekta = _k.Korekty.Usun(id, _k.IdPracownika, kasa);
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Usunięcie dokumentu {numer}|net");
        }, "Usunięcie dokumentu")) return;
        PokazKorekteKasy(korekta);
        Szukaj();
    }

    /// <summary>Zmiana rodzaju (np. paragonu na fakturę) z nowym numerem i płatnikiem. Samo uprawnienie
    /// „paragon → faktura” pozwala tylko na rodzaj faktury z parametrów.</summary>
    private void ZmienRodzaj()
    {
        if (Biezacy is not { } r || BiezaceId() is not { } id) return;
        var rodzaje = Ui.Bezpiecznie(this, () => _k.Rachunki.Repo.RodzajeDokumentow(), "Odczyt danych");
        // Falls back to "FV" when the symbol cannot be read.
        var symbolFaktury = Ui.Bezpiecznie(this, () => _k.Dokumenty.SymbolFakturyDoParagonu(), "Odczyt danych") ?? "FV";
        if (rodzaje == null) return;
        // With only right 6, the only type offered is the configured invoice type.
        if (!Prawo(5)) rodzaje = rodzaje.Where(x => x.Symbol == symbolFaktury).ToList();
        // Rodzaj faktury z parametrów na początku listy – wybierany domyślnie.
        rodzaje = rodzaje.OrderBy(x => x.Symbol == symbolFaktury ? 0 : 1).ToList();
        var rodzaj = FormyPomocniczeWybor.Wybierz(this, "Zmiana rodzaju dokumentu " + NumerBiezacego, "Nowy rodzaj:", rodzaje);
        if (rodzaj == null) return;
        // The current payer is kept unless the user chooses a new one below.
        var platnikId = r["kod"] is DBNull ? 0 : Convert.ToInt64(r["kod"]);
        if (Ui.Pytanie(this, "Zmienić też płatnika dokumentu?", "Zmiana rodzaju dokumentu"))
        {
            // Closing the guest picker without a choice cancels the whole type change.
            if (FormGoscie.Wybierz(this, _k) is not { } gosc) return;
            platnikId = gosc.Id;
        }
        var numer = NumerBiezacego;
        string? nowy = Ui.Bezpiecznie(this, () =>
        {
            var n = _k.Dokumenty.ZmienRodzaj(id, rodzaj, platnikId);
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Zmiana dokumentu {numer} na {n}|net");
            return n;
        }, "Zmiana rodzaju dokumentu");
        // A null result means the change failed, and the error has already been handled by
        // Ui.Bezpiecznie.
        if (nowy == null) return;
        Ui.Info(this, "Dokument otrzymał numer " + nowy + ".");
        Szukaj();
    }

    private void ZmienPlatnika()
    {
        if (BiezaceId() is not { } id) return;
        if (FormGoscie.Wybierz(this, _k) is not { } gosc) return;
        if (!Ui.Pytanie(this, $"Zmienić płatnika dokumentu {NumerBiezacego} na: {gosc.NazwaPelna}?", "Zmiana płatnika")) return;
        // The list reloads only when the change succeeded.
        if (Ui.Bezpiecznie(this, () => _k.Dokumenty.ZmienPlatnika(id, gosc.Id), "Zmiana płatnika")) Szukaj();
    }

    /// <summary>Paragon fiskalny do istniejącego dokumentu (np. gdy nie wydrukował się przy wystawieniu).</summary>
    private void ParagonFiskalny()
    {
        if (BiezaceId() is not { } id) return;
        // Printing requires the fiscal printer to be enabled on this workstation.
        if (!_k.Fiskalna.Ustawienia.Wlaczona)
        {
            Ui.Uwaga(this, "Drukarka fiskalna nie jest włączona na tym stanowisku (Narzędzia › Drukarka fiskalna).");
            return;
        }
        if (!Ui.Pytanie(this, $"Wydrukować paragon fiskalny do dokumentu {NumerBiezacego}?", "Paragon fiskalny")) return;
        DrukFiskalny.Drukuj(this, _k, NumerBiezacego, () => _k.Fiskalna.ZDokumentu(id));
    }

    private void FakturaZbiorcza()
    {
        // Commits a checkbox still being edited, so the last click counts.
        _gridDokumenty.EndEdit();
        var zaznaczone = Zaznaczone().ToList();
        if (zaznaczone.Count == 0) { Ui.Uwaga(this, "Zaznacz dokumenty do złączenia w fakturę (kolumna z polem wyboru albo spacja)."); return; }
        var ids = zaznaczone.Select(r => Convert.ToInt64(r["id"])).ToList();
        // A null check result is mapped to an empty string, so null here means only that the call
        // failed, and any non-empty text is a validation message.
        var blad = Ui.Bezpiecznie(this, () => _k.Dokumenty.SprawdzDoFakturyZbiorczej(ids) ?? "", "Faktura zbiorcza");
        if (blad == null) return;
        if (blad.Length > 0) { Ui.Uwaga(this, blad, "Faktura zbiorcza"); return; }
        // The first selected document supplies the due date and payer for the collective invoice,
        // and the amount is the sum of all selected documents.
        var pierwszy = zaznaczone[0];
        using var f = new FormFakturaZbiorcza(_k, ids,
            string.Join(", ", zaznaczone.Select(r => r["sdow"].ToString()!.Trim())),
            zaznaczone.Sum(r => Convert.ToDecimal(r["kwota"])),
            DateTime.Today,
            pierwszy["termin"] is DateTime t ? t : DateTime.Today,
            Convert.ToInt64(pierwszy["kod"]));
        if (f.ShowDialog(this) == DialogResult.OK) Szukaj();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not among the form's controls, so it is disposed explicitly.
        if (disposing) _opoznieniePozycji.Dispose();
        base.Dispose(disposing);
    }
}
