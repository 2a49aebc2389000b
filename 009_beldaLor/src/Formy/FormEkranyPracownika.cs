/*
 * Builds a dialog for choosing which table-room screens and dish screens an employee can use. Each
 * list entry's 1-based Nr points at a character in the matching permission string, and a '1' there
 * pre-checks the entry. Clicking Zapisz rebuilds both strings from the check boxes, stores them in
 * Stoliki and Potrawy and closes with OK. The two lists are handled independently, each with its
 * own entries and string.
 */
using beldaLor.Wspolne;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Formy;

/// <summary>Dostępne ekrany dla pracownika: stoliki i potrawy.</summary>
public sealed class FormEkranyPracownika : Form
{
    /// <summary>
    /// Stays "" unless Zapisz was clicked, so callers should read it only after an OK result.
    /// </summary>
    public string Stoliki { get; private set; } = "";
    public string Potrawy { get; private set; } = "";

    public FormEkranyPracownika(string pracownik, List<(int Nr, string Opis)> stoliki, string? permStoliki,
        List<(int Nr, string Opis)> potrawy, string? permPotrawy)
    {
        Ui.UstawFormularz(this, $"Dostępne ekrany – {pracownik}", new Size(640, 520), true);
        var lStoly = Lista(stoliki, permStoliki ?? "");
        var lPotrawy = Lista(potrawy, permPotrawy ?? "");

        var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlp.Controls.Add(new Label { Text = "Ekrany stolików (sale)", AutoSize = true, Font = Ui.CzcionkaPogrubiona }, 0, 0);
        tlp.Controls.Add(new Label { Text = "Ekrany potraw", AutoSize = true, Font = Ui.CzcionkaPogrubiona }, 1, 0);
        tlp.Controls.Add(lStoly, 0, 1);
        tlp.Controls.Add(lPotrawy, 1, 1);

        var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) =>
        {
            // Rebuilds from the string passed in, not from an earlier result; a null string counts
            // as "".
            Stoliki = Wynik(lStoly, stoliki, permStoliki ?? "");
            Potrawy = Wynik(lPotrawy, potrawy, permPotrawy ?? "");
            DialogResult = DialogResult.OK;
        }, 110);

        Controls.Add(tlp);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close(), 100), zapisz));
    }

    internal static CheckedListBox Lista(List<(int Nr, string Opis)> e, string perm)
    {
        var l = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        // Items are added in list order, which Wynik relies on. For example, with perm "0110", Nr
        // 3 reads perm[2] == '1' and is checked, while Nr 5 is past the end and starts unchecked.
        foreach (var (nr, opis) in e)
            l.Items.Add(opis, perm.Length >= nr && perm[nr - 1] == '1');
        return l;
    }

    internal static string Wynik(CheckedListBox l, List<(int Nr, string Opis)> e, string perm)
    {
        // Trimming first means trailing spaces in the stored string are not carried into the
        // result.
        var s = (perm ?? "").TrimEnd();
        for (int i = 0; i < e.Count; i++)
            s = ParametryRepo.UstawZnak(s, e[i].Nr, l.GetItemChecked(i));
        return s;
    }
}
