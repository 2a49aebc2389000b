/*
 * Parameters dialog with five tabs, all built in the constructor. Station, receipt-printer and VAT
 * values are loaded by Wczytaj on Load and written together by Zapisz, which reloads them after
 * success. The Employees and Menu tabs instead write each action at once and reload their own
 * grids. All reads and writes go through Ui.Bezpiecznie and the repositories of the shared context
 * _k, for the station number taken once from its settings.
 */
using System.Data;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Parametry programu (procedury 706/707) – zakładki Stanowisko (startmag 500000+N, drukarka fiskalna
/// 500100+N i adres 500300+N), Drukarki bonów (26PSN), Stawki VAT (111111/111112), Pracownicy, Menu (PR_MENU 1001–1899).
/// </summary>
public sealed partial class FormParametry : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Gives the title of the program function for a procedure number, or null when there is none;
    /// it fills the menu grid's funkcja column.
    /// </summary>
    private readonly Func<int, string?> _tytulProcedury;
    /// <summary>
    /// Read once here; every station-specific read and write in this form uses it.
    /// </summary>
    private readonly int _stanowisko;
    /// <summary>
    /// These boxes share the repository's DlugoscTresci length limit.
    /// </summary>
    private readonly TextBox _parStan = new() { MaxLength = ParametryRepo.DlugoscTresci };
    private readonly TextBox _fiskal = new() { MaxLength = ParametryRepo.DlugoscTresci };
    private readonly TextBox _adres = new() { MaxLength = ParametryRepo.DlugoscTresci };
    private readonly Label _opisFiskalnej = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly DataGridView _bony;
    /// <summary>
    /// Six VAT rates, A to F in index order.
    /// </summary>
    private readonly NumericUpDown[] _stawki;
    /// <summary>
    /// One box per character of StawkiDokumentu, at the same index.
    /// </summary>
    private readonly TextBox[] _litery;
    private readonly CustomDataGridView _prac;
    private readonly CustomDataGridView _menu;

    /// <summary>Kolejność par w 111112: stawka dokumentu → litera stawki drukarki.</summary>
    private const string StawkiDokumentu = "ABCDEF0Z";

    public FormParametry(Kontekst k, int zakladka, Func<int, string?> tytulProcedury)
    {
        _k = k;
        _tytulProcedury = tytulProcedury;
        _stanowisko = k.Ustawienia.Stanowisko;
        // Minimum stays at the default 0, so each rate lies between 0 and 99.99 with two decimals.
        _stawki = [.. Enumerable.Range(0, 6).Select(_ => new NumericUpDown { Maximum = 99.99M, DecimalPlaces = 2, Width = 70 })];
        // One upper-case character: the printer letter for each document rate.
        _litery = [.. StawkiDokumentu.Select(_ => new TextBox { MaxLength = 1, Width = 40, CharacterCasing = CharacterCasing.Upper })];
        _bony = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 28,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        // The slot number is read-only, and Zapisz reads it back from this column.
        _bony.Columns.Add(new DataGridViewTextBoxColumn { Name = "numer", HeaderText = "Nr", ReadOnly = true, FillWeight = 8 });
        _bony.Columns.Add(new DataGridViewTextBoxColumn { Name = "nazwa", HeaderText = "Drukarka (nazwa w Windows lub EKRAN)", MaxInputLength = ParametryRepo.DlugoscTresci, FillWeight = 50 });
        _bony.Columns.Add(new DataGridViewTextBoxColumn { Name = "magazyny", HeaderText = "Magazyny (symbole)", MaxInputLength = ParametryRepo.DlugoscTresci, FillWeight = 25 });
        // Check cells hold true when ticked; Zapisz turns them into 1 or 0.
        _bony.Columns.Add(new DataGridViewCheckBoxColumn { Name = "tryb2", HeaderText = "Tryb 2", FillWeight = 10 });
        _bony.Columns.Add(new DataGridViewCheckBoxColumn { Name = "tryb3", HeaderText = "Tryb 3", FillWeight = 10 });
        _bony.Columns.Add(new DataGridViewTextBoxColumn { Name = "port", HeaderText = "Port (COM1, LPT1…)", MaxInputLength = ParametryRepo.DlugoscTresci, FillWeight = 20 });
        _prac = Gridy.Nowy("grdParPracownicy", "Pracownicy",
            new Kol("id", "Nr", 50), new Kol("nazwisko", "Nazwisko", 150), new Kol("imie", "Imię", 120),
            new Kol("prawa", "Prawa", 60), new Kol("grupa", "Grupa", 60), new Kol("filia1", "Filia", 50),
            new Kol("czasomierz", "Czasomierz", 80), new Kol("ma_haslo", "Hasło", 60), new Kol("perm_prac", "Uprawnienia", 260));
        // RowIndex below 0 is the header row, so double-clicking a header does nothing.
        _prac.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EdytujPracownika(Gridy.IdBiezacego(_prac)); };
        // funkcja is not read from the table; OdswiezMenu adds and fills it before loading the
        // grid.
        _menu = Gridy.Nowy("grdParMenu", "Menu programu",
            new Kol("pomeg", "Nr", 60), new Kol("tresc", "Tekst w menu", 220), new Kol("nrtpor", "Procedura", 75),
            new Kol("funkcja", "Funkcja programu", 260), new Kol("jaka", "Dostęp (pracownicy 1–52)", 330));
        _menu.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PoprawMenu(); };

        Ui.UstawFormularz(this, "Parametry programu", new Size(960, 640), false);

        TabControl zakladki = new() { Dock = DockStyle.Fill };

        FormularzPol stanPol = new();
        stanPol.Naglowek($"Stanowisko nr {_stanowisko} (oblavik.ini [Root] stanowisko)");
        stanPol.Dodaj("Parametry stanowiska", _parStan);
        stanPol.Naglowek("Drukarka fiskalna stanowiska");
        stanPol.Dodaj("Typ i port", _fiskal);
        stanPol.Dodaj("", new Label { AutoSize = true, ForeColor = Color.DimGray,
            Text = "znak 1 – typ (4, 5 POSNET; 0 – brak), 2 – nr portu COM, 3 – „2” = 2400 bodów, 4 – parzystość" });
        stanPol.Dodaj("Adres sieciowy", _adres);
        stanPol.Dodaj("", new Label { AutoSize = true, ForeColor = Color.DimGray,
            Text = "host:port drukarki POSNET w sieci (np. 192.168.1.50:6666); puste – drukarka na porcie COM" });
        stanPol.Dodaj("Obecnie", _opisFiskalnej);
        stanPol.Zakoncz();
        zakladki.TabPages.Add(Strona("Stanowisko", stanPol.Panel));

        Panel panelBony = new() { Dock = DockStyle.Fill };
        // The grid is added before the Top label, so the label docks first and the grid fills the
        // space left below it.
        panelBony.Controls.Add(_bony);
        panelBony.Controls.Add(new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4, 8, 0, 0), ForeColor = Color.DimGray,
            Text = $"Drukarki bonów kuchennych stanowiska {_stanowisko}: bon z pozycji danego magazynu idzie na drukarkę, która go obsługuje." });
        zakladki.TabPages.Add(Strona("Drukarki bonów", panelBony));

        FormularzPol vatPol = new(2);
        vatPol.Naglowek("Aktualne stawki VAT w % (startmag 111111)");
        // Labels follow the same A–F order as the indexes Wczytaj and Zapisz use for _stawki.
        for (int i = 0; i < 6; i++) vatPol.Dodaj("Stawka " + "ABCDEF"[i], _stawki[i]);
        vatPol.Naglowek("Litery stawek drukarki fiskalnej (startmag 111112); puste – stawka nie drukuje się na paragonie");
        for (int i = 0; i < StawkiDokumentu.Length; i++) vatPol.Dodaj("Stawka " + StawkiDokumentu[i] + " →", _litery[i]);
        vatPol.Zakoncz();
        zakladki.TabPages.Add(Strona("Stawki VAT", vatPol.Panel));

        Panel panelPrac = new() { Dock = DockStyle.Fill };
        panelPrac.Controls.Add(_prac);
        FlowLayoutPanel podPrac = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        podPrac.Controls.Add(Ui.Przycisk("Dodaj", (_, _) => EdytujPracownika(0), 90));
        // Popraw edits the current row by its id; Dodaj passes 0, which EdytujPracownika treats as
        // a new employee.
        podPrac.Controls.Add(Ui.Przycisk("Popraw", (_, _) => EdytujPracownika(Gridy.IdBiezacego(_prac)), 90));
        podPrac.Controls.Add(Ui.Przycisk("Hasło…", (_, _) => HasloPracownika(), 90));
        podPrac.Controls.Add(Ui.Przycisk("Uprawnienia…", (_, _) => UprawnieniaPracownika(), 110));
        podPrac.Controls.Add(Ui.Przycisk("Ekrany…", (_, _) => EkranyPracownika(), 90));
        podPrac.Controls.Add(Ui.Przycisk("Menu…", (_, _) => MenuPracownika(), 90));
        panelPrac.Controls.Add(podPrac);
        zakladki.TabPages.Add(Strona("Pracownicy", panelPrac));

        Panel panelMenu = new() { Dock = DockStyle.Fill };
        panelMenu.Controls.Add(_menu);
        FlowLayoutPanel podMenu = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        podMenu.Controls.Add(Ui.Przycisk("Dodaj menu…", (_, _) => DodajMenu(), 110));
        podMenu.Controls.Add(Ui.Przycisk("Dodaj opcję…", (_, _) => DodajOpcje(), 110));
        podMenu.Controls.Add(Ui.Przycisk("Popraw…", (_, _) => PoprawMenu(), 90));
        podMenu.Controls.Add(Ui.Przycisk("Usuń", (_, _) => UsunMenu(), 80));
        // -1 moves the current option up and 1 moves it down.
        podMenu.Controls.Add(Ui.Przycisk("▲", (_, _) => PrzesunMenu(-1), 40));
        podMenu.Controls.Add(Ui.Przycisk("▼", (_, _) => PrzesunMenu(1), 40));
        panelMenu.Controls.Add(podMenu);
        zakladki.TabPages.Add(Strona("Menu", panelMenu));

        // An index outside the tab range is ignored, and the first tab stays selected.
        if (zakladka >= 0 && zakladka < zakladki.TabPages.Count) zakladki.SelectedIndex = zakladka;
        Controls.Add(zakladki);
        // Zapisz saves only the Station, Receipt printers and VAT tabs.
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close()), Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz())));
        // Wartości wczytywane w Load, żeby błąd odczytu pokazać z tym oknem jako właścicielem.
        Load += (_, _) => { Wczytaj(); OdswiezPracownikow(); OdswiezMenu(); };
    }

    /// <summary>
    /// Everything runs in one Ui.Bezpiecznie block, so an error stops filling the remaining
    /// controls. Wczytaj also runs again after each successful Zapisz.
    /// </summary>
    private void Wczytaj()
    {
        ParametryRepo par = _k.Parametry;
        Ui.Bezpiecznie(this, () =>
        {
            par.Odswiez();
            _parStan.Text = par.ParametryStanowiska(_stanowisko);
            _fiskal.Text = par.DrukarkaFiskalnaStanowiska(_stanowisko);
            _adres.Text = par.AdresDrukarkiFiskalnej(_stanowisko);
            // One fiscal configuration supplies both the description and the map of printer
            // letters used below.
            var konf = _k.KonfiguracjaFiskalna();
            _opisFiskalnej.Text = konf.Opis;
            // Cleared first, because a repeated Wczytaj would otherwise add nine more rows.
            _bony.Rows.Clear();
            // Keyed by slot number. A printer numbered outside 1–9 is not shown and, since Zapisz
            // sends only the nine rows, is not sent back either.
            var drukarki = par.DrukarkiBonow(_stanowisko).ToDictionary(d => d.Numer);
            // Dziewięć miejsc na drukarki (numer 1–9); puste miejsce = brak drukarki.
            for (int nr = 1; nr <= 9; nr++)
            {
                drukarki.TryGetValue(nr, out var d);
                // A missing slot leaves d null; d?.Tryb2 == 1 is then false and the text cells
                // stay empty.
                _bony.Rows.Add(nr, d?.Nazwa ?? "", d?.Magazyny ?? "", d?.Tryb2 == 1, d?.Tryb3 == 1, d?.Port ?? "");
            }
            var vat = par.StawkiVat();
            // Clamp keeps the value inside the NumericUpDown range, where setting Value would
            // otherwise throw. A stored 120 shows as 99.99 and a negative value as 0.
            for (int i = 0; i < 6; i++) _stawki[i].Value = Math.Clamp(vat.Stawka("ABCDEF"[i].ToString()), 0, 99.99M);
            var litery = konf.StawkiDrukarki;
            // A rate with no letter in the map, or with a blank one, shows an empty box.
            for (int i = 0; i < StawkiDokumentu.Length; i++)
                _litery[i].Text = litery.TryGetValue(StawkiDokumentu[i], out var l) ? l.ToString().Trim() : "";
        }, "Odczyt parametrów");
    }

    private void Zapisz()
    {
        // Zatwierdza edytowaną komórkę, żeby wpisana wartość trafiła do zapisu.
        _bony.EndEdit();
        // All nine rows are sent, empty ones too, with null cells read as empty strings.
        var drukarki = _bony.Rows.Cast<DataGridViewRow>()
            .Select(r => new DrukarkaBonowDane(Convert.ToInt32(r.Cells["numer"].Value),
                (r.Cells["nazwa"].Value?.ToString() ?? "").Trim(), (r.Cells["magazyny"].Value?.ToString() ?? "").Trim(),
                r.Cells["tryb2"].Value is true ? 1 : 0, r.Cells["tryb3"].Value is true ? 1 : 0,
                (r.Cells["port"].Value?.ToString() ?? "").Trim()))
            .ToList();
        // The writes run one after another in a single block. An error stops the rest, keeps what
        // was already written and returns without reloading, so the user's entries stay on screen.
        if (!Ui.Bezpiecznie(this, () =>
        {
            ParametryRepo par = _k.Parametry;
            // Example: station 3 writes its parameters to 500003 and its fiscal printer to 500103.
            par.ZapiszTresc(500000 + _stanowisko, _parStan.Text.Trim());
            par.ZapiszTresc(500100 + _stanowisko, _fiskal.Text.Trim());
            // The address is passed without Trim, unlike the two texts above.
            par.ZapiszAdresDrukarkiFiskalnej(_stanowisko, _adres.Text);
            par.ZapiszDrukarkiBonow(_stanowisko, drukarki);
            par.ZapiszStawkiVat(_stawki.Select(s => s.Value).ToList());
            // Only non-empty boxes are sent, each as its first character: a box holding B for rate
            // A gives 'A' → 'B', and an empty box leaves its rate out of the map.
            par.ZapiszStawkiDrukarki(Enumerable.Range(0, StawkiDokumentu.Length)
                .Where(i => _litery[i].Text.Trim().Length > 0)
                .ToDictionary(i => StawkiDokumentu[i], i => _litery[i].Text.Trim()[0]));
        }, "Zapis parametrów")) return;
        // Reloading shows the stored values, including the refreshed fiscal printer description.
        Wczytaj();
        Ui.Info(this, "Parametry zapisane. Część ustawień zadziała po ponownym uruchomieniu programu.");
    }

    /// <summary>Okienko z polami tekstowymi (wartości początkowe); null = Anuluj.</summary>
    private string[]? Pola(string tytul, params (string Etykieta, string Wartosc, int Maks)[] pola)
    {
        // Height grows by 34 per field, so three fields give 460 × 192.
        using var f = new Form();
        Ui.UstawFormularz(f, tytul, new Size(460, 90 + pola.Length * 34), true);
        FormularzPol fp = new();
        // A limit of 0 or less becomes 32767, and the returned boxes keep the order of pola.
        var pudla = pola.Select(p => fp.Dodaj(p.Etykieta, new TextBox { Text = p.Wartosc, MaxLength = p.Maks > 0 ? p.Maks : 32767 })).ToArray();
        fp.Zakoncz();
        var ok = Ui.PrzyciskGlowny("OK", (_, _) => f.DialogResult = DialogResult.OK);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => f.Close());
        f.Controls.Add(fp.Panel);
        f.Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
        // Enter confirms and Escape cancels.
        f.AcceptButton = ok;
        f.CancelButton = anuluj;
        // Any close other than OK, including the window's own close button, returns null.
        return f.ShowDialog(this) == DialogResult.OK ? pudla.Select(t => t.Text.Trim()).ToArray() : null;
    }

    // ------------------------------------------------------------------ menu (PR_MENU)

    private void OdswiezMenu()
    {
        // On a failed read the grid keeps its previous contents.
        DataTable? dt = Ui.Bezpiecznie(this, _k.Parametry.MenuEdycja, "Odczyt danych");
        if (dt is null) return;
        // Nazwa funkcji programu, którą uruchamia numer procedury pozycji.
        dt.Columns.Add("funkcja", typeof(string));
        foreach (DataRow r in dt.Rows)
            r["funkcja"] = int.TryParse(r.Str("nrtpor").Trim(), out int nr) && nr > 0 ? _tytulProcedury(nr) ?? "(brak w wersji .NET)" : "";
        // Marks the rows unchanged again after the added column was filled.
        dt.AcceptChanges();
        Gridy.Zasil(_menu, dt);
    }

    private void DodajMenu()
    {
        // Cancel or an empty text adds nothing.
        if (Pola("Nowa pozycja główna menu", ("Tekst", "", ParametryRepo.DlugoscTresci)) is not { } p || p[0].Length == 0) return;
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.DodajMenu(p[0]); }, "Dodanie menu")) OdswiezMenu();
    }

    private void DodajOpcje()
    {
        // Opcja trafia do pozycji głównej bieżącego wiersza: 1003 i jej opcje 1301–1399 → menu 3.
        int pomeg = Gridy.WierszBiezacy(_menu)?.Int("pomeg") ?? 0;
        // Examples: 1003 gives 3, and 1305 gives 1305 / 100 = 13, then 13 % 10 = 3. 1900 gives 9
        // and 1009 gives 0, and both are refused below; no current row also gives 0.
        int menu = pomeg is >= 1001 and <= 1008 ? pomeg - 1000 : pomeg >= 1100 ? pomeg / 100 % 10 : 0;
        if (menu is < 1 or > 8) { Ui.Uwaga(this, "Wskaż pozycję główną menu (1001–1008) albo jedną z jej opcji."); return; }
        // The procedure stays text of up to three characters, and an empty procedure is allowed.
        if (Pola($"Nowa opcja menu {1000 + menu}", ("Tekst", "", ParametryRepo.DlugoscTresci), ("Procedura", "", 3)) is not { } p || p[0].Length == 0) return;
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.DodajOpcjeMenu(menu, p[0], p[1]); }, "Dodanie opcji menu")) OdswiezMenu();
    }

    private void PoprawMenu()
    {
        if (Gridy.WierszBiezacy(_menu) is not { } r) return;
        // The third field edits the jaka access string directly, limited to DlugoscJaka.
        if (Pola($"Pozycja menu {r.Int("pomeg")}", ("Tekst", r.Str("tresc").Trim(), ParametryRepo.DlugoscTresci),
                ("Procedura", r.Str("nrtpor").Trim(), 3), ("Dostęp (0/1)", r.Str("jaka").Trim(), ParametryRepo.DlugoscJaka)) is not { } p) return;
        // Unlike DodajMenu, an empty text is saved as it is.
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.ZapiszPozycjeMenu(r.Long("id"), p[0], p[1], p[2]); }, "Zapis pozycji menu")) OdswiezMenu();
    }

    private void UsunMenu()
    {
        if (Gridy.WierszBiezacy(_menu) is not { } r) return;
        if (!Ui.Pytanie(this, $"Usunąć pozycję menu „{r.Str("tresc").Trim()}”?")) return;
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.UsunPozycjeMenu(r.Long("id")); }, "Usunięcie pozycji menu")) OdswiezMenu();
    }

    private void PrzesunMenu(int kierunek)
    {
        long id = Gridy.IdBiezacego(_menu);
        // Id 0 is treated as no current row.
        if (id == 0) return;
        // Zasil wraca do przesuniętego wiersza (bieżące id).
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.PrzesunOpcjeMenu(id, kierunek); }, "Przesunięcie opcji menu")) OdswiezMenu();
    }

    /// <summary>
    /// Ustawia zawartość strony na całą stronę (nadpisuje Dock ustawiony przez wołającego).
    /// </summary>
    private static TabPage Strona(string t, Control c)
    {
        TabPage p = new(t);
        c.Dock = DockStyle.Fill;
        p.Controls.Add(c);
        return p;
    }
}
