/*
 * Shows a text in a resizable, read-only, monospaced box without wrapping, with one button that
 * closes the window.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor;

/// <summary>Podgląd tekstu tylko do odczytu (wynik ostatniego wydruku, wzór jako kod C#).</summary>
[DesignerCategory("Code")]
public class FormTekstWzoru : Form
{
    public FormTekstWzoru(string tytul, string tekst)
    {
        Text = tytul;
        Size = new Size(900, 650);
        StartPosition = FormStartPosition.CenterParent;
        var pole = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, Font = new Font("Courier New", 9.75f), Text = tekst
        };
        var btZamknij = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
        CancelButton = btZamknij;
        // The box is added before the button because docking is laid out from the last added
        // control, so the button takes the bottom edge and the box fills the rest.
        Controls.Add(pole);
        Controls.Add(btZamknij);
    }
}
