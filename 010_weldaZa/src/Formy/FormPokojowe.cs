/*
 * Provides a WinForms window for managing room-attendant work across four tabs: assigning rooms
 * for a chosen day, handling attendants' reports, work statistics with a cleaning log, and
 * attendant PINs and active status. Each tab reloads its own grid when selected, and every data
 * call goes through `_k.Pokojowe`, `_k.Pokoje` or `_k.Baza` wrapped in `Ui.Bezpiecznie`.
 * `_pokojowe` is the attendant list shared by the auto-assignment checklist, the assignment
 * context menu and the PIN tab. `WczytajOsoby` refills it and must run before the assignment menu
 * or `BiezacaOsoba` can see current people. After each change, the matching load method is called
 * again so the grid shows the stored state.
 */
using System.Data;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Centrum pokojowych: automatyczny przydział pokoi, załatwianie zgłoszeń oraz historia,
/// statystyki i rejestr pracy (czas = gdy pokojowa sama nacisnęła „Zaczynam”). PIN-y
/// pokojowych z tego samego rejestru służą do logowania w aplikacji.
/// </summary>
public sealed class FormPokojowe : Form
{
    /// <summary>
    /// Shared application context that supplies the repositories, the database and the current
    /// employee id (`IdPracownika`), which is recorded with assignments and closed reports.
    /// </summary>
    private readonly Kontekst _k;
    /// <summary>
    /// The day whose room assignments are shown and edited; every assignment action uses its
    /// `.Date`, so the time part is ignored.
    /// </summary>
    private readonly DateTimePicker _dzien = new()
        { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd  dddd", Width = 170 };
    /// <summary>
    /// A single table reused for the assignment grid; `WczytajPrzydzial` clears and refills it
    /// instead of creating a new one.
    /// </summary>
    private readonly DataTable _tPrzydzial = new();
    private readonly CustomDataGridView _gPrzydzial;
    /// <summary>
    /// Checklist of active attendants who take part in automatic assignment; its checks survive
    /// reloads through `WczytajOsoby`.
    /// </summary>
    private readonly CheckedListBox _doAuto = new() { CheckOnClick = true, Height = 110, Width = 220, IntegralHeight = false };
    private readonly Label _lblPodsumowanie = new() { AutoSize = true, Padding = new Padding(8, 8, 0, 0) };
    private readonly CheckBox _tylkoOtwarte = new() { Text = "tylko otwarte", Checked = true, AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
    private readonly CustomDataGridView _gZgloszenia;
    private readonly DateTimePicker _od = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
    private readonly DateTimePicker _do = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
    private readonly ComboBox _grupowanie = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly CustomDataGridView _gStatystyki;
    private readonly CustomDataGridView _gPraca;
    private readonly CustomDataGridView _gOsoby;
    /// <summary>
    /// Cached attendant list (active and inactive) from the last `WczytajOsoby`, used by the
    /// context menu, the checklist and `BiezacaOsoba`.
    /// </summary>
    private List<Pokojowa> _pokojowe = [];
    /// <summary>
    /// Set while `Load` sets `_dzien`, so the `ValueChanged` handler does not load assignments
    /// before `WczytajOsoby` has run.
    /// </summary>
    private bool _ladowanie;

    public FormPokojowe(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Pokojowe – przydział, zgłoszenia, praca", new Size(1150, 720), false);
        var tabs = new TabControl { Dock = DockStyle.Fill };

        // Column order matters: `WczytajPrzydzial` adds rows positionally in this exact order (id,
        // seven strings, then osob, kolejnosc, zgloszen).
        _tPrzydzial.Columns.Add("id", typeof(long));
        foreach (var c in new[] { "numer", "pietro", "opis", "godzina", "posprzatany", "pokojowa", "uwagi" })
            _tPrzydzial.Columns.Add(c, typeof(string));
        _tPrzydzial.Columns.Add("osob", typeof(int));
        _tPrzydzial.Columns.Add("kolejnosc", typeof(int));
        _tPrzydzial.Columns.Add("zgloszen", typeof(int));
        _gPrzydzial = Gridy.Nowy("grdPokojowePrzydzial", "Przydział pokoi",
            new Kol("numer", "Pokój", 60, ""), new Kol("pietro", "Piętro", 55, ""),
            new Kol("opis", "Stan na dzień", 160, ""), new Kol("godzina", "Przyjazd", 65, ""),
            new Kol("osob", "Osób", 45, ""), new Kol("posprzatany", "Posprzątany", 80, ""),
            new Kol("pokojowa", "Pokojowa", 170, ""), new Kol("kolejnosc", "Kolejność", 65, ""),
            new Kol("zgloszen", "Zgłoszenia", 70, ""), new Kol("uwagi", "Uwagi", 260, ""),
            new Kol("id", "Id", 50, "", false));
        _gPrzydzial.MultiSelect = true;
        var menuP = new ContextMenuStrip();
        // The menu is rebuilt each time it opens, so it lists the attendants active in the current
        // `_pokojowe` rather than those present when the form was built.
        menuP.Opening += (_, _) =>
        {
            menuP.Items.Clear();
            foreach (var p in _pokojowe.Where(p => p.Aktywna))
            {
                // `p` is the loop variable, so each item's closure captures its own attendant id.
                menuP.Items.Add($"Przydziel: {p.Nazwa}", null, (_, _) => PrzydzielZaznaczone(p.Id));
            }
            menuP.Items.Add(new ToolStripSeparator());
            // Id 0 is passed to `Przydziel` to remove the assignment of the selected rooms.
            menuP.Items.Add("Usuń przydział zaznaczonych", null, (_, _) => PrzydzielZaznaczone(0));
            menuP.Items.Add("Oznacz jako posprzątane", null, (_, _) => Posprzatane(true));
            menuP.Items.Add("Oznacz do sprzątania", null, (_, _) => Posprzatane(false));
        };
        _gPrzydzial.ContextMenuStrip = menuP;
        _gPrzydzial.CellFormatting += (_, e) =>
        {
            // Header cells (row -1) are skipped; `posprzatany` holds "tak" or "nie", so any other
            // value is coloured red like "nie".
            if (e.RowIndex < 0 || e.CellStyle == null) return;
            var kol = _gPrzydzial.Columns[e.ColumnIndex].Name;
            if (kol == "posprzatany" && e.Value is string s)
                e.CellStyle.ForeColor = s == "tak" ? Color.ForestGreen : Color.Firebrick;
            // Only descriptions starting with "wyjazd" or "przyjazd" are bolded, so departure and
            // arrival days stand out.
            if (kol == "opis" && e.Value is string o && (o.StartsWith("wyjazd") || o.StartsWith("przyjazd")))
                e.CellStyle.Font = Ui.CzcionkaPogrubiona;
        };

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, Width = 250, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(8), BackColor = Ui.TloPaska
        };
        panel.Controls.Add(new Label { Text = "Dzień:", AutoSize = true });
        panel.Controls.Add(_dzien);
        panel.Controls.Add(new Label
            { Text = "Przydział automatyczny – pokojowe w pracy:", AutoSize = true, MaximumSize = new Size(230, 0), Margin = new Padding(0, 14, 0, 2) });
        panel.Controls.Add(_doAuto);
        panel.Controls.Add(Ui.PrzyciskGlowny("Przydziel nieprzydzielone", (_, _) => Auto(false), 220));
        panel.Controls.Add(Ui.Przycisk("Przydziel wszystko od nowa", (_, _) => Auto(true), 220));
        panel.Controls.Add(Ui.Przycisk("Usuń przydział dnia", (_, _) => UsunDzien(), 220));
        panel.Controls.Add(new Label
        {
            Text = "Ręcznie: zaznacz pokoje w tabeli i wybierz pokojową pod prawym przyciskiem myszy.\n\n" +
                   "Bez przydziału każda pokojowa widzi w telefonie wszystkie pokoje.",
            AutoSize = true, MaximumSize = new Size(230, 0), ForeColor = Color.DimGray, Margin = new Padding(0, 14, 0, 0)
        });
        panel.Controls.Add(_lblPodsumowanie);
        var tPrzydzial = new TabPage("Przydział pokoi");
        tPrzydzial.Controls.Add(_gPrzydzial);
        tPrzydzial.Controls.Add(panel);
        // Changing the day reloads assignments unless the change came from `Load`.
        _dzien.ValueChanged += (_, _) => { if (!_ladowanie) WczytajPrzydzial(); };

        _gZgloszenia = Gridy.Nowy("grdPokojoweZgloszenia", "Zgłoszenia pokojowych",
            new Kol("data", "Data", 120, "yyyy-MM-dd HH:mm"), new Kol("pokoj", "Pokój", 60),
            new Kol("rodzaj", "Rodzaj", 110), new Kol("opis", "Opis", 360),
            new Kol("pokojowa", "Pokojowa", 150), new Kol("status", "Status", 90),
            new Kol("odpowiedz", "Odpowiedź recepcji", 220), new Kol("id", "Id", 50, "", false)
        );
        // Double-clicking a data row (index 0 or more) opens the same close-report dialog as the
        // button.
        _gZgloszenia.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Zalatw(); };
        var zgPaska = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.TloPaska };
        zgPaska.Controls.Add(Ui.PrzyciskGlowny("Załatwione…", (_, _) => Zalatw(), 120));
        zgPaska.Controls.Add(Ui.Przycisk("Otwórz ponownie", (_, _) => OtworzPonownie(), 130));
        zgPaska.Controls.Add(Ui.Przycisk("Drukuj", (_, _) => _gZgloszenia.Drukuj(), 80));
        zgPaska.Controls.Add(_tylkoOtwarte);
        // Toggling the filter reloads at once, switching between open-only and the last 60 days.
        _tylkoOtwarte.CheckedChanged += (_, _) => WczytajZgloszenia();
        var tZgloszenia = new TabPage("Zgłoszenia");
        tZgloszenia.Controls.Add(_gZgloszenia);
        tZgloszenia.Controls.Add(zgPaska);

