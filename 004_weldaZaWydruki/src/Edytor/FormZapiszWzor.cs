/*
 * Save-as dialog that only collects choices: the file name, the program or local folder, and
 * whether to back up an existing file. After OK the caller reads Nazwa, DoKataloguProgramu and
 * KopiaZapasowa and does the saving itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor;

/// <summary>Okno "Zapisz jako": nazwa pliku wzoru, katalog (programu lub lokalny), kopia zapasowa.</summary>
[DesignerCategory("Code")]
public class FormZapiszWzor : Form
{
    private readonly TextBox _nazwa = new TextBox();
    private readonly RadioButton _doProgramu = new RadioButton();
    private readonly RadioButton _lokalnie = new RadioButton();
    private readonly CheckBox _kopia = new CheckBox();

    public FormZapiszWzor(string nazwa, bool doProgramu)
    {
        Text = "Zapisz wzór";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 190);

        var lblNazwa = new Label { Text = "Nazwa pliku wzoru:", Location = new Point(12, 12), AutoSize = true };
        _nazwa.Location = new Point(12, 30); _nazwa.Width = 416; _nazwa.Text = nazwa;
        _doProgramu.Text = "w katalogu programu (" + UstawieniaWydrukow.KatalogProgramu + ")";
        // Both radio buttons sit directly on the form, so checking one clears the other; the
        // doProgramu argument picks which starts checked.
        _doProgramu.Location = new Point(12, 62); _doProgramu.Width = 416; _doProgramu.Checked = doProgramu;
        _lokalnie.Text = "w katalogu lokalnym (" + UstawieniaWydrukow.KatalogLokalny + ")";
        _lokalnie.Location = new Point(12, 86); _lokalnie.Width = 416; _lokalnie.Checked = !doProgramu;
        _kopia.Text = "kopia zapasowa istniejącego pliku (.bak)";
        _kopia.Location = new Point(12, 116); _kopia.Width = 416; _kopia.Checked = true;

        var btOk = new Button { Text = "Zapisz", DialogResult = DialogResult.OK, Location = new Point(272, 152), Width = 75 };
        var btAnuluj = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(353, 152), Width = 75 };
        AcceptButton = btOk;
        CancelButton = btAnuluj;
        Controls.AddRange(new Control[] { lblNazwa, _nazwa, _doProgramu, _lokalnie, _kopia, btOk, btAnuluj });
    }

    /// <summary>Nazwa pliku; bez rozszerzenia dostaje ".wzr", żeby wzór był widoczny na liście edytora.</summary>
    public string Nazwa
    {
        get
        {
            string n = _nazwa.Text.Trim();
            // Example: "faktura" and "faktura.txt" become "faktura.wzr" and "faktura.txt.wzr",
            // while "faktura.WZR" stays as typed because the check ignores case. An empty name
            // gives ".wzr".
            return string.Equals(Path.GetExtension(n), ".wzr", StringComparison.OrdinalIgnoreCase) ? n : n + ".wzr";
        }
    }

    public bool DoKataloguProgramu => _doProgramu.Checked;
    public bool KopiaZapasowa => _kopia.Checked;
}
