/*
 * Lets the operator choose a target, either a room or a guest where the database allows it, and
 * then add, correct, delete or move that target's pending service charges, or open a bill for
 * them. A service is picked from the dictionary grid, which the search box filters or a barcode
 * match selects. The picked service is copied into the right-hand form and written through
 * _k.UslugiOczekujace. After every change the pending grid is rebuilt from the repository.
 * _edytowana switches the form between adding a new entry and correcting an existing one, and
 * Zapisz refuses to save while _uslugaId is 0. Zmieniono is set after any successful change so the
 * caller can react once the window closes.
 */
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using System.Data;

namespace weldaZa.Formy;

/// <summary>
/// Dopisywanie usług do rozliczenia pod pokojem albo na gościa (uslczeka).
/// Obsługa klawiszy: w polu szukania Enter wybiera pozycję (kod paskowy albo bieżącą)
/// i przechodzi do ilości, ↓ przechodzi do słownika; w słowniku Enter do ilości;
/// ilość: zaznacz całość; Ctrl+Enter dopisuje; Del na liście usuwa; dwuklik poprawia.
/// </summary>
public sealed class FormUslugiPokoju : Form
{
    /// <summary>
    /// Context that supplies the repositories, the journal and the current employee id used
    /// throughout the form.
    /// </summary>
    private readonly Kontekst _k;
    /// <summary>
    /// Current target. WybierzCel yields (room, 0) for a room and (0, guest) for a guest; whenever
    /// _goscId is above 0 the form treats the target as a guest.
    /// </summary>
    private long _pokojId, _goscId;
    /// <summary>
    /// Guest name shown in the header; it is empty when the target is a room.
    /// </summary>
    private string _opis;

    /// <summary>
    /// Set to true after a successful save, delete, move or accepted bill, and never set back to
    /// false within the form.
    /// </summary>
    public bool Zmieniono { get; private set; }

    private readonly Label _lblNaglowek = new() { AutoSize = true, Font = Ui.CzcionkaNaglowka };
    private readonly CustomDataGridView _gSlownik;
    private readonly TextBox _szukaj = new() { Width = 260, PlaceholderText = "szukaj: symbol, nazwa, kod paskowy (Enter)" };
    /// <summary>
    /// Stays null until Load fills it, or if loading fails; Filtruj and SzukajKodu do nothing while
    /// it is null.
    /// </summary>
    private DataTable? _slownik;

