/*
 * Asks twice for an employee password or card code in masked boxes. Both entries pass through
 * Karta before they are compared, so a swiped card and a typed number can match. OK accepts only a
 * non-empty value that is equal in both boxes, stores it in Haslo and closes with an OK result.
 */
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Hasło/karta pracownika — wpisywane dwukrotnie kontrolnie.</summary>
public sealed class FormHasloPracownika : Form
{
    private readonly TextBox _h1, _h2;

    public string Haslo { get; private set; } = "";

    public FormHasloPracownika(string pracownik)
    {
        Ui.UstawFormularz(this, "Hasło – " + pracownik, new Size(380, 170), true);
        _h1 = new TextBox { UseSystemPasswordChar = true, MaxLength = 40 };
        _h2 = new TextBox { UseSystemPasswordChar = true, MaxLength = 40 };
        var fp = new FormularzPol();
        fp.Dodaj("Hasło lub karta", _h1);
        fp.Dodaj("Powtórz", _h2);
        fp.Zakoncz();
        var ok = Ui.PrzyciskGlowny("OK", OkClick);
        var anuluj = Ui.Przycisk("Anuluj", AnulujClick);
        Controls.Add(fp.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
        // Enter runs OkClick and Escape runs the cancel handler.
        AcceptButton = ok;
        CancelButton = anuluj;
    }

    /// <summary>Odczyt karty (zaczyna się od %, numer do znaku ?); zwykłe hasło — jak jest.</summary>
    private static string Karta(string s)
    {
        s = s.Trim();
        // Plain passwords come back only trimmed.
        if (!s.StartsWith('%')) return s;
        var k = s.IndexOf('?');
        // Index 0 is '%', so a found '?' is always at 1 or later, and -1 (not found) takes the
        // second branch. For example, "%12345?" gives k = 6 and then "12345", while "%123" gives
        // "123".
        return (k > 0 ? s.Substring(1, k - 1) : s.Substring(1)).Trim();
    }

    private void OkClick(object? sender, EventArgs e)
    {
        var h1 = Karta(_h1.Text);
        // The value is checked after Karta, so "%?" also counts as empty.
        if (h1.Length == 0) { Ui.Uwaga(this, "Wpisz hasło.", "beldaLor"); return; }
        if (h1 != Karta(_h2.Text)) { Ui.Uwaga(this, "Hasła się różnią.", "beldaLor"); return; }
        Haslo = h1;
        DialogResult = DialogResult.OK;
    }

    private void AnulujClick(object? sender, EventArgs e) => Close();
}
