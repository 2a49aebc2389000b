/*
 * Asks for a password in a small modal dialog. Returns true only when OK is chosen and the trimmed
 * entry equals the required text. A wrong entry shows a warning, while Cancel or closing the
 * window returns false silently.
 */
namespace beldaLor.Formy;

using System;
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Wspolne;

/// <summary>Okno sprawdzenia hasła.</summary>
internal static class Haslo
{
  public static bool Sprawdz(IWin32Window w, string wymagane, string tytul)
  {
    using var f = new Form();
    Ui.UstawFormularz(f, tytul, new Size(340, 130));
    var pole = new TextBox { UseSystemPasswordChar = true, Width = 200, Location = new Point(110, 18) };
    f.Controls.Add(new Label { Text = "Hasło:", AutoSize = true, Location = new Point(16, 22) });
    f.Controls.Add(pole);
    var ok = Ui.PrzyciskGlowny("OK", (_, _) => f.DialogResult = DialogResult.OK);
    f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close()), ok));
    f.AcceptButton = ok;
    if (f.ShowDialog(w) != DialogResult.OK) return false;
    if (pole.Text.Trim() == wymagane) return true;
    Ui.Uwaga(w, "Złe hasło.", tytul);
    return false;
  }
}
