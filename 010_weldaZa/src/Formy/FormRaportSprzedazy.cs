/*
 * Builds a sales report window for one report variant chosen at construction. The constructor lays
 * out a filter bar, a grid whose columns depend on the variant, and a read-only summary pane.
 * Document kinds and payment forms fill their lists on Load. "Pokaż" packs the filter controls
 * into a FiltrSprzedazy: the Dokumenty variant is handled by Wykonaj and every other variant by
 * WykonajWariant. Both bind the returned DataTable to the grid and write totals into the summary.
 * Data calls go through Ui.Bezpiecznie, and when it yields null the grid and summary keep their
 * previous content.
 */
using System.Data;
using System.Text;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using static weldaZa.Wspolne.Ui;

namespace weldaZa.Formy;

public sealed class FormRaportSprzedazy : Form
{
    private readonly Kontekst _k;
    private readonly WariantSprzedazy _wariant;
    private readonly string _tytul;
    private readonly DateTimePicker _od, _do;
    private readonly CheckedListBox _rodzaje, _formy;
    private readonly NumericUpDown _prac, _platnikOd, _platnikDo;
    private readonly CheckBox _godziny;
    private readonly DateTimePicker _godzOd, _godzDo;
    private readonly ComboBox _fz;
    private readonly TextBox _grupaOd, _grupaDo;
    private readonly CheckBox _vat;
    private readonly CustomGrid.CustomDataGridView _grid;
    private readonly TextBox _podsumowanie;
    /// <summary>
    /// Maps each payment form symbol to its name. It feeds the FormyWgDni column headers, the
    /// payment form list, the summary labels and document printing.
    /// </summary>
    private Dictionary<string, string> _formyNazwy = new();
    private DataTable? _dane;

    /// <summary>
    /// Dokumenty has no case of its own, so it and any unlisted value fall through to the generic
    /// "Raport sprzedaży" title.
    /// </summary>
    public static string Tytul(WariantSprzedazy w) => w switch
    {
        WariantSprzedazy.Uslugi => "Sprzedaż usług",
        WariantSprzedazy.Grupy => "Sprzedaż wg grup usług",
        WariantSprzedazy.Szczegolowy => "Raport szczegółowy sprzedaży",
        WariantSprzedazy.FormyWgDni => "Formy płatności wg dni",
        WariantSprzedazy.Zaplaty => "Zapłaty do dokumentów",
        _ => "Raport sprzedaży",
    };

    /// <summary>
    /// Each Kol gets a column name, a header, a width, an optional format string and an optional
    /// visibility flag, where false starts the column hidden. For FormyWgDni, one column per
    /// payment form is inserted between "dokumentow" and "razem". Symbol G with name "gotówka"
    /// becomes column f_G with header "G – gotówka". If no forms were read, only the three fixed
    /// columns remain.
    /// </summary>
    private static Kol[] KolumnyWariantu(WariantSprzedazy w, IDictionary<string, string> formy) => w switch
    {
        WariantSprzedazy.Uslugi => new Kol[]
        {
            new("ind_typ", "Symbol", 70), new("usluga", "Usługa", 260), new("stawka_proc", "VAT", 50),
            new("ilosc", "Ilość", 70, "0.###"), new("netto", "Netto", 95, "N2"),
            new("vat", "Kwota VAT", 90, "N2"), new("brutto", "Brutto", 100, "N2"),
        },
        WariantSprzedazy.Grupy => new Kol[]
        {
            new("grupa", "Grupa", 80), new("stawka_proc", "VAT", 50), new("ilosc", "Ilość", 70, "0.###"),
            new("netto", "Netto", 100, "N2"), new("vat", "Kwota VAT", 95, "N2"),
            new("brutto", "Brutto", 105, "N2"),
        },
        WariantSprzedazy.Szczegolowy => new Kol[]
        {
            new("data", "Data", 85, "yyyy-MM-dd"), new("czas", "Godz.", 45),
            new("sdow", "Dokument", 110), new("spzaplaty", "Forma", 45), new("platnik", "Płatnik", 180),
            new("ind_typ", "Symbol", 60), new("usluga", "Usługa", 220), new("grupa", "Grupa", 55),
            new("ilosc", "Ilość", 60, "0.###"), new("cena", "Cena", 80, "N2"),
            new("upust", "Upust %", 55, "0.##"), new("stawka_proc", "VAT", 45),
            new("netto", "Netto", 85, "N2"), new("vat", "Kwota VAT", 80, "N2"),
            new("brutto", "Brutto", 90, "N2"), new("kwota", "Wart. dok.", 90, "N2", false),
            new("miasto", "Miasto", 100, "", false), new("id", "Id", 60, "", false),
        },
        WariantSprzedazy.FormyWgDni => new[]
        {
            new Kol("data", "Data", 90, "yyyy-MM-dd"), new Kol("dokumentow", "Dokumentów", 75),
        }.Concat(formy.Select(f => new Kol("f_" + f.Key, f.Key + " – " + f.Value, 105, "N2"))).Append(
            new Kol("razem", "Razem", 110, "N2")).ToArray(),
        WariantSprzedazy.Zaplaty => new Kol[]
        {
            new("data", "Data", 85, "yyyy-MM-dd"), new("sdow", "Dokument", 110),
            new("platnik", "Płatnik", 200), new("spzaplaty", "Forma", 45),
            new("kwota", "Kwota", 90, "N2"), new("zaplata", "Zapłacono", 90, "N2"),
            new("dozaplaty", "Do zapłaty", 90, "N2"), new("termin", "Termin", 85, "yyyy-MM-dd"),
            new("kasowy", "Dok. kasowy", 90), new("data_kas", "Data wpłaty", 85, "yyyy-MM-dd"),
            new("forma_kas", "Forma wpł.", 55), new("kwota_kas", "Kwota wpł.", 90, "N2"),
            new("nrrap", "Raport", 55), new("nip", "NIP", 95, "", false), new("id", "Id", 60, "", false),
        },
        _ => KolumnyDokumentow(),
    };

