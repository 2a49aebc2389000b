/*
 * Adds a new receipt line or corrects an existing one. Text typed into the search box filters the
 * raw-material grid 300 ms after typing stops. Choosing a row with Enter or a double-click records
 * it and fills in the catalogue price. Quantity and price are entered directly or derived from
 * package data through ZakupyRepo.ZOpakowan. Confirming builds a PozycjaPZ and saves it, or, when
 * an edited line has a zero quantity or price, offers to delete it.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using CustomGrid;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>Dopisywanie/korekta pozycji dokumentu przyjęcia: wybór surowca z listy, ilość i cena netto wpisane wprost
/// albo przeliczone z opakowań (ilość = ilość opakowań × gramatura, cena = cena opakowania / gramatura), wybór magazynu.</summary>
public sealed class FormPozycjaPZ : Form
{
    private readonly Kontekst _k;
    private readonly long _idZam;
    /// <summary>
    /// The line being corrected; null means a new line is being added.
    /// </summary>
    private readonly PozycjaPZ? _p;
    private readonly CustomDataGridView _sur;
    /// <summary>
    /// The material row chosen by Wybierz; it stays null until a row is picked, and Zatwierdz
    /// refuses to save without it.
    /// </summary>
    private DataRow? _s;
    private readonly TextBox _szukaj = new() { Width = 260, PlaceholderText = "nazwa albo indeks surowca" };
    private readonly Label _wybrany = new() { AutoSize = true, Font = CzcionkaPogrubiona, Padding = new Padding(0, 6, 0, 0) };
    private readonly NumericUpDown _ilosc = Num(3), _cena = Num(2), _opak = Num(3), _gram = Num(3), _cenaOpN = Num(2), _cenaOpB = Num(2);
    private readonly ComboBox _magazyn = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// It is static, so the last confirmed warehouse carries over to every later instance of this
    /// form in the process.
    /// </summary>
    private static string _ostatniMagazyn = "";
    /// <summary>
    /// A debounce timer: each keystroke restarts it, and Tick stops it before searching, so one
    /// query runs per pause in typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 300 };

    public FormPozycjaPZ(Kontekst k, long idZamowienia, PozycjaPZ? p)
    {
        _k = k;
        _idZam = idZamowienia;
        _p = p;
        UstawFormularz(this, "Dopisywanie surowca do dokumentu przyjęcia", new Size(760, 600));
        _sur = Gridy.Nowy("zakupy1_sur", "Surowce",
            new Kol("ind_mat", "Indeks", 80),
            new Kol("nazwasur", "Nazwa surowca", 250),
            new Kol("jm", "J.m.", 50),
            new Kol("cenazak", "Cena zak. netto", 100, "N2"),
            new Kol("vat", "Vat", 40),
            new Kol("id", "Id", 50, "", false));
        _sur.Dock = DockStyle.Fill;
        // RowIndex is -1 for a header click, which must not select anything.
        _sur.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { Wybierz(); _ilosc.Focus(); } };
        _sur.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Wybierz(); _ilosc.Focus(); e.Handled = true; } };
        _szukaj.TextChanged += (_, _) => { _opoznienie.Stop(); _opoznienie.Start(); };
        _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); Szukaj(); };
        _szukaj.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter cancels the pending timer and searches at once, so the selection is made
                // from the refreshed grid rather than a stale one. SuppressKeyPress keeps the key
                // from reaching the text box.
                _opoznienie.Stop(); Szukaj(); Wybierz();
                _ilosc.Focus();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode is Keys.Up or Keys.Down) { _sur.Focus(); e.Handled = true; }
            else if (e.KeyCode == Keys.Insert) { NowySurowiec(); e.Handled = true; }
        };
        var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 8, 8, 0), BackColor = TloPaska };
        pasek.Controls.Add(Etykieta("Surowiec:"));
        pasek.Controls.Add(_szukaj);
        pasek.Controls.Add(Przycisk("Słownik… (Ins)", (_, _) => NowySurowiec(), 110));
        var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4, Padding = new Padding(10, 6, 10, 6) };
        dol.Controls.Add(_wybrany); dol.SetColumnSpan(_wybrany, 4);
        dol.Controls.Add(Etykieta("Ilość:")); dol.Controls.Add(_ilosc);
        dol.Controls.Add(Etykieta("Cena netto:")); dol.Controls.Add(_cena);
        dol.Controls.Add(Etykieta("Magazyn:")); dol.Controls.Add(_magazyn);
        var info = new Label { AutoSize = true, ForeColor = Color.Firebrick, Padding = new Padding(0, 6, 0, 0), Text = k.Zakupy.ZmianaCenyPrzyDopisaniu ? "Włączony tryb natychmiastowej zmiany ceny zakupu przy dopisaniu pozycji" : "" };
        dol.Controls.Add(info); dol.SetColumnSpan(info, 2);
        var grup = new GroupBox { Text = "Opakowania (ilość = opakowania × gramatura, cena = cena opakowania / gramatura)", Dock = DockStyle.Fill, AutoSize = true };
        var op = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4 };
        op.Controls.Add(Etykieta("Ilość opakowań:")); op.Controls.Add(_opak);
        op.Controls.Add(Etykieta("Gramatura opakowania:")); op.Controls.Add(_gram);
        op.Controls.Add(Etykieta("Cena netto opakowania:")); op.Controls.Add(_cenaOpN);
        op.Controls.Add(Etykieta("Cena brutto opakowania:")); op.Controls.Add(_cenaOpB);
        var przelicz = Przycisk("Przelicz", (_, _) => Przelicz(), 90);
        op.Controls.Add(przelicz);
        grup.Controls.Add(op);
        dol.Controls.Add(grup); dol.SetColumnSpan(grup, 4);
        // The net and gross package prices are mutually exclusive: a nonzero value in one zeroes
        // the other. Setting the other to 0 fails that handler's != 0 test, so the two handlers
        // cannot loop.
        _cenaOpN.ValueChanged += (_, _) => { if (_cenaOpN.Value != 0) _cenaOpB.Value = 0; };
        _cenaOpB.ValueChanged += (_, _) => { if (_cenaOpB.Value != 0) _cenaOpN.Value = 0; };
        var tak = PrzyciskGlowny("Zatwierdź", (_, _) => Zatwierdz(), 110);
        var nie = Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(_sur);
        Controls.Add(dol);
        Controls.Add(pasek);
        Controls.Add(PasekPrzyciskow(nie, tak));
        CancelButton = nie;
        foreach (var m in k.Parametry.Magazyny()) _magazyn.Items.Add(m);
        // Warehouse precedence is the edited line's warehouse, then the last one used, then the
        // configured default.
        string mag = _p?.Magazyn ?? (_ostatniMagazyn.Length > 0 ? _ostatniMagazyn : k.Ustawienia.MagazynDomyslny);
        // Only the first character is matched against Symbol, so "M2" looks for "M". When nothing
        // matches, FindIndex returns -1 and Math.Max selects the first warehouse.
        _magazyn.SelectedIndex = Math.Max(0, _magazyn.Items.Cast<beldaLor.Core.Model.Magazyn>().ToList().FindIndex(x => x.Symbol == (mag.Length > 0 ? mag[..1] : "")));
        if (_p != null)
        {
            Text = "Poprawa pozycji przyjęcia";
            _szukaj.Text = _p.Indeks;
            // The editors have a minimum of 0, so a stored negative value is raised to 0 and an
            // oversized one is capped at Maximum rather than throwing.
            _ilosc.Value = Math.Min(_ilosc.Maximum, Math.Max(0, _p.Ilosc));
            _cena.Value = Math.Min(_cena.Maximum, Math.Max(0, _p.Cena));
        }
        // Setting _szukaj.Text above started the timer; it is stopped so that exactly one search
        // runs before an edited line's row is selected with its stored price kept.
        Shown += (_, _) => { _opoznienie.Stop(); Szukaj(); if (_p != null) { Wybierz(zachowajCene: true); _ilosc.Focus(); } else _szukaj.Focus(); };
    }

    private static NumericUpDown Num(int m) => new() { Maximum = 99999999, DecimalPlaces = m, Width = 110, TextAlign = HorizontalAlignment.Right, ThousandsSeparator = true };

    private void Szukaj()
    {
        var dt = Bezpiecznie(this, () => _k.Zakupy.Surowce(_szukaj.Text), "Odczyt danych");
        if (dt != null) Gridy.Zasil(_sur, dt, 0);
    }

    private void Wybierz(bool zachowajCene = false)
    {
        var r = Gridy.WierszBiezacy(_sur);
        if (r == null) return;
        _s = r;
        _wybrany.Text = $"{r.Str("ind_mat").Trim()}  {r.Str("nazwasur").Trim()}   [{r.Str("jm").Trim()}, VAT {r.Str("vat").Trim()}]";
        // The stored price is kept only when requested and nonzero. For example, a corrected line
        // with price 0 takes the catalogue "cenazak".
        if (!zachowajCene || _cena.Value == 0)
        {
            _cena.Value = Math.Min(_cena.Maximum, Math.Max(0, r.Dec("cenazak")));
        }
    }

    private void NowySurowiec()
    {
        using var f = FormSlownik.Surowce(_k, true);
        // The list is refreshed even on cancel, since the dictionary may have been changed in the
        // meantime.
        if (f.ShowDialog(this) != DialogResult.OK || f.WybraneId == 0)
        {
            Szukaj();
            return;
        }
        // The chosen material's index becomes the search text. The fresh search then lets Wybierz
        // pick up the current row of the narrowed grid.
        string? ind = _k.Baza.Skalar("SELECT ind_mat FROM slsurow WHERE id=@id", new { id = f.WybraneId })?.ToString()?.Trim() ?? "";
        _szukaj.Text = ind;
        _opoznienie.Stop();
        Szukaj();
        Wybierz();
        _ilosc.Focus();
    }

    private void Przelicz()
    {
        try
        {
            // The VAT rate comes from the selected material's "vat" letter; with no material
            // chosen, null is passed. Results are capped at the editors' maximum, and an
            // InvalidOperationException from the calculation is shown as a warning.
            var vat = _k.Parametry.StawkiVat().Stawka(_s?.Str("vat"));
            (decimal il, decimal cn) = ZakupyRepo.ZOpakowan(_opak.Value, _gram.Value, _cenaOpN.Value, _cenaOpB.Value, vat);
            _ilosc.Value = Math.Min(_ilosc.Maximum, il);
            _cena.Value = Math.Min(_cena.Maximum, cn);
            _magazyn.Focus();
        }
        catch (InvalidOperationException ex) { Uwaga(this, ex.Message, "Opakowania"); }
    }

    private void Zatwierdz()
    {
        // A zero quantity or price blocks saving. For a correction it offers deleting the line,
        // and for a new line it only warns; either way the method ends here.
        if (_ilosc.Value == 0 || _cena.Value == 0)
        {
            if (_p != null && Pytanie(this, "Nie wpisano ilości lub ceny, usunąć zapis?", "Dopisywanie surowca"))
            {
                Bezpiecznie(this, () => _k.Zakupy.UsunPozycje(_p.Id), "Operacja na bazie danych");
                DialogResult = DialogResult.OK;
            }
            else if (_p == null) Uwaga(this, "Nie wpisano ilości lub ceny.", "Dopisywanie surowca");
            return;
        }
        if (_s == null) { Uwaga(this, "Wybierz surowiec z listy (Enter).", "Dopisywanie surowca"); return; }
        string mag = (_magazyn.SelectedItem as beldaLor.Core.Model.Magazyn)?.Symbol ?? "";
        // The warehouse is remembered before saving, so it carries over even if the save then
        // fails.
        _ostatniMagazyn = mag;
        // Id 0 marks a new line; a correction keeps its existing Id.
        var p = new PozycjaPZ
        {
            Id = _p?.Id ?? 0,
            IdSurowca = _s.Long("id"),
            Indeks = _s.Str("ind_mat").Trim(),
            Nazwa = _s.Str("nazwasur").Trim(),
            Ilosc = _ilosc.Value,
            Cena = _cena.Value,
            Magazyn = mag
        };
        try
        {
            // An InvalidOperationException is shown as a warning and other exceptions as an error.
            // In both cases the form stays open for another try.
            _k.Zakupy.ZapiszPozycje(_idZam, p);
            DialogResult = DialogResult.OK;
        }
        catch (InvalidOperationException ex) { Uwaga(this, ex.Message, "Dopisywanie surowca"); }
        catch (Exception ex) { Blad(this, ex.Message, "beldaLor – błąd"); }
    }
}
