/*
 * Lists sales documents for a date range and payment status, narrowed by a free-form filter, and
 * shows the line items of the current document in a second grid. Szukaj loads the table through
 * _k.Dokumenty.Lista, binds it, leaves only the check column editable, then refreshes the summary
 * and the items grid. After that, selection changes restart a short timer, so items load only once
 * the cursor settles. The 0/1 "zaznacz" column of the loaded table is the shared state behind
 * checked rows: Zaznaczone reads it for the summary, the collective invoice, the "impreza" flag
 * and the selection result. In selection mode, Wybierz or the collective-invoice command fill the
 * public result properties and close with OK. In cancellation mode, the bottom bar acts on the
 * current row and searches again after a successful change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Druk;
using beldaLor.Kontrakt;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy
{
    /// <summary>Lista dokumentów sprzedaży z filtrem, tryb wyboru dokumentu oraz tryb anulacji
    /// (storno, usunięcie, zmiana na fakturę, duplikat).</summary>
    public sealed class FormDokumenty : Form
    {
        /// <summary>
        /// Shared context through which every query and action reaches the repositories, settings
        /// and the logged-in employee.
        /// </summary>
        private readonly Kontekst _k;
        /// <summary>
        /// Enables Enter, double-click and the Wybierz button, and makes the collective-invoice
        /// command return a result instead of opening the invoice form.
        /// </summary>
        private readonly bool _trybWyboru;
        /// <summary>
        /// Read only while the bottom bar is built, where it adds the storno, delete,
        /// invoice-change and duplicate buttons.
        /// </summary>
        private readonly bool _anulacja;
        private readonly CustomGrid.CustomDataGridView _gridDokumenty;
        private readonly CustomGrid.CustomDataGridView _gridPozycje;
        /// <summary>
        /// Table from the last successful search; null until then, and every reader of it treats
        /// null as no rows.
        /// </summary>
        private DataTable? _dokumenty;
        /// <summary>
        /// Assigned in BudujPasekDolny; UstawUklad checks it for null before setting its caption.
        /// </summary>
        private Button? _btnUklad;
        /// <summary>
        /// True while a new table is bound, so the SelectionChanged events raised by rebinding do
        /// not start the items timer; Szukaj loads the items itself afterwards.
        /// </summary>
        private bool _ladowanie;

        /// <summary>
        /// Taken from the only checked row, or from the current row when none or several rows are
        /// checked.
        /// </summary>
        public long WybraneId { get; private set; }
        /// <summary>
        /// Stays 0 when the chosen row has no "kod" value.
        /// </summary>
        public long WybranyKod { get; private set; }
        public string WybranyPlatnik { get; private set; } = "";
        /// <summary>Identyfikatory zaznaczonych dokumentów (do faktury zbiorczej).</summary>
        public string IdZaznaczonych { get; private set; } = "";
        /// <summary>
        /// Copy of the checked rows, left null when none are checked.
        /// </summary>
        public DataTable? WybraneDokumenty { get; private set; }
        /// <summary>
        /// Set only when the dialog closes through the collective-invoice command in selection
        /// mode.
        /// </summary>
        public bool FakturaZbiorcza { get; private set; }

        /// <summary>
        /// ostatniePiecLat moves the start date five years back and runs a search as soon as the
        /// form loads.
        /// </summary>
        public FormDokumenty(Kontekst k, bool trybWyboru = false, bool ostatniePiecLat = false,
            bool anulacja = false)
        {
            // The mode flags must be set before the bottom bar is built further down, because
            // BudujPasekDolny reads them to decide which buttons exist.
            _k = k; _trybWyboru = trybWyboru; _anulacja = anulacja;
            // When both flags are set, the selection-mode title wins.
            Ui.UstawFormularz(this, trybWyboru ? "Wybierz dokument" :
                anulacja ? "Anulacja rachunku – dokumenty sprzedaży" : "Dokumenty sprzedaży", new Size(1150, 720));

            // The leading "zaznacz" column holds 0/1 check marks that drive every bulk action.
            _gridDokumenty = Gridy.Nowy("grdDokumenty", "Dokumenty sprzedaży",
                new Kol("zaznacz", "", 28, "", true), new Kol("id", "Id", 60),
                new Kol("typ_symbol", "Typ", 45), new Kol("sdow", "Numer", 100), new Kol("data", "Data", 115, "yyyy-MM-dd HH:mm"),
                new Kol("datasp", "Data sprzedaży", 85, "yyyy-MM-dd", false), new Kol("kod", "Kod", 55),
                new Kol("platnik", "Płatnik", 210), new Kol("k_miasto", "Miasto", 110), new Kol("k_nip", "NIP", 100),
                new Kol("kwota", "Kwota", 85, "N2"), new Kol("zaplata", "Zapłata", 85, "N2"),
                new Kol("pozostalo", "Do zapłaty", 85, "N2"), new Kol("spzaplaty", "Forma płatności", 110),
                new Kol("termin", "Termin płatności", 95, "yyyy-MM-dd", false), new Kol("prac", "Prac.", 45),
                new Kol("pracownik", "Pracownik", 130), new Kol("osob", "Osób", 45, "", false),
                new Kol("rola", "Wydanie", 55, "", false), new Kol("impreza", "Impreza", 55, "", false),
                new Kol("zafiskalizowany", "Fiskal.", 50, "", false), new Kol("stanowisko", "Stan.", 45, "", false),
                new Kol("filia", "Filia", 40, "", false), new Kol("ksef_numer", "Numer KSeF", 160, "", false),
                new Kol("k_ulica", "Ulica", 150, "", false), new Kol("k_kodpocz", "Kod pocztowy", 70, "", false),
                new Kol("k_grupa", "Grupa", 60, "", false), new Kol("nrorig", "Nr oryginału", 100, "", false),
                new Kol("dopisy1", "Dopisy", 200, "", false));
            // Editing is allowed at grid level only so the check column can be toggled; Szukaj
            // makes every other column read-only after each bind.
            _gridDokumenty.ReadOnly = false;
            // Bulk operations rely on the check column, not on multi-row selection.
            _gridDokumenty.MultiSelect = false;

            _gridPozycje = Gridy.Nowy("grdDokumentyPozycje", "Pozycje dokumentu",
                new Kol("ind_typ", "Indeks", 65), new Kol("usluga", "Opis", 220), new Kol("nazwa", "Potrawa (słownik)", 170),
                new Kol("ilosc", "Ilość", 65, "N3"), new Kol("jm", "J.m.", 40), new Kol("cena", "Cena", 80, "N2"),
                new Kol("upust", "Upust %", 55, "N2"), new Kol("wartosc", "Wartość", 90, "N2"),
                new Kol("vat", "VAT", 40), new Kol("cena_cennik", "Cena cennik", 80, "N2", false),
                new Kol("grupa", "Grupa", 55, "", false), new Kol("magazyn", "Mag.", 45));

            _split.Panel1.Controls.Add(_gridDokumenty);
            _split.Panel2.Controls.Add(_gridPozycje);
            // The layout is applied on Load, so the splitter position is computed from the split
            // container's size after the form has been laid out.
            Load += (_, _) => UstawUklad(WczytajUklad());
            // WinForms docks the last added control first, so the bottom bar sits at the very
            // bottom, the filter panel above it, and the split fills what remains.
            Controls.Add(_split);
            Controls.Add(BudujPanelFiltrow());
            Controls.Add(BudujPasekDolny());
            var menu = new ContextMenuStrip();
            menu.Items.Add("Zaznacz wszystkie", null, (_, _) => Zaznacz(_ => 1));
            menu.Items.Add("Odznacz wszystkie", null, (_, _) => Zaznacz(_ => 0));
            // Any value other than 1 becomes 1, so inverting also normalises odd values.
            menu.Items.Add("Odwróć zaznaczenie", null, (_, _) => Zaznacz(v => v == 1 ? 0 : 1));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Faktura do zaznaczonych dokumentów…", null, (_, _) => FakturaZbiorczaKlik());
            menu.Items.Add("Ustaw „impreza” dla zaznaczonych", null, (_, _) => Impreza(true));
            menu.Items.Add("Usuń znacznik „impreza” z zaznaczonych", null, (_, _) => Impreza(false));
            // The menu gets delegates rather than values, so the current row and the checked ids
            // are read at the moment a command runs; Szukaj is passed in to refresh the list.
            KsefUi.DodajMenu(menu, this, _k, () => Biezacy,
                () => Zaznaczone().Select(r => r.Long("id")).ToList(), Szukaj);
            _gridDokumenty.ContextMenuStrip = menu;
            _gridDokumenty.SelectionChanged += (_, _) =>
            {
                // Each selection change restarts the 150 ms timer, so scrolling quickly with the
                // arrow keys loads items only for the row where the cursor stops.
                if (!_ladowanie) { _opoznieniePozycji.Stop(); _opoznieniePozycji.Start(); }
            };
            // Stopping first makes the timer fire once per pause instead of repeating.
            _opoznieniePozycji.Tick += (_, _) => { _opoznieniePozycji.Stop(); PokazPozycje(); };
            _gridDokumenty.CurrentCellDirtyStateChanged += (_, _) =>
            {
                // A checkbox change in a DataGridView stays pending until the cell is left;
                // committing it at once makes CellValueChanged fire, so the summary follows each
                // click.
                if (_gridDokumenty.IsCurrentCellDirty) _gridDokumenty.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _gridDokumenty.CellValueChanged += (_, e) =>
            {
                // Only changes to the check column recalculate the summary.
                if (e.ColumnIndex >= 0 && _gridDokumenty.Columns[e.ColumnIndex].Name == "zaznacz") Podsumuj();
            };
            _gridDokumenty.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _trybWyboru) Wybierz(); };
            _gridDokumenty.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && _trybWyboru) { Wybierz(); e.Handled = true; }
                // Space toggles the check directly in the bound DataRow, in any mode, and marks
                // the key handled so the grid does not also act on it.
                if (e.KeyCode == Keys.Space && _gridDokumenty.CurrentRow?.DataBoundItem is DataRowView drv)
                {
                    drv.Row["zaznacz"] = Convert.ToInt32(drv.Row["zaznacz"]) == 1 ? 0 : 1;
                    Podsumuj();
                    e.Handled = true;
                }
            };
            _gridDokumenty.CellFormatting += FormatujDokument;
            _filtr.Szukaj += (_, _) => Szukaj();
            // The default range is today only, with both ends on the same day.
            _od.Value = DateTime.Today; _do.Value = DateTime.Today;
            if (ostatniePiecLat) _od.Value = DateTime.Today.AddYears(-5);
            // This handler is registered after the layout handler, so the payment-form names and
            // filter columns are ready before the automatic five-year search runs.
            Load += (_, _) =>
            {
                Ui.Bezpiecznie(this, () =>
                {
                    // Maps a payment symbol to its name for FormatujDokument; a duplicate symbol
                    // makes ToDictionary throw inside the guarded block.
                    _formyPlatnosci = _k.Parametry.FormyPlatnosci().ToDictionary(f => f.Symbol, f => f.Nazwa);
                    _filtr.AddColumns(_k.Dokumenty.KolumnyFiltra().Select(x => new CustomGrid.Kolumna(x.Naglowek, x.Sql)).ToArray());
                }, "Przygotowanie filtra");
                if (ostatniePiecLat) Szukaj();
            };
        }

        private readonly CustomGrid.Filtr _filtr = new CustomGrid.Filtr { Dock = DockStyle.Fill };
        private readonly DateTimePicker _od = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 110 };
        private readonly DateTimePicker _do = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 110 };
        private readonly RadioButton _wszystkie = new() { Text = "Wszystkie", AutoSize = true, Checked = true };
        private readonly RadioButton _zaplacone = new() { Text = "Zapłacone", AutoSize = true };
        private readonly RadioButton _niezaplacone = new() { Text = "Niezapłacone", AutoSize = true };
        private readonly Label _podsumowanie = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
        /// <summary>
        /// Delay between the last selection change and loading the items of the current document.
        /// </summary>
        private readonly System.Windows.Forms.Timer _opoznieniePozycji = new() { Interval = 150 };
        /// <summary>
        /// Empty until Load, so any formatting before then shows raw symbols.
        /// </summary>
        private Dictionary<string, string> _formyPlatnosci = new();
        // Układ wyników: dwie tabele obok siebie lub jedna pod drugą. Wybór pamiętany.
        private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, SplitterWidth = 6 };

        private Control BudujPanelFiltrow()
        {
            // The filter stretches to fill the width, the period box is fixed at 230 px and the
            // buttons at 140 px.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 136, ColumnCount = 3, RowCount = 1,
                BackColor = Ui.TloPaska, Padding = new Padding(6, 4, 6, 4)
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
            statusy.Controls.AddRange(new Control[] { _wszystkie, _zaplacone, _niezaplacone });
            okres.Controls.Add(statusy, 0, 2);
            okres.SetColumnSpan(statusy, 2);
            grOkres.Controls.Add(okres);
            panel.Controls.Add(grOkres, 1, 0);

            var przyciski = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(4, 8, 0, 0) };
            var btnSzukaj = Ui.PrzyciskGlowny("Szukaj", (_, _) => Szukaj(), 120);
            przyciski.Controls.Add(btnSzukaj);
            przyciski.Controls.Add(Ui.Przycisk("Dziś", (_, _) =>
            {
                // Both ends are set to today before searching.
                _od.Value = _do.Value = DateTime.Today;
                Szukaj();
            }, 120));
            przyciski.Controls.Add(Ui.Przycisk("Bieżący miesiąc", (_, _) =>
            {
                // The range runs from the first of the month to the first of the next month minus
                // one day, so February ends on the 28th or 29th.
                _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                _do.Value = _od.Value.AddMonths(1).AddDays(-1);
                Szukaj();
            }, 120));
            panel.Controls.Add(przyciski, 2, 0);
            // Enter pressed outside the grid starts a search.
            AcceptButton = btnSzukaj;
            return panel;
        }

        private Control BudujPasekDolny()
        {
            var pasek = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 2, Padding = new Padding(8, 4, 8, 4) };
            pasek.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pasek.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pasek.Controls.Add(_podsumowanie, 0, 0);
            // With right-to-left flow, the first button added (Zamknij) is rightmost, and each
            // later button appears to the left of the previous one.
            var przyciski = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            przyciski.Controls.Add(Ui.Przycisk("Zamknij", (_, _) => Close(), 100));
            _btnUklad = Ui.Przycisk("", (_, _) =>
                UstawUklad(_split.Orientation == Orientation.Vertical ? Orientation.Horizontal : Orientation.Vertical), 150);
            przyciski.Controls.Add(_btnUklad);
            if (_trybWyboru)
                przyciski.Controls.Add(Ui.PrzyciskGlowny("Wybierz", (_, _) => Wybierz(), 110));
            if (_anulacja)
            {
                var prac = _k.Pracownik;
                var btnStorno = Ui.Przycisk("Storno", (_, _) => Storno(), 90);
                var btnUsun = Ui.Przycisk("Usuń", (_, _) => Usun(), 80);
                // Without a logged-in employee both buttons stay disabled.
                btnStorno.Enabled = prac?.MozeStornowac ?? false;
                btnUsun.Enabled = prac?.MozeUsuwacDokumenty ?? false;
                przyciski.Controls.Add(btnUsun);
                przyciski.Controls.Add(btnStorno);
                przyciski.Controls.Add(Ui.Przycisk("Zmień na fakturę", (_, _) => NaFakture(), 130));
                przyciski.Controls.Add(Ui.Przycisk("Duplikat", (_, _) => Duplikat(), 90));
                if (prac?.Id == 1 || prac?.Prawa == "9")
                    przyciski.Controls.Add(Ui.Przycisk("Duplikat fiskalny", (_, _) => DuplikatFiskalny(), 130));
            }
            pasek.Controls.Add(przyciski, 1, 0);
            return pasek;
        }

        /// <summary>
        /// Per-user file under the application-data folder, in a beldaLor subfolder.
        /// </summary>
        private static string PlikUkladu => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "beldaLor", "dokumenty_uklad.txt");

        /// <summary>
        /// Returns Horizontal (one table above the other) only when the trimmed file text is "pod";
        /// a missing file, any other text or a read error gives Vertical (side by side).
        /// </summary>
        private static Orientation WczytajUklad()
        {
            try { return File.Exists(PlikUkladu) && File.ReadAllText(PlikUkladu).Trim() == "pod" ? Orientation.Horizontal : Orientation.Vertical; }
            catch { return Orientation.Vertical; }
        }

        private void UstawUklad(Orientation o)
        {
            // The orientation must change first, because the available length below depends on it.
            _split.Orientation = o;
            // SplitterDistance rzuca wyjątek, gdy odległość wychodzi poza dostępny zakres.
            int dostepne = o == Orientation.Vertical ? _split.Width : _split.Height;
            // Side by side with a width of 1000, the splitter goes to 600, within the range
            // 100–900; with a width of 150, 90 is raised to 100, and Math.Max keeps the upper
            // bound at 100 so Clamp never gets min above max.
            _split.SplitterDistance = Math.Clamp((int)(dostepne * (o == Orientation.Vertical ? 0.6 : 0.66)), 100, Math.Max(100, dostepne - 100));
            // The caption names the layout the button switches to, not the current one.
            if (_btnUklad != null) _btnUklad.Text = o == Orientation.Vertical ? "Tabele jedna pod drugą" : "Tabele obok siebie";
            // A failure to save the choice is ignored; the layout still changes for this session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(PlikUkladu)!); File.WriteAllText(PlikUkladu, o == Orientation.Horizontal ? "pod" : "obok"); }
            catch { }
        }

        /// <summary>
        /// Exactly one radio button is checked, and "Wszystkie" is the fallback.
        /// </summary>
        private StatusZaplaty Status => _zaplacone.Checked ? StatusZaplaty.Zaplacone : _niezaplacone.Checked ? StatusZaplaty.Niezaplacone : StatusZaplaty.Wszystkie;

        private void Szukaj()
        {
            // Only the date parts are compared, so both pickers on the same day pass whatever
            // their times.
            if (_do.Value.Date < _od.Value.Date)
            {
                Ui.Uwaga(this, "Data końcowa jest wcześniejsza niż początkowa.");
                return;
            }
            string warunek;
            // Building the SQL condition can throw on a malformed filter; the message is shown and
            // the current results stay bound.
            try { warunek = _filtr.WarunekSql; }
            catch (Exception ex) { Ui.Uwaga(this, "Nieprawidłowy warunek filtra: " + ex.Message); return; }
            var dt = Ui.Bezpiecznie(this, () => _k.Dokumenty.Lista(warunek, _od.Value, _do.Value, Status, _k.Ustawienia.Filia), "Wyszukiwanie dokumentów");
            // A null result means the guarded query failed, so the previous table stays in place.
            if (dt == null) return;
            _ladowanie = true;
            // The field and the grid switch together, so Zaznaczone and Podsumuj always read the
            // table on screen.
            _dokumenty = dt;
            _gridDokumenty.DataSource = dt;
            // Edytowalna jest tylko kolumna zaznaczenia; reszta kolumn tylko do odczytu.
            foreach (DataGridViewColumn c in _gridDokumenty.Columns) c.ReadOnly = c.Name != "zaznacz";
            _ladowanie = false;
            _gridDokumenty.PrintHeader = $"Dokumenty sprzedaży {_od.Value:yyyy-MM-dd} – {_do.Value:yyyy-MM-dd}" +
                (Status == StatusZaplaty.Zaplacone ? ", tylko zapłacone" : Status == StatusZaplaty.Niezaplacone ? ", tylko niezapłacone" : "");
            const int limit = DokumentyRepo.LimitWierszy;
            // A row count that reaches the repository limit is treated as cut off, since a full
            // result cannot be told apart from a truncated one.
            if (dt.Rows.Count >= limit) Ui.Uwaga(this, $"Warunek zbyt ogólny – ograniczono liczbę wierszy do {limit}.");
            Podsumuj();
            // Called directly because _ladowanie kept the binding's selection events from starting
            // the timer.
            PokazPozycje();
            _gridDokumenty.Focus();
        }

        /// <summary>
        /// The DataRow behind the grid's current row, or null when there is none.
        /// </summary>
        private DataRow? Biezacy => (_gridDokumenty.CurrentRow?.DataBoundItem as DataRowView)?.Row;

        private void PokazPozycje()
        {
            var r = Biezacy;
            // Without a current row, the items grid is cleared rather than left showing another
            // document's lines.
            if (r == null) { _gridPozycje.DataSource = null; return; }
            long id = Convert.ToInt64(r["id"]);
            // On failure the items grid keeps whatever it showed before.
            var dt = Ui.Bezpiecznie(this, () => _k.Dokumenty.Pozycje(id), "Odczyt pozycji dokumentu");
            if (dt != null)
            {
                _gridPozycje.DataSource = dt;
                // Trim removes the trailing space when the document number is empty or padded.
                _gridPozycje.PrintHeader = $"Pozycje dokumentu {r["sdow"]}".Trim();
            }
        }

        /// <summary>
        /// Deleted rows are skipped; before the first search the result is empty. It is evaluated
        /// lazily, so callers take a snapshot with ToList.
        /// </summary>
        private IEnumerable<DataRow> Zaznaczone() => _dokumenty?.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted && Convert.ToInt32(r["zaznacz"]) == 1) ?? Enumerable.Empty<DataRow>();

        private void Zaznacz(Func<int, int> zmiana)
        {
            if (_dokumenty == null) return;
            // Any pending checkbox edit is committed first, so it cannot overwrite the bulk change
            // afterwards.
            _gridDokumenty.EndEdit();
            foreach (DataRow r in _dokumenty.Rows) r["zaznacz"] = zmiana(Convert.ToInt32(r["zaznacz"]));
            Podsumuj();
        }

        private void Podsumuj()
        {
            // Empty database values count as zero in the totals.
            decimal Suma(IEnumerable<DataRow> rr, string kol) => rr.Sum(r => r[kol] is DBNull ? 0m : Convert.ToDecimal(r[kol]));
            if (_dokumenty == null) { _podsumowanie.Text = ""; return; }
            var all = _dokumenty.Rows.Cast<DataRow>().ToList();
            var zaz = Zaznaczone().ToList();
            // Totals cover every loaded row; the checked-rows part is appended only when at least
            // one row is checked.
            _podsumowanie.Text = $"Dokumentów: {all.Count}   •   kwota {Ui.Kwota(Suma(all, "kwota"))}   •   zapłacono {Ui.Kwota(Suma(all, "zaplata"))}   •   do zapłaty {Ui.Kwota(Suma(all, "pozostalo"))}" +
                (zaz.Count > 0 ? $"      |   zaznaczonych: {zaz.Count} na kwotę {Ui.Kwota(Suma(zaz, "kwota"))}" : "");
        }

        /// <summary>Forma płatności jako symbol+nazwa, daty puste przy 1900, kwota do zapłaty na czerwono.</summary>
        private void FormatujDokument(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (index −1) are left alone.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string kol = _gridDokumenty.Columns[e.ColumnIndex].DataPropertyName;
            // A symbol missing from the dictionary is shown as stored.
            if (kol == "spzaplaty" && e.Value is string symbol && _formyPlatnosci.TryGetValue(symbol.Trim(), out var nazwa))
            {
                e.Value = symbol.Trim() + " – " + nazwa;
                e.FormattingApplied = true;
            }
            // Only "data" and "termin" are blanked for years up to 1900; "datasp" is shown as
            // stored.
            if ((kol == "data" || kol == "termin") && e.Value is DateTime d && d.Year <= 1900)
            {
                e.Value = "";
                e.FormattingApplied = true;
            }
            // Every cell of a row with a non-zero remaining amount turns red, negative amounts
            // included, but only when the value arrives as decimal.
            if (_gridDokumenty.Rows[e.RowIndex].DataBoundItem is DataRowView drv && drv.Row.Table.Columns.Contains("pozostalo")
                && drv["pozostalo"] is decimal do_zaplaty && do_zaplaty != 0)
                e.CellStyle.ForeColor = Color.Firebrick;
        }

        /// <summary>
        /// Returns false only when no row is checked and there is no current row. With three rows
        /// checked, WybraneDokumenty holds three rows and IdZaznaczonych three ids, but WybraneId
        /// comes from the current row.
        /// </summary>
        private bool UstawWynik()
        {
            // Commits a pending check edit so Zaznaczone sees it.
            _gridDokumenty.EndEdit();
            var zaz = Zaznaczone().ToList();
            if (zaz.Count > 0)
            {
                WybraneDokumenty = zaz.CopyToDataTable();
                IdZaznaczonych = string.Join(",", zaz.Select(r => r["id"].ToString()));
            }
            var r = zaz.Count == 1 ? zaz[0] : Biezacy;
            if (r == null) return zaz.Count > 0;
            WybraneId = Convert.ToInt64(r["id"]);
            WybranyKod = r["kod"] is DBNull ? 0 : Convert.ToInt64(r["kod"]);
            WybranyPlatnik = r["platnik"]?.ToString() ?? "";
            return true;
        }

        private void Wybierz()
        {
            // Warns when no search has run yet or the search returned no rows.
            if (_dokumenty == null || _dokumenty.Rows.Count == 0) { Ui.Uwaga(this, "Najpierw wyszukaj dokumenty."); return; }
            if (!UstawWynik()) { Ui.Uwaga(this, "Wybierz dokument."); return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void FakturaZbiorczaKlik()
        {
            _gridDokumenty.EndEdit();
            var zaznaczone = Zaznaczone().ToList();
            if (zaznaczone.Count == 0) { Ui.Uwaga(this, "Zaznacz dokumenty do złączenia w fakturę (kolumna z polem wyboru albo spacja)."); return; }
            // Payers are counted by their "kod" text, so rows with no code together count as one
            // payer.
            int platnikow = zaznaczone.Select(r => r["kod"].ToString()).Distinct().Count();
            if (platnikow > 1 && !Ui.Pytanie(this, $"Zaznaczone dokumenty mają różnych płatników ({platnikow}). Kontynuować?")) return;
            // Outside selection mode the invoice form opens here, and the list is refreshed when
            // it closes with OK.
            if (!_trybWyboru)
            {
                try
                {
                    using var f = new FormFakturaZbiorcza(_k, zaznaczone.Select(r => Convert.ToInt64(r["id"])).ToList());
                    if (f.ShowDialog(this) == DialogResult.OK) Szukaj();
                }
                catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Faktura zbiorcza"); }
                return;
            }
            // At least one row is checked at this point, so UstawWynik always fills the result.
            UstawWynik();
            FakturaZbiorcza = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private long? BiezaceId()
        {
            var r = Biezacy;
            // Every single-document action starts here, so a missing current row gives one common
            // warning.
            if (r == null) { Ui.Uwaga(this, "Wybierz dokument."); return null; }
            return Convert.ToInt64(r["id"]);
        }

        private void Storno()
        {
            if (BiezaceId() is not { } id) return;
            if (!Ui.Pytanie(this, $"Czy jesteś pewien, że chcesz wystornować dokument {Biezacy!["sdow"]}?", "Uwaga")) return;
            // The list is refreshed only when storno returns a positive value.
            if (Ui.Bezpiecznie(this, () => _k.Rozliczenie.Storno(id, _k.IdPracownika), "Storno dokumentu") > 0) Szukaj();
        }

        private void Usun()
        {
            if (BiezaceId() is not { } id) return;
            if (!Ui.Pytanie(this, $"Czy jesteś pewien, że chcesz skasować dokument {Biezacy!["sdow"]}?", "Uwaga")) return;
            // Refreshes only when the guarded delete reports success.
            if (Ui.Bezpiecznie(this, () => _k.Rozliczenie.Usun(id, _k.IdPracownika), "Usunięcie dokumentu")) Szukaj();
        }

        private void NaFakture()
        {
            if (BiezaceId() is not { } id) return;
            var sdow = Biezacy!["sdow"]?.ToString()?.Trim() ?? "";
            // Only numbers that start with PA or RW, ignoring case and surrounding spaces, may be
            // changed.
            if (!sdow.StartsWith("PA", StringComparison.OrdinalIgnoreCase) && !sdow.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            { Ui.Uwaga(this, "Zmienić na fakturę można tylko RW lub paragon!"); return; }
            using var fs = FormSlownik.Goscie(_k, true);
            if (fs.ShowDialog(this) != DialogResult.OK) { Ui.Info(this, "Nie wybrano kontrahenta."); return; }
            // When the chosen contractor cannot be read, the action stops without a message.
            var goscie = _k.Slowniki.Pobierz(SlownikiRepo.Goscie, fs.WybraneId);
            if (goscie == null) return;
            if (!Ui.Pytanie(this, $"Czy jesteś pewien, że chcesz zmienić {sdow} na fakturę dla: {goscie["kto"]}?", "Uwaga")) return;
            // The new document number comes back; null means the change did not complete, and
            // nothing is refreshed.
            string? nowy = Ui.Bezpiecznie(this, () => _k.Rozliczenie.ZmienNaFakture(id, Convert.ToInt64(goscie["kod"]), _k.Ustawienia.FiliaStanowiska, _k.Ustawienia.Filia),
                "Zmiana na fakturę");
            if (nowy != null) { Ui.Info(this, "Dokument otrzymał numer " + nowy + "."); Szukaj(); }
        }

        // Wydruk duplikatu dokumentu.
        private void Duplikat()
        {
            if (BiezaceId() is not { } id) return;
            WydrukDokumentu.Pokaz(this, _k, id, 1);
        }

        // Ponowny wydruk paragonu na drukarce fiskalnej po potwierdzeniu przez operatora.
        private void DuplikatFiskalny()
        {
            // Stops silently when no employee is logged in.
            if (BiezaceId() is not { } id || _k.Pracownik == null) return;
            if (!Ui.Pytanie(this, "UWAGA, czy jesteś pewien, że chcesz jeszcze raz wydrukować paragon na drukarce fiskalnej?",
                "Wydruk fiskalny!!!")) return;
            var rodzaj = _k.Rozliczenie.Rodzaj(Convert.ToInt64(Biezacy!["typ"]));
            // The document kind comes from the row's "typ" value; when it is unknown, nothing is
            // printed. The with expression below prints from a copy of it, so the fetched value is
            // not modified.
            if (rodzaj == null) return;
            // Rodzaj fiskalizacji co najmniej 3 (paragon fiskalny).
            Sala.DrukFiskalny.Dokument(this, _k, _k.Pracownik, id, rodzaj with { Fiskal = Math.Max(rodzaj.Fiskal, 3) }, false);
        }

        /// <summary>
        /// Sets or clears the flag on all checked documents in one repository call, after a
        /// confirmation that states their count.
        /// </summary>
        private void Impreza(bool impreza)
        {
            _gridDokumenty.EndEdit();
            var zaz = Zaznaczone().Select(r => Convert.ToInt64(r["id"])).ToList();
            if (zaz.Count == 0) { Ui.Uwaga(this, "Zaznacz dokumenty (kolumna z polem wyboru albo spacja)."); return; }
            if (!Ui.Pytanie(this, $"{(impreza ? "Ustawić" : "Usunąć")} znacznik „impreza” dla {zaz.Count} dokumentów?")) return;
            // The list is refreshed after success so the flag column shows the new state.
            if (Ui.Bezpiecznie(this, () => { _k.Dokumenty.UstawImpreza(zaz, impreza); }, "Zmiana znacznika impreza")) Szukaj();
        }

        /// <summary>
        /// The timer is created without a components container, so the form would not dispose it
        /// otherwise.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _opoznieniePozycji.Dispose();
            base.Dispose(disposing);
        }
    }
}