    /// <summary>
    /// Builds the Dokumenty layout. After the visible document columns it appends hidden
    /// netto_/vat_ pairs for six rate suffixes. The _vat checkbox toggles these columns by their
    /// name prefix. Suffix "a" gives netto_a with header "Netto A", while "0" and "z" only change
    /// case where a letter exists.
    /// </summary>
    private static Kol[] KolumnyDokumentow()
    {
        var lista = new List<Kol>
        {
            new("data", "Data", 85, "yyyy-MM-dd"), new("czas", "Godz.", 45),
            new("typ", "Typ", 40), new("sdow", "Numer", 110), new("kod", "Nr płatn.", 60),
            new("platnik", "Płatnik", 220), new("nip", "NIP", 100),
            new("spzaplaty", "Forma", 45), new("netto", "Netto", 90, "N2"),
            new("vat", "VAT", 85, "N2"), new("kwota", "Brutto", 95, "N2"),
            new("zaplata", "Zapłacono", 90, "N2"), new("dozaplaty", "Do zapłaty", 90, "N2"),
            new("prac", "Prac.", 45), new("miasto", "Miasto", 110, "", false),
            new("id", "Id", 60, "", false),
        };
        foreach (var s in new[] { "a", "b", "c", "d", "0", "z" })
        {
            lista.Add(new Kol("netto_" + s, "Netto " + s.ToUpper(), 85, "N2", false));
            lista.Add(new Kol("vat_" + s, "VAT " + s.ToUpper(), 80, "N2", false));
        }
        return lista.ToArray();
    }

