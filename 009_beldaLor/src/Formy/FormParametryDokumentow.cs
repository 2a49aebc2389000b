/*
 * Shows the document types of one branch (filia) in a grid and opens a separate dialog to add or
 * edit one. The list form loads the table for the selected branch and adds readable description
 * columns for the fiskal, koryg, zakup and print fields. It reloads whenever the branch changes,
 * after a delete, and after the edit dialog closes with OK. The edit dialog fills its controls
 * from the selected row, or leaves defaults when adding. On confirm it packs the control values
 * back into the same field codes and passes them, with the row id or 0, to ZapiszRodzajDokumentu.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Lista rodzajów dokumentów wybranej filii z możliwością dodawania, poprawiania i usuwania.
///
/// Opisy wartości w liście:
///   fiskal  – paragon fiskalny { 0 – nie, 1 – tak, 2 – pytanie, domyślnie TAK, 3 – pytanie, domyślnie NIE }
///   koryg   – { 1 – korekta, 2 – faktura na fiskalnej, 3 – oba }
///   zakup   – { 0 – sprzedaż, 1 – zakup, 2 – faktura zbiorcza }
///   wydruki – drukarka × ilość egzemplarzy dla wydruków 1..3
/// </summary>
public sealed class FormRodzajeDokumentow : Form
{
    private readonly Kontekst _k;
    private readonly DataGridView _grid;
    private readonly ComboBox _filia = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };

    public FormRodzajeDokumentow(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Parametry dokumentów", new Size(1000, 520));
        _grid = Gridy.Nowy("rodzaje_dokumentow", "Parametry dokumentów",
            new Kol("symbol", "Symbol", 55),
            new Kol("nazwa", "Nazwa dokumentu", 170),
            new Kol("numer", "Ostatni nr", 75),
            new Kol("fiskal_opis", "Paragon fiskalny", 160),
            new Kol("koryg_opis", "Korekta / faktura HS", 130),
            new Kol("rodzaj", "Rodzaj", 100),
            new Kol("wydruki", "Wydruki (drukarka×egz.)", 150),
            new Kol("wzor", "Wzór numeru", 120),
            new Kol("prior", "Priorytet", 60),
            new Kol("ksef", "KSeF", 45),
            new Kol("id", "Id", 45));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Popraw(); };

        var gora = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0), BackColor = Ui.TloPaska };
        gora.Controls.Add(Ui.Etykieta("Filia:"));
        gora.Controls.Add(_filia);
        foreach (var c in "0123456789") _filia.Items.Add(c.ToString());
        // If the station's branch is not one of the ten digit strings, nothing is selected and the
        // Filia property falls back to "0".
        _filia.SelectedItem = k.Ustawienia.FiliaStanowiska;
        // A null employee, or one who may not choose branches, gets a disabled selector, so the
        // list stays on the station's branch.
        _filia.Enabled = k.Pracownik?.MozeWybieracFilie ?? false;
        // The handler is attached after the initial selection, so construction does not trigger a
        // load; the first load happens on Load.
        _filia.SelectedIndexChanged += (_, _) => Zaladuj();

        Controls.Add(_grid);
        Controls.Add(gora);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close()),
            Ui.Przycisk("Usuń", (_, _) => Usun()),
            Ui.Przycisk("Popraw…", (_, _) => Popraw()),
            Ui.PrzyciskGlowny("Dodaj…", (_, _) => Edytuj(null))));
        Load += (_, _) => Zaladuj();
    }

    /// <summary>
    /// The property is read at call time, so Zaladuj and the edit dialog always use the branch
    /// currently shown in the selector.
    /// </summary>
    private string Filia => _filia.SelectedItem as string ?? "0";

    private void Zaladuj()
    {
        // A null result means the read did not produce a table, and the grid keeps its previous
        // contents.
        var t = Ui.Bezpiecznie(this, () => _k.Rozliczenie.RodzajeDokumentowEdycja(Filia), "Odczyt danych");
        if (t == null) return;

        // These columns exist only in the loaded table and are computed for display; the edit
        // dialog reads the raw fiskal, koryg, zakup, wydN and drukarkaN fields instead.
        foreach (var kol in new[] { "fiskal_opis", "koryg_opis", "rodzaj", "wydruki" }) t.Columns.Add(kol, typeof(string));
        foreach (DataRow r in t.Rows)
        {
            // Only "1", "2" and "3" have their own text; blank or any other value is shown as
            // "nie".
            r["fiskal_opis"] = r.Str("fiskal").Trim() switch
            {
                "1" => "tak",
                "2" => "pytanie – domyślnie TAK",
                "3" => "pytanie – domyślnie NIE",
                _ => "nie"
            };
            var kor = r.Str("koryg").Trim();
            // koryg is a sum of flags, 1 for korekta and 2 for faktura na fiskalnej. So "3" shows
            // "korekta, faktura na fiskalnej", and "0" or blank shows an empty cell.
            r["koryg_opis"] = string.Join(", ", new[]
            {
                (kor is "1" or "3") ? "korekta" : "",
                (kor is "2" or "3") ? "faktura na fiskalnej" : ""
            }.Where(x => x.Length > 0));
            r["rodzaj"] = r.Str("zakup").Trim() switch { "1" => "zakup", "2" => "faktura zbiorcza", _ => "sprzedaż" };
            // Prints with zero copies are left out. With drukarka1=2, wyd1=3, wyd2=0 and
            // drukarka3=1, wyd3=1, the cell reads "2×3  1×1".
            r["wydruki"] = string.Join("  ", Enumerable.Range(1, 3).Where(i => r.Int("wyd" + i) > 0)
                .Select(i => $"{r.Int("drukarka" + i)}×{r.Int("wyd" + i)}"));
        }
        // Accepting changes keeps the added description values from marking every row as modified.
        t.AcceptChanges();
        Gridy.Zasil(_grid, t);
    }

    private void Popraw()
    {
        var r = Gridy.WierszBiezacy(_grid);
        if (r != null) Edytuj(r);
    }

    private void Edytuj(DataRow? r)
    {
        using var f = new FormRodzajDokumentu(_k, Filia, r);
        // The list is reloaded only when the dialog closes with OK; Anuluj or closing the window
        // leaves the grid as it was.
        if (f.ShowDialog(this) == DialogResult.OK) Zaladuj();
    }

    private void Usun()
    {
        var r = Gridy.WierszBiezacy(_grid);
        if (r == null) return;
        if (!Ui.Pytanie(this, $"Usunąć rodzaj dokumentu „{r.Str("symbol").Trim()} – {r.Str("nazwa").Trim()}”?",
                "Parametry dokumentów")) return;
        // Only an InvalidOperationException is shown as a warning, and the list is not reloaded
        // then; other exceptions are not caught here.
        try { _k.Rozliczenie.UsunRodzajDokumentu(r.Long("id")); Zaladuj(); }
        catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Usuwanie dokumentu"); }
    }
}

/// <summary>Jedno okno edycji parametrów rodzaju dokumentu.</summary>
public sealed class FormRodzajDokumentu : Form
{
    private readonly TextBox _symbol;
    private readonly TextBox _nazwa;
    private readonly NumericUpDown _numer;
    private readonly ComboBox _fiskal;
    private readonly CheckBox _korekta, _fakHs;
    private readonly ComboBox _rodzaj;
    private readonly NumericUpDown[] _drukarka;
    private readonly NumericUpDown[] _egz;
    private readonly ComboBox[] _scalaj;
    private readonly TextBox _wzor;
    private readonly NumericUpDown _prior;
    private readonly NumericUpDown _ksef;

    /// <summary>
    /// Selecting index 0 means a list never starts with no selection, so reading SelectedIndex
    /// later always gives a valid code.
    /// </summary>
    private static ComboBox Lista(params string[] p)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        c.Items.AddRange(p);
        c.SelectedIndex = 0;
        return c;
    }

    public FormRodzajDokumentu(Kontekst k, string filia, DataRow? r)
    {
        // Upper-casing and a two-character limit keep symbols in the same form as the stored ones.
        _symbol = new TextBox { MaxLength = 2, Width = 50, CharacterCasing = CharacterCasing.Upper };
        _nazwa = new TextBox { MaxLength = 20, Width = 220 };
        _numer = new NumericUpDown { Maximum = 99999999, Width = 100 };
        _fiskal = Lista("Nie", "Tak", "Zadaj pytanie – domyślna odpowiedź TAK",
            "Zadaj pytanie – domyślna odpowiedź NIE");
        _korekta = new CheckBox { Text = "Dokument korygujący", AutoSize = true };
        _fakHs = new CheckBox { Text = "Druk dokumentu (faktury) na drukarce fiskalnej (tylko HS)", AutoSize = true };
        _rodzaj = Lista("Sprzedaż", "Zakup", "Faktura zbiorcza");
        _drukarka = Enumerable.Range(0, 3).Select(_ => new NumericUpDown { Maximum = 9, Width = 50 }).ToArray();
        _egz = Enumerable.Range(0, 3).Select(_ => new NumericUpDown { Maximum = 9, Width = 50 }).ToArray();
        _scalaj = Enumerable.Range(0, 3).Select(_ => Lista("Nie", "Tak")).ToArray();
        foreach (var c in _scalaj) c.Width = 70;
        _wzor = new TextBox { MaxLength = 20, Width = 220 };
        // Minimum −1 allows the hidden priority, as the label for this control says.
        _prior = new NumericUpDown { Minimum = -1, Maximum = 99, Width = 60 };
        _ksef = new NumericUpDown { Maximum = 9, Width = 60 };

        Ui.UstawFormularz(this, r == null ? "Parametry dokumentów – dodawanie"
            : "Parametry dokumentów – edycja", new Size(560, 470), dialog: true);

        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        // Each call fills both columns of one row, a label on the left and the control on the
        // right; an empty label leaves the left cell blank.
        void w(string e, Control c) { t.Controls.Add(Ui.Etykieta(e)); t.Controls.Add(c); }
        w("Symbol dokumentu", _symbol);
        w("Nazwa dokumentu", _nazwa);
        w("Ostatnio wystawiony numer", _numer);
        w("Wydruk paragonu na fiskalnej", _fiskal);
        w("", _korekta);
        w("", _fakHs);
        w("Rodzaj", _rodzaj);

        // The first four controls form the header row; after that, each print adds one row of
        // label, printer, copies and merge choice.
        var tab = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, Margin = Padding.Empty };
        foreach (var hdr in new[] { "", "Nr drukarki", "Ilość egz.", "Scalaj ilości" })
            tab.Controls.Add(new Label { Text = hdr, AutoSize = true, ForeColor = Color.DimGray });
        for (var i = 0; i < 3; i++)
        {
            tab.Controls.Add(Ui.Etykieta($"Wydruk {i + 1}"));
            tab.Controls.Add(_drukarka[i]);
            tab.Controls.Add(_egz[i]);
            tab.Controls.Add(_scalaj[i]);
        }
        w("Wydruki", tab);
        w("Wygląd numeru dokumentu", _wzor);
        w("", new Label
        {
            Text = "np. #N/dowolny tekst/#D/#R.#M/#r  →  129/dowolny tekst/05/2008.10/08",
            AutoSize = true,
            ForeColor = Color.DimGray
        });
        w("Priorytet (−1 – ukryty)", _prior);
        w("KSeF", _ksef);

        if (r != null)
        {
            _symbol.Text = r.Str("symbol").Trim();
            _nazwa.Text = r.Str("nazwa").Trim();
            // Stored values are clamped to each control's range because NumericUpDown.Value and
            // SelectedIndex throw when given a value outside it.
            _numer.Value = Math.Clamp(r.Long("numer"), 0, 99999999);
            _fiskal.SelectedIndex = Math.Clamp((int)ParametryRepo.Val(r.Str("fiskal")), 0, 3);
            var kor = r.Str("koryg").Trim();
            _korekta.Checked = kor is "1" or "3";
            _fakHs.Checked = kor is "2" or "3";
            _rodzaj.SelectedIndex = Math.Clamp((int)ParametryRepo.Val(r.Str("zakup")), 0, 2);
            for (var i = 0; i < 3; i++)
            {
                _drukarka[i].Value = Math.Clamp(r.Int("drukarka" + (i + 1)), 0, 9);
                _egz[i].Value = Math.Clamp(r.Int("wyd" + (i + 1)), 0, 9);
                // Rows from a table without the wydNgrup or ksef columns leave those controls at 0
                // instead of failing on a missing column.
                _scalaj[i].SelectedIndex = r.Table.Columns.Contains($"wyd{i + 1}grup")
                    ? Math.Clamp(r.Int($"wyd{i + 1}grup"), 0, 1) : 0;
            }
            _wzor.Text = r.Str("wzor").Trim();
            _prior.Value = Math.Clamp(r.Int("prior"), -1, 99);
            if (r.Table.Columns.Contains("ksef")) _ksef.Value = Math.Clamp(r.Int("ksef"), 0, 9);
        }

        var ok = Ui.PrzyciskGlowny(r == null ? "Dodaj" : "Zatwierdź", (_, _) =>
        {
            // The field codes match the ones read above, so opening a record and confirming it
            // without edits writes back the same values, apart from clamping and trimming.
            var pola = new Dictionary<string, object?>
            {
                ["symbol"] = _symbol.Text,
                ["nazwa"] = _nazwa.Text,
                ["numer"] = (long)_numer.Value,
                ["fiskal"] = _fiskal.SelectedIndex.ToString(),
                ["koryg"] = ((_korekta.Checked ? 1 : 0) + (_fakHs.Checked ? 2 : 0)).ToString(),
                ["zakup"] = _rodzaj.SelectedIndex.ToString(),
                ["wzor"] = _wzor.Text.Trim(),
                ["prior"] = (int)_prior.Value,
                ["ksef"] = (int)_ksef.Value
            };
            for (var i = 0; i < 3; i++)
            {
                pola["drukarka" + (i + 1)] = (int)_drukarka[i].Value;
                pola["wyd" + (i + 1)] = (int)_egz[i].Value;
                pola[$"wyd{i + 1}grup"] = _scalaj[i].SelectedIndex;
            }
            try
            {
                // An id of 0 is passed when adding. After any failure DialogResult stays unset, so
                // the dialog remains open with the user's input.
                k.Rozliczenie.ZapiszRodzajDokumentu(r?.Long("id") ?? 0, filia, pola);
                DialogResult = DialogResult.OK;
            }
            catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Parametry dokumentów"); }
            catch (Exception ex) { Ui.Blad(this, $"Zapis nie powiódł się:\n\n{ex.Message}", "beldaLor – błąd"); }
        });
        Controls.Add(t);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close()), ok));
        // Pressing Enter runs the same save as clicking the main button.
        AcceptButton = ok;
    }
}
