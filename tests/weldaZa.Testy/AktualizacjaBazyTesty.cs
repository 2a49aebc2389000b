/*
 * Starts the program's database structure check against a test database from which one column has
 * been dropped, and answers the modal update window from a timer. The window must list exactly one
 * change, and pressing its continue button must let the start-up go on.
 */
using System.Windows.Forms;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Testy;
using weldaZa.Formy;
using Xunit;

namespace weldaZa.Testy;

/// <summary>Kontrola struktury przy starcie: baza bez kolumny pokazuje okno aktualizacji, „Kontynuuj” pozwala pracować dalej.</summary>
public sealed class AktualizacjaBazyTesty(BazaTestowa b) : IClassFixture<BazaTestowa>
{
    [Fact]
    public void PrzyStarcie_BrakKolumny_OknoZeZmianaIKontynuacja()
    {
        b.Baza.Wykonaj("ALTER TABLE dokument DROP COLUMN statpdf");
        var zmian = -1;
        using var zegar = new System.Windows.Forms.Timer { Interval = 200 };
        // PrzyStarcie blocks in a modal window, so a timer that ticks inside that window's message
        // loop is the only way to read and close it.
        zegar.Tick += (_, _) =>
        {
            // okno modalne: odczyt listy zmian i „Kontynuuj”
            var okno = Application.OpenForms.OfType<FormAktualizacjaBazy>().FirstOrDefault();
            if (okno == null) return;
            // Stopping first keeps the continue button from being clicked a second time on a later
            // tick.
            zegar.Stop();
            zmian = StartProgramuTesty.Kontrolki<ListBox>(okno).Single().Items.Count;
            StartProgramuTesty.Kontrolki<Button>(okno).First(p => p.Text == "Kontynuuj").PerformClick();
        };
        zegar.Start();

        var dalej = FormAktualizacjaBazy.PrzyStarcie(b.Baza, new IniFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini")));

        // zmian starts at −1, so if the window never showed up this check fails.
        Assert.Equal(1, zmian);
        Assert.True(dalej);
    }
}