    public FormRaportSprzedazy(Kontekst k, WariantSprzedazy wariant = WariantSprzedazy.Dokumenty)
    {
        _k = k;
        _wariant = wariant;
        _tytul = Tytul(wariant);
        Ui.UstawFormularz(this, _tytul, new Size(1200, 720), false);
        _od = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
        _do = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
        _rodzaje = new CheckedListBox { CheckOnClick = true, Height = 92, Width = 230, IntegralHeight = false };
        _formy = new CheckedListBox { CheckOnClick = true, Height = 92, Width = 200, IntegralHeight = false };
        _prac = new NumericUpDown { Maximum = 9999, Width = 60 };
        _platnikOd = new NumericUpDown { Maximum = 99999999, Width = 80 };
        _platnikDo = new NumericUpDown { Maximum = 99999999, Width = 80 };
        _godziny = new CheckBox { Text = "godziny od", AutoSize = true };
        _godzOd = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 65 };
        _godzDo = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 65 };
        _fz = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        _grupaOd = new TextBox { Width = 60 }; _grupaDo = new TextBox { Width = 60 };
        _vat = new CheckBox { Text = "kolumny VAT wg stawek", AutoSize = true };
        _podsumowanie = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Right, Width = 330, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f), BackColor = SystemColors.Window,
        };
        // Payment forms must be read before the grid is created, because the FormyWgDni columns
        // are built from them. A failed read leaves an empty dictionary instead of null.
        _formyNazwy = Ui.Bezpiecznie(this, () => _k.Parametry.FormyPlatnosci(), "Odczyt danych") ?? new();
        // Each variant gets its own grid name, plain for Dokumenty and suffixed for the others,
        // for example "grdRapSprzedazyUslugi".
        _grid = Gridy.Nowy(wariant == WariantSprzedazy.Dokumenty ? "grdRapSprzedazy" : "grdRapSprzedazy" + wariant, _tytul,
            KolumnyWariantu(wariant, _formyNazwy));
        _grid.CellDoubleClick += (_, e) =>
        {
            // A negative row index is the header row, so it opens nothing.
            if (e.RowIndex < 0) return;
            var id = Gridy.IdBiezacego(_grid);
            // An id of 0 is not printed.
            if (id != 0)
                Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokument(this, _k, id, _formyNazwy), "Wydruk dokumentu");
        };
        _vat.CheckedChanged += (_, _) =>
        {
            // Only the Dokumenty layout has netto_/vat_ columns, and only that variant places the
            // _vat checkbox on the panel. In the other variants this loop finds nothing to change.
            foreach (DataGridViewColumn c in _grid.Columns)
                if (c.Name.StartsWith("netto_") || c.Name.StartsWith("vat_"))
                    c.Visible = _vat.Checked;
        };
        // górny pasek filtrów
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        // Lays controls out left to right without wrapping and gives each one the same small right
        // and top margin, so the labels line up with their inputs.
        FlowLayoutPanel Rzad(params Control[] kontrolki)
        {
            var rzad = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
            foreach (var kontrolka in kontrolki)
            {
                kontrolka.Margin = new Padding(0, 2, 4, 0);
                rzad.Controls.Add(kontrolka);
            }
            return rzad;
        }
        // Four columns side by side: date and number filters, document kinds, payment forms, and
        // the action buttons.
        var gora = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8, 6, 8, 4),
            BackColor = Ui.TloPaska,
        };
        var wiersz1 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        wiersz1.Controls.Add(Rzad(L("Od dnia:"), _od, L("do:"), _do));
        wiersz1.Controls.Add(Rzad(_godziny, _godzOd, L("do"), _godzDo));
        wiersz1.Controls.Add(Rzad(L("Pracownik (0 – wszyscy):"), _prac));
        wiersz1.Controls.Add(Rzad(L("Płatnik od nr:"), _platnikOd, L("do nr:"), _platnikDo));
        wiersz1.Controls.Add(Rzad(L("Faktury zbiorcze:"), _fz));
        // The group range is shown only for Szczegolowy, the only variant whose query
        // WykonajWariant passes _grupaOd/_grupaDo to.
        if (wariant == WariantSprzedazy.Szczegolowy)
            wiersz1.Controls.Add(Rzad(L("Grupy usług od:"), _grupaOd, L("do:"), _grupaDo));
        // rodzaje dokumentów i formy płatności (z checkbox’ami) obok siebie
        var kol3 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        kol3.Controls.Add(L("Rodzaje dokumentów (nic = wszystkie):"));
        kol3.Controls.Add(_rodzaje);
        var kol4 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        kol4.Controls.Add(L("Formy płatności (nic = wszystkie):"));
        kol4.Controls.Add(_formy);
        var kol5 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        kol5.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => Wykonaj(), 110));
        kol5.Controls.Add(Ui.Przycisk("Drukuj", (_, _) => _grid.Drukuj(), 110));
        kol5.Controls.Add(Ui.Przycisk("Excel", (_, _) => _grid.SaveGridToExcel(true), 110));
        if (wariant == WariantSprzedazy.Dokumenty) kol5.Controls.Add(_vat);
        gora.Controls.Add(wiersz1, 0, 0);
        gora.Controls.Add(kol3, 1, 0);
        gora.Controls.Add(kol4, 2, 0);
        gora.Controls.Add(kol5, 3, 0);
        // The item order is the filter value. FakturaZbiorcza takes SelectedIndex, so 0 means all
        // documents, 1 means without a collective invoice and 2 means covered by one.
        _fz.Items.AddRange(["wszystkie dokumenty", "bez faktury zbiorczej", "objęte fakturą zbiorczą"]);
        _fz.SelectedIndex = 0;
        // The default window is 00:00–23:59. Only the HH:mm part is sent to the filter, and only
        // while the checkbox is ticked.
        _godzOd.Value = DateTime.Today; _godzDo.Value = DateTime.Today.AddHours(23).AddMinutes(59);
        _godzOd.Enabled = _godzDo.Enabled = false;
        _godziny.CheckedChanged += (_, _) => _godzOd.Enabled = _godzDo.Enabled = _godziny.Checked;
        // Docking is applied with later-added controls taking their edges first. The button strip,
        // the filter bar and the summary's right strip therefore claim their places before the
        // grid, added first, is laid out.
        Controls.Add(_grid);
        Controls.Add(_podsumowanie);
        Controls.Add(gora);
        Controls.Add(PasekPrzyciskow(Przycisk("Zamknij", (_, _) => Close(), 100)));
        // The default range runs from the first day of the current month to today.
        _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _do.Value = DateTime.Today;
        Load += (_, _) =>
        {
            // RodzajDokumentu objects are added as list items. Wykonaj recovers them with
            // OfType<RodzajDokumentu> to read their Id.
            foreach (var r in Ui.Bezpiecznie(this, () => _k.Rachunki.Repo.RodzajeDokumentow(), "Odczyt danych") ?? new())
                _rodzaje.Items.Add(r);
            // Items read "S - name". Wykonaj keeps only the first character, so "G - gotówka"
            // filters by "G".
            foreach (var (s, n) in _formyNazwy) _formy.Items.Add(s + " - " + n);
        };
    }

    private void Wykonaj()
    {
        // An empty checked list is sent as an empty list, which the labels describe as "all".
        // Pracownik 0 is labelled as all employees, and the hour bounds are null when the hour
        // checkbox is off.
        var f = new FiltrSprzedazy
        {
            Od = _od.Value, Do = _do.Value,
            Rodzaje = _rodzaje.CheckedItems.OfType<RodzajDokumentu>().Select(r => r.Id).ToList(),
            Formy = _formy.CheckedItems.OfType<string>().Select(s => s[..1]).ToList(),
            Pracownik = (long)_prac.Value, PlatnikOd = (long)_platnikOd.Value, PlatnikDo = (long)_platnikDo.Value,
            GodzinaOd = _godziny.Checked ? _godzOd.Value.ToString("HH:mm") : null,
            GodzinaDo = _godziny.Checked ? _godzDo.Value.ToString("HH:mm") : null,
            FakturaZbiorcza = _fz.SelectedIndex,
        };
        // Every variant other than Dokumenty takes the separate path with its own queries and
        // summary.
        if (_wariant != WariantSprzedazy.Dokumenty) { WykonajWariant(f); return; }
        var dt = Ui.Bezpiecznie(this, () => _k.Zestawienia.Sprzedaz(f), "Raport sprzedaży");
        if (dt == null) return;
        _dane = dt;
        _grid.PrintHeader = $"Raport sprzedaży {f.Od:yyyy-MM-dd} – {f.Do:yyyy-MM-dd}";
        _grid.DataSource = dt;
        var s = new StringBuilder();
        s.AppendLine($"Dokumentów: {dt.Rows.Count}");
        // Brutto and Zapłacono are plain sums over every row of the returned table.
        s.AppendLine($"Brutto:     {Kwota(dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["kwota"]))),14}");
        s.AppendLine($"Zapłacono:  {Kwota(dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["zaplata"]))),14}");
        s.AppendLine();
        s.AppendLine("Wg form płatności:");
        // SumyWgForm yields (symbol, count, amount) per form. A symbol without a known name is
        // printed as itself.
        foreach (var (sym, il, kw) in ZestawieniaRepo.SumyWgForm(dt))
        {
            var nazwa = _formyNazwy.TryGetValue(sym, out var n) ? n : sym;
            s.AppendLine($"  {sym} {nazwa,-16} {il,4}  {Kwota(kw),13}");
        }
        s.AppendLine();
        s.AppendLine("Rejestr VAT:        Netto        VAT      Brutto");
        decimal sn = 0, sv = 0, sb = 0;
        // A failed VAT read yields an empty list, which leaves only a zero "razem" line. Otherwise
        // the running totals add up every rate line into the final row.
        foreach (var (stawka, netto, vat, brutto) in Ui.Bezpiecznie(this, () => _k.Zestawienia.SumyVat(dt), "Odczyt danych") ?? new())
        {
            s.AppendLine($"  {stawka,-8} {Kwota(netto),11} {Kwota(vat),10} {Kwota(brutto),11}");
            sn += netto; sv += vat; sb += brutto;
        }
        s.AppendLine($"  {"razem",-8} {Kwota(sn),11} {Kwota(sv),10} {Kwota(sb),11}");
        // The text is forced to CRLF for the multiline TextBox. A bare "\n" becomes "\r\n", while
        // an existing "\r\n" first becomes "\r\r\n" and is then collapsed back to "\r\n".
        _podsumowanie.Text = s.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
    }

    private void WykonajWariant(FiltrSprzedazy f)
    {
        var z = _k.Zestawienia;
        var dt = Ui.Bezpiecznie(this,
            () =>
            {
                // Zaplaty and any other unlisted variant use z.Zaplaty. Szczegolowy also passes
                // the raw group range text boxes.
                return _wariant switch
                {
                    WariantSprzedazy.Uslugi => z.SprzedazUslug(f),
                    WariantSprzedazy.Grupy => z.SprzedazGrup(f),
                    WariantSprzedazy.Szczegolowy => z.Szczegolowy(f, _grupaOd.Text, _grupaDo.Text),
                    WariantSprzedazy.FormyWgDni => z.FormyPlatnosciWgDni(f, _formyNazwy),
                    _ => z.Zaplaty(f),
                };
            }, _tytul);
        if (dt == null) return;
        _dane = dt;
        _grid.PrintHeader = $"{_tytul} {f.Od:yyyy-MM-dd} – {f.Do:yyyy-MM-dd}";
        _grid.DataSource = dt;
        // A column missing from the table sums to 0, and DBNull cells count as 0, so the same
        // summary code works for tables of different shapes.
        decimal Suma(string kol) => dt.Columns.Contains(kol) ? dt.Rows.Cast<DataRow>().Sum(r => r[kol] is DBNull ? 0m : Convert.ToDecimal(r[kol])) : 0m;
        var s = new StringBuilder();
        s.AppendLine($"Pozycji: {dt.Rows.Count}");
        switch (_wariant)
        {
            case WariantSprzedazy.FormyWgDni:
                // One line per f_ column. DataColumn.Caption is the column name unless the table
                // set a caption.
                foreach (DataColumn c in dt.Columns)
                    if (c.ColumnName.StartsWith("f_")) s.AppendLine($"  {c.Caption,-20} {Kwota(Suma(c.ColumnName)),13}");
                s.AppendLine($"  {"razem",-20} {Kwota(Suma("razem")),13}");
                break;
            case WariantSprzedazy.Zaplaty:
                // Rows sharing an id are treated as one document, and only the first row of each
                // is kept. A document appearing on two payment rows therefore adds its kwota,
                // zaplata and dozaplaty once, not twice.
                var dok = dt.Rows.Cast<DataRow>().GroupBy(r => r["id"]).Select(g => g.First()).ToList();
                s.AppendLine($"Dokumentów:  {dok.Count}");
                s.AppendLine($"Kwota:       {Kwota(dok.Sum(r => Convert.ToDecimal(r["kwota"]))),13}");
                s.AppendLine($"Zapłacono:   {Kwota(dok.Sum(r => Convert.ToDecimal(r["zaplata"]))),13}");
                s.AppendLine($"Do zapłaty:  {Kwota(dok.Sum(r => Convert.ToDecimal(r["dozaplaty"]))),13}");
                s.AppendLine();
                s.AppendLine("Wpłaty wg form:");
                // Payment rows are grouped by trimmed forma_kas, and blanks are skipped. A DBNull
                // cell turns into "" through ToString, so rows without a payment fall out here.
                foreach (var g in dt.Rows.Cast<DataRow>().Where(r => (r["forma_kas"]?.ToString()?.Trim() ?? "").Length > 0)
                             .GroupBy(r => r["forma_kas"].ToString().Trim()))
                {
                    var nazwa = _formyNazwy.TryGetValue(g.Key, out var n) ? n : g.Key;
                    s.AppendLine($"  {g.Key} {nazwa,-16} {Kwota(g.Sum(r => Convert.ToDecimal(r["kwota_kas"]))),13}");
                }
                break;
            default:
                s.AppendLine($"Netto:   {Kwota(Suma("netto")),14}");
                s.AppendLine($"VAT:     {Kwota(Suma("vat")),14}");
                s.AppendLine($"Brutto:  {Kwota(Suma("brutto")),14}");
                s.AppendLine();
                s.AppendLine("Wg stawek VAT:      Netto        VAT      Brutto");
                // Covers Uslugi, Grupy and Szczegolowy. Rows are grouped by the text of
                // stawka_proc, so each distinct rate string gets one line.
                foreach (var g in dt.Rows.Cast<DataRow>().GroupBy(r => r["stawka_proc"]?.ToString() ?? ""))
                    s.AppendLine($"  {g.Key,-8} {Kwota(g.Sum(r => r.Dec("netto"))),11} {Kwota(g.Sum(r => r.Dec("vat"))),10} {Kwota(g.Sum(r => r.Dec("brutto"))),11}");
                break;
        }
        // Uses the same CRLF normalization as the document summary.
        _podsumowanie.Text = s.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
    }
}
