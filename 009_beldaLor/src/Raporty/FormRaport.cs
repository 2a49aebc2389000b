/*
 * A generic report window that is shaped entirely by a DefinicjaRaportu: its option flags decide
 * which criteria controls are built and which parameters are collected, and its delegates supply
 * the data, the details, the extra summary and an optional action. The constructor builds the
 * criteria strip, the split area and the bottom bar, and the Load handler then fills the lists,
 * shows the first view, restores the saved layout and may run a search. Szukaj validates the
 * inputs, collects a ParametryRaportu, fetches a raw table into _dane and calls ZasilWidok.
 * ZasilWidok transforms, groups or sorts that table into the master grid, summarises it and calls
 * PokazSzczegoly, which fills the detail grid for the current row. Grids are created the first
 * time each view is shown and are cached by view index, and _ladowanie keeps selection events
 * quiet while a grid is being rebound.
 */
using System.Data;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Raporty;

/// <summary>Uniwersalne okno raportu sterowane przez <see cref="DefinicjaRaportu"/>.</summary>
public sealed class FormRaport : Form
{
    /// <summary>
    /// The context is passed to every data, detail, summary and action delegate of the definition,
    /// and the definition's flags and views drive all building and querying below.
    /// </summary>
    readonly Kontekst _k;
    readonly DefinicjaRaportu _d;
    /// <summary>
    /// Panel1 holds the master grid of the current view; Panel2 holds the detail title label and,
    /// when the view has one, the detail grid.
    /// </summary>
    readonly SplitContainer _split = new() { Dock = DockStyle.Fill, SplitterWidth = 6 };
    readonly Label _tytulSzczegolow = new() { Dock = DockStyle.Top, Height = 22, Padding = new Padding(6, 4, 0, 0), ForeColor = Akcent, Font = CzcionkaPogrubiona };
    readonly Label _podsumowanie = new()
    { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.DimGray, AutoEllipsis = true };
    readonly ToolTip _tip = new();
    /// <summary>
    /// Debounce for details: each selection change restarts this 150 ms timer, so moving quickly
    /// across many rows loads details once, after the selection stops.
    /// </summary>
    readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 150 };
    /// <summary>
    /// Master grids are keyed by view index and detail grids by the same index; both are created
    /// lazily in PokazWidok and reused when the user switches back to a view.
    /// </summary>
    readonly Dictionary<int, CustomDataGridView> _gridy = new();
    readonly Dictionary<int, CustomDataGridView> _gridySzczegolow = new();
    CustomDataGridView? _grid, _gridSzczegolow;
    /// <summary>
    /// Set by each grid's Enter handler; it can still point to a grid of a view that is no longer
    /// shown, which is why AktywnyGrid checks it against the current pair.
    /// </summary>
    CustomDataGridView? _ostatniGrid;
    Button? _btnUklad;

    // ---------------- kontrolki kryteriów ----------------
    readonly Filtr? _filtr;
    readonly DateTimePicker _od, _do;
    readonly CheckBox _wgDatySprzedazy = new() { Text = "wg daty sprzedaży", AutoSize = true };
    readonly ComboBox _widok = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 196 };
    readonly CheckedListBox _formy = Lista(), _rodzaje = Lista(), _magazyny = Lista();
    readonly ComboBox _pracownik = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    /// <summary>
    /// The defaults 0 and 999999 match the control limits, so the payer range spans the whole
    /// allowed span until the user narrows it.
    /// </summary>
    readonly NumericUpDown _platnikOd = Liczba(0, 999999), _platnikDo = Liczba(999999, 999999);
    /// <summary>
    /// The group bounds default to empty text and "ZZZZ", and they are passed to the parameters
    /// exactly as typed, without validation.
    /// </summary>
    readonly TextBox _grupaOd = new() { Width = 60, MaxLength = 4 }, _grupaDo = new() { Width = 60, MaxLength = 4, Text = "ZZZZ" };
    readonly TextBox _filia = new() { Width = 60, MaxLength = 10 };
    readonly CheckBox _sala = new() { Text = "sala", AutoSize = true };
    readonly CheckBox _wywozy = new() { Text = "wywozy", AutoSize = true };
    readonly CheckBox _odbiory = new() { Text = "odbiory", AutoSize = true };
    readonly ComboBox _imprezy = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    readonly CheckBox _upustyProc = new() { Text = "upusty procentowe", AutoSize = true, Checked = true };
    readonly CheckBox _zmianyCen = new() { Text = "zmiany cen", AutoSize = true, Checked = true };
    readonly CheckBox _niezerowe = new() { Text = "tylko niezerowe stany", AutoSize = true };
    readonly NumericUpDown _numer = Liczba(0, 99999999);

    /// <summary>
    /// Raw result of the last successful search; switching views rebuilds from it without querying
    /// again. _parametry holds the parameters of that same search, so headers and summaries
    /// describe the data shown rather than the controls' current state.
    /// </summary>
    DataTable? _dane;
    ParametryRaportu _parametry = new();
    /// <summary>
    /// True while a grid's DataSource is being replaced or the lists are being filled, which stops
    /// SelectionChanged from restarting the timer and stops the view combo from rebuilding.
    /// </summary>
    bool _ladowanie;

    /// <summary>
    /// True when any bit of the given flag is set in the definition's options.
    /// </summary>
    bool Ma(OpcjeRaportu o) => (_d.Opcje & o) != 0;

    /// <summary>
    /// A SelectedIndex of -1 (nothing chosen) falls back to the first view, so a definition must
    /// have at least one view.
    /// </summary>
    WidokRaportu Widok => _d.Widoki[Math.Max(0, _widok.SelectedIndex)];

    public FormRaport(Kontekst k, DefinicjaRaportu d)
    {
        // The filter and both date pickers are created here, before BudujPanelKryteriow places
        // them, because the panel builders only add existing controls.
        _k = k; _d = d;
        UstawFormularz(this, d.Tytul, new Size(1200, 760));
        if (Ma(OpcjeRaportu.Filtr))
            _filtr = new Filtr { Dock = DockStyle.Fill };
        // Only the Okres option gets date-and-time pickers; OkresDni, NaDzien and NumerRaportu use
        // date-only pickers.
        bool czas = Ma(OpcjeRaportu.Okres);
        _od = czas ? DataGodzina(140) : Data(140);
        _do = czas ? DataGodzina(140) : Data(140);

        foreach (var w in d.Widoki) _widok.Items.Add(w.Nazwa);
        // The index is set before the SelectedIndexChanged handler is attached below, so this
        // assignment does not call PokazWidok before the form is built.
        _widok.SelectedIndex = 0;
        _imprezy.Items.AddRange(new object[] { "wszystkie", "tylko imprezy", "bez imprez" });
        _imprezy.SelectedIndex = 0;

        // The title label is added first; PokazWidok later adds the detail grid and brings it to
        // the front so the fill-docked grid takes the space left under the top-docked label.
        _split.Panel2.Controls.Add(_tytulSzczegolow);
        // The fill-docked split is added before the top and bottom strips; WinForms docks
        // later-added controls first, so the strips keep their heights and the split fills the
        // rest.
        Controls.Add(_split);
        Controls.Add(BudujPanelKryteriow());
        Controls.Add(BudujPasekDolny());

        // The timer acts as a one-shot: it stops itself and then loads the details of the
        // now-current row.
        _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); PokazSzczegoly(); };

        _widok.SelectedIndexChanged += (_, _) => { if (!_ladowanie) PokazWidok(); };
        if (_filtr is not null)
            _filtr.Szukaj += (_, _) => Szukaj();
        // Without a definition default, the period runs from today 00:00 to today 23:59.
        var okres = d.OkresDomyslny?.Invoke() ?? (DateTime.Today, DateTime.Today.AddDays(1).AddMinutes(-1));
        _od.Value = okres.Item1; _do.Value = okres.Item2;

        Load += (_, _) =>
        {
            // Lists are filled before the first view is shown, and the layout is applied at Load
            // so the split already has real sizes for the splitter distance.
            Bezpiecznie(this, PrzygotujListy, "Przygotowanie raportu");
            PokazWidok();
            UstawUklad(WczytajUklad());
            if (d.SzukajPrzyOtwarciu)
                Szukaj();
        };
    }

    // ---------------- budowa ----------------
    static CheckedListBox Lista() => new()
    { CheckOnClick = true, IntegralHeight = false, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
    static NumericUpDown Liczba(decimal wartosc, decimal max = 999999) => new()
    { Minimum = 0, Maximum = max, Value = wartosc, Width = 80, TextAlign = HorizontalAlignment.Right };

    Control BudujPanelKryteriow()
    {
        // lista z przyciskami Wszystkie/Żaden pod spodem
        Control ListaZPrzyciskami(CheckedListBox l)
        {
            Panel p = new();
            FlowLayoutPanel row = new() { Dock = DockStyle.Bottom, Height = 24, Margin = Padding.Empty, Padding = Padding.Empty, WrapContents = false };
            LinkLabel wsz = new() { Text = "wszystkie", AutoSize = true, Margin = new Padding(0, 4, 6, 0) };
            LinkLabel nic = new() { Text = "żadne", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            // These links only change check marks; nothing is searched until the user asks for it.
            wsz.Click += (_, _) => { for (int i = 0; i < l.Items.Count; i++) l.SetItemChecked(i, true); };
            nic.Click += (_, _) => { for (int i = 0; i < l.Items.Count; i++) l.SetItemChecked(i, false); };
            row.Controls.AddRange(new Control[] { wsz, nic });
            p.Controls.Add(l); p.Controls.Add(row);
            return p;
        }

        // A single-row table whose columns are appended left to right by Dodaj, in this order:
        // filter, period, option groups, search column.
        TableLayoutPanel pasek = new()
        {
            Dock = DockStyle.Top, Height = 176, RowCount = 1,
            BackColor = TloPaska, Padding = new Padding(6, 4, 6, 4)
        };
        int kol = 0;
        FlowLayoutPanel opcje;
        // Grows ColumnCount by one and adds a matching column style, so each added control gets
        // the next column.
        void Dodaj(Control c, SizeType t, float w)
        {
            pasek.ColumnCount = kol + 1;
            pasek.ColumnStyles.Add(new ColumnStyle(t, w));
            pasek.Controls.Add(c, kol++, 0);
        }
        // Adds into the local opcje, which is assigned below; it may only be called after that
        // assignment.
        GroupBox Grupa(string tytul, int szer, Control zawartosc)
        {
            GroupBox g = new() { Text = tytul, Width = szer, Height = 162, Margin = new Padding(0, 0, 6, 0) };
            zawartosc.Dock = DockStyle.Fill;
            g.Controls.Add(zawartosc);
            opcje.Controls.Add(g);
            return g;
        }

        if (_filtr is not null)
        {
            GroupBox gf = new() { Text = "Filtr", Dock = DockStyle.Fill };
            gf.Controls.Add(_filtr);
            Dodaj(gf, SizeType.Percent, 50f);
        }

        // The period box appears for any date or number option; its caption prefers NaDzien, then
        // NumerRaportu, otherwise it shows the period caption.
        if (Ma(OpcjeRaportu.Okres) || Ma(OpcjeRaportu.OkresDni) || Ma(OpcjeRaportu.NaDzien) || Ma(OpcjeRaportu.NumerRaportu))
        {
            GroupBox gOkres = new() { Text = Ma(OpcjeRaportu.NaDzien) ? "Stan na" : Ma(OpcjeRaportu.NumerRaportu) ? "Raport" : "Okres", Dock = DockStyle.Fill };
            TableLayoutPanel gp = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
            gp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            gp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows are packed with a counter; for example NaDzien alone places the "dzień:" label
            // and _do in row 0 and never shows _od, because ZbierzParametry reads only _do in that
            // mode.
            int r = 0;
            if (Ma(OpcjeRaportu.NumerRaportu)) { gp.Controls.Add(Etykieta("nr:"), 0, r); gp.Controls.Add(_numer, 1, r++); }
            if (Ma(OpcjeRaportu.Okres) || Ma(OpcjeRaportu.OkresDni)) { gp.Controls.Add(Etykieta("od:"), 0, r); gp.Controls.Add(_od, 1, r++); }
            if (Ma(OpcjeRaportu.Okres) || Ma(OpcjeRaportu.OkresDni) || Ma(OpcjeRaportu.NaDzien)) { gp.Controls.Add(Etykieta(Ma(OpcjeRaportu.NaDzien) ? "dzień:" : "do:"), 0, r); gp.Controls.Add(_do, 1, r++); }
            // The sales-date check box goes into the next free row and spans both columns.
            if (Ma(OpcjeRaportu.WgDatySprzedazy))
            {
                gp.Controls.Add(_wgDatySprzedazy, 0, r);
                gp.SetColumnSpan(_wgDatySprzedazy, 2);
            }
            gOkres.Controls.Add(gp);
            Dodaj(gOkres, SizeType.Absolute, 200);
        }

        opcje = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = Padding.Empty, Margin = Padding.Empty };

        if (Ma(OpcjeRaportu.FormyPlatnosci)) Grupa("Formy płatności", 150, ListaZPrzyciskami(_formy));
        if (Ma(OpcjeRaportu.RodzajeDokumentow)) Grupa("Rodzaje dokumentów", 170, ListaZPrzyciskami(_rodzaje));
        if (Ma(OpcjeRaportu.Magazyny)) Grupa("Magazyny / punkty", 150, ListaZPrzyciskami(_magazyny));

        // reszta kryteriów – pionowa lista par etykieta/kontrolka
        TableLayoutPanel inne = new() { ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 2, 0, 0) };
        inne.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inne.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        void Para(string etykieta, params Control[] c)
        {
            // RowCount++ returns the old value, so each pair gets a fresh row index starting at 0,
            // and RowCount ends equal to the number of pairs.
            int r = inne.RowCount++;
            inne.Controls.Add(Etykieta(etykieta), 0, r);
            FlowLayoutPanel f = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            f.Controls.AddRange(c);
            inne.Controls.Add(f, 1, r);
        }
        if (Ma(OpcjeRaportu.Pracownik)) Para("Pracownik:", _pracownik);
        if (Ma(OpcjeRaportu.Platnik)) Para("Płatnik od:", _platnikOd, Etykieta("do:"), _platnikDo);
        if (Ma(OpcjeRaportu.Grupa)) Para("Grupa od:", _grupaOd, Etykieta("do:"), _grupaDo);
        if (Ma(OpcjeRaportu.RodzajWydania)) Para("Wydanie:", _sala, _wywozy, _odbiory);
        if (Ma(OpcjeRaportu.Imprezy)) Para("Dokumenty:", _imprezy);
        if (Ma(OpcjeRaportu.Upusty)) Para("Pokaż:", _upustyProc, _zmianyCen);
        if (Ma(OpcjeRaportu.TylkoNiezerowe)) Para("", _niezerowe);
        if (Ma(OpcjeRaportu.Filia)) Para("Filia:", _filia);
        // The criteria group is added only when at least one pair was placed.
        if (inne.RowCount > 0)
            Grupa("Kryteria", 340, inne).Width = Math.Max(300, 340);

        // The option column is added only if at least one group went into it; otherwise the search
        // column follows the period directly.
        if (opcje.Controls.Count > 0)
            Dodaj(opcje, SizeType.Percent, 50f);

        FlowLayoutPanel szukaj = new()
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(4, 2, 0, 0)
        };
        // With a single view the combo is never shown and stays on index 0.
        if (_d.Widoki.Count > 1)
        {
            szukaj.Controls.Add(new Label { Text = "Zestawienie:", AutoSize = true, Margin = new Padding(4, 2, 0, 0) });
            szukaj.Controls.Add(_widok);
        }
        // The button's caption depends on NumerRaportu; AcceptButton below makes Enter run the
        // search as well.
        Button btnSzukaj = PrzyciskGlowny(Ma(OpcjeRaportu.NumerRaportu) ? "Pokaż" : "Szukaj", (_, _) => Szukaj(), 196);
        szukaj.Controls.Add(btnSzukaj);
        // skróty okresu
        if (Ma(OpcjeRaportu.Okres) || Ma(OpcjeRaportu.OkresDni))
        {
            FlowLayoutPanel skroty = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            skroty.Controls.Add(Przycisk("Dziś", (_, _) => UstawOkres(DateTime.Today, DateTime.Today), 94));
            skroty.Controls.Add(Przycisk("Wczoraj", (_, _) => UstawOkres(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)), 94));
            szukaj.Controls.Add(skroty);
            // The first day of the month is taken once, when the panel is built. "Ten miesiąc"
            // covers that day up to the day before the next month's first day, and "Poprzedni"
            // covers the previous month's first day up to the day before this month's first day.
            DateTime pierwszy = new(DateTime.Today.Year, DateTime.Today.Month, 1);
            FlowLayoutPanel skroty2 = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            skroty2.Controls.Add(Przycisk("Ten miesiąc", (_, _) => UstawOkres(pierwszy, pierwszy.AddMonths(1).AddDays(-1)), 94));
            skroty2.Controls.Add(Przycisk("Poprzedni", (_, _) => UstawOkres(pierwszy.AddMonths(-1), pierwszy.AddDays(-1)), 94));
            szukaj.Controls.Add(skroty2);
        }
        Dodaj(szukaj, SizeType.Absolute, 212);

        AcceptButton = btnSzukaj;
        return pasek;
    }

    Control BudujPasekDolny()
    {
        // podsumowanie + przyciski
        TableLayoutPanel dol = new() { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 2, Padding = new Padding(8, 4, 8, 4) };
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        dol.Controls.Add(_podsumowanie, 0, 0);

        FlowLayoutPanel btns = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        btns.Controls.Add(Przycisk("Zamknij", (_, _) => Close(), 100));
        // Flips between stacked and side-by-side layouts; its caption is set by UstawUklad.
        _btnUklad = Przycisk("", (_, _) => UstawUklad(_split.Orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal), 150);
        btns.Controls.Add(_btnUklad);
        // Export and print act on whichever grid was last focused, falling back to the master
        // grid.
        var excel = Przycisk("Excel", (_, _) => AktywnyGrid()?.SaveGridToExcel(true), 80);
        var druk = Przycisk("Drukuj", (_, _) => AktywnyGrid()?.Drukuj(false), 80);
        _tip.SetToolTip(excel, "Eksport tabeli, która była ostatnio aktywna (zestawienie albo szczegóły)");
        _tip.SetToolTip(druk, "Wydruk tabeli, która była ostatnio aktywna (zestawienie albo szczegóły)");
        btns.Controls.Add(excel);
        btns.Controls.Add(druk);
        // An optional action from the definition gets the form, the context and freshly collected
        // parameters; when it returns true the search is rerun to refresh the data.
        if (_d.Akcja is (var nazwa, var rob))
            btns.Controls.Add(Przycisk(nazwa, (_, _) => Bezpiecznie(this, () => { if (rob(this, _k, ZbierzParametry())) Szukaj(); }, nazwa), 170));
        dol.Controls.Add(btns, 1, 0);
        _tip.SetToolTip(_podsumowanie, "");
        return dol;
    }

    /// <summary>Ostatnio używana tabela (zestawienie albo szczegóły) – do eksportu i wydruku.</summary>
    CustomDataGridView? AktywnyGrid() =>
        _ostatniGrid is not null && (ReferenceEquals(_ostatniGrid, _grid) || ReferenceEquals(_ostatniGrid, _gridSzczegolow))
            ? _ostatniGrid : _grid;

    /// <summary>
    /// Sets both dates and searches at once. With Okres the end is pushed to 23:59 of the end day,
    /// so "Wczoraj" becomes yesterday 00:00 to yesterday 23:59; date-only modes keep the plain end
    /// date.
    /// </summary>
    void UstawOkres(DateTime od, DateTime doDnia)
    {
        _od.Value = od.Date;
        _do.Value = Ma(OpcjeRaportu.Okres) ? doDnia.Date.AddDays(1).AddMinutes(-1) : doDnia.Date;
        Szukaj();
    }

    // ---------------- logika ----------------
    void PrzygotujListy()
    {
        // Filter columns come from the definition and are mapped to Kolumna objects built from
        // each entry's header and SQL text.
        if (_filtr is not null && _d.KolumnyFiltra is not null)
            _filtr.AddColumns(_d.KolumnyFiltra(_k).Select(x => new Kolumna(x.Naglowek, x.Sql)).ToArray());
        // Payment forms start checked, while document types (purchase types excluded) and
        // warehouses start unchecked.
        if (Ma(OpcjeRaportu.FormyPlatnosci))
            foreach (var f in _k.Parametry.FormyPlatnosci()) _formy.Items.Add(f, true);
        if (Ma(OpcjeRaportu.RodzajeDokumentow))
            foreach (var r in _k.Parametry.RodzajeDokumentow().Where(x => !x.Zakup)) _rodzaje.Items.Add(r, false);
        if (Ma(OpcjeRaportu.Magazyny))
            foreach (var m in _k.Parametry.Magazyny()) _magazyny.Items.Add(m, false);
        if (Ma(OpcjeRaportu.Pracownik))
        {
            // "dowolny" is a plain string at index 0, so ZbierzParametry's type test skips it and
            // leaves the employee bounds unset.
            _pracownik.Items.Add("dowolny");
            foreach (DataRow r in _k.Pracownicy.Lista().Rows)
                _pracownik.Items.Add(new PozycjaPracownika(r.Long("id"), $"{r.Long("id"),3} - {r.Str("nazwisko").Trim()} {r.Str("imie").Trim()}"));
            _pracownik.SelectedIndex = 0;
            // For this kind of report the logged-in employee is preselected, and the combo stays
            // editable only when that employee's Prawa equals "9".
            if (_d.TylkoZalogowany)
            {
                var p = _pracownik.Items.OfType<PozycjaPracownika>().FirstOrDefault(x => x.Id == _k.IdPracownika);
                if (p is not null) _pracownik.SelectedItem = p;
                _pracownik.Enabled = _k.Pracownik?.Prawa == "9";
            }
        }
        if (Ma(OpcjeRaportu.Filia))
        {
            // The branch comes from settings and can be changed only when the employee's
            // MozeWybieracFilie is true; a null employee leaves it locked.
            _filia.Text = _k.Ustawienia.Filia;
            _filia.Enabled = _k.Pracownik?.MozeWybieracFilie ?? false;
        }
        if (Ma(OpcjeRaportu.NumerRaportu))
            _numer.Value = Math.Clamp(_k.Raporty.NumerRaportuKasowego(), 0, _numer.Maximum);
    }

    /// <summary>
    /// Unique per source, view and role; for example view 1's detail grid of a source named X is
    /// named "rapX_1s".
    /// </summary>
    string NazwaGrida(int widok, bool szczegoly) => $"rap{_d.Zrodlo}_{widok}{(szczegoly ? "s" : "")}";

    void PokazWidok()
    {
        int nr = Math.Max(0, _widok.SelectedIndex);
        WidokRaportu w = Widok;
        // Handlers are attached only when a grid is created, so reusing a cached grid never
        // doubles them.
        if (!_gridy.TryGetValue(nr, out CustomDataGridView? g))
        {
            g = Gridy.Nowy(NazwaGrida(nr, false), _d.Tytul, w.Kolumny);
            g.CellFormatting += Formatuj;
            g.SelectionChanged += (_, _) => { if (!_ladowanie) { _opoznienie.Stop(); _opoznienie.Start(); } };
            g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _gridSzczegolow is not null) _gridSzczegolow.Focus(); };
            g.Enter += (_, _) => _ostatniGrid = g;
            _gridy[nr] = g;
        }

        // A grouped view uses its own detail columns or, failing that, those of the first
        // ungrouped view; an ungrouped view uses only its own.
        Kol[]? kolSzcz = w.Grupowany
            ? w.KolumnySzczegolow ?? _d.Widoki.FirstOrDefault(x => !x.Grupowany)?.Kolumny
            : w.KolumnySzczegolow;
        CustomDataGridView? gSz = null;
        // A detail grid exists only when columns are known, no Przeksztalc is set, and rows can be
        // found, either by grouping or through the Szczegoly delegate, which are the two paths
        // PokazSzczegoly uses.
        if (kolSzcz is not null && w.Przeksztalc is null && (w.Grupowany || w.Szczegoly is not null))
        {
            if (!_gridySzczegolow.TryGetValue(nr, out gSz))
            {
                gSz = Gridy.Nowy(NazwaGrida(nr, true), w.TytulSzczegolow, kolSzcz);
                gSz.CellFormatting += Formatuj;
                CustomDataGridView gsz = gSz;
                gSz.Enter += (_, _) => _ostatniGrid = gsz;
                _gridySzczegolow[nr] = gSz;
            }
        }

        // Layout is suspended around the swap so the panel does not lay out an empty intermediate
        // state.
        _split.Panel1.SuspendLayout();
        _split.Panel1.Controls.Clear();
        _split.Panel1.Controls.Add(g);
        _split.Panel1.ResumeLayout();

        _split.Panel2.SuspendLayout();
        // Only grids are removed, so the title label stays; the list is copied first so removal
        // does not change the sequence being walked.
        foreach (CustomDataGridView old in _split.Panel2.Controls.OfType<CustomDataGridView>().ToList())
            _split.Panel2.Controls.Remove(old);
        if (gSz is not null)
        {
            _split.Panel2.Controls.Add(gSz);
            gSz.BringToFront();
        }
        _split.Panel2.ResumeLayout();
        // Without details the lower panel is collapsed and the layout toggle is hidden, since it
        // would have nothing to arrange.
        _split.Panel2Collapsed = gSz is null;
        if (_btnUklad is not null)
            _btnUklad.Visible = gSz is not null;

        _grid = g;
        _gridSzczegolow = gSz;
        _tytulSzczegolow.Text = w.TytulSzczegolow;

        // If data was already loaded, the newly chosen view is rebuilt from the same raw table
        // with no new query.
        if (_dane is not null)
            ZasilWidok();
    }

    void ZasilWidok()
    {
        if (_grid is null || _dane is null) return;
        WidokRaportu w = Widok;
        // A Przeksztalc delegate takes precedence; otherwise a grouped view aggregates the raw
        // rows by its keys and aggregates, and an ungrouped view shows the raw table itself.
        DataTable wynik = w.Przeksztalc is not null
            ? w.Przeksztalc(_k, _dane)
            : w.Grupowany
                ? Agregacja.Grupuj(_dane,
                    w.Klucze.Select(k => (k.Nazwa, k.Wartosc, k.Typ)).ToArray(),
                    w.Agregaty)
                : _dane;
        if (w.Sortowanie is not null && wynik.Rows.Count > 0)
        {
            // The sort runs on a DataView copy; if the expression is rejected, the unsorted table
            // is shown.
            try { wynik = new DataView(wynik) { Sort = w.Sortowanie }.ToTable(); } catch { }
        }
        // Binding can change the selection; the flag stops that from starting the timer, and
        // details are loaded directly at the end instead.
        _ladowanie = true;
        _grid.DataSource = wynik;
        _ladowanie = false;
        _grid.PrintHeader = NaglowekWydruku(w.Nazwa);
        Podsumuj(wynik);
        PokazSzczegoly();
    }

    void PokazSzczegoly()
    {
        if (_gridSzczegolow is null || _grid is null || _dane is null) return;
        // The current row is read through its DataRowView; with no current row the detail grid is
        // cleared.
        DataRow? wybrany = (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;
        WidokRaportu w = Widok;
        if (wybrany is null) { _gridSzczegolow.DataSource = null; return; }
        DataTable? dane;
        // For grouped views the detail rows are the raw rows whose key values match the "_klucz"
        // column of the selected group row; otherwise the view's Szczegoly delegate is asked for
        // them. A null result leaves the previous details in place.
        if (w.Grupowany)
            dane = Agregacja.Wiersze(_dane, w.Klucze.Select(k => k.Wartosc).ToArray(), wybrany["_klucz"]?.ToString() ?? "");
        else
            dane = Bezpiecznie(this, () => w.Szczegoly!(_k, wybrany), "Odczyt szczegółów");
        if (dane is null) return;
        _gridSzczegolow.DataSource = dane;
        // Heading text: for grouped views, the selected row's key values joined with spaces and
        // empty ones skipped; otherwise the trimmed "sdow" column, else "id", else nothing.
        string nagl = w.Grupowany
            ? string.Join(" ", w.Klucze.Select(k => Tekst(wybrany[k.Nazwa])).Where(s => s.Length > 0))
            : wybrany.Table.Columns.Contains("sdow") ? wybrany.Str("sdow").Trim()
            : wybrany.Table.Columns.Contains("id") ? wybrany.Str("id") : "";
        _tytulSzczegolow.Text = $"{w.TytulSzczegolow}: {nagl}  ({dane.Rows.Count})";
        _gridSzczegolow.PrintHeader = $"{_d.Tytul} – {w.TytulSzczegolow.ToLowerInvariant()}: {nagl}";
    }

    /// <summary>
    /// A midnight DateTime shows only the date and any other time shows hours and minutes; decimals
    /// use two places with group separators in the current culture.
    /// </summary>
    static string Tekst(object? v) => v switch
    {
        null or DBNull => "",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd") : t.ToString("yyyy-MM-dd HH:mm"),
        decimal d => d.ToString("N2"),
        _ => v.ToString()!.Trim()
    };

    /// <summary>Daty sprzed 1901 roku puste, wartości przekroczone i ujemne na czerwono.</summary>
    void Formatuj(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Shared by master and detail grids. Header cells are skipped, and dates in year 1900 or
        // earlier are shown blank.
        if (sender is not DataGridView g || e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (e.Value is DateTime t && t.Year <= 1900) { e.Value = ""; e.FormattingApplied = true; return; }
        string pole = g.Columns[e.ColumnIndex].DataPropertyName;
        // wartości przekroczone – na czerwono; spadek poniżej minimum – oznaczony "TAK"
        if (pole is "pozostalo" or "rabat" or "ponizej_min" && e.Value is decimal or int)
        {
            if (Convert.ToDecimal(e.Value) != 0)
                e.CellStyle.ForeColor = Color.Firebrick;
            if (pole == "ponizej_min")
            {
                e.Value = Convert.ToInt32(e.Value) == 1 ? "TAK" : "";
                e.FormattingApplied = true;
            }
        }
        // ujemne stany i kwoty na czerwono
        if ((pole is "stan" or "kwota" or "wartosc") && e.Value is decimal ujemny && ujemny < 0)
            e.CellStyle.ForeColor = Color.Firebrick;
    }

    ParametryRaportu ZbierzParametry()
    {
        ParametryRaportu p = new();
        if (Ma(OpcjeRaportu.Okres))
        {
            // With Okres the start's seconds are cut and the end is pushed to the last second of
            // its minute; for example 08:15:42 becomes 08:15:00, and 17:30:10 becomes 17:30:59.
            p.Od = _od.Value.AddSeconds(-_od.Value.Second);
            p.Do = _do.Value.AddSeconds(59 - _do.Value.Second);
        }
        else if (Ma(OpcjeRaportu.OkresDni))
        {
            // Whole days: the end becomes 23:59:59 of the chosen end day.
            p.Od = _od.Value.Date;
            p.Do = _do.Value.Date.AddDays(1).AddSeconds(-1);
        }
        else if (Ma(OpcjeRaportu.NaDzien))
        {
            // Only the "dzień" picker counts here; both bounds cover that single day, from
            // 00:00:00 to 23:59:59.
            p.Od = _do.Value.Date;
            p.Do = _do.Value.Date.AddDays(1).AddSeconds(-1);
        }
        p.WgDatySprzedazy = Ma(OpcjeRaportu.WgDatySprzedazy) && _wgDatySprzedazy.Checked;
        if (_filtr is not null) p.WarunekFiltra = _filtr.WarunekSql;
        // When every form is checked the property is left as constructed, so a list is passed only
        // when the user excluded something.
        if (Ma(OpcjeRaportu.FormyPlatnosci) && _formy.CheckedItems.Count < _formy.Items.Count)
            p.FormyPlatnosci = _formy.CheckedItems.OfType<FormaPlatnosci>().Select(f => f.Symbol).ToList();
        if (Ma(OpcjeRaportu.RodzajeDokumentow))
            p.RodzajeDokumentow = _rodzaje.CheckedItems.OfType<RodzajDokumentu>().Select(r => r.Id).ToList();
        if (Ma(OpcjeRaportu.Magazyny))
            p.Magazyny = string.Concat(_magazyny.CheckedItems.OfType<Magazyn>().Select(m => m.Symbol));
        if (Ma(OpcjeRaportu.Pracownik) && _pracownik.SelectedItem is PozycjaPracownika pp)
            p.PracownikOd = p.PracownikDo = pp.Id;
        if (Ma(OpcjeRaportu.Platnik)) { p.PlatnikOd = (long)_platnikOd.Value; p.PlatnikDo = (long)_platnikDo.Value; }
        if (Ma(OpcjeRaportu.Grupa)) { p.GrupaOd = _grupaOd.Text; p.GrupaDo = _grupaDo.Text; }
        if (Ma(OpcjeRaportu.RodzajWydania))
            p.RodzajWydania = (_sala.Checked ? "S" : "") + (_wywozy.Checked ? "W" : "") + (_odbiory.Checked ? "O" : "");
        // The item position (0, 1, 2) is cast directly to FiltrImprez, so the items added in the
        // constructor must follow that enum's order.
        if (Ma(OpcjeRaportu.Imprezy)) p.Imprezy = (FiltrImprez)Math.Max(0, _imprezy.SelectedIndex);
        if (Ma(OpcjeRaportu.Upusty)) { p.UpustyProcentowe = _upustyProc.Checked; p.ZmianyCen = _zmianyCen.Checked; }
        // These two are collected whatever the option flags say, and the branch falls back to the
        // settings value when its control is not shown.
        p.TylkoNiezerowe = _niezerowe.Checked;
        p.NumerRaportu = (long)_numer.Value;
        p.Filie = Ma(OpcjeRaportu.Filia) ? _filia.Text : _k.Ustawienia.Filia;
        return p;
    }

    void Szukaj()
    {
        if ((Ma(OpcjeRaportu.Okres) || Ma(OpcjeRaportu.OkresDni)) && _do.Value < _od.Value)
        { Uwaga(this, "Data końcowa jest wcześniejsza niż początkowa."); return; }
        if (Ma(OpcjeRaportu.FormyPlatnosci) && _formy.Items.Count > 0 && _formy.CheckedItems.Count == 0)
        { Info(this, "Należy wybrać przynajmniej jedną formę płatności."); return; }
        ParametryRaportu p;
        // Any exception while collecting parameters, including one raised while reading the
        // filter's SQL condition, is reported as an invalid filter, and no search runs.
        try { p = ZbierzParametry(); }
        catch (Exception ex) { Uwaga(this, "Nieprawidłowy warunek filtra: " + ex.Message); return; }
        // A null result keeps the previous data and parameters unchanged; they are replaced only
        // after a successful read.
        DataTable? dane = Bezpiecznie(this, () => _d.Dane(_k, p), _d.Tytul);
        if (dane is null) return;
        _parametry = p;
        _dane = dane;
        ZasilWidok();
        // A row count at or above the repository limit is treated as a cut result and a warning is
        // shown; zero rows replaces the summary with an explicit message.
        if (dane.Rows.Count >= RaportyRepo.LimitWierszy)
            Uwaga(this, $"Zakres zbyt duży – ograniczono liczbę wierszy do {RaportyRepo.LimitWierszy}. Zawęź okres lub filtr.");
        else if (dane.Rows.Count == 0)
            _podsumowanie.Text = "Brak pozycji spełniających wybrane kryteria.";
        _grid?.Focus();
    }

    /// <summary>Krótki opis wybranego okresu – bez "0:00:00" i "23:59:59".</summary>
    string OpisOkresu()
    {
        // Uses the parameters of the last successful search, so the text matches the data shown
        // rather than the current pickers.
        ParametryRaportu p = _parametry;
        if (Ma(OpcjeRaportu.NumerRaportu))
            return $"nr {p.NumerRaportu}";
        if (Ma(OpcjeRaportu.NaDzien))
            return $"stan na {p.Do:yyyy-MM-dd}";
        if (!Ma(OpcjeRaportu.Okres) && !Ma(OpcjeRaportu.OkresDni)) return "";
        string fmt = Ma(OpcjeRaportu.Okres) ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd";
        return p.Od.ToString(fmt) + " – " + p.Do.ToString(fmt)
            + (p.WgDatySprzedazy ? " (wg daty sprzedaży)" : "");
    }

    /// <summary>Nagłówek wydruku – tytuł, widok, okres i użyte kryteria.</summary>
    string NaglowekWydruku(string widok)
    {
        string okres = OpisOkresu();
        List<string> kryteria = [];
        // An employee is named only when the parameters do not cover all employees; warehouses and
        // payment forms appear only when a selection was actually passed.
        if (!_parametry.CaliPracownicy && _pracownik.SelectedItem is PozycjaPracownika pp)
            kryteria.Add("pracownik " + pp.Opis.Trim());
        if (_parametry.Magazyny.Length > 0) kryteria.Add("magazyny " + _parametry.Magazyny);
        if (_parametry.FormyPlatnosci.Count > 0) kryteria.Add("formy płatności " + string.Join(",", _parametry.FormyPlatnosci));
        // The view name is included only when there are several views; the period and the criteria
        // are added only when not empty.
        return _d.Tytul + (_d.Widoki.Count > 1 ? " – " + widok : "")
            + (okres.Length > 0 ? ", " + okres : "")
            + (kryteria.Count > 0 ? " (" + string.Join("; ", kryteria) + ")" : "");
    }

    void Podsumuj(DataTable wynik)
    {
        // Sums only the view's Sumy columns present in the result, labelled by that column's
        // lower-cased header or by the field name, and formatted with Kwota.
        List<string> czesci = [$"Pozycji: {wynik.Rows.Count}"];
        foreach (string sum in Widok.Sumy.Where(wynik.Columns.Contains))
        {
            string etyk = Widok.Kolumny.FirstOrDefault(k => k.Pole == sum)?.Naglowek ?? sum;
            decimal s = wynik.Rows.Cast<DataRow>().Sum(r => r.Dec(sum));
            czesci.Add(etyk.ToLowerInvariant() + " " + Kwota(s));
        }
        string txt = string.Join("   •   ", czesci);
        // The definition's extra summary uses the raw data, not the grouped result, and is
        // appended after its own separator.
        if (_d.Podsumowanie is not null && _dane is not null)
        {
            string? dod = Bezpiecznie(this, () => _d.Podsumowanie(_k, _parametry, _dane), "Podsumowanie");
            if (!string.IsNullOrEmpty(dod)) txt += "      |   " + dod;
        }
        _podsumowanie.Text = txt;
        // The tooltip shows each part on its own line by replacing both separators with line
        // breaks.
        _tip.SetToolTip(_podsumowanie, txt.Replace("   •   ", "\n").Replace("      |   ", "\n"));
        // wydruk – te same informacje co na ekranie
        if (_grid is not null)
            _grid.PrintHeader = NaglowekWydruku(Widok.Nazwa) + "\n" + txt.Replace("      |   ", "   •   ");
    }

    // ---------------- ułożenie tabel ----------------
    static string PlikUkladu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "beldaLor", "raporty_uklad.txt");

    /// <summary>
    /// The layout is side by side only when the file holds exactly "obok"; a missing file, any
    /// other text, or a read error gives the stacked layout.
    /// </summary>
    static Orientation WczytajUklad()
    {
        try { return File.Exists(PlikUkladu) && File.ReadAllText(PlikUkladu).Trim() == "obok" ? Orientation.Vertical : Orientation.Horizontal; }
        catch { return Orientation.Horizontal; }
    }

    void UstawUklad(Orientation o)
    {
        _split.Orientation = o;
        int dl = o == Orientation.Vertical ? _split.Width : _split.Height;
        // The split goes at 55% of the width side by side or 60% of the height stacked, clamped so
        // each pane keeps 100 px; for example a width of 1000 gives 550. Sizes of 220 px or less
        // leave the distance unchanged.
        if (dl > 220) _split.SplitterDistance = Math.Clamp((int)(dl * (o == Orientation.Vertical ? 0.55 : 0.6)), 100, dl - 100);
        if (_btnUklad is not null)
            _btnUklad.Text = o == Orientation.Vertical ? "Tabele jedna pod drugą" : "Tabele obok siebie";
        // The choice is saved for later windows, and a failed write still leaves the new layout
        // applied.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PlikUkladu)!);
            File.WriteAllText(PlikUkladu, o == Orientation.Vertical ? "obok" : "pod");
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _opoznienie.Dispose();
            _tip.Dispose();
            // Grids of views not on screen have no parent, so the form would not dispose them with
            // its controls; the grid currently shown is disposed through the control tree instead.
            foreach (CustomDataGridView g in _gridy.Values.Concat(_gridySzczegolow.Values).Where(g => g.Parent is null))
                g.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// ToString returns Opis, so the combo displays it; record value equality matches items on both
    /// Id and Opis.
    /// </summary>
    sealed record PozycjaPracownika(long Id, string Opis)
    {
        public override string ToString() => Opis;
    }
}