        _gStatystyki = Gridy.Nowy("grdPokojoweStatystyki", "Praca pokojowych – statystyki",
            new Kol("okres", "Okres", 150), new Kol("pokojowa", "Pokojowa", 170),
            new Kol("pokoi", "Pokoi", 55), new Kol("po_wyjezdzie", "Po wyjeździe", 85),
            new Kol("przygotowanie", "Przygotowanie", 90), new Kol("biezace", "Bieżące", 65),
            new Kol("inne", "Inne", 50), new Kol("dni", "Dni pracy", 70),
            new Kol("pokoi_dziennie", "Pokoi / dzień", 85, "0.0"),
            new Kol("godzin", "Godzin (z czasem)", 105, "0.0"), new Kol("srednio_min", "Śr. min / pokój", 95, "0"));
        _gPraca = Gridy.Nowy("grdPokojowePraca", "Praca pokojowych – rejestr",
            new Kol("data", "Data", 85, "yyyy-MM-dd"), new Kol("pokojowa", "Pokojowa", 160),
            new Kol("pokoj", "Pokój", 60), new Kol("rodzaj_opis", "Rodzaj", 100),
            new Kol("poczatek", "Początek", 70, "HH:mm"), new Kol("koniec", "Koniec", 70, "HH:mm"),
            new Kol("minut", "Minut", 55));
        var statPaska = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.TloPaska };
        statPaska.Controls.Add(L("Od:"));
        statPaska.Controls.Add(_od);
        statPaska.Controls.Add(L("do:"));
        statPaska.Controls.Add(_do);
        statPaska.Controls.Add(L("zestawienie:"));
        statPaska.Controls.Add(_grupowanie);
        statPaska.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => WczytajPrace(), 80));
        // "Dziś" sets both dates to today and selects daily grouping (index 0) before loading.
        statPaska.Controls.Add(Ui.Przycisk("Dziś", (_, _) => { _od.Value = _do.Value = DateTime.Today; _grupowanie.SelectedIndex = 0; WczytajPrace(); }, 60));
        // "Ten miesiąc" sets the range from the first day of the month to today and selects index
        // 2, the whole-period grouping.
        statPaska.Controls.Add(Ui.Przycisk("Ten miesiąc", (_, _) => { _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _do.Value = DateTime.Today; _grupowanie.SelectedIndex = 2; WczytajPrace(); }, 95));
        statPaska.Controls.Add(Ui.Przycisk("Drukuj", (_, _) => _gStatystyki.Drukuj(), 70));
        statPaska.Controls.Add(Ui.Przycisk("Excel", (_, _) => _gStatystyki.SaveGridToExcel(true), 70));
        // Item order defines the mapping used in `WczytajPrace`: 0 daily, 1 monthly, any other
        // index the whole period.
        _grupowanie.Items.AddRange(["dzienne", "miesięczne", "za cały okres"]);
        // Monthly grouping and the current month to date are the defaults on first opening.
        _grupowanie.SelectedIndex = 1;
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_gStatystyki);
        split.Panel2.Controls.Add(_gPraca);
        split.Panel2.Controls.Add(new Label
        {
            Text = "  Rejestr sprzątań (czas – gdy pokojowa nacisnęła „Zaczynam”)", Dock = DockStyle.Top,
            Height = 24, Font = Ui.CzcionkaPogrubiona, TextAlign = ContentAlignment.MiddleLeft
        });
        var tStat = new TabPage("Praca i statystyki");
        tStat.Controls.Add(split);
        tStat.Controls.Add(statPaska);
        _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _do.Value = DateTime.Today;

        _gOsoby = Gridy.Nowy("grdPokojoweOsoby", "Pokojowe",
            new Kol("nazwa", "Pokojowa", 220), new Kol("pin", "PIN", 80),
            new Kol("aktywna", "Aktywna", 70), new Kol("id", "Nr", 60));
        var osPaska = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.TloPaska };
        osPaska.Controls.Add(Ui.PrzyciskGlowny("Ustaw PIN…", (_, _) => UstawPin(), 110));
        osPaska.Controls.Add(Ui.Przycisk("Aktywna / nieaktywna", (_, _) => Aktywna(), 150));
        osPaska.Controls.Add(new Label
        {
            Text = "Pokojowe to osoby ze słownika gości z rodzajem „Pokojówka”. W aplikacji logują się wyborem z listy i PIN-em.",
            AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(10, 6, 0, 0)
        });
        var tOsoby = new TabPage("Pokojowe i PIN-y");
        tOsoby.Controls.Add(_gOsoby);
        tOsoby.Controls.Add(osPaska);

        tabs.TabPages.AddRange([tPrzydzial, tZgloszenia, tStat, tOsoby]);
        // Each tab loads its data only when selected; the first tab falls into the `else` branch
        // and reloads assignments.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            if (tabs.SelectedTab == tZgloszenia) WczytajZgloszenia();
            else if (tabs.SelectedTab == tStat) WczytajPrace();
            else if (tabs.SelectedTab == tOsoby) WczytajOsoby();
            else WczytajPrzydzial();
        };

        Controls.Add(tabs);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
            Ui.Przycisk("Odśwież (F5)", (_, _) => { WczytajOsoby(); WczytajPrzydzial(); WczytajZgloszenia(); }, 100)));
        KeyPreview = true;
        // F5 reloads only assignments and reports, not the attendant list.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) { WczytajPrzydzial(); WczytajZgloszenia(); } };
        // Local helper for toolbar captions; the top padding lines the text up with the date
        // pickers next to it.
        Label L(string dt) => new() { Text = dt, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        Load += (_, _) =>
        {
            // The guard keeps the `ValueChanged` handler from firing a load while the date is set,
            // so attendants load before assignments below.
            _ladowanie = true;
            _dzien.Value = DateTime.Today;
            _ladowanie = false;
            WczytajOsoby();
            WczytajPrzydzial();
            // The open-report count is shown in the tab title only when it is above zero; a failed
            // call leaves the title unchanged.
            var otwarte = Ui.Bezpiecznie(this, () => _k.Pokojowe.Zgloszenia(true).Count);
            if (otwarte > 0) tZgloszenia.Text = $"Zgłoszenia ({otwarte})";
        };
    }

    private void WczytajOsoby()
    {
        // A failed load leaves an empty list instead of null, so later LINQ over `_pokojowe` still
        // works.
        _pokojowe = Ui.Bezpiecznie(this, () => _k.Pokojowe.Pokojowe(false)) ?? [];
        // Checked ids are collected before the list is cleared, so the checks can be restored by
        // id onto the freshly loaded objects.
        var poprzednie = _doAuto.CheckedItems.OfType<Pokojowa>().Select(p => p.Id).ToHashSet();
        _doAuto.Items.Clear();
        // Only active attendants go into the checklist, while the grid below lists every
        // attendant.
        foreach (var p in _pokojowe.Where(p => p.Aktywna))
            _doAuto.Items.Add(p, poprzednie.Contains(p.Id));
        var t = new DataTable();
        t.Columns.Add("id", typeof(long));
        foreach (var c in new[] { "nazwa", "pin", "aktywna" }) t.Columns.Add(c, typeof(string));
        foreach (var p in _pokojowe)
            t.Rows.Add(p.Id, p.Nazwa, p.MaPin ? "ustawiony" : "brak", p.Aktywna ? "tak" : "nie");
        Gridy.Zasil(_gOsoby, t);
    }

    private void WczytajPrzydzial()
    {
        // A null result means the load failed; the grid and summary then keep their previous
        // contents.
        var lista = Ui.Bezpiecznie(this, () => _k.Pokojowe.PokojeNaDzien(_dzien.Value));
        if (lista == null) return;
        _tPrzydzial.Rows.Clear();
        foreach (var p in lista)
            _tPrzydzial.Rows.Add(p.PokojId, p.Numer, p.Pietro, p.OpisStanu, p.GodzinaPrzyjazdu,
                p.Posprzatany ? "tak" : "nie", p.Pokojowa, p.Uwagi, p.Osob, p.Kolejnosc, p.OtwarteZgloszenia);
        Gridy.Zasil(_gPrzydzial, _tPrzydzial);

        // Example: 12 rooms of which 3 are cleaned gives "do sprzątania: 9".
        var pokoje = lista.Count;
        var doSprzatania = lista.Count(p => !p.Posprzatany);
        // A room with both departure and arrival (`WyjazdPrzyjazd`) is counted in both the
        // departures and the arrivals.
        var wyjazdy = lista.Count(p => p.Stan is StanPokojuDnia.Wyjazd or StanPokojuDnia.WyjazdPrzyjazd);
        var przyjazdy = lista.Count(p => p.Stan is StanPokojuDnia.Przyjazd or StanPokojuDnia.WyjazdPrzyjazd);
        // Only assigned rooms (`PokojowaId` not 0) are grouped by attendant name, giving one
        // "Name: count" line per attendant under the totals.
        var auto = lista.Where(p => p.PokojowaId != 0).GroupBy(p => p.Pokojowa)
            .Select(g => $"{g.Key}: {g.Count()}");
        _lblPodsumowanie.Text = $"Pokoi: {pokoje}, do sprzątania: {doSprzatania}\n" +
            $"wyjazdy: {wyjazdy}, przyjazdy: {przyjazdy}\n\n{string.Join("\n", auto)}";
    }

    /// <summary>Id pokoi z wierszy zaznaczonych w tabeli.</summary>
    private List<long> ZaznaczonePokoje() =>
        [.. _gPrzydzial.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => (r.DataBoundItem as DataRowView)?.Row).Where(r => r != null)
            .Select(r => (long)r!["id"]).Distinct()];

    /// <summary>
    /// Assigns every selected room to `pokojowaId` for the chosen day, or clears the assignment
    /// when the id is 0; at least one room must be selected.
    /// </summary>
    private void PrzydzielZaznaczone(long pokojowaId)
    {
        var ids = ZaznaczonePokoje();
        if (ids.Count == 0) { Ui.Uwaga(this, "Zaznacz pokoje w tabeli."); return; }
        var dzien = _dzien.Value.Date;
        Ui.Bezpiecznie(this, () =>
        {
            // Rooms get a running number 1, 2, 3… in the order `ZaznaczonePokoje` returns them;
            // for example, three selected rooms are sent as 1, 2 and 3.
            var nr = 1;
            foreach (var pokojId in ids)
                _k.Pokojowe.Przydziel(dzien, pokojId, pokojowaId, _k.IdPracownika, nr++);
        });
        WczytajPrzydzial();
    }

    /// <summary>
    /// Sets or clears the cleaned flag on each selected room; with nothing selected the loop does
    /// nothing and the grid just reloads.
    /// </summary>
    private void Posprzatane(bool tak)
    {
        var ids = ZaznaczonePokoje();
        Ui.Bezpiecznie(this, () => { foreach (var id in ids) _k.Pokoje.UstawPosprzatany(id, tak); });
        WczytajPrzydzial();
    }

    /// <summary>
    /// Auto-assigns rooms for the day among the checked attendants; with `odNowa` it first deletes
    /// the day's existing assignment after a confirmation.
    /// </summary>
    private void Auto(bool odNowa)
    {
        var osoby = _doAuto.CheckedItems.OfType<Pokojowa>().Select(p => p.Id).ToList();
        // At least one attendant must be checked, otherwise the call stops before any change.
        if (osoby.Count == 0) { Ui.Uwaga(this, "Zaznacz pokojowe, które dziś pracują."); return; }
        if (odNowa && !Ui.Pytanie(this, "Usunąć dotychczasowy przydział dnia i podzielić pokoje od nowa?")) return;
        var dzien = _dzien.Value.Date;
        var ile = 0;
        Ui.Bezpiecznie(this, () =>
        {
            // The delete comes before the automatic assignment so a full redo starts from an empty
            // day; without `odNowa` only unassigned rooms are left to split.
            if (odNowa) _k.Pokojowe.UsunPrzydzial(dzien);
            ile = _k.Pokojowe.PrzydzielAutomatycznie(dzien, osoby, _k.IdPracownika);
        });
        WczytajPrzydzial();
        // `ile` stays 0 if the wrapped call fails, so the message then reports 0 rooms.
        Ui.Info(this, $"Przydzielono {ile} pokoi ({osoby.Count} pokojowe).");
    }

    /// <summary>
    /// Deletes the whole assignment for the selected day after the user confirms, then reloads.
    /// </summary>
    private void UsunDzien()
    {
        if (!Ui.Pytanie(this, $"Usunąć cały przydział na {_dzien.Value:yyyy-MM-dd}?")) return;
        var dzien = _dzien.Value.Date;
        Ui.Bezpiecznie(this, () => _k.Pokojowe.UsunPrzydzial(dzien));
        WczytajPrzydzial();
    }

    private void WczytajZgloszenia()
    {
        // With "only open" checked there is no date limit (null); otherwise all reports since
        // today minus 60 days are loaded.
        var lista = Ui.Bezpiecznie(this, () => _k.Pokojowe.Zgloszenia(_tylkoOtwarte.Checked,
            _tylkoOtwarte.Checked ? null : DateTime.Today.AddDays(-60)));
        if (lista == null) return;
        var t = new DataTable();
        t.Columns.Add("id", typeof(long));
        t.Columns.Add("data", typeof(DateTime));
        foreach (var c in new[] { "pokoj", "rodzaj", "opis", "pokojowa", "status", "odpowiedz" }) t.Columns.Add(c, typeof(string));
        // Row values match the column order above: id, data, then the six string columns.
        foreach (var z in lista)
            t.Rows.Add(z.Id, z.Data, z.Pokoj, z.RodzajOpis, z.Opis, z.Pokojowa, z.Zalatwione ? "załatwione" : "OTWARTE", z.Odpowiedz);
        Gridy.Zasil(_gZgloszenia, t);
    }

    /// <summary>
    /// Opens a dialog for the current report's reply; only OK stores it and marks the report done,
    /// while Cancel or closing changes nothing.
    /// </summary>
    private void Zalatw()
    {
        var r = Gridy.WierszBiezacy(_gZgloszenia);
        if (r == null) return;
        using var f = new Form();
        Ui.UstawFormularz(f, "Zgłoszenie załatwione", new Size(480, 220), true);
        // The previous reply is prefilled so reopening a closed report lets it be edited; input is
        // capped at 250 characters.
        var odp = new TextBox { Dock = DockStyle.Fill, Multiline = true, Text = r["odpowiedz"]?.ToString() ?? "", MaxLength = 250 };
        var pola = new FormularzPol();
        pola.Dodaj("Zgłoszenie:", new Label { Text = r["opis"]?.ToString(), AutoEllipsis = true });
        pola.Dodaj("Odpowiedź (widzi pokojowa):", odp);
        pola.Zakoncz();
        var ok = Ui.PrzyciskGlowny("Załatwione", (_, _) => { f.DialogResult = DialogResult.OK; });
        f.Controls.Add(pola.Panel);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), 100), ok));
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var id = Convert.ToInt64(r["id"]);
        // The reply is trimmed before saving and sent with the current employee id.
        Ui.Bezpiecznie(this, () => _k.Pokojowe.Zalatw(id, _k.IdPracownika, odp.Text.Trim()));
        WczytajZgloszenia();
    }

    /// <summary>
    /// Reopens the current report without a dialog; does nothing when no row is current.
    /// </summary>
    private void OtworzPonownie()
    {
        var r = Gridy.WierszBiezacy(_gZgloszenia);
        if (r == null) return;
        var id = Convert.ToInt64(r["id"]);
        Ui.Bezpiecznie(this, () => _k.Pokojowe.Otworz(id));
        WczytajZgloszenia();
    }

    private void WczytajPrace()
    {
        // Maps the grouping index to the key passed to `Statystyki`: 0 "dzien", 1 "miesiac", any
        // other "okres".
        var grup = _grupowanie.SelectedIndex == 0 ? "dzien" : _grupowanie.SelectedIndex == 1 ? "miesiac" : "okres";
        DataTable? st = null, pr = null;
        // Both queries run in one wrapped call; if it reports failure the grids keep their old
        // data and print headers.
        if (!Ui.Bezpiecznie(this, () =>
            {
                st = _k.Pokojowe.Statystyki(_od.Value, _do.Value, grup);
                pr = _k.Pokojowe.Praca(_od.Value, _do.Value);
            })) return;
        // Print headers carry the date range and the chosen grouping text, so printouts and
        // exports show what period they cover.
        _gStatystyki.PrintHeader = $"Praca pokojowych {_od.Value:yyyy-MM-dd} – {_do.Value:yyyy-MM-dd} ({_grupowanie.Text})";
        _gPraca.PrintHeader = $"Rejestr sprzątań {_od.Value:yyyy-MM-dd} – {_do.Value:yyyy-MM-dd}";
        _gStatystyki.DataSource = st;
        _gPraca.DataSource = pr;
    }

    /// <summary>
    /// Finds the attendant for the current row of the people grid in `_pokojowe`; null when no row
    /// is current or the id is not in the list.
    /// </summary>
    private Pokojowa? BiezacaOsoba()
    {
        var id = Gridy.IdBiezacego(_gOsoby);
        return _pokojowe.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Sets a new PIN for the current attendant after a masked-input dialog; a null result means
    /// the list is empty, hence the hint about adding a person.
    /// </summary>
    private void UstawPin()
    {
        var p = BiezacaOsoba();
        if (p == null) { Ui.Uwaga(this, "Brak pokojowych – dodaj osobę w słowniku gości z rodzajem „Pokojówka”."); return; }
        using var f = new Form();
        Ui.UstawFormularz(f, "PIN – " + p.Nazwa, new Size(380, 180), true);
        // `MaxLength` caps the PIN at 8 characters, so the check below only needs to enforce the
        // minimum of 4 and digits only.
        var pin = new TextBox { MaxLength = 8, UseSystemPasswordChar = true };
        var pola = new FormularzPol();
        pola.Dodaj("Nowy PIN (4–8 cyfr):", pin);
        pola.Zakoncz();
        var ok = Ui.PrzyciskGlowny("Zapisz", (_, _) => { f.DialogResult = DialogResult.OK; });
        f.Controls.Add(pola.Panel);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), 100), ok));
        // Enter confirms the dialog via the OK button.
        f.AcceptButton = ok;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var tekst = pin.Text.Trim();
        // Example: "123" fails (too short), "12a4" fails (not all digits), "1234" passes.
        if (tekst.Length < 4 || !tekst.All(char.IsDigit))
        {
            Ui.Uwaga(this, "PIN musi mieć od 4 do 8 cyfr.");
            return;
        }

        // The attendant's current active state is passed on, so setting a PIN does not change
        // whether she is active.
        Ui.Bezpiecznie(this, () => _k.Pokojowe.UstawPin(p.Id, tekst, p.Aktywna));
        WczytajOsoby();
    }

    /// <summary>
    /// Toggles the current attendant between active and inactive; an attendant without a PIN who is
    /// inactive must get a PIN first.
    /// </summary>
    private void Aktywna()
    {
        var p = BiezacaOsoba();
        if (p == null) return;
        if (!p.MaPin && !p.Aktywna) { Ui.Info(this, "Najpierw ustaw PIN."); return; }
        // Pokojowa bez PIN-u może nie mieć jeszcze wiersza w pokojowe_osoby (lista pokazuje ją jako
        // aktywną), więc UstawPin go dopisuje (pusty PIN, nieaktywna), zanim UPDATE niżej go zmieni.
        if (!p.MaPin) Ui.Bezpiecznie(this, () => _k.Pokojowe.UstawPin(p.Id, "", false));
        // Writes the flipped value straight to the database: an active attendant gets 0, an
        // inactive one gets 1.
        Ui.Bezpiecznie(this, () => _k.Baza.Wykonaj("UPDATE pokojowe_osoby SET aktywna=@a WHERE id=@id",
            new { a = p.Aktywna ? 0 : 1, id = p.Id }));
        // Reloading refreshes `_pokojowe`, so the checklist and menu reflect the new state.
        WczytajOsoby();
    }

}
