/*
 * Receives raw materials (PZ) against receipt orders. The left grid lists the orders. The right
 * side shows the selected order's supplier, its items and the VAT totals, and the bottom bar holds
 * the invoice fields and the Issue button. On Load the document kinds are read and Zamowienia
 * fills the orders grid; PokazZamowienie then rebuilds `_pozycje`, the items grid and the totals.
 * Every edit goes through `_k.Zakupy` and is followed by Zamowienia, so the right side is read
 * again from the database. Wystaw validates the inputs, gets a plan of documents, runs a
 * gross-amount correction for each part, issues the documents and prints each new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Gridy;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>Przyjęcie surowca (PZ): wybór zamówienia z listy, dopisywanie pozycji
/// i wystawienie dokumentu.</summary>
public sealed class FormZakupy : Form
{
    private readonly Kontekst _k;
    private readonly CustomGrid.CustomDataGridView _zam;
    private readonly CustomGrid.CustomDataGridView _poz;
    private readonly Label _kontrahent;
    private readonly TableLayoutPanel _sumy;
    private readonly ComboBox _rodzaj;
    private readonly TextBox _nrFaktury, _dekret, _filia;
    private readonly DateTimePicker _dataFaktury, _dataPrzyjecia;
    private readonly NumericUpDown _zaplata;
    private readonly ComboBox _forma;
    private readonly CheckBox _osobne;
    /// <summary>
    /// Items of the selected order as last read. PokazZamowienie replaces the list rather than
    /// changing it, and sets it to an empty list when no order is selected or the read fails.
    /// Biezaca looks items up here by grid id, Sumy totals it and Wystaw refuses an empty list.
    /// </summary>
    private List<PozycjaPZ> _pozycje = new();
    /// <summary>
    /// Supplier code of the selected order, set only through UstawKontrahenta; 0 means no supplier,
    /// which Wystaw rejects.
    /// </summary>
    private long _kod;

    public FormZakupy(Kontekst k)
    {
        _k = k;
        UstawFormularz(this, "Przyjęcie surowców", new Size(1200, 680), false);

        _kontrahent = new Label { AutoSize = true, Font = Ui.CzcionkaPogrubiona,
            Padding = new Padding(6, 7, 0, 0), Text = "(nie wybrano)" };
        // Each Sumy row holds one label, one cell per letter of SumyPZ.LiteryVat and three more
        // cells, so the nine columns keep the rows aligned when that list has five letters.
        _sumy = new TableLayoutPanel { AutoSize = true, ColumnCount = 9, Padding = new Padding(6, 2, 6, 2) };
        _rodzaj = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _nrFaktury = new TextBox { Width = 130, MaxLength = 20 };
        _dekret = new TextBox { Width = 90, MaxLength = 20 };
        _filia = new TextBox { Width = 40, MaxLength = 5 };
        _dataFaktury = Ui.Data(110);
        _dataPrzyjecia = Ui.DataGodzina(140);
        // The payment amount allows two decimals and may also be negative, down to -99,999,999.
        _zaplata = new NumericUpDown
        { Maximum = 99_999_999, Minimum = -99_999_999, DecimalPlaces = 2, Width = 100,
            ThousandsSeparator = true };
        _forma = WyborKontrahenta.FormyPlatnosci(k);
        _forma.Width = 140;
        _osobne = new CheckBox { Text = "osobne dokumenty magazynowe", AutoSize = true,
            Padding = new Padding(8, 4, 0, 0) };

        _zam = Gridy.Nowy("zakupy_zam", "Zamówienia przyjęcia", new Kol("id", "Numer zam.", 70),
            new Kol("data", "Data założenia", 90, "yyyy-MM-dd"),
            new Kol("kod", "Kod dostawcy", 70),
            new Kol("kontrahent", "Dostawca", 160),
            new Kol("pozycji", "Poz.", 40),
            new Kol("netto", "Netto", 80, "N2"));
        _zam.SelectionChanged += (_, _) => PokazZamowienie();

        _poz = Gridy.Nowy("zakupy_poz", "Pozycje przyjęcia", new Kol("indeks", "Indeks", 70),
            new Kol("nazwa", "Surowiec", 220), new Kol("ilosc", "Ilość", 80, "N3"),
            new Kol("jm", "J.m.", 45), new Kol("cena", "Cena netto", 85, "N2"),
            new Kol("magazyn", "Magazyn", 60), new Kol("wartosc", "Wartość", 85, "N2"),
            new Kol("vat", "Vat", 40), new Kol("id", "Id", 50, "", false));
        // A double click on the header row gives RowIndex -1 and is ignored.
        _poz.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Popraw(); };
        // Insert adds an item, Enter corrects the current one and Delete removes it; each is
        // marked handled once the action runs.
        _poz.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Insert) { Dopisz(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { Popraw(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { UsunPozycje(); e.Handled = true; }
        };

        // lewa strona: zamówienia
        var lewy = new Panel { Dock = DockStyle.Fill };
        lewy.Controls.Add(_zam);
        lewy.Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Usuń zamówienie", (_, _) => UsunZamowienie(), 120),
            Ui.Przycisk("Nowe zamówienie", (_, _) => NoweZamowienie(), 120)));

        // prawa strona: kontrahent, pozycje, sumy, wystawienie
        var kontr = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 6, 6, 0),
            BackColor = Ui.TloPaska };
        kontr.Controls.Add(Ui.Przycisk("Sprzedawca…", (_, _) => WybierzKontrahenta(), 100));
        kontr.Controls.Add(_kontrahent);

        var sumaBox = new GroupBox { Text = "Podsuma", Dock = DockStyle.Top, Height = 118 };
        _sumy.Dock = DockStyle.Fill;
        sumaBox.Controls.Add(_sumy);

        var przyciskiPoz = Ui.PasekPrzyciskow(
            Ui.Przycisk("Zeruj", (_, _) => Zeruj(), 80),
            Ui.Przycisk("Usuń (Del)", (_, _) => UsunPozycje(), 90),
            Ui.Przycisk("Popraw (Enter)", (_, _) => Popraw(), 110),
            Ui.PrzyciskGlowny("Dopisz (Ins)", (_, _) => Dopisz(), 110));
        przyciskiPoz.Dock = DockStyle.Top;

        // dolny pasek edycyjny
        var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 8,
            Padding = new Padding(6, 4, 6, 4), BackColor = Ui.TloPaska };
        // Adds a caption and then its field, so the 8-column table gets four caption/field pairs
        // per row; the two rows hold the eight fields in call order.
        void DolA(string e, Control c) { dol.Controls.Add(Ui.Etykieta(e)); dol.Controls.Add(c); }
        DolA("Nr faktury", _nrFaktury);
        DolA("Dekret", _dekret);
        DolA("Data faktury", _dataFaktury);
        DolA("Rodzaj", _rodzaj);
        DolA("Filia", _filia);
        DolA("Przyjęcie", _dataPrzyjecia);
        DolA("Zapłata", _zaplata);
        DolA("Forma pł.", _forma);
        // The checkbox spans four columns and the button panel the other four, giving a third row.
        dol.Controls.Add(_osobne);
        dol.SetColumnSpan(_osobne, 4);
        var wystaw = Ui.PrzyciskGlowny("Wystaw", (_, _) => Wystaw(), 120);
        var zamknij = Ui.Przycisk("Zamknij", (_, _) => Close(), 90);
        var przyciskiDol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill };
        przyciskiDol.Controls.Add(zamknij);
        przyciskiDol.Controls.Add(wystaw);
        dol.Controls.Add(przyciskiDol);
        dol.SetColumnSpan(przyciskiDol, 4);

        var prawy = new Panel { Dock = DockStyle.Fill };
        // Docking runs in reverse order of adding. The header strip `kontr` goes to the top first,
        // then the totals box, then the button bar. `_poz`, with Fill, is added first so it takes
        // whatever height remains.
        prawy.Controls.Add(_poz);          // Fill – reszta wysokości
        prawy.Controls.Add(przyciskiPoz);
        prawy.Controls.Add(sumaBox);
        prawy.Controls.Add(kontr);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 400,
            FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(lewy);
        split.Panel2.Controls.Add(prawy);
        Controls.Add(split);
        // The split is added before the bottom bar for the same reason: the bar docks at the
        // bottom first and the split fills the rest.
        Controls.Add(dol);

        _filia.Text = k.Ustawienia.FiliaStanowiska;
        // The branch box is editable only when a logged-in employee exists and may choose a
        // branch.
        _filia.Enabled = k.Pracownik?.MozeWybieracFilie ?? false;
        _dataPrzyjecia.Value = DateTime.Now;
        _dataFaktury.Value = DateTime.Today;

        Load += (_, _) =>
        {
            // If the read fails, `rodzaje` is null and no kinds are added; Wystaw then refuses
            // with its missing-kind message.
            var rodzaje = Ui.Bezpiecznie(this, () => k.Zakupy.RodzajeDokumentow(k.Ustawienia.Filia),
                "Odczyt danych");
            if (rodzaje != null)
                foreach (DataRow r in rodzaje.Rows)
                    _rodzaj.Items.Add(new RodzajPZ(r.Long("id"), r.Str("symbol").Trim(), r.Str("nazwa").Trim()));
            // The first document kind is preselected so Wystaw has a kind by default.
            if (_rodzaj.Items.Count > 0) _rodzaj.SelectedIndex = 0;
            Zamowienia();
            Sumy();
        };

        KeyDown += (_, e) =>
        {
            // Insert at form level adds an item except while the invoice number or decree box has
            // focus.
            if (e.KeyCode == Keys.Insert && !_nrFaktury.Focused && !_dekret.Focused)
            { Dopisz(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Id of the current order row. JestZamowienie counts only positive values as a selection, and
    /// PokazZamowienie treats 0 as "no order".
    /// </summary>
    private long IdZamowienia => Gridy.IdBiezacego(_zam);

    /// <summary>Odświeża listę zamówień; <paramref name="zaznacz"/> = id zamówienia
    /// do zaznaczenia.</summary>
    private void Zamowienia(long zaznacz = 0)
    {
        // `zaznacz` is the order id to select after the refill; the default 0 is passed after
        // deletion and after issuing.
        var dt = Ui.Bezpiecznie(this, () => _k.Zakupy.Zamowienia(), "Odczyt danych");
        if (dt != null) { Gridy.Zasil(_zam, dt, zaznacz); PokazZamowienie(); }
    }

    /// <summary>Odświeża pasek szczegółów i siatkę pozycji dla zaznaczonego zamówienia.</summary>
    private void PokazZamowienie()
    {
        long id = IdZamowienia;
        var wiersz = Gridy.WierszBiezacy(_zam);
        // Without a current row, the supplier is cleared to 0, which shows "(nie wybrano)".
        if (wiersz != null) UstawKontrahenta(wiersz.Long("kod"), wiersz.Str("kontrahent"));
        else UstawKontrahenta(0, "");
        // Items are read only for a real order; a failed read falls back to an empty list so Sumy
        // and the grid still work.
        _pozycje = id != 0
            ? Ui.Bezpiecznie(this, () => _k.Zakupy.Pozycje(id), "Odczyt danych") ?? new List<PozycjaPZ>()
            : new List<PozycjaPZ>();
        var dt = new DataTable();
        foreach (var t in new[] { "indeks", "nazwa", "jm", "magazyn", "vat" })
            dt.Columns.Add(t, typeof(string));
        foreach (var t in new[] { "ilosc", "cena", "wartosc" }) dt.Columns.Add(t, typeof(decimal));
        dt.Columns.Add("id", typeof(long));
        // VAT letter 'Z' is shown as "ZW", and every other letter is shown as itself.
        foreach (var p in _pozycje)
            dt.Rows.Add(p.Indeks, p.Nazwa, p.Jm, p.Magazyn,
                SumyPZ.Litera(p.Vat) == 'Z' ? "ZW" : SumyPZ.Litera(p.Vat).ToString(),
                p.Ilosc, p.Cena, p.Wartosc, p.Id);
        // The current item id is taken before refilling so Zasil can select the same item again
        // after a reload.
        long idPozycji = Gridy.IdBiezacego(_poz);
        Gridy.Zasil(_poz, dt, idPozycji);
        Sumy();
    }

    private void UstawKontrahenta(long kod, string nazwa)
    {
        _kod = kod;
        _kontrahent.Text = kod == 0 ? "(nie wybrano)" : $"{nazwa}   (nr {kod})";
    }

    /// <summary>Siatka sum w kolejności PZ: Stawka + A B C D E 0% ZW Gastr. + Netto/Vat + Brutto.</summary>
    private void Sumy()
    {
        // Totals are computed from `_pozycje`, and all labels are recreated on every call.
        // Suspend/ResumeLayout keeps the panel from laying out after each added label.
        var sumy = _k.Zakupy.Sumy(_pozycje);
        var stawki = _k.Parametry.StawkiVat();
        _sumy.SuspendLayout();
        _sumy.Controls.Clear();
        _sumy.Controls.Add(Komorka("Stawka", true));
        foreach (char s in SumyPZ.LiteryVat)
            _sumy.Controls.Add(Komorka(stawki.Opis(s), true));
        _sumy.Controls.Add(Komorka("0%", true));
        _sumy.Controls.Add(Komorka("ZW", true));
        _sumy.Controls.Add(Komorka("Gastr.", true));
        _sumy.Controls.Add(Komorka("Netto:", false));
        foreach (char s in SumyPZ.LiteryVat)
            _sumy.Controls.Add(Komorka(Kwota(sumy.Netto[s]), false));
        _sumy.Controls.Add(Komorka(Kwota(sumy.Zero), false));
        _sumy.Controls.Add(Komorka(Kwota(sumy.Zw), false));
        _sumy.Controls.Add(Komorka(Kwota(sumy.WarGas), false));
        _sumy.Controls.Add(Komorka("Vat:", false));
        foreach (char s in SumyPZ.LiteryVat)
            _sumy.Controls.Add(Komorka(Kwota(sumy.Vat[s]), false));
        // Three empty cells fill the 0%, ZW and Gastr. columns in the VAT row, since those groups
        // show no VAT amount.
        _sumy.Controls.Add(Komorka("", false));
        _sumy.Controls.Add(Komorka("", false));
        _sumy.Controls.Add(Komorka("", false));
        _sumy.Controls.Add(Komorka("Brutto:", true));
        _sumy.Controls.Add(Komorka(Kwota(sumy.Kwota), true));
        _sumy.Controls.Add(Komorka("netto " + Kwota(sumy.RazemNetto) + " + VAT " + Kwota(sumy.RazemVat), false));
        // `Controls[^1]` is the summary label just added, which is given four columns.
        _sumy.SetColumnSpan(_sumy.Controls[^1], 4);
        _sumy.ResumeLayout();
    }

    /// <summary>
    /// Builds one right-aligned totals cell; `b` selects the bold font.
    /// </summary>
    internal static Label Komorka(string t, bool b = false) => new Label
    {
        Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleRight,
        Font = b ? Ui.CzcionkaPogrubiona : Ui.Czcionka, Margin = new Padding(6, 2, 6, 2),
        Anchor = AnchorStyles.Right
    };

    // ---------- zamówienia ----------

    private bool JestZamowienie()
    {
        // Guard used by most actions: a positive order id passes, otherwise the user is warned and
        // the action stops.
        if (IdZamowienia > 0) return true;
        Uwaga(this, "Nie wybrano zamówienia, najpierw wybierz zamówienie.", "Przyjęcie surowca");
        return false;
    }

    private void NoweZamowienie()
    {
        long id = 0;
        // The new order's id is captured through the closure. When the call fails, nothing is
        // reloaded; otherwise the list is refreshed with the new order selected.
        if (!Bezpiecznie(this, () => { id = _k.Zakupy.NoweZamowienie(_k.IdPracownika); },
            "Operacja na bazie danych")) return;
        Zamowienia(id);
    }

    private void UsunZamowienie()
    {
        // Both the delete question and the later ones default to No, so pressing Enter keeps the
        // data.
        if (!JestZamowienie() || !Pytanie(this,
            "Czy rzeczywiście chcesz usunąć zamówienie?", "Usuwanie zamówienia przyjęcia surowców",
            domyslnieNie: true)) return;
        // The list is reloaded whether or not the delete succeeded.
        Bezpiecznie(this, () => _k.Zakupy.UsunZamowienie(IdZamowienia), "Operacja na bazie danych");
        Zamowienia();
    }

    private void WybierzKontrahenta()
    {
        if (!JestZamowienie()) return;
        var w = WyborKontrahenta.Wybierz(this, _k);
        if (w == null) return;
        // The id is kept in a local so the same order can be reselected after the reload.
        long id = IdZamowienia;
        if (Bezpiecznie(this, () => _k.Zakupy.UstawKontrahenta(id, w.Value.Item1), "Operacja na bazie danych"))
            Zamowienia(id);
    }

    // ---------- pozycje ----------

    private void Dopisz()
    {
        if (!JestZamowienie()) return;
        // Passing null opens the item dialog for a new item; Popraw passes the existing item
        // instead.
        using var okno = new FormPozycjaPZ(_k, IdZamowienia, null);
        if (okno.ShowDialog(this) == DialogResult.OK) Zamowienia(IdZamowienia);
        _poz.Focus();
        // Whether or not the dialog was confirmed, focus goes to the last row's first visible
        // cell; the hidden id column is skipped.
        if (_poz.Rows.Count > 0)
            _poz.CurrentCell = _poz.Rows[^1].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
    }

    private PozycjaPZ? Biezaca()
    {
        long id = Gridy.IdBiezacego(_poz);
        // Matches the grid's current id against `_pozycje`; the result is null when nothing
        // matches.
        return _pozycje.FirstOrDefault(p => p.Id == id);
    }

    private void Popraw()
    {
        if (!JestZamowienie() || Biezaca() is not { } p) return;
        using var okno = new FormPozycjaPZ(_k, IdZamowienia, p);
        if (okno.ShowDialog(this) == DialogResult.OK) Zamowienia(IdZamowienia);
    }

    private void UsunPozycje()
    {
        // Unlike the other item actions, deletion checks only that a current item exists.
        if (Biezaca() is not { } p) return;
        if (!Pytanie(this, $"Usunąć pozycję {p.Indeks} {p.Nazwa}?", "beldaLor", domyslnieNie: true)) return;
        Bezpiecznie(this, () => _k.Zakupy.UsunPozycje(p.Id), "Operacja na bazie danych");
        Zamowienia(IdZamowienia);
    }

    private void Zeruj()
    {
        if (!JestZamowienie() ||
            !Pytanie(this, "Zerować dokument (usunąć wszystkie pozycje)?", "Anulacja", domyslnieNie: true)) return;
        // All items of the order are removed, then the order is reloaded so the grid and totals
        // show it empty.
        Ui.Bezpiecznie(this, () => _k.Zakupy.Zeruj(IdZamowienia), "Odczyt danych");
        Zamowienia(IdZamowienia);
    }

    // ---------- wystawienie dokumentu ----------

    private void Wystaw()
    {
        if (!JestZamowienie()) return;
        // Checks run in order: order, supplier, document kind, at least one item. The first
        // failure warns the user and stops.
        if (_kod == 0)
        { Uwaga(this, "Nie wybrano kontrahenta, najpierw wybierz kontrahenta.", "Przyjęcie surowca"); return; }
        if (_rodzaj.SelectedItem is not RodzajPZ rodzaj)
        { Uwaga(this, "Brak rodzaju dokumentu zakupu (dokseth, zakup=1).", "Przyjęcie surowca"); return; }
        if (_pozycje.Count == 0)
        { Uwaga(this, "Zamówienie nie ma pozycji.", "Przyjęcie surowca"); return; }
        try
        {
            // SprawdzDaty returns a warning text or null. A warning asks the user to continue
            // (default No), while an InvalidOperationException blocks issuing with its message.
            if (ZakupyRepo.SprawdzDaty(_dataPrzyjecia.Value, _dataFaktury.Value, DateTime.Today) is { } ostrz
                && !Pytanie(this, ostrz, "Przyjęcie surowca", domyslnieNie: true))
                return;
        }
        catch (InvalidOperationException ex)
        { Uwaga(this, ex.Message, "Przyjęcie surowca"); return; }

        // The plan lists the documents to create, one part per document. When there is more than
        // one part, the question names each part's warehouse.
        var plan = Ui.Bezpiecznie(this, () => _k.Zakupy.Plan(IdZamowienia, _osobne.Checked), "Odczyt danych");
        if (plan == null) return;
        // Only the first two characters of the kind symbol are shown in the question.
        string symbol = rodzaj.Symbol.Length > 2 ? rodzaj.Symbol[..2] : rodzaj.Symbol;
        if (!Pytanie(this, $"Wystawić dokument przyjęcia surowca {symbol}" +
            (plan.Count > 1 ? $" – {plan.Count} dokumenty (magazyny {string.Join(", ", plan.Select(p => p.Magazyn))})?" : "?"),
            "Przyjęcie surowca", false))
            return;

        // osobne dokumenty magazynowe – po jednej korekcie brutto na każdy dokument
        foreach (var czesc in plan)
        {
            // Cancelling any part's correction ends Wystaw before `_k.Zakupy.Wystaw` is called.
            using var korekta = new FormKorektaBrutto(_k, czesc.Sumy,
                plan.Count > 1 ? $"magazyn {czesc.Magazyn}" : "");
            if (korekta.ShowDialog(this) != DialogResult.OK) return;
        }

        var dane = new DanePZ
        {
            IdZamowienia = IdZamowienia,
            IdRodzaju = rodzaj.Id,
            KodKontrahenta = _kod,
            DataPrzyjecia = _dataPrzyjecia.Value,
            DataFaktury = _dataFaktury.Value.Date,
            NrFaktury = _nrFaktury.Text.Trim(),
            Dekret = _dekret.Text.Trim(),
            Zaplata = _zaplata.Value,
            FormaPlatnosci = (_forma.SelectedItem as FormaPlatnosci)?.Symbol ?? "G",
            Filia = _filia.Text.Trim().Length > 0 ? _filia.Text.Trim()[..1] : _k.Ustawienia.FiliaStanowiska,
            Pracownik = _k.IdPracownika
        };
        List<long> ids;
        try
        {
            // Returns the ids of the created documents. InvalidOperationException is shown as a
            // warning and any other exception as an error; in both cases nothing is printed.
            ids = _k.Zakupy.Wystaw(dane, plan);
        }
        catch (InvalidOperationException ex) { Uwaga(this, ex.Message, "Przyjęcie surowca"); return; }
        catch (Exception ex) { Blad(this, $"Wystawienie dokumentu nie powiodło się:\n\n{ex.Message}", "beldaLor – błąd"); return; }
        // Each created document is printed in turn.
        foreach (long id in ids) DrukPZ.Drukuj(this, _k, id, false);

        // Invoice number, decree and payment are cleared for the next document; dates, kind,
        // branch and payment form stay.
        _nrFaktury.Clear();
        _dekret.Clear();
        _zaplata.Value = 0;
        Zamowienia();
    }

    /// <summary>
    /// ToString gives the combo box text as "Symbol-Nazwa".
    /// </summary>
    private sealed record RodzajPZ(long Id, string Symbol, string Nazwa)
    { public override string ToString() => Symbol + "-" + Nazwa; }
}
