/*
 * Dialog for editing one element of a print template. The constructor splits the element's stored
 * record into a prefix, a table and column or a name, and parameters, then fills the choice lists
 * from PolaDostepne and shows only the fields that fit the element's kind. Each change in a field
 * calls Zloz, which rebuilds the record in the bottom text box, and the caller reads the result
 * from Zrodlo after OK. Kinds with no fields are edited only by typing in that text box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor;

/// <summary>
/// Edycja jednego elementu wzoru. Wg rodzaju elementu podpowiada tabele i kolumny (pole,
/// suma [+n|…], grupa [#4|…]), zmienne wydruku ($) albo dane firmy ({…}) z PolaDostepne oraz
/// szerokość/miejsca po przecinku; pozostałe elementy zmienia się w polu zapisu we wzorze.
/// </summary>
[DesignerCategory("Code")]
public class FormElementWzoru : Form
{
    private readonly PolaDostepne _pola;
    private readonly ComboBox _tabela = new ComboBox();
    private readonly ComboBox _nazwa = new ComboBox();
    private readonly TextBox _parametry = new TextBox();
    private readonly TextBox _zapis = new TextBox();
    /// <summary>
    /// Leading part of an Akumulacja or Grupa record. Zloz puts it back in front unchanged, and it
    /// stays empty for other kinds.
    /// </summary>
    private readonly string _prefiks = "";
    /// <summary>
    /// Set for Pole, Akumulacja and Grupa, which use a table and a column; _zNazwa is set for
    /// Zmienna and DaneFirmy, which use one name. With both false the record is edited only by
    /// hand.
    /// </summary>
    private readonly bool _zTabela;
    private readonly bool _zNazwa;

    public FormElementWzoru(ElementWzoru e, PolaDostepne pola)
    {
        _pola = pola;
        _zTabela = e.Rodzaj is RodzajElementu.Pole or RodzajElementu.Akumulacja or RodzajElementu.Grupa;
        _zNazwa = e.Rodzaj is RodzajElementu.Zmienna or RodzajElementu.DaneFirmy;

        Text = "Element wzoru - " + e.Rodzaj;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 250);

        // Rozbiór zapisu: [prefiks|]tabela|kolumna[|parametry] albo {nazwa[|parametry]}
        string[] cz = e.Zrodlo.Trim('[', ']', '{', '}').Split('|');
        // Index in cz where the parameters start. It stays at cz.Length for kinds without fields,
        // so no parameters are taken. Example: "[+n|tab|kol|10|2]" splits into five parts, i = 1
        // gives prefix "+n" and parameters from index 3, "10|2".
        int odParametrow = cz.Length;
        if (_zTabela)
        {
            int i = e.Rodzaj == RodzajElementu.Pole ? 0 : 1;
            if (i == 1) _prefiks = cz[0];
            odParametrow = i + 2;
        }
        else if (_zNazwa)
            odParametrow = 1;

        var lblOpis = new Label { Text = e.Opis, Location = new Point(12, 10), Size = new Size(436, 32) };
        var lblTabela = new Label { Text = _zTabela ? "Tabela:" : (e.Rodzaj == RodzajElementu.Zmienna ? "Zmienna:" : "Dane firmy:"), Location = new Point(12, 50), AutoSize = true };
        var lblKolumna = new Label { Text = "Kolumna:", Location = new Point(12, 80), AutoSize = true };
        var lblParametry = new Label { Text = "Szerokość|miejsca:", Location = new Point(12, 110), AutoSize = true };
        _tabela.Location = new Point(130, 46); _tabela.Width = 318;
        _nazwa.Location = new Point(130, 76); _nazwa.Width = 318;
        _parametry.Location = new Point(130, 106); _parametry.Width = 120;
        var lblZapis = new Label { Text = "Zapis we wzorze:", Location = new Point(12, 140), AutoSize = true };
        _zapis.Location = new Point(12, 158); _zapis.Width = 436; _zapis.Font = new Font("Courier New", 9f);
        _zapis.Text = e.Zrodlo;

        if (_zTabela)
        {
            _tabela.Items.AddRange(pola.Tabele.Keys.OrderBy(x => x).ToArray<object>());
            // Texts are set before the TextChanged handlers are attached, so opening the dialog
            // keeps the record in _zapis exactly as stored instead of rebuilding it.
            _tabela.Text = e.Tabela;
            WypelnijKolumny();
            _nazwa.Text = e.NazwaPola;
            _tabela.TextChanged += delegate { WypelnijKolumny(); Zloz(); };
        }
        else if (_zNazwa)
        {
            // Nazwa zmiennej lub pola firmy stoi w pierwszym polu wyboru, drugie jest zbędne
            _tabela.Items.AddRange((e.Rodzaj == RodzajElementu.Zmienna ? pola.Zmienne : pola.DaneFirmy).Distinct().OrderBy(x => x).ToArray<object>());
            // For a record such as "{nazwa|10}" the name is the first part and the parameters
            // start at index 1.
            _tabela.Text = cz[0];
            _tabela.TextChanged += delegate { Zloz(); };
        }
        _parametry.Text = string.Join("|", cz.Skip(odParametrow));
        _nazwa.TextChanged += delegate { Zloz(); };
        _parametry.TextChanged += delegate { Zloz(); };

        lblTabela.Visible = _tabela.Visible = _zTabela || _zNazwa;
        lblKolumna.Visible = _nazwa.Visible = _zTabela;
        // For Akumulacja and Grupa the parameters box is hidden, but any parameters read from the
        // record stay in it and Zloz still appends them.
        lblParametry.Visible = _parametry.Visible = _zTabela && e.Rodzaj == RodzajElementu.Pole || _zNazwa;

        var btOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(292, 212), Width = 75 };
        var btAnuluj = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(373, 212), Width = 75 };
        AcceptButton = btOk;
        CancelButton = btAnuluj;
        Controls.AddRange(new Control[] { lblOpis, lblTabela, _tabela, lblKolumna, _nazwa, lblParametry, _parametry, lblZapis, _zapis, btOk, btAnuluj });
    }

    /// <summary>Nowy zapis elementu we wzorze (jedna linia).</summary>
    public string Zrodlo => _zapis.Text.Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// Replaces the column list with the sorted columns of the chosen table. A table name not in
    /// Tabele leaves the list empty.
    /// </summary>
    private void WypelnijKolumny()
    {
        _nazwa.Items.Clear();
        if (_pola.Tabele.TryGetValue(_tabela.Text, out var kolumny))
            _nazwa.Items.AddRange(kolumny.OrderBy(x => x).ToArray<object>());
    }

    /// <summary>
    /// Builds "[" + optional prefix| + table|column + optional |parameters + "]", or "{" + name +
    /// optional |parameters + "}". It does nothing for kinds without fields, so hand edits there
    /// stay; for other kinds any field change overwrites hand edits in _zapis.
    /// </summary>
    private void Zloz()
    {
        string parametry = _parametry.Text.Trim().Length > 0 ? "|" + _parametry.Text.Trim() : "";
        if (_zTabela)
            _zapis.Text = "[" + (_prefiks.Length > 0 ? _prefiks + "|" : "") + _tabela.Text.Trim() + "|" + _nazwa.Text.Trim() + parametry + "]";
        else if (_zNazwa)
            _zapis.Text = "{" + _tabela.Text.Trim() + parametry + "}";
    }
}
