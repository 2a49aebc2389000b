/*
 * Shows text read-only in a monospaced box, with buttons to close it and copy all of it to the
 * clipboard. Passing a file name switches off word wrap and adds a save button.
 */
namespace beldaLor.Formy;

using beldaLor.Wspolne;

/// <summary>Okienko z podglądem tekstu.</summary>
internal sealed class FormTekstKsef : Form
{
    public FormTekstKsef(string tytul, string tekst, Color kolor, string? plik = null, string? zawartoscPliku = null)
    {
        Ui.UstawFormularz(this, tytul, new Size(820, 560), dialog: true);
        var pole = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = plik == null,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f),
            Text = tekst.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            BackColor = Color.White, ForeColor = kolor
        };
        Controls.Add(pole);
        var przyciski = new List<Control>
        {
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.Przycisk("Kopiuj", (_, _) => Clipboard.SetText(pole.Text), 80)
        };
        if (plik != null)
            przyciski.Add(Ui.PrzyciskGlowny("Zapisz do pliku…", (_, _) =>
            {
                using var d = new SaveFileDialog { FileName = plik, Filter = "XML (*.xml)|*.xml|Wszystkie pliki (*.*)|*.*" };
                if (d.ShowDialog(this) == DialogResult.OK)
                    Ui.Bezpiecznie(this, () => System.IO.File.WriteAllText(d.FileName, zawartoscPliku ?? tekst, new System.Text.UTF8Encoding(false)), "Zapis pliku");
            }, 130));
        Controls.Add(Ui.PasekPrzyciskow(przyciski.ToArray()));
    }
}
