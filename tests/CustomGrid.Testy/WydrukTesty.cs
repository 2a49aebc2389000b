using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CustomGrid.Testy;

public class WydrukTesty
{
    static IEnumerable<Button> Przyciski(Control c) => c.Controls.Cast<Control>().SelectMany(k => (k is Button b ? new[] { b } : new Button[0]).Concat(Przyciski(k)));

    /// <summary>Użytkownik daje OK w oknie drukowania; z podglądu bierzemy pierwszą stronę (strony trzyma pole
    /// PrintPreviewControl z Mono), okna błędu zamykamy i liczymy.</summary>
    static (int? stron, Bitmap? strona, int bledow) Podglad(CustomDataGridView g)
    {
        using var f = new Form { Width = 800, Height = 400 };
        g.Dock = DockStyle.Fill;
        f.Controls.Add(g);
        f.Show();
        Application.DoEvents();

        int? stron = null;
        Bitmap? strona = null;
        int bledow = 0;
        using (var uzytkownik = new System.Windows.Forms.Timer { Interval = 200 })
        {
            uzytkownik.Tick += (_, _) =>
            {
                foreach (var o in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (o is PrintPreviewDialog podglad)
                    {
                        var strony = (PreviewPageInfo[]?)typeof(PrintPreviewControl).GetField("page_infos", BindingFlags.NonPublic | BindingFlags.Instance)!
                            .GetValue(podglad.Controls.OfType<PrintPreviewControl>().Single());
                        if (strony == null) continue;
                        stron = strony.Length;
                        if (strony.Length > 0) strona = new Bitmap(strony[0].Image);
                        podglad.Close();
                    }
                    else if (o.Text == "Print") Przyciski(o).Single(b => b.Text == "OK").PerformClick();
                    else if (o.Text == "Error") { bledow++; o.Close(); }
                }
            };
            uzytkownik.Start();
            g.Drukuj();
        }
        return (stron, strona, bledow);
    }

    [Fact]
    public void Drukuj_po_OK_pokazuje_podglad_z_tytulem_i_naglowkami()
    {
        var g = EksportExcelTesty.Tabela(EksportExcelTesty.Dane());
        g.PrintHeader = "Towary";
        var (stron, strona, _) = Podglad(g);

        // bez poprawki strona szła na drukarkę, a podgląd miał 0 stron
        Assert.Equal(1, stron);
        // nagłówek tabeli to szary pas w ramce; nad ramką tytuł, w pasie (poza pionowymi liniami) napisy kolumn
        bool Ciemny(int x, int y) { var c = strona!.GetPixel(x, y); return c.R < 128 && c.G < 128 && c.B < 128; }
        var pas = Enumerable.Range(0, strona!.Height)
            .Where(y => Enumerable.Range(0, strona.Width).Count(x => strona.GetPixel(x, y).ToArgb() == Color.LightGray.ToArgb()) > strona.Width / 2).ToList();
        Assert.NotEmpty(pas);
        Assert.Contains(Enumerable.Range(0, pas[0] - 1), y => Enumerable.Range(0, strona.Width).Any(x => Ciemny(x, y)));
        Assert.Contains(Enumerable.Range(0, strona.Width).Where(x => !pas.All(y => Ciemny(x, y))), x => pas.Any(y => Ciemny(x, y)));

        // z podsumą, ukrytą kolumną id i wierszem do dopisywania: wydruk kończy się wierszem sum, bez okna błędu
        g = EksportExcelTesty.Tabela(EksportExcelTesty.Dane());
        g.ReadOnly = false;
        g.AllowUserToAddRows = true;
        g.WydrukPodsuma = true;
        var (stronZSuma, _, bledow) = Podglad(g);
        Assert.Equal(0, bledow);
        Assert.Equal(1, stronZSuma);
    }
}
