/*
 * Shows a list of text lines in a read-only monospaced view with a Zamknij button, and
 * PokazZDrukiem adds a Drukuj button that prints the same lines and closes the view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Podgląd bonu z możliwością wydruku.</summary>
public sealed class FormPodgladBonu : Form
{
    public FormPodgladBonu(string tytul, IEnumerable<string> linie)
    {
        Dotyk.Ustaw(this, tytul, new Size(460, 640));
        var podglad = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                    Dock = DockStyle.Fill, Font = new Font("Consolas", 11),
                                    Text = string.Join(Environment.NewLine, linie), BackColor = Color.White };
        Controls.Add(podglad);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100)));
    }

    /// <summary>Pokazuje podgląd z przyciskiem „Drukuj”.</summary>
    public static void PokazZDrukiem(IWin32Window w, string tytul, IReadOnlyList<string> linie)
    {
        using var f = new FormPodgladBonu(tytul, linie);
        var drukuj = Ui.Przycisk("Drukuj", (_, _) => { Ui.Bezpiecznie(f, () => BonyKuchenne.Graficznie("", linie, tytul), "Wydruk"); f.Close(); }, 100);
        // Relies on the button bar being the form's first FlowLayoutPanel; First throws if it is
        // not one.
        f.Controls.OfType<FlowLayoutPanel>().First().Controls.Add(drukuj);
        f.ShowDialog(w);
    }
}
