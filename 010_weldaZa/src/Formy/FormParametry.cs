/*
 * Edits numbered startmag parameters through fixed controls spread over tabs. The constructor
 * builds every control and tab, and the Load event fills them through `Wczytaj` (after refreshing
 * `ParametryRepo`) and loads the employee list. `Zapisz` validates the payment-form grid, then
 * writes each control back through `AdministracjaRepo` inside `Bezpiecznie`, and refreshes the
 * parameter cache only if that succeeds. Parameter numbers, labels and controls are matched by
 * array index, so `PomegNaglowka`, `OpisyNaglowka` and `_naglowek`, and likewise `Flagi` and
 * `_flagi`, must keep the same length and order.
 */
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using static weldaZa.Wspolne.Ui;

namespace weldaZa.Formy;

/// <summary>
/// Parametry programu – zakładki Nagłówek (startmag 403001–403013), Stawki VAT
/// (111111/111112), Formy płatności (25001–25049), Ogólne (500000, 401001–401003,
/// 408001–408003, 408104–408105), Pracownicy, Zaawansowane (pełna tabela startmag).
/// </summary>
public sealed partial class FormParametry : Form
{
    private readonly Kontekst _k;
    private readonly TextBox[] _naglowek;
    private readonly NumericUpDown[] _stawki;
    private readonly TextBox _fiskal;
    private readonly DataGridView _formy;
    private readonly TextBox[] _ceny;
    private readonly TextBox[] _symbole;
    private readonly TextBox _rachRez1;
    private readonly TextBox _rachRez2;
    private readonly CheckBox[] _flagi;
    private readonly CustomDataGridView _prac;

    /// <summary>
    /// Twelve header parameter numbers, index-aligned with OpisyNaglowka and the twelve _naglowek
    /// boxes; 403009 is not among them, so the fields map to 403001–403008 and 403010–403013.
    /// </summary>
    private static readonly int[] PomegNaglowka =
        [403001, 403002, 403003, 403004, 403005, 403006, 403007, 403008, 403010, 403011, 403012, 403013];

    private static readonly string[] OpisyNaglowka =
        ["Wiersz 1 (nazwa)", "Wiersz 2", "Wiersz 3 (ulica)", "Wiersz 4 (kod, miasto)", "Wiersz 5", "Wiersz 6",
         "Wiersz 7", "Wiersz 8", "Telefon", "e-mail", "Bank / konto", "NIP"];

    /// <summary>
    /// Each Pomeg is a character position passed to ZnakParametru and UstawZnakParametru; the
    /// matching _flagi checkbox is checked when that character is "1".
    /// </summary>
    private static readonly (int Pomeg, string Etykieta)[] Flagi =
    [
        (1, "Rozliczanie za osobodzień (cena za osobę, nie za pokój)"),
        (2, "Przenoszenie upustu kontrahenta na usługi"),
        (12, "Wydruki tekstowe (drukarka igłowa)"),
        (14, "Doliczanie opłaty klimatycznej na rachunku")
    ];