    private readonly Label _lblSymbol = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Ui.CzcionkaPogrubiona };
    private readonly TextBox _nazwa = FormularzPol.Tekst(30);
    private readonly NumericUpDown _ilosc = FormularzPol.Liczba(-99999m, 99999m, 2);
    private readonly NumericUpDown _cena = FormularzPol.Liczba(-9999999m, 9999999m, 2);
    private readonly NumericUpDown _upust = FormularzPol.Liczba(-100, 100, 2);
    private readonly Label _lblWartosc = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Ui.CzcionkaPogrubiona };
    private readonly Button _btnZapisz;

    private readonly CustomDataGridView _gOczekujace;
    private readonly Label _lblRazem = new() { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(12, 8, 0, 0) };
    /// <summary>
    /// Last entries loaded for the target. Biezaca resolves the selected grid row by id against
    /// this list, so it must be reloaded after every database change.
    /// </summary>
    private List<UslugaOczekujaca> _lista = new();

    private long _uslugaId;            // 0 = nie wybrano usługi
    /// <summary>
    /// Entry being corrected. While it is not null, Zapisz updates this entry instead of inserting
    /// a new one, and WybierzZeSlownika leaves the form untouched.
    /// </summary>
    private UslugaOczekujaca? _edytowana;

    public FormUslugiPokoju(Kontekst k, long pokojId, long goscId = 0, string opis = "")
    {
        _k = k; _pokojId = pokojId; _goscId = goscId; _opis = opis;
        Ui.UstawFormularz(this,
            "Usługi do rozliczenia", new Size(1100, 700), dialog: false);
        KeyPreview = true;

        _gSlownik = Gridy.Nowy("grdUslugiPokojuSlownik", "Słownik usług",
            new Kol("ind_typ", "Symbol", 70, ""),
            new Kol("nazwa", "Nazwa", 230, ""),
            new Kol("cena", "Cena", 80, "N2"),
            new Kol("vat", "VAT", 40, ""),
            new Kol("jm", "J.m.", 45, ""),
            new Kol("grupa", "Grupa", 60, ""),
            new Kol("id", "Id", 50, "", Widoczna: false));
        // Moving the dictionary selection refreshes the form; WybierzZeSlownika itself ignores the
        // call while an entry is being corrected.
        _gSlownik.SelectionChanged += (_, _) => { if (_edytowana is null || !_btnZapisz.Focused) WybierzZeSlownika(); };
        // A double-click takes the row and jumps to the quantity field with its text selected, so
        // typing replaces the value.
        _gSlownik.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { WybierzZeSlownika(); _ilosc.Focus(); _ilosc.Select(0, 20); } };
        _gSlownik.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Marking the key handled keeps the grid from processing Enter itself, so the row
                // already copied into the form stays current.
                e.Handled = true;
                _ilosc.Focus();
                _ilosc.Select(0, 20);
            }
        };

        _gOczekujace = Gridy.Nowy("grdUslugiPokojuOczekujace", "Usługi oczekujące",
            new Kol("data", "Data", 85, "yyyy-MM-dd"),
            new Kol("godzina", "Godz.", 50, ""),
            new Kol("symbol", "Symbol", 70, ""),
            new Kol("nazwa", "Nazwa", 220, ""),
            new Kol("ilosc", "Ilość", 60, "0.##"),
            new Kol("cena", "Cena", 80, "N2"),
            new Kol("upust", "Upust %", 60, "0.##"),
            new Kol("wartosc", "Wartość", 90, "N2"),
            new Kol("prac", "Prac.", 45, ""),
            new Kol("id", "Id", 50, "", Widoczna: false));
        // A double-click on a pending entry loads it into the form for correction.
        _gOczekujace.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Popraw(); };
        _gOczekujace.KeyDown += (_, e) =>
        {
            // Delete goes through Usun, which asks for confirmation before anything is removed.
            if (e.KeyCode == Keys.Delete) { Usun(); e.Handled = true; }
        };

        // Formularz z prawej: symbol, nazwa, ilość, cena, upust, wartość, przyciski.
        FormularzPol pol = new(1);
        pol.Naglowek("Usługa");
        pol.Dodaj("Symbol:", _lblSymbol);
        pol.Dodaj("Nazwa:", _nazwa);
        pol.Dodaj("Ilość:", _ilosc);
        pol.Dodaj("Cena brutto:", _cena);
        pol.Dodaj("Upust %:", _upust);
        pol.Dodaj("Wartość:", _lblWartosc);
        _btnZapisz = Ui.PrzyciskGlowny("Dopisz  (Ctrl+Enter)", (_, _) => Zapisz(), szer: 170);
        Button btnNowa = Ui.Przycisk("Nowa", (_, _) => Nowa(), szer: 70);
        FlowLayoutPanel fl = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        fl.Controls.Add(_btnZapisz);
        fl.Controls.Add(btnNowa);
        pol.Dodaj("", fl);
        pol.Zakoncz();

        // The default quantity is 1. It is set before the ValueChanged handlers are attached
        // below, so it does not call PokazWartosc here.
        _ilosc.Value = 1;
        // Any change to quantity, price or discount recomputes the value label through Wartosc.
        foreach (NumericUpDown n in new[] { _ilosc, _cena, _upust })
            n.ValueChanged += (_, _) => PokazWartosc();
        // Entering a numeric field selects its text so a new number overwrites the old one.
        foreach (NumericUpDown n in new[] { _ilosc, _cena, _upust })
            n.Enter += (_, _) => n.Select(0, 20);

        // Lewa góra: słownik (wyszukiwarka + grid); prawa góra: formularz.
        Panel prawa = new()
        {
            Dock = DockStyle.Fill,
        };
        FlowLayoutPanel flSzukaj = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6, 6, 0, 2),
        };
        flSzukaj.Controls.Add(new Label { Text = "Słownik usług:", AutoSize = true, Font = Ui.CzcionkaPogrubiona, Margin = new Padding(0, 6, 6, 0) });
        flSzukaj.Controls.Add(_szukaj);
        // Docked controls lay out starting from the last one added, so flSzukaj takes the top
        // strip first and the grid fills what remains.
        prawa.Controls.Add(_gSlownik);
        prawa.Controls.Add(flSzukaj);

        // Despite its name, this panel holds the edit form, fixed at 400 px on the right of the
        // upper half.
        Panel prawa2 = new() { Dock = DockStyle.Right, Width = 400 };
        prawa2.Controls.Add(pol.Panel);

        SplitContainer split = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
        };
        Panel lewa = new() { Dock = DockStyle.Fill };
        lewa.Controls.Add(prawa);
        lewa.Controls.Add(prawa2);
        split.Panel1.Controls.Add(lewa);

        FlowLayoutPanel flDol = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6, 4, 0, 2),
        };
        flDol.Controls.Add(new Label { Text = "Usługi oczekujące na rozliczenie:", AutoSize = true, Font = Ui.CzcionkaPogrubiona, Margin = new Padding(0, 8, 10, 0) });
        flDol.Controls.Add(Ui.Przycisk("Popraw", (_, _) => Popraw(), szer: 80));
        flDol.Controls.Add(Ui.Przycisk("Usuń", (_, _) => Usun(), szer: 70));
        flDol.Controls.Add(Ui.Przycisk("Przenieś…", (_, _) => Przenies(), szer: 90));
        flDol.Controls.Add(Ui.Przycisk("Rachunek za te usługi…", (_, _) => Rachunek(), szer: 160));
        flDol.Controls.Add(_lblRazem);
        split.Panel2.Controls.Add(_gOczekujace);
        split.Panel2.Controls.Add(flDol);

        FlowLayoutPanel flPasek = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 8, 10, 6),
            BackColor = Ui.TloPaska,
        };
        flPasek.Controls.Add(_lblNaglowek);
        flPasek.Controls.Add(Ui.Przycisk("Zmień pokój / gościa…", (_, _) => ZmienCel(), szer: 160));

        // Added in this order, the button bar and header strip claim their edges first and the
        // split fills the remaining space.
        Controls.Add(split);
        Controls.Add(flPasek);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), szer: 100)));

        // The dictionary is refiltered on every keystroke.
        _szukaj.TextChanged += (_, _) => Filtruj();
        _szukaj.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter: kod paskowy? wg kodu : bieżąca pozycja słownika.
                e.SuppressKeyPress = true;
                // Suppressing the key prevents the text box beep; SzukajKodu then moves focus to
                // the quantity field.
                SzukajKodu();
            }
            // The down arrow hands focus to the dictionary grid so a row can be chosen with the
            // keyboard.
            if (e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; _gSlownik.Focus(); }
        };
        KeyDown += (_, e) =>
        {
            // This works from any control because KeyPreview routes keys to the form first.
            if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; Zapisz(); }
            // Escape only cancels a correction; it does nothing in add mode.
            if (e.KeyCode == Keys.Escape && _edytowana is not null) { e.SuppressKeyPress = true; Nowa(); }
        };

        Load += (_, _) =>
        {
            // The splitter is placed at half the height but at least 200 px. For example, a height
            // of 600 gives 300, and a height of 300 gives 200.
            split.SplitterDistance = Math.Max(200, split.Height / 2);
            // If loading fails, _slownik stays null and the dictionary grid remains empty.
            _slownik = Ui.Bezpiecznie(this, () => _k.Uslugi.Lista(null, true));
            if (_slownik is not null) _gSlownik.DataSource = _slownik;
            // Without the pending-services table, the form warns and closes before reading any
            // list.
            if (!k.UslugiOczekujace.Dostepne)
            {
                Ui.Uwaga(this, "W bazie nie ma tabeli usług oczekujących (uslczeka).");
                Close();
                return;
            }
            PokazNaglowek();
            WczytajListe();
            _szukaj.Focus();
        };
    }

    /// <summary>Dopisywanie usług do pokoju albo na gościa.</summary>
    public static void Otworz(IWin32Window w, Kontekst k)
    {
        // Passing 0 as the room id means no room matches, so the first room is preselected.
        var cel = WybierzCel(w, k, 0);
        if (cel is null) return;
        using FormUslugiPokoju f = new(k, cel.Value.pokojId, cel.Value.goscId, cel.Value.opis);
        f.ShowDialog(w);
    }

    /// <summary>Wybór miejsca dopisania usług: pokój albo gość.</summary>
    private static (long pokojId, long goscId, string opis)? WybierzCel(
        IWin32Window w, Kontekst k, long pokojId)
    {
        // Disabled rooms are skipped. Numbers are left-padded to 8 characters so they sort by
        // length first, for example "       9" before "      10".
        List<Pokoj>? pokoje = Ui.Bezpiecznie(w, () => k.Pokoje.Lista())
            ?.Where(p => !p.Wylaczony).OrderBy(p => p.Numer.PadLeft(8)).ToList();
        // A failed load returns null, which callers treat the same as a cancel.
        if (pokoje is null) return null;
        using Form f = new();
        Ui.UstawFormularz(f, "Dopisz usługę – pokój albo gość", new Size(420, 190), dialog: true);
        ComboBox cb = FormularzPol.Lista(edytowalna: false);
        foreach (Pokoj p in pokoje) cb.Items.Add(p);
        // Preselects the current room, otherwise the first one; with no rooms nothing is selected.
        cb.SelectedItem = pokoje.FirstOrDefault(p => p.Id == pokojId) ?? pokoje.FirstOrDefault();
        FormularzPol pol = new(1);
        pol.Dodaj("Pokój nr:", cb);
        (long, long, string)? wynik = null;
        // Choosing a guest ends the dialog with OK immediately, returning the guest id and full
        // name as the description.
        Button btnGosc = Ui.Przycisk("Na gościa…", (_, _) =>
        {
            Gosc? g = FormGoscie.Wybierz(f, k);
            if (g is null) return;
            wynik = (0, g.Id, g.NazwaPelna);
            f.DialogResult = DialogResult.OK;
        }, szer: 100);
        // The guest option is available only when the repository reports NaGoscia.
        btnGosc.Enabled = k.UslugiOczekujace.NaGoscia;
        if (!btnGosc.Enabled) btnGosc.Text = "Na gościa (brak w bazie)";
        pol.Dodaj("", btnGosc);
        pol.Zakoncz();
        Button btnOk = Ui.PrzyciskGlowny("OK", (_, _) =>
        {
            // With no room selected, OK leaves the dialog open.
            if (cb.SelectedItem is Pokoj p)
            {
                wynik = (p.Id, 0, "");
                f.DialogResult = DialogResult.OK;
            }
        }, szer: 110);
        f.Controls.Add(pol.Panel);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), szer: 100), btnOk));
        f.AcceptButton = btnOk;
        // Only an OK result returns wynik; Anuluj or closing the window returns null.
        return f.ShowDialog(w) == DialogResult.OK ? wynik : null;
    }

    /// <summary>Przepina pracę okna na inny pokój/gościa (bez zamykania).</summary>
    private void ZmienCel()
    {
        var cel = WybierzCel(this, _k, _pokojId);
        if (cel is null) return;
        (_pokojId, _goscId, _opis) = cel.Value;
        // Nowa runs first so that any entry under correction, which belongs to the old target, is
        // dropped before the list is reloaded.
        Nowa();
        PokazNaglowek();
        WczytajListe();
    }

    private void PokazNaglowek()
    {
        // A guest header uses the stored id and name. A room header looks up the room number and
        // falls back to the raw id if the lookup fails.
        if (_goscId > 0)
            _lblNaglowek.Text = $"Usługi na gościa nr {_goscId}: {_opis}";
        else
        {
            Pokoj? p = Ui.Bezpiecznie(this, () => _k.Pokoje.Pobierz(_pokojId));
            _lblNaglowek.Text = "Usługi do pokoju nr " + (p?.Numer ?? _pokojId.ToString())
                + (_opis.Length > 0 ? " – " + _opis : "");
        }
        // The window title mirrors the header.
        Text = _lblNaglowek.Text;
    }

    private void Filtruj()
    {
        if (_slownik is null) return;
        // Escapes the text for a DataView RowFilter: quotes are doubled and bracket, asterisk and
        // percent are wrapped in brackets. For example, "50%" becomes "50[%]" and matches a
        // literal percent sign.
        string d = _szukaj.Text.Trim().Replace("'", "''")
            .Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
        // Empty text clears the filter; otherwise rows match on a substring of the symbol or the
        // name. Barcodes are matched only by SzukajKodu.
        _slownik.DefaultView.RowFilter = d.Length == 0
            ? ""
            : $"ind_typ LIKE '%{d}%' OR nazwa LIKE '%{d}%'";
    }

    /// <summary>Enter w polu szukania: jeżeli to kod paskowy — ustawia pozycję o danym kodzie
    /// i opróżnia pole; następnie bierze bieżącą pozycję słownika i przechodzi do ilości.</summary>
    private void SzukajKodu()
    {
        if (_slownik is null) return;
        string kod = _szukaj.Text.Trim();
        // Barcode lookup runs only when the loaded dictionary has a "pasek" column.
        if (kod.Length > 0 && _slownik.Columns.Contains("pasek"))
        {
            // Requires an exact match after trimming, searching all rows regardless of the current
            // filter.
            DataRow? pasek = _slownik.Rows.Cast<DataRow>()
                .FirstOrDefault(r => r["pasek"]?.ToString()?.Trim() == kod);
            if (pasek is not null)
            {
                // Clearing the text fires Filtruj first, which removes the filter so the matched
                // row can be shown and selected.
                _szukaj.Text = ""; // kod kreskowy kasuje zawartość pola szukaj
                // Passes the matched id to Gridy.Zasil, the same call WczytajListe uses with an id
                // to select a row.
                Gridy.Zasil(_gSlownik, _slownik, Convert.ToInt64(pasek["id"]));
            }
        }
        // Without a barcode match, the current row is taken, for example the first row left by the
        // filter.
        WybierzZeSlownika();
        _ilosc.Focus();
        _ilosc.Select(0, 20);
    }

    private void WybierzZeSlownika()
    {
        if (_edytowana is not null) return; // podczas poprawiania formularz zostaje
        DataRow? wiersz = Gridy.WierszBiezacy(_gSlownik);
        // With no current row, the form keeps its previous values and _uslugaId.
        if (wiersz is null) return;
        _uslugaId = Convert.ToInt64(wiersz["id"]);
        _lblSymbol.Text = wiersz["ind_typ"]?.ToString()?.Trim();
        _nazwa.Text = wiersz["nazwa"]?.ToString()?.Trim();
        // A null price becomes 0, and the value is clamped because NumericUpDown rejects values
        // outside its range.
        _cena.Value = Math.Clamp(wiersz["cena"] is DBNull ? 0 : Convert.ToDecimal(wiersz["cena"]),
            _cena.Minimum, _cena.Maximum);
        PokazWartosc();
    }

    /// <summary>Cena po upuście zaokrąglana do groszy, × ilość.</summary>
    private decimal Wartosc => Math.Round(
        _ilosc.Value * Math.Round(_cena.Value * (100 - _upust.Value) / 100m, 2,
            MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);

    private void PokazWartosc() => _lblWartosc.Text = Ui.Kwota(Wartosc) + " zł";

    /// <summary>
    /// Clears _edytowana before calling WybierzZeSlownika, which would otherwise return early. The
    /// current dictionary row is then copied back into the form, restoring its price.
    /// </summary>
    private void Nowa()
    {
        _edytowana = null;
        _btnZapisz.Text = "Dopisz  (Ctrl+Enter)";
        _ilosc.Value = 1;
        _upust.Value = 0;
        _gSlownik.Enabled = true;
        WybierzZeSlownika();
        _szukaj.Focus();
    }

    private void Zapisz()
    {
        // Quantity may be negative, but zero is rejected.
        if (_uslugaId == 0) { Ui.Uwaga(this, "Nie wybrano usługi ze słownika."); return; }
        if (string.IsNullOrWhiteSpace(_nazwa.Text))
        { Ui.Uwaga(this, "Podaj nazwę usługi."); return; }
        if (_ilosc.Value == 0) { Ui.Uwaga(this, "Podaj ilość."); return; }

        // A new entry takes the current target and employee; an entry under correction keeps its
        // own target.
        UslugaOczekujaca u = _edytowana ?? new UslugaOczekujaca
        {
            PokojId = _pokojId,
            GoscId = _goscId,
            Pracownik = _k.IdPracownika,
        };
        u.UslugaId = _uslugaId;
        u.Nazwa = _nazwa.Text.Trim();
        u.Ilosc = _ilosc.Value;
        u.Cena = _cena.Value;
        u.Upust = _upust.Value;

        // Captured before the database call so the journal text and the id assignment refer to the
        // same mode.
        bool nowa = _edytowana is null;
        // If the call reports failure, nothing is marked changed and the form stays filled so the
        // save can be retried.
        if (!Ui.Bezpiecznie(this, () =>
        {
            // The id returned for a new entry is stored in u so the reload below can select that
            // entry.
            if (nowa) u.Id = _k.UslugiOczekujace.Dopisz(u);
            else _k.UslugiOczekujace.Popraw(u);
            // The journal entry uses _pokojId, which is 0 when the target is a guest.
            _k.Dziennik.Zapisz(0, _pokojId, _k.IdPracownika, 0,
                $"{(nowa ? "Dopisano" : "Zmiana")} usługi: {u.Nazwa}, i:{u.Ilosc:0.##}, c:{u.Cena:0.00}|net");
        }, "Zapis usługi")) return;
        Zmieniono = true;
        // Reloads with the saved entry selected, then returns the form to add mode.
        WczytajListe(u.Id);
        Nowa();
    }

    private void WczytajListe(long zaznacz = 0)
    {
        // On a failed read the grid shows an empty list and a zero total.
        _lista = Ui.Bezpiecznie(this, () => _k.UslugiOczekujace.Lista(_pokojId, _goscId))
                 ?? new List<UslugaOczekujaca>();
        // Column names match the Kol definitions of _gOczekujace.
        DataTable t = new();
        foreach (string k in new[] { "id", "prac" }) t.Columns.Add(k, typeof(long));
        t.Columns.Add("data", typeof(DateTime));
        foreach (string k in new[] { "godzina", "symbol", "nazwa" }) t.Columns.Add(k, typeof(string));
        foreach (string k in new[] { "ilosc", "cena", "upust", "wartosc" }) t.Columns.Add(k, typeof(decimal));
        foreach (UslugaOczekujaca u in _lista)
            t.Rows.Add(u.Id, u.Pracownik, u.Data, u.Godzina, u.Symbol, u.Nazwa,
                u.Ilosc, u.Cena, u.Upust, u.Wartosc);
        Gridy.Zasil(_gOczekujace, t, zaznacz);
        // The total sums the Wartosc values stored on the entries; it does not recompute them from
        // price and discount.
        _lblRazem.Text = "Razem: " + Ui.Kwota(_lista.Sum(x => x.Wartosc)) + " zł"
            + $"  ({_lista.Count} poz.)";
    }

    private UslugaOczekujaca? Biezaca()
    {
        // Returns null when the grid has no current row or its id is not in _lista.
        long id = Gridy.IdBiezacego(_gOczekujace);
        return _lista.FirstOrDefault(x => x.Id == id);
    }

    private void Popraw()
    {
        UslugaOczekujaca? u = Biezaca();
        if (u is null) return;
        _edytowana = u;
        _uslugaId = u.UslugaId;
        _lblSymbol.Text = u.Symbol;
        _nazwa.Text = u.Nazwa;
        // The values are clamped so entries outside the field ranges can still be opened.
        _ilosc.Value = Math.Clamp(u.Ilosc, _ilosc.Minimum, _ilosc.Maximum);
        _cena.Value = Math.Clamp(u.Cena, _cena.Minimum, _cena.Maximum);
        _upust.Value = Math.Clamp(u.Upust, _upust.Minimum, _upust.Maximum);
        _btnZapisz.Text = "Zapisz zmiany  (Ctrl+Enter)";
        _gSlownik.Enabled = false; // poprawa to zmiana pozycji, nie inna usługa
        // Focus lands on the name, the field most likely to need correcting.
        _nazwa.Focus();
    }

    private void Usun()
    {
        UslugaOczekujaca? u = Biezaca();
        if (u is null) return;
        if (!Ui.Pytanie(this, $"Usunąć usługę „{u.Nazwa}” ({Ui.Kwota(u.Wartosc)} zł)?"))
            return;
        if (!Ui.Bezpiecznie(this, () =>
        {
            _k.UslugiOczekujace.Usun(u.Id);
            _k.Dziennik.Zapisz(0, _pokojId, _k.IdPracownika, 0,
                $"Usunięto usługę: {u.Nazwa}, i:{u.Ilosc:0.##}, c:{u.Cena:0.00}|net");
        }, "Operacja na bazie danych")) return;
        Zmieniono = true;
        // If the deleted entry was being corrected, the form leaves edit mode so it cannot save a
        // removed entry.
        if (_edytowana?.Id == u.Id) Nowa();
        WczytajListe();
    }

    private void Przenies()
    {
        UslugaOczekujaca? u = Biezaca();
        if (u is null) return;
        var cel = WybierzCel(this, _k, _pokojId);
        if (cel is null) return;
        // Choosing the current target again does nothing.
        if (cel.Value.pokojId == _pokojId && cel.Value.goscId == _goscId) return;
        string gdzie = cel.Value.goscId > 0
            ? $"na gościa {cel.Value.opis}"
            : "do innego pokoju";
        if (!Ui.Pytanie(this, $"Przenieść usługę „{u.Nazwa}” {gdzie}?")) return;
        if (!Ui.Bezpiecznie(this, () =>
        {
            // The repository takes a list of ids; here it is always a single entry.
            _k.UslugiOczekujace.Przenies(new[] { u.Id }, cel.Value.pokojId, cel.Value.goscId);
        }, "Operacja na bazie danych")) return;
        Zmieniono = true;
        WczytajListe();
    }

    private void Rachunek()
    {
        // A bill is offered only when there are pending entries.
        if (_lista.Count == 0) { Ui.Info(this, "Brak usług do rozliczenia."); return; }
        long gId = _goscId;
        if (gId == 0)
        {
            // Usługi pod pokojem: płatnik pokoju;
            // jeżeli nie da się go ustalić – wybór gościa.
            gId = Ui.Bezpiecznie(this, () => _k.UslugiOczekujace.PlatnikPokoju(_pokojId));
            // When no payer can be found for the room, the operator picks a guest; cancelling that
            // choice aborts the bill.
            if (gId == 0)
            {
                Gosc? g = FormGoscie.Wybierz(this, _k);
                if (g is null) return;
                gId = g.Id;
            }
        }
        using FormRachunek f = new(_k, _goscId > 0 ? TrybRachunku.ZaUslugi : TrybRachunku.ZUslugPokoju, gId, _pokojId);
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            Zmieniono = true; // rachunek może dotknąć oczekujących pokoju
            // The list is reloaded only when the bill dialog returns OK.
            WczytajListe();
        }
    }
}
