/*
 * Shows a room-by-day reservation chart, with navigation, zoom, room filters, search and a status
 * bar of today's figures. Filters and navigation all end in Odswiez. It reads reservations from
 * the database only when the visible range leaves the range already loaded, or when a reload is
 * forced. It then passes the rooms that pass every filter, and their entries, to the chart
 * control. Events from the control open dialogs or context menus, and each successful action
 * reloads rooms and entries. Zoom is read from a small file on Load and written back on Dispose.
 */
using System.Drawing;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Kontrolki;
using weldaZa.Wspolne;


namespace weldaZa.Formy;

/// <summary>Grafik rezerwacji: wiersz = pokój, kolumna = dzień.</summary>
public sealed partial class FormGrafik : Form
{
    /// <summary>
    /// Application context: the source of every repository and service call on this form (rooms,
    /// reservations, reception, parameters, the signed-in employee).
    /// </summary>
    private readonly weldaZa.Core.Logika.Kontekst _k;
    /// <summary>
    /// Chart control that fills the client area. Start, Koniec, zoom, selection and search phrase
    /// all live on it, and the form only feeds it data.
    /// </summary>
    private readonly GrafikControl _grafik = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip _pasek = new()
    {
        GripStyle = ToolStripGripStyle.Hidden,
        Padding = new Padding(6, 2, 6, 2),
        ImageScalingSize = new Size(16, 16),
    };
    /// <summary>
    /// Date picker hosted in the toolbar, kept in step with _grafik.Start in both directions by the
    /// handlers set up in the constructor.
    /// </summary>
    private readonly DateTimePicker _data = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        Width = 110,
    };
    private readonly ToolStripDropDownButton _filtrTypow = new("Liczba miejsc: wszystkie");
    private readonly ToolStripDropDownButton _filtrGrup = new("Grupa: wszystkie");
    /// <summary>Filtr wyposażenia pokoi. Kliknięcie pozycji przełącza:
    /// obojętnie → musi mieć → ma nie mieć.</summary>
    private readonly ToolStripDropDownButton _filtrWyposazenia = new("Wyposażenie: dowolne")
    {
        ToolTipText = "Filtr zasobów pokoi – pokaż tylko pokoje z zaznaczonym wyposażeniem",
    };
    /// <summary>
    /// Equipment conditions keyed by equipment position: true means the room must have it, false
    /// means it must not, and no key means either is fine. It starts with one condition, that
    /// position 9 must be absent.
    /// </summary>
    private readonly Dictionary<int, bool> _warunkiWyposazenia = new() { { 9, false } }; // pozycja → true=musi mieć
    /// <summary>
    /// Set after the first build of the equipment menu, so the handler that keeps the drop-down
    /// open is attached once and not again on each rebuild.
    /// </summary>
    private bool _filtrWyposazeniaGotowy;
    /// <summary>Pole szukania; minimalna szerokość pola, bo pod Mono pasek daje mu szerokość 0 (pole niewidoczne).</summary>
    private readonly ToolStripTextBox _szukaj = new() { Width = 160, TextBox = { MinimumSize = new Size(160, 0) }, ToolTipText = "Szukaj gościa na grafiku (Enter)" };
    private readonly StatusStrip _status = new();
    /// <summary>
    /// Spring makes this label take all space left in the status strip, so the phrase, plan and
    /// colour-legend labels keep their natural widths.
    /// </summary>
    private readonly ToolStripStatusLabel _lblStan = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _lblFraza = new()
    {
        Visible = false,
        ForeColor = Color.FromArgb(0, 70, 140),
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        BorderSides = ToolStripStatusLabelBorderSides.Right,
    };
    private readonly ToolStripStatusLabel _lblPlan = new()
    {
        Visible = false,
        ForeColor = Color.DarkGreen,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        BorderSides = ToolStripStatusLabelBorderSides.Right,
    };
    /// <summary>
    /// Periodic forced reload every 60 seconds, which picks up changes made at other workstations.
    /// The Tick handler skips it while the form is not focused or active.
    /// </summary>
    private readonly System.Windows.Forms.Timer _odswiezanie = new() { Interval = 60_000 };
    /// <summary>
    /// Debounce timer: each change of the chart range restarts it, so a burst of scrolling produces
    /// one data load 250 ms after the last change.
    /// </summary>
    private readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 250 };

    /// <summary>
    /// Every room from the database, sorted by number. The filters pick from this list, and
    /// new-reservation and search fall back to it.
    /// </summary>
    private List<Pokoj> _wszystkiePokoje = [];
    /// <summary>
    /// Rooms whose place count is "0" are hidden from the start. The string must match
    /// LiczbaMiejsc.ToString(), which is how Odswiez compares.
    /// </summary>
    private readonly HashSet<string> _ukryteTypy = ["0"]; // pokazuj od razu tylko pokoje z pojemnością
    private readonly HashSet<string> _ukryteGrupy = [];
    /// <summary>
    /// Date range of the last database read, including its buffer. Null until the first read;
    /// Odswiez compares the visible range with it to decide whether to read again.
    /// </summary>
    private (DateTime Od, DateTime Do)? _wczytanyZakres;
    /// <summary>
    /// Entries for the loaded range across all rooms. Odswiez narrows them to visible rooms only
    /// when it passes them to the chart, so search and the status figures see the full set.
    /// </summary>
    private List<PozycjaGrafiku> _pozycje = [];
    /// <summary>
    /// Rooms shown by the last Odswiez. The plan handler needs them to redraw the status, and group
    /// reservation offers them instead of all rooms.
    /// </summary>
    private List<Pokoj>? _ostatniePokoje;

    public FormGrafik(weldaZa.Core.Logika.Kontekst k)
    {
        _k = k;
        // Sets title and size, then maximizes. KeyPreview stays off, so only ProcessCmdKey handles
        // form-level keys; all other keys go to the focused control.
        Ui.UstawFormularz(this, "Grafik pokoi", new Size(1280, 760), false);
        WindowState = FormWindowState.Maximized;
        KeyPreview = false;

        // pasek nawigacji
        _pasek.Items.Add(new ToolStripButton("◀◀", null, (_, _) => _grafik.Start = _grafik.Start.AddDays(-14)) { ToolTipText = "2 tygodnie wstecz (PgUp = tydzień)" });
        // Each navigation button only moves _grafik.Start. The chart then raises ZakresZmieniony,
        // and that path syncs the date picker and schedules the data load.
        _pasek.Items.Add(new ToolStripButton("◀", null, (_, _) => _grafik.Start = _grafik.Start.AddDays(-1)) { ToolTipText = "Dzień wstecz (←)" });
        // "Today" puts today in the third column by starting two days earlier. Search and Load use
        // the same offset.
        _pasek.Items.Add(new ToolStripButton("Dziś", null, (_, _) => _grafik.Start = DateTime.Today.AddDays(-2)) { ToolTipText = "Bieżący dzień (Home)" });
        _pasek.Items.Add(new ToolStripButton("▶", null, (_, _) => _grafik.Start = _grafik.Start.AddDays(1)) { ToolTipText = "Dzień naprzód (→)" });
        _pasek.Items.Add(new ToolStripButton("▶▶", null, (_, _) => _grafik.Start = _grafik.Start.AddDays(14)) { ToolTipText = "2 tygodnie naprzód (PgDn = tydzień)" });
        _pasek.Items.Add(new ToolStripControlHost(_data) { Margin = new Padding(6, 1, 6, 1) });
        _pasek.Items.Add(new ToolStripSeparator());
        _pasek.Items.Add(new ToolStripLabel("Dni:"));
        _pasek.Items.Add(new ToolStripButton("−", null, (_, _) => _grafik.SzerokoscDnia -= 6) { ToolTipText = "Węższe dni (Ctrl + kółko)" });
        _pasek.Items.Add(new ToolStripButton("+", null, (_, _) => _grafik.SzerokoscDnia += 6) { ToolTipText = "Szersze dni (Ctrl + kółko)" });
        _pasek.Items.Add(new ToolStripLabel("Wiersze:") { Margin = new Padding(8, 1, 0, 2) });
        _pasek.Items.Add(new ToolStripButton("−", null, (_, _) => _grafik.WysokoscWiersza -= 4) { ToolTipText = "Niższe wiersze pokoi (Ctrl + Shift + kółko)" });
        _pasek.Items.Add(new ToolStripButton("+", null, (_, _) => _grafik.WysokoscWiersza += 4) { ToolTipText = "Wyższe wiersze pokoi (Ctrl + Shift + kółko)" });
        // Resets zoom to 34 px per day and 22 px per row. These are the values used when no zoom
        // file exists.
        _pasek.Items.Add(new ToolStripButton("1:1", null, (_, _) => { _grafik.SzerokoscDnia = 34; _grafik.WysokoscWiersza = 22; }) { ToolTipText = "Domyślne powiększenie" });
        _pasek.Items.Add(new ToolStripSeparator());
        _pasek.Items.Add(_filtrTypow);
        _pasek.Items.Add(_filtrGrup);
        _pasek.Items.Add(_filtrWyposazenia);
        _pasek.Items.Add(new ToolStripSeparator());
        _pasek.Items.Add(new ToolStripLabel("Szukaj:"));
        _pasek.Items.Add(_szukaj);
        _pasek.Items.Add(new ToolStripSeparator());
        _pasek.Items.Add(new ToolStripButton("Odśwież (F5)", null, (_, _) => Odswiez(wymus: true)));
        _pasek.Items.Add(new ToolStripButton("Nowa rezerwacja…", null, (_, _) => NowaBezZaznaczenia()));
        _pasek.Items.Add(new ToolStripButton("Rezerwacja grupowa…", null, (_, _) => RezerwacjaGrupowa(null))
        {
            ToolTipText = "Rezerwacja wielu pokoi dla jednego płatnika. Zakres dat można wcześniej zaznaczyć na linijce dat.",
        });

        _status.Items.Add(_lblFraza);
        _status.Items.Add(_lblPlan);
        _status.Items.Add(_lblStan);
        // Builds the colour legend: one status label per reservation state, each with a square
        // swatch in the chart control's own colour for that state.
        foreach (var (nazwa, kolor) in new[]
        {
            ("rezerwacja", GrafikControl.KolorRezerwacji),
            ("potwierdzona", GrafikControl.KolorPotwierdzonej),
            ("przedpłata", GrafikControl.KolorPrzedplaty),
            ("meldunek", GrafikControl.KolorMeldunku),
            ("rozliczony", GrafikControl.KolorRozliczonej),
            ("gwarantowana", GrafikControl.KolorGwarantowanej),
            ("zwolniony", GrafikControl.KolorZwolnionego),
        })
            _status.Items.Add(new ToolStripStatusLabel(nazwa) { Image = Kwadrat(kolor), Margin = new Padding(8, 3, 0, 2) });
        // Fill is added first and docked panels after. WinForms lays out docking in reverse
        // z-order, so the toolbar and status strip take their edges and the chart fills the rest.
        Controls.Add(_grafik);
        Controls.Add(_pasek);
        Controls.Add(_status);

        // zakres licznika (kółko myszy/gest) → synchronizacja z polem daty; dane czekają na idle
        _grafik.ZakresZmieniony += (_, _) =>
        {
            // The equality check stops a loop: setting the picker raises ValueChanged, whose
            // handler leaves Start alone when it already matches.
            if (_data.Value.Date != _grafik.Start) _data.Value = _grafik.Start;
            _opoznienie.Stop();
            _opoznienie.Start();
        };
        // Stops the timer before loading, so each burst of range changes gives exactly one
        // Odswiez. Without forcing, Odswiez reads the database only if the new range leaves the
        // loaded one.
        _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); Odswiez(); };
        // Compares dates only, because the picker's Value can carry a time part while Start is a
        // plain date.
        _data.ValueChanged += (_, _) => { if (_data.Value.Date != _grafik.Start) _grafik.Start = _data.Value.Date; };
        _grafik.NowaRezerwacja += (_, e) => Nowa(e.Pokoj.Id, e.Od, e.Doby);
        _grafik.OtworzPozycje += (_, e) => Otworz(e.Pozycja.Rezerwacja.Id);
        _grafik.MenuPozycji += (_, e) => MenuPozycji(e.Pozycja);
        _grafik.MenuPokoju += (_, e) => MenuPokoju(e.Pokoj, e.Dzien);
        // The plan summary arrives from the chart. The status is redrawn only after the first
        // Odswiez has set _ostatniePokoje, because OdswiezStatus needs the visible room list.
        _grafik.PlanRezerwacji += (_, e) =>
        {
            _lblPlan.Text = e.Podsumowanie;
            _lblPlan.Visible = e.Podsumowanie.Length > 0;
            if (_ostatniePokoje != null)
                OdswiezStatus(_ostatniePokoje);
        };
        _grafik.MenuDnia += (_, e) => MenuDnia(e.Dzien);
        _grafik.ZmianaTerminu += (_, e) => ZmienTermin(e);
        _grafik.FiltrZmieniony += (_, _) => PokazFraze();
        _szukaj.KeyDown += (_, e) =>
        {
            // Enter runs the search and SuppressKeyPress stops the key reaching the text box, so
            // no new line or beep follows.
            if (e.KeyCode == Keys.Enter)
            {
                Szukaj();
                e.SuppressKeyPress = true;
            }
        };
        _odswiezanie.Tick += (_, _) =>
        {
            // Refreshes only while this form has focus or is active, so a chart left open in the
            // background makes no periodic database reads.
            if (ContainsFocus || Form.ActiveForm == this)
                Odswiez(wymus: true);
        };
        Load += (_, _) =>
        {
            // Equipment names are passed to the chart before rooms load. A failed read gives an
            // empty list, so the chart and the filter then have no equipment positions.
            _grafik.UstawNazwyWyposazenia(Ui.Bezpiecznie(this, () => _k.Parametry.NazwyWyposazenia()) ?? []);
            WczytajPokoje();
            WczytajPowiekszenie();
            // Setting Start here raises ZakresZmieniony and starts the debounce timer. The forced
            // Odswiez on the next line loads the data at once without waiting for it.
            _grafik.Start = DateTime.Today.AddDays(-2);
            Odswiez(wymus: true);
            _odswiezanie.Start();
            _grafik.Focus();
        };
    }

    /// <summary>
    /// Per-user zoom file under the roaming application data folder, with one line in the form
    /// "dayWidth;rowHeight", e.g. "34;22".
    /// </summary>
    private static string PlikPowiekszenia => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "weldaZa", "grafik.txt");

    private void WczytajPowiekszenie()
    {
        try
        {
            if (!File.Exists(PlikPowiekszenia)) return;
            var czesci = File.ReadAllText(PlikPowiekszenia).Split(';');
            // Both parts must parse as integers; otherwise the current zoom stays. Any range
            // limits are left to the control's setters.
            if (czesci.Length >= 2 && int.TryParse(czesci[0], out var dzien) && int.TryParse(czesci[1], out var wiersz))
            {
                _grafik.SzerokoscDnia = dzien;
                _grafik.WysokoscWiersza = wiersz;
            }
        }
        catch { /* brak pliku/uprawnień → domyślne powiększenie */ }
    }

    private void ZapiszPowiekszenie()
    {
        try
        {
            // The folder may not exist on first save. CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(PlikPowiekszenia)!);
            File.WriteAllText(PlikPowiekszenia, $"{_grafik.SzerokoscDnia};{_grafik.WysokoscWiersza}");
        }
        catch { /* nie blokuj zamknięcia gdy plik jest zablokowany */ }
    }

    /// <summary>
    /// Legend swatch: a 12×12 fill with a gray outline. The outline is drawn at 11×11 because a
    /// rectangle pen covers width+1 pixels, and 12 would push the right and bottom edges outside
    /// the bitmap.
    /// </summary>
    private static Bitmap Kwadrat(Color c)
    {
        var bmp = new Bitmap(12, 12);
        using var g = Graphics.FromImage(bmp);
        using var br = new SolidBrush(c);
        g.FillRectangle(br, 0, 0, 12, 12);
        g.DrawRectangle(Pens.Gray, 0, 0, 11, 11);
        return bmp;
    }

    // ---------------- dane ----------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Unlike the toolbar "Refresh" button, F5 also reloads the room list, so new or changed
        // rooms and their filter values appear.
        if (keyData == Keys.F5) { WczytajPokoje(); Odswiez(wymus: true); return true; }
        // Ctrl+F moves focus to the toolbar search box. Returning true marks the key handled so
        // the chart does not process it.
        if (keyData == (Keys.Control | Keys.F)) { _szukaj.Focus(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void WczytajPokoje()
    {
        // A failed read leaves the earlier room list and filters as they were.
        var pokoje = Ui.Bezpiecznie(this, () => _k.Pokoje.Lista());
        if (pokoje == null) return;
        // Numbers are left-padded to eight characters before the string sort, so numbers of
        // different lengths compare as if right-aligned, e.g. "9" against "10".
        _wszystkiePokoje = pokoje.OrderBy(p => p.Numer.PadLeft(8)).ToList();
        // Place-count filter: distinct counts in ascending order. Each item shows how many rooms
        // have that count, e.g. "2 os.  (14)".
        BudujFiltr(_filtrTypow, _wszystkiePokoje.Select(p => p.LiczbaMiejsc).Distinct().OrderBy(n => n).Select(n => n.ToString()), _ukryteTypy,
            "Liczba miejsc", t => $"{t} os.  ({_wszystkiePokoje.Count(p => p.LiczbaMiejsc.ToString() == t)})");
        // Group filter: an empty group name is shown as "(bez grupy)", but the hidden set stores
        // the empty string itself.
        BudujFiltr(_filtrGrup, _wszystkiePokoje.Select(p => p.Grupa).Distinct().OrderBy(t => t),
            _ukryteGrupy, "Grupa", t => t.Length == 0 ? "(bez grupy)" : t);
        BudujFiltrWyposazenia();
    }

    /// <summary>Pozycje filtra wyposażenia z nazwami z parametrów; stan warunków zachowany.
    /// Przed pozycją 9 wstawiany jest separator.</summary>
    private void BudujFiltrWyposazenia()
    {
        // Rebuilt on each room reload. Conditions in _warunkiWyposazenia survive; only the menu
        // items and their counts are rebuilt.
        var nazwy = Ui.Bezpiecznie(this, () => _k.Parametry.NazwyWyposazenia()) ?? [];
        _filtrWyposazenia.DropDownItems.Clear();
        if (!_filtrWyposazeniaGotowy)
        {
            _filtrWyposazeniaGotowy = true;
            // menu nie zamyka się po wyborze pozycji – kliknięcie przełącza stan
            // i zostawia menu otwarte, żeby dobrać kolejne warunki
            _filtrWyposazenia.DropDown.Closing += (_, e) =>
            {
                // A click on an item cancels the close, so several conditions can be toggled in
                // one opening. Other close reasons, and the explicit Close() in "clear", still
                // close it.
                if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true;
            };
        }
        _filtrWyposazenia.DropDownItems.Add(new ToolStripLabel(
            "Kliknięcie zmienia:  ○ obojętnie  →  ✔ jest  →  ✘ brak") { ForeColor = SystemColors.GrayText });
        _filtrWyposazenia.DropDownItems.Add(new ToolStripSeparator());
        for (var i = 0; i < nazwy.Length; i++)
        {
            // The loop variable is copied so each item's lambdas and its local WidokPozycji
            // capture their own position.
            int idx = i;
            // Rooms whose equipment array is too short to reach this position count as lacking it,
            // the same rule SpelniaFiltrWyposazenia applies.
            var jest = _wszystkiePokoje.Count(p => p.Wyposazenie.Length > idx && p.Wyposazenie[idx]);
            var it = new ToolStripMenuItem { Tag = idx, ToolTipText = $"Pokoi z tym wyposażeniem: {jest}, bez: {_wszystkiePokoje.Count - jest}" };
            it.Click += (_, _) =>
            {
                // Three-state cycle on each click: no key → true (must have) → false (must not
                // have) → key removed. Then the item text, the button caption and the visible
                // rooms are updated; with tylkoPokoje nothing is read from the database.
                if (!(_warunkiWyposazenia.TryGetValue(idx, out var m))) _warunkiWyposazenia[idx] = true;   // obojętnie → musi mieć
                else if (m) _warunkiWyposazenia[idx] = false;                                              // musi mieć → ma nie mieć
                else _warunkiWyposazenia.Remove(idx);                                                      // ma nie mieć → obojętnie
                WidokPozycji();
                OpisFiltraWyposazenia(nazwy);
                Odswiez(tylkoPokoje: true);
            };
            void WidokPozycji()
            {
                // With no key, TryGetValue leaves musi false. That is why the next line checks
                // ContainsKey to tell "must not have" apart from "either".
                _warunkiWyposazenia.TryGetValue(idx, out var musi);
                // Count shown on each item: with "must have" it is the rooms having the item; with
                // "must not have" it is the rooms lacking it, i.e. total minus jest.
                it.Text = musi ? $"✔  {nazwy[idx]} – jest  ({jest})"
                    : _warunkiWyposazenia.ContainsKey(idx) ? $"✘  {nazwy[idx]} – brak  ({_wszystkiePokoje.Count - jest})"
                    : "○  " + nazwy[idx];
                it.ForeColor = !_warunkiWyposazenia.ContainsKey(idx) ? SystemColors.ControlText
                    : musi ? Color.ForestGreen : Color.Firebrick;
                it.Font = _warunkiWyposazenia.ContainsKey(idx) ? new Font(_filtrWyposazenia.DropDown.Font, FontStyle.Bold) : _filtrWyposazenia.DropDown.Font;
            }
            WidokPozycji();
            // A separator goes before position 9, which exists only when there are at least ten
            // names.
            if (idx == 9) _filtrWyposazenia.DropDownItems.Add(new ToolStripSeparator());
            _filtrWyposazenia.DropDownItems.Add(it);
        }
        _filtrWyposazenia.DropDownItems.Add(new ToolStripSeparator());
        _filtrWyposazenia.DropDownItems.Add("Wyczyść filtr (wszystko obojętnie)", null, (_, _) =>
        {
            // Clears every condition, including the starting one for position 9, then rebuilds the
            // menu so each item reverts to "○".
            _warunkiWyposazenia.Clear();
            BudujFiltrWyposazenia();
            Odswiez(tylkoPokoje: true);
            _filtrWyposazenia.DropDown.Close();
        });
        OpisFiltraWyposazenia(nazwy);
    }

    /// <summary>
    /// Summarises the active conditions on the toolbar button. Only positions that have a name are
    /// listed, so a condition beyond the name list filters rooms without showing up here.
    /// </summary>
    private void OpisFiltraWyposazenia(string[] nazwy)
    {
        var aktywne = _warunkiWyposazenia.OrderBy(x => x.Key).Where(x => x.Key < nazwy.Length)
            .Select(x => (x.Value ? "" : "bez ") + nazwy[x.Key]).ToList();
        // Up to two conditions are named; more are counted. For example {1:true, 4:false} gives
        // "Wyposażenie: name1, bez name4", and three conditions give "Wyposażenie: 3 warunki".
        _filtrWyposazenia.Text = aktywne.Count == 0 ? "Wyposażenie: dowolne" : "Wyposażenie: " + (aktywne.Count <= 2 ? string.Join(", ", aktywne) : $"{aktywne.Count} warunki");
        _filtrWyposazenia.ToolTipText = aktywne.Count == 0
            ? "Filtr zasobów pokoi – kliknij pozycję: jest / brak / obojętnie"
            : "Warunki: " + string.Join(", ", aktywne);
        _filtrWyposazenia.ForeColor = aktywne.Count == 0 ? SystemColors.ControlText : Color.FromArgb(0, 99, 177);
        _filtrWyposazenia.Font = aktywne.Count == 0 ? _pasek.Font : new Font(_pasek.Font, FontStyle.Bold);
    }

    /// <summary>
    /// A room passes when each condition's required presence equals the room's actual presence. An
    /// empty dictionary passes every room. A missing array slot counts as "absent", so a false
    /// condition passes it.
    /// </summary>
    private bool SpelniaFiltrWyposazenia(Pokoj p) => _warunkiWyposazenia.All(w =>
        (w.Key < p.Wyposazenie.Length && p.Wyposazenie[w.Key]) == w.Value);

    /// <summary>Przycisk z listą wartości z ptaszkami – odznaczone wartości chowają pokoje z grafiku.</summary>
    private void BudujFiltr(ToolStripDropDownButton przycisk, IEnumerable<string> wartosci, HashSet<string> ukryte,
        string nazwa, Func<string, string> opis)
    {
        // Rebuilds the items but keeps the caller's hidden set. Values hidden before a reload stay
        // unchecked if they still exist.
        przycisk.DropDownItems.Clear();
        // Materialised once, so the caption count and the per-item handlers all use the same
        // snapshot of values.
        var lista = wartosci.ToList();
        foreach (var w in lista)
        {
            var it = new ToolStripMenuItem(opis(w)) { Checked = !ukryte.Contains(w), CheckOnClick = true, Tag = w };
            // Each check change updates the hidden set, the caption and the visible rooms, with no
            // database read.
            it.CheckedChanged += (_, _) =>
            {
                if (it.Checked) ukryte.Remove(w); else ukryte.Add(w);
                // Only hidden values that are still in the list are counted. A stale value left in
                // the set from an earlier reload does not lower the "x z y" figure.
                OpisFiltra(przycisk, nazwa, lista.Count, ukryte.Count(lista.Contains));
                Odswiez(tylkoPokoje: true);
            };
            przycisk.DropDownItems.Add(it);
        }
        przycisk.DropDownItems.Add(new ToolStripSeparator());
        przycisk.DropDownItems.Add("Pokaż wszystkie", null, (_, _) =>
        {
            // Clears the set first, then checks every value item. Each item that was unchecked
            // fires CheckedChanged, and each firing refreshes the rooms once.
            ukryte.Clear();
            foreach (var it in przycisk.DropDownItems.OfType<ToolStripMenuItem>())
                if (it.Tag != null) it.Checked = true;
        });
        OpisFiltra(przycisk, nazwa, lista.Count, ukryte.Count(lista.Contains));
    }

    /// <summary>
    /// Caption example: 5 values with 1 hidden gives "Liczba miejsc: 4 z 5". With none hidden it
    /// reads "Liczba miejsc: wszystkie".
    /// </summary>
    private static void OpisFiltra(ToolStripDropDownButton b, string nazwa, int wszystkie, int ukryte)
        => b.Text = ukryte == 0 ? $"{nazwa}: wszystkie" : $"{nazwa}: {wszystkie - ukryte} z {wszystkie}";

    /// <summary>Odświeża grafik z ponownym odczytem danych.</summary>
    public void OdswiezPoZmianie() => Odswiez(wymus: true);

    /// <summary>
    /// Central refresh. wymus forces a new database read; tylkoPokoje skips the read and only
    /// reapplies the room filters to the entries already loaded.
    /// </summary>
    private void Odswiez(bool wymus = false, bool tylkoPokoje = false)
    {
        // zakres ładowany z zapasem: 1 doba na „gościa wczoraj” + bufor na przewijanie
        var zOd = _grafik.Start.AddDays(-1);
        // One extra day on each side of the visible range, so stays that begin just before or end
        // just after the view are in the data.
        var zDo = _grafik.Koniec.AddDays(1);
        if (!tylkoPokoje)
        {
            var bufor = 14;
            // Reads again only when forced, on the first call, or when the padded range leaves the
            // loaded one. Scrolling inside the buffer costs no query.
            if (wymus || _wczytanyZakres == null || zOd < _wczytanyZakres.Value.Od || zDo > _wczytanyZakres.Value.Do)
            {
                var odBufor = zOd.AddDays(-bufor);
                // The buffer is 14 days back and 31 forward. Example: visible 10–30 Jan gives zOd
                // 9 Jan and zDo 31 Jan, so the load runs from 26 Dec to 3 Mar.
                var doBufor = zDo.AddDays(31);
                var dane = Ui.Bezpiecznie(this, () => _k.Rezerwacje.DoGrafiku(odBufor, doBufor), "Odczyt grafiku");
                // On a failed read the method returns before touching the chart, so the last good
                // data stays on screen and _wczytanyZakres is unchanged.
                if (dane == null) return;
                _pozycje = dane;
                _wczytanyZakres = (odBufor, doBufor);
            }
        }
        // A room is visible only when its place count and group are not hidden and it passes every
        // equipment condition.
        var pokoje = _wszystkiePokoje.Where(p => !_ukryteTypy.Contains(p.LiczbaMiejsc.ToString())
            && !_ukryteGrupy.Contains(p.Grupa)
            && SpelniaFiltrWyposazenia(p)).ToList();
        var ids = pokoje.Select(p => p.Id).ToHashSet();
        // Only entries whose room is visible reach the chart. The full list stays in _pozycje.
        _grafik.UstawDane(pokoje, _pozycje.Where(p => ids.Contains(p.Rezerwacja.PokojId)).ToList());
        _ostatniePokoje = pokoje;
        OdswiezStatus(pokoje);
        // Re-runs the phrase display after new data, because the match count can change even when
        // the phrase is the same.
        if (_grafik.Fraza.Length > 0) PokazFraze();
    }

    /// <summary>Stan dnia = zajęte / przyjazdy / wyjazdy / do sprzątania, liczone z wczytanych danych.</summary>
    private void OdswiezStatus(List<Pokoj> pokoje)
    {
        // Figures for today come only from the entries loaded in _pozycje. Today always lies in
        // the loaded range after the first Load.
        var dzis = DateTime.Today;
        // An hourly entry counts as one day. Example: Data = today−2 with IloscDni 3 ends today+1,
        // which is after today, so it is occupied; with IloscDni 2 it ends today and is not.
        bool Zajety(Rezerwacja r) => r.Data <= dzis && r.Data.AddDays(r.JestGodzinowa ? 1 : r.IloscDni) > dzis;
        // Counts distinct rooms, not entries, so two check-ins in one room add one to "occupied".
        var zajete = _pozycje.Where(p => p.Rezerwacja.JestMeldunkiem && Zajety(p.Rezerwacja))
            .Select(p => p.Rezerwacja.PokojId).Distinct().Count();
        // Arrivals are entries of kind "R" starting today. Check-ins starting today are not
        // counted here.
        var przyjazdy = _pozycje.Count(p => p.Rezerwacja.Rodzaj == "R" && p.Rezerwacja.Data == dzis);
        // Departures are non-hourly check-ins whose last night ended yesterday, i.e. Data +
        // IloscDni equals today.
        var wyjazdy = _pozycje.Count(p => p.Rezerwacja.JestMeldunkiem && !p.Rezerwacja.JestGodzinowa
            && p.Rezerwacja.Data.AddDays(p.Rezerwacja.IloscDni) == dzis);
        // Rooms to clean and the denominator of "occupied" cover only the filtered, non-disabled
        // rooms. The occupied count itself is taken over all loaded entries.
        var doSprzatania = pokoje.Count(p => !p.Posprzatany && !p.Wylaczony);
        // The hint after the figures depends on whether the chart has an active booking plan.
        _lblStan.Text = $"Dziś: zajęte {zajete}/{pokoje.Count(p => !p.Wylaczony)}   •   przyjazdy {przyjazdy}   •   wyjazdy {wyjazdy}   •   do sprzątania {doSprzatania}"
            + (_grafik.PlanAktywny
                ? "      |  Kliknij zielony termin, aby zarezerwować; Esc – usuń plan"
                : "      |  Pisz, aby wyszarzyć niepasujące; przeciągnij po linijce dat – wolne terminy; po wierszu pokoju – rezerwacja");
    }

    // ---------------- akcje ----------------

    private void Nowa(long pokojId, DateTime od, int doby)
    {
        // Editing is allowed when no employee is signed in. Otherwise the employee's MozeEdytowac
        // flag decides, and the same rule guards the other editing actions.
        if (!(_k.Pracownik?.MozeEdytowac ?? true)) { Ui.Uwaga(this, "Brak uprawnień do tworzenia rezerwacji."); return; }
        using var form = new FormRezerwacja(_k, pokojId, od, doby);
        // After a saved reservation, rooms are reloaded too, because a save can change room state.
        // On cancel, only the chart is repainted.
        if (form.ShowDialog(this) == DialogResult.OK) { WczytajPokoje(); Odswiez(wymus: true); }
        else _grafik.Invalidate();
    }

    private void NowaBezZaznaczenia()
    {
        // Takes the first room in number order, so the dialog opens for today and one night with
        // that room preselected.
        var p = _wszystkiePokoje.FirstOrDefault();
        if (p == null) { Ui.Uwaga(this, "Brak pokoi w bazie danych."); return; }
        Nowa(p.Id, DateTime.Today, 1);
    }

    private void Otworz(long id)
    {
        // Reads the entry again by id, because the chart's copy may be older than the database.
        var r = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Pobierz(id));
        if (r == null) { Ui.Uwaga(this, "Wpis nie istnieje – mógł zostać usunięty na innym stanowisku."); Odswiez(wymus: true); return; }
        using var form = new FormRezerwacja(_k, r);
        if (form.ShowDialog(this) == DialogResult.OK) { WczytajPokoje(); Odswiez(wymus: true); }
    }

    private void MenuPozycji(PozycjaGrafiku p)
    {
        // Menu options are enabled or disabled from this fresh read, not from the chart's entry.
        // If the entry is gone, the chart is reloaded and no menu is shown.
        var r = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Pobierz(p.Rezerwacja.Id)); // świeży odczyt
        if (r == null) { Odswiez(wymus: true); return; }
        var uprawnienie = _k.Pracownik?.MozeEdytowac ?? true;
        // True for entries of kind "R" or "G". Only these enable the group confirmation,
        // guarantee, group check-in and group cancellation options.
        var rezerwacja = r.Rodzaj is "R" or "G";
        // odwołanie zajęcia – tylko dla aktualnego/bieżącego zajęcia (bez przeszłych terminów)
        var bieżące = r.Data.AddDays(r.JestGodzinowa ? 1 : r.IloscDni) >= DateTime.Today;
        // Tooltips on items are off by default in a ContextMenuStrip and must be turned on for the
        // hints passed to Dodaj to show.
        var m = new ContextMenuStrip { ShowItemToolTips = true };
        // Adds an item that runs the action, with optional enabled state and tooltip, and returns
        // it so the caller can set its font or check mark.
        ToolStripMenuItem Dodaj(string tekst, Action akcja, bool wlaczona = true, string? podpowiedz = null)
        {
            var it = new ToolStripMenuItem(tekst, null, (_, _) => akcja()) { Enabled = wlaczona, ToolTipText = podpowiedz ?? "" };
            m.Items.Add(it);
            return it;
        }
        // Funkcje jeszcze nieprzeniesione do .NET → uprzejma informacja.
        void Brak(string tekst, string formatka) => Dodaj(tekst, () =>
            Ui.Info(this, $"Funkcja „{tekst.TrimEnd('…')}” ({formatka}) nie została jeszcze przeniesiona do wersji .NET.\nDo czasu migracji użyj jej w programie weldaZa (VFP).",
                "Funkcja w przygotowaniu")).ForeColor = SystemColors.GrayText;
        // The first item is bold to mark it as the main action, the same as a double-click on the
        // entry.
        Dodaj("Otwórz…", () => Otworz(r.Id)).Font = Ui.CzcionkaPogrubiona;
        if (!r.JestMeldunkiem) Dodaj("Zamelduj gościa", () => SzybkieZameldowanie(r.Id), uprawnienie);
        m.Items.Add(new ToolStripSeparator());
        Dodaj("Rachunek…", () => Rachunek(TrybRachunku.ZaPokoj, r.PlatnikId), podpowiedz: "Rachunek za nierozliczone meldunki płatnika i usługi z pokoi").Font = Ui.CzcionkaPogrubiona;
        // Adding a service needs edit rights and an entry with no sales document (Idem 0). The
        // tooltip says why the item is disabled.
        Dodaj("Dopisz usługę do pokoju…", () => UslugiPokoju(r.PokojId, r.Id), uprawnienie && r.Idem == 0, r.Idem != 0 ? "Pobyt jest rozliczony" : "Usługi oczekujące na rozliczenie (trafią na rachunek)");
        // Rekasy 0 means no prepayment document is linked: a prepayment is offered. Otherwise a
        // refund of the linked document is offered.
        if (r.Rekasy == 0)
            Dodaj("Przedpłata…", () => Przedplata(r), uprawnienie && r.Idem == 0, "Wpłata zaliczki do tej rezerwacji (KP)");
        else
            Dodaj("Zwrot przedpłaty…", () => ZwrotPrzedplaty(r), uprawnienie && r.Idem == 0, "Wypłata przedpłaty (KW) i odpięcie od rezerwacji");
        Brak("Posiłki…", "posilki.scx");
        Brak("Bony śniadaniowe…", "bony.scx");
        Dodaj("Faktura pro-forma…", () => ProForma(r), r.Idem == 0, "Wycena pobytu (wydruk bez zapisu dokumentu)");
        Dodaj("Karta zakwaterowania…", () => Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujKarteZakwaterowania(this, _k, r.Id), "Karta zakwaterowania"));
        m.Items.Add(new ToolStripSeparator());
        // Copying entries needs only edit rights. Powiel itself asks for the new start date and
        // warns about collisions.
        Dodaj("Powiel na następny okres…", () => Powiel(r), uprawnienie);
        Dodaj("Potwierdź rezerwacje (grupowo)", () => PotwierdzGrupowo(r),
            uprawnienie && rezerwacja, "Potwierdza wszystkie rezerwacje tego płatnika z tym samym dniem i godziną przyjazdu");
        if (_k.Rezerwacje.ObslugujeGwarancje)
            Dodaj("Rezerwacja gwarantowana", () => Gwarancja(r), uprawnienie && rezerwacja).Checked = r.Gwarantowana;
        // Enabled for arrivals up to two days ahead, but ZajmijGrupowo itself refuses any arrival
        // date after today with a message.
        Dodaj("Zajmij wszystkie (tylko dla dopisanych gości)", () => ZajmijGrupowo(r),
            uprawnienie && rezerwacja && r.Data <= DateTime.Today.AddDays(2),
            "Melduje wszystkich gości tego płatnika z tym samym dniem i godziną przyjazdu");
        Dodaj("Odwołaj rezerwację (grupową)…", () => OdwolajGrupowo(r), uprawnienie && rezerwacja);
        // Cancelling a check-in needs a current, unsettled check-in whose room has not been
        // released. "Current" means the stay ends today or later, e.g. Data = today−3 with 3 days
        // ends today and qualifies.
        Dodaj("Odwołaj zajęcie", () => OdwolajZajecie(r), uprawnienie && r.JestMeldunkiem && r.Idem == 0 && !r.PokojZwolniony && bieżące, "Meldunek wraca do stanu rezerwacji");
        // For a released room the item re-occupies it, which is allowed only while the stay is
        // current. A room not yet released can be released even for a past stay.
        Dodaj(r.PokojZwolniony ? "Zajmij pokój ponownie" : "Zwolnij pokój", () => Zwolnij(r), uprawnienie && r.JestMeldunkiem && (bieżące || !r.PokojZwolniony));
        m.Items.Add(new ToolStripSeparator());
        Dodaj("Informacja o rezerwacji grupowej…", () => InfoGrupy(r), _k.Rezerwacje.ObslugujeGrupy);
        // Opens the documents list only if a sales or prepayment document id is set; otherwise it
        // is disabled and its tooltip says so.
        Dodaj("Wystawione dokumenty…", () => DokumentyRezerwacji(r), r.Idem != 0 || r.Idemp != 0, r.Idem == 0 && r.Idemp == 0 ? "Do tej rezerwacji nie wystawiono dokumentów" : null);
        Dodaj("Przypisz dokument sprzedaży…", () => PrzypiszDokument(r), uprawnienie);
        m.Items.Add(new ToolStripSeparator());
        // The room actions are taken from the cached room list. If the room is not in it, for
        // example after a change elsewhere, that section is left out.
        var w = _wszystkiePokoje.FirstOrDefault(x => x.Id == r.PokojId);
        if (w != null) DodajOpcjePokoju(m, w);
        m.Items.Add(new ToolStripSeparator());
        // Deleting is blocked for settled entries. Usun then runs further checks of its own.
        Dodaj("Usuń…", () => Usun(r.Id), uprawnienie && !r.Rozliczona);
        m.Show(Cursor.Position);
    }

    private void PokazFraze()
    {
        // The trimmed phrase decides visibility, so spaces alone hide the label. The text itself
        // shows the phrase as typed.
        var fraza = _grafik.Fraza.Trim();
        Text = fraza.Length > 0 ? "Grafik pokoi – szukam: " + _grafik.Fraza : "Grafik pokoi";
        _lblFraza.Visible = fraza.Length > 0;
        _lblFraza.Text = $"Szukam: „{_grafik.Fraza}” – pasuje {_grafik.IloscPasujacych}   (Esc – wyczyść)";
    }

    /// <summary>Rezerwacja grupowa: zakres z zaznaczenia na linijce dat, a bez niego
    /// od wskazanego dnia (lub od dziś / początku widoku) na jedną dobę.</summary>
    private void RezerwacjaGrupowa(DateTime? dzien)
    {
        if (!(_k.Pracownik?.MozeEdytowac ?? true)) { Ui.Uwaga(this, "Brak uprawnień do tworzenia rezerwacji."); return; }
        // Which range is used: a selection on the date ruler wins. Otherwise the clicked day, or
        // with no day, today when the view starts on or before today, else the first visible day;
        // always for one night when not taken from the selection.
        var (od, doby) = _grafik.ZaznaczonyZakres
            ?? (dzien ?? (_grafik.Start <= DateTime.Today ? DateTime.Today : _grafik.Start), 1);
        // Offers the rooms currently shown. Before the first Odswiez, when none have been shown,
        // all rooms are offered.
        var pokoje = _ostatniePokoje ?? _wszystkiePokoje;
        using var form = new FormRezerwacjaGrupowa(_k, pokoje, od, doby);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            // The plan drawn for this booking is removed before the reload, so its green slots do
            // not linger over the new entries.
            _grafik.UsunPlan();
            PoOperacji();
        }
    }

    private void PoOperacji()
    {
        WczytajPokoje();
        Odswiez(wymus: true);
    }

    /// <summary>Szybkie zameldowanie z grafiku: sprawdzenie ostrzeżeń, potwierdzenie
    /// i zameldowanie; ostrzeżenia o drugim meldunku w pokoju trafiają do komunikatu.</summary>
    private void SzybkieZameldowanie(long id)
    {
        var r = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Pobierz(id));
        if (r == null) return;
        // A failed guest read leaves gosc null. The question then shows an empty name but still
        // runs.
        var gosc = Ui.Bezpiecznie(this, () => _k.Goscie.Pobierz(r.GoscId));
        // The check kind depends on whether the stay is hourly. A failed check gives null, which
        // stops the check-in below, as does declining the warnings.
        var ostrz = Ui.Bezpiecznie(this, () => _k.Recepcja.Sprawdz(r, r.JestGodzinowa ? "M" : "Z"));
        if (ostrz == null || !Ui.PotwierdzOstrzezenia(this, ostrz, "Czy mimo to kontynuować?")) return;
        if (!Ui.Pytanie(this, $"Zameldować gościa {gosc?.NazwaPelna} ({r.Data:yyyy-MM-dd}, {r.IloscDni} d.)?", "weldaZa", false)) return;
        var wynik = Ui.Bezpiecznie(this, () => _k.Recepcja.Zamelduj(r), "Zameldowanie");
        if (wynik == null) return;
        // After a failed check-in its message is shown. After a success, only warnings starting
        // "Do tego pokoju" (another guest in the room) are shown; any others are dropped.
        if (!wynik.Ok) Ui.Uwaga(this, wynik.Komunikat);
        else if (wynik.Ostrzezenia.Any(o => o.StartsWith("Do tego pokoju")))
            Ui.Info(this, string.Join("\n", wynik.Ostrzezenia.Where(o => o.StartsWith("Do tego pokoju"))));
        WczytajPokoje();
        Odswiez(wymus: true);
    }

    /// <summary>Usunięcie rezerwacji lub meldunku po wstępnej kontroli i potwierdzeniu
    /// z ostrzeżeniami.</summary>
    private void Usun(long id)
    {
        var r = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Pobierz(id));
        if (r == null) return;
        // The pre-delete check can refuse with a message. Its warnings are placed above the
        // confirmation question so they are read before answering.
        var wynik = _k.Recepcja.PrzygotujUsuniecie(r);
        if (!wynik.Ok) { Ui.Uwaga(this, wynik.Komunikat); return; }
        var pytanie = "Czy na pewno usunąć " + (r.JestMeldunkiem ? "ten meldunek" : "tę rezerwację") + "?";
        if (wynik.Ostrzezenia.Count > 0)
            pytanie = string.Join("\n", wynik.Ostrzezenia) + "\n\n" + pytanie;
        if (!Ui.Pytanie(this, pytanie, "weldaZa", true)) return;
        // The chart is reloaded only when the delete ran without an error. Rooms are not reloaded.
        if (Ui.Bezpiecznie(this, () => _k.Recepcja.Usun(r), "Usuwanie")) Odswiez(wymus: true);
    }

    private void Szukaj()
    {
        var fraza = _szukaj.Text.Trim();
        if (fraza.Length == 0) return;
        // Searches only the entries already loaded, i.e. the visible range plus its buffer. A
        // match is a guest name containing the phrase (case-insensitive) or an exact room number;
        // the one arriving nearest to today wins, e.g. today+3 over today−10.
        var trafienie = _pozycje.Where(p => p.Gosc.Contains(fraza, StringComparison.CurrentCultureIgnoreCase)
            || p.NrPokoju == fraza)
            .OrderBy(p => Math.Abs((p.Rezerwacja.Data - DateTime.Today).TotalDays)).FirstOrDefault();
        if (trafienie == null) { Ui.Info(this, "Nie znaleziono \"" + fraza + "\" w okresie wczytanym na grafiku."); return; }
        // Puts the match's arrival day in the third column. The chart's ZakresZmieniony path then
        // loads data for the new range if needed.
        _grafik.Start = trafienie.Rezerwacja.Data.AddDays(-2);
        _grafik.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Zoom is saved only on a managed dispose, before the timers are released. A failed
            // save is ignored so the form still closes.
            ZapiszPowiekszenie();
            _odswiezanie.Dispose();
            _opoznienie.Dispose();
        }
        base.Dispose(disposing);
    }
}