    public FormParametry(Kontekst k)
    {
        _k = k;
        _naglowek = [.. Enumerable.Range(0, 12).Select(_ => new TextBox { MaxLength = 64 })];
        // The six boxes hold rates A–F; the 99.99 maximum keeps every value within the two-digit
        // "00.00" format used on save.
        _stawki = [.. Enumerable.Range(0, 6).Select(_ => new NumericUpDown { Maximum = 99.99M, DecimalPlaces = 2, Width = 70 })];
        _fiskal = new TextBox { Width = 200 };
        _formy = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersWidth = 28 };
        _ceny = [.. Enumerable.Range(0, 3).Select(_ => new TextBox { MaxLength = 32 })];
        _symbole = [.. Enumerable.Range(0, 3).Select(_ => new TextBox { MaxLength = 32 })];
        _rachRez1 = new TextBox { MaxLength = 32 };
        _rachRez2 = new TextBox { MaxLength = 32 };
        _flagi = [.. Flagi.Select(f => new CheckBox { Text = f.Etykieta, AutoSize = true })];
        _prac = Gridy.Nowy("grdParPracownicy", "Pracownicy",
            new Kol("id", "Nr", 50), new Kol("nazwisko", "Login", 140), new Kol("imie", "Imię i nazwisko", 200),
            new Kol("prawa", "Prawa", 80), new Kol("perm_prac", "Uprawnienia", 140));
        // Double-clicks on the header row (RowIndex -1) are ignored.
        _prac.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EdytujPracownika(Gridy.IdBiezacego(_prac)); };

        UstawFormularz(this, "Parametry programu", new Size(900, 640), false);

        TabControl zakladki = new() { Dock = DockStyle.Fill };

        FormularzPol naglowekPol = new();
        naglowekPol.Naglowek("Dane firmy na wydrukach (startmag 403001–403013)");
        for (int i = 0; i < _naglowek.Length; i++) naglowekPol.Dodaj(OpisyNaglowka[i], _naglowek[i]);
        naglowekPol.Zakoncz();
        zakladki.TabPages.Add(Strona("Nagłówek", naglowekPol.Panel));

        FormularzPol vatPol = new();
        vatPol.Naglowek("Aktualne stawki VAT w % (startmag 111111); 0 – stawka zero, Z – zwolniona");
        // The letters A–F label the rates and are the same keys looked up in the VAT dictionary on
        // load.
        for (int i = 0; i < 6; i++) vatPol.Dodaj("Stawka " + "ABCDEF"[i], _stawki[i]);
        vatPol.Naglowek("Drukarka fiskalna");
        vatPol.Dodaj("Stawki drukarki (111112)", _fiskal);
        vatPol.Zakoncz();
        zakladki.TabPages.Add(Strona("Stawki VAT", vatPol.Panel));

        // Codes are limited to one character because only the first character is checked for
        // uniqueness and saved.
        _formy.Columns.Add(new DataGridViewTextBoxColumn { Name = "kod", HeaderText = "Kod", MaxInputLength = 1, FillWeight = 15 });
        _formy.Columns.Add(new DataGridViewTextBoxColumn { Name = "nazwa", HeaderText = "Nazwa formy płatności", MaxInputLength = 28, FillWeight = 50 });
        _formy.Columns.Add(new DataGridViewTextBoxColumn { Name = "pytanie", HeaderText = "Pytanie przy wpłacie (np. Nr karty:)", MaxInputLength = 64, FillWeight = 50 });
        Panel panelFormy = new() { Dock = DockStyle.Fill };
        panelFormy.Controls.Add(_formy);
        // The label is added after the Fill grid, so WinForms docks it first at the top and the
        // grid fills the remaining space.
        panelFormy.Controls.Add(new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4, 8, 0, 0),
            ForeColor = Color.DimGray, Text = "Kod – jedna litera (G gotówka, K karta, P przelew…). Zapisywane jako startmag 25001–25049." });
        zakladki.TabPages.Add(Strona("Formy płatności", panelFormy));

        FormularzPol ogolnePol = new();
        ogolnePol.Naglowek("Rozliczenia (startmag 500000)");
        foreach (CheckBox f in _flagi) ogolnePol.Dodaj("", f);
        ogolnePol.Naglowek("Nazwy cen pokoju (401001–401003)");
        string[] etyCeny = ["Cena podstawowa", "Cena dodatkowa 1", "Cena dodatkowa 2"];
        for (int i = 0; i < 3; i++) ogolnePol.Dodaj(etyCeny[i], _ceny[i]);
        ogolnePol.Naglowek("Symbole dokumentów (408001–408003)");
        string[] etySym = ["Faktura zaliczkowa", "Paragon zaliczkowy", "Faktura z paragonu"];
        for (int i = 0; i < 3; i++) ogolnePol.Dodaj(etySym[i], _symbole[i]);
        ogolnePol.Naglowek("Rachunek do rezerwacji (408104, 408105)");
        ogolnePol.Dodaj("Wystawianie", _rachRez1);
        ogolnePol.Dodaj("Pozycje", _rachRez2);
        ogolnePol.Zakoncz();
        zakladki.TabPages.Add(Strona("Ogólne", ogolnePol.Panel));

        Panel panelPrac = new() { Dock = DockStyle.Fill };
        panelPrac.Controls.Add(_prac);
        FlowLayoutPanel podPrac = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        podPrac.Controls.Add(Przycisk("Dodaj", (_, _) => EdytujPracownika(0), 100));
        podPrac.Controls.Add(Przycisk("Popraw", (_, _) => EdytujPracownika(Gridy.IdBiezacego(_prac)), 100));
        podPrac.Controls.Add(Przycisk("Usuń", (_, _) => UsunPracownika(), 100));
        panelPrac.Controls.Add(podPrac);
        zakladki.TabPages.Add(Strona("Pracownicy", panelPrac));

        FlowLayoutPanel zaaw = new() { Dock = DockStyle.Fill, Padding = new Padding(12) };
        zaaw.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(800, 0),
            Text = "Wszystkie parametry z tabeli startmag (bez definicji menu). Zmieniaj tylko, jeśli wiesz, co oznacza dany numer – program VFP korzysta z tych samych ustawień." });
        zaaw.Controls.Add(Przycisk("Otwórz tabelę parametrów…", (_, _) => Zaawansowane(), 220));
        zakladki.TabPages.Add(Strona("Zaawansowane", zaaw));

        Controls.Add(zakladki);
        Controls.Add(PasekPrzyciskow(Przycisk("Zamknij", (_, _) => Close()), PrzyciskGlowny("Zapisz", (_, _) => Zapisz())));
        // Values are read on Load rather than in the constructor, so repository errors surface
        // once the window exists.
        Load += (_, _) => { Wczytaj(); OdswiezPracownikow(); };
    }

    private void Wczytaj()
    {
        ParametryRepo par = _k.Parametry;
        par.Odswiez();
        for (int i = 0; i < _naglowek.Length; i++) _naglowek[i].Text = par.Jaka(PomegNaglowka[i]);
        Dictionary<string, decimal> vat = par.StawkiVat();
        // A letter missing from the dictionary becomes 0, and the clamp stops an out-of-range
        // stored value from throwing when assigned; for example, 150 is shown as 99.99.
        for (int i = 0; i < 6; i++) _stawki[i].Value = Math.Clamp(vat.GetValueOrDefault("ABCDEF"[i].ToString()), 0, 99.99M);
        _fiskal.Text = par.Tresc(111112);
        _formy.Rows.Clear();
        Dictionary<string, string> pytania = par.PytaniaFormPlatnosci();
        // One row per payment form; its question is looked up by code, and empty is used when none
        // exists.
        foreach ((string kod, string nazwa) in par.FormyPlatnosci()) _formy.Rows.Add(kod, nazwa, pytania.GetValueOrDefault(kod, ""));
        for (int i = 0; i < 3; i++) _ceny[i].Text = par.Tresc(401001 + i);
        for (int i = 0; i < 3; i++) _symbole[i].Text = par.Tresc(408001 + i);
        _rachRez1.Text = par.Tresc(408104);
        _rachRez2.Text = par.Tresc(408105);
        AdministracjaRepo adm = _k.Administracja;
        // Any character other than "1", including an empty result, leaves the box unchecked.
        for (int i = 0; i < Flagi.Length; i++) _flagi[i].Checked = adm.ZnakParametru(Flagi[i].Pomeg) == "1";
    }

    private void Zapisz()
    {
        // Commits the cell being edited so that its value is included in the rows read below.
        _formy.EndEdit();
        // Skips the new-row placeholder and rows whose trimmed code is empty; codes are
        // uppercased, so "g" and "G" count as the same code.
        List<(string Kod, string Nazwa, string Pytanie)> formy =
        [
            .. _formy.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => ((r.Cells[0].Value?.ToString() ?? "").Trim().ToUpperInvariant(),
                              (r.Cells[1].Value?.ToString() ?? "").Trim(),
                              (r.Cells[2].Value?.ToString() ?? "").Trim()))
                .Where(f => f.Item1.Length > 0)
        ];
        // Uniqueness is judged on the first character only; for example, "K" entered twice stops
        // the save before anything is written.
        if (formy.Select(f => f.Item1[..1]).Distinct().Count() != formy.Count)
        { Uwaga(this, "Kody form płatności muszą być różne."); return; }
        // Slots run from 25001 to 25049, which allows at most 49 forms.
        if (formy.Count > 49)
        { Uwaga(this, "Można zdefiniować najwyżej 49 form płatności."); return; }
        // If Bezpiecznie returns false, the method stops before refreshing the cache or showing
        // the success message.
        if (!Bezpiecznie(this, () =>
        {
            AdministracjaRepo adm = _k.Administracja;
            // Header text goes in the third argument, which Wczytaj reads back with Jaka; the
            // second argument is null.
            for (int i = 0; i < _naglowek.Length; i++) adm.UstawParametr(PomegNaglowka[i], null, _naglowek[i].Text.Trim());
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // The six rates are concatenated with a dot separator; for example, 23, 8, 5, 0, 0, 0
            // give "23.0008.0005.0000.0000.0000.00".
            adm.UstawParametr(111111, string.Concat(_stawki.Select(s => s.Value.ToString("00.00", inv))), null);
            adm.UstawParametr(111112, _fiskal.Text.Trim(), null);
            // Every slot is visited: the first formy.Count are written as "K - Nazwa" with the
            // question as the third value, and the rest are deleted so removed forms do not
            // remain; with 3 forms, 25004–25049 are deleted.
            for (int i = 0; i < 49; i++)
                if (i < formy.Count) adm.UstawParametr(25001 + i, formy[i].Kod[..1] + " - " + formy[i].Nazwa, formy[i].Pytanie);
                else adm.UsunParametr(25001 + i);
            for (int i = 0; i < 3; i++) adm.UstawParametr(401001 + i, _ceny[i].Text.Trim(), null);
            for (int i = 0; i < 3; i++) adm.UstawParametr(408001 + i, _symbole[i].Text.Trim(), null);
            adm.UstawParametr(408104, _rachRez1.Text.Trim(), null);
            adm.UstawParametr(408105, _rachRez2.Text.Trim(), null);
            for (int i = 0; i < Flagi.Length; i++) adm.UstawZnakParametru(Flagi[i].Pomeg, _flagi[i].Checked ? '1' : '0');
        }, "Zapis parametrów")) return;
        // Reloads the cached parameters so readers of `_k.Parametry` see the saved values.
        _k.Parametry.Odswiez();
        Info(this, "Parametry zapisane. Część ustawień zadziała po ponownym uruchomieniu programu.");
    }

    /// <summary>
    /// Wraps any control in a new tab page titled t and docks it to fill the page.
    /// </summary>
    private static TabPage Strona(string t, Control c)
    {
        TabPage p = new(t);
        c.Dock = DockStyle.Fill;
        p.Controls.Add(c);
        return p;
    }
}
