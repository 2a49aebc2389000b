/*
 * Asks a yes/no question on a borderless, maximized touch screen, and Zapytaj returns true only
 * when the Yes button is pressed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace beldaLor.Sala;

/// <summary>Duże pytanie tak/nie na dotyk (pełny ekran).</summary>
public sealed class FormPotwierdz : Form
{
    public FormPotwierdz(string tak, string nie)
    {
        // Sized to the primary screen's working area, or 1024×768 when no primary screen is
        // reported.
        Dotyk.Ustaw(this, "Potwierdzenie", Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(1024, 768));
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        var siatka = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        siatka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        siatka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var bt = Dotyk.Przycisk(tak, (_, _) => { DialogResult = DialogResult.Yes; Close(); }, Color.Firebrick);
        var bn = Dotyk.Przycisk(nie, (_, _) => { DialogResult = DialogResult.No; Close(); }, Color.SeaGreen);
        bt.Font = bn.Font = new Font("Segoe UI", 28);
        siatka.Controls.Add(bt, 0, 0);
        siatka.Controls.Add(bn, 1, 0);
        Controls.Add(siatka);
        // With no cancel button, Esc does not answer the question; closing by other means gives
        // Cancel, which Zapytaj treats as no.
        CancelButton = null;
    }

    public static bool Zapytaj(IWin32Window w, string tak, string nie)
    {
        using var f = new FormPotwierdz(tak, nie);
        return f.ShowDialog(w) == DialogResult.Yes;
    }
}
