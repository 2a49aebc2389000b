/*
 * Builds a dialog with one bold label and one editable text box for each entry that
 * k.Parametry.NazwyGrupFaktur returns, the label showing the entry's character and the box its
 * current name. On Zapisz, the box texts are gathered by group number and handed to
 * ZapiszNazwyGrupFaktur inside Ui.Bezpiecznie. The dialog closes with OK only when that call
 * returns true.
 */
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Nazwy pozycji na fakturach wg 4. znaku nazwy grupy towarowej.
/// </summary>
public sealed class FormNazwyGrup : Form
{
    public FormNazwyGrup(Kontekst k)
    {
        Ui.UstawFormularz(this, "Nazwy pozycji faktur wg 4. znaku grupy", new Size(860, 330), dialog: true);
        // Each entry adds a label and then a box, so eight columns lay out four entries per row.
        var tab = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Padding = new Padding(10), AutoScroll = true };
        // Keyed by the group number; if a code repeats, the later text box is the one saved.
        var pola = new Dictionary<int, TextBox>();
        foreach (var (grupa, znak, nazwa) in k.Parametry.NazwyGrupFaktur())
        {
            tab.Controls.Add(new Label
                { Text = znak, AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(0, 5, 0, 0) });
            var pole = new TextBox { Text = nazwa, Width = 170, MaxLength = 30 };
            pola[grupa] = pole;
            tab.Controls.Add(pole);
        }
        var zapis = Ui.PrzyciskGlowny("Zapisz", (_, _) =>
        {
            if (Ui.Bezpiecznie(this, () => k.Parametry.ZapiszNazwyGrupFaktur(pola.ToDictionary(p => p.Key, p => p.Value.Text)),
                    "Zapis nazw grup"))
                DialogResult = DialogResult.OK;
        });
        Controls.Add(tab);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close()), zapis));
    }
}
