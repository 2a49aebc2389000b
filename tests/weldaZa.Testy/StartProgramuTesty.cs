/*
 * Runs the program's startup path against the shared test database. It saves a room numbered 101
 * and one reservation for today. It then logs in by filling the last text box of the login form
 * and clicking its accept button, opens the main window, and reaches the schedule through the
 * Recepcja menu. The test expects the schedule control to start two days before today and to count
 * exactly the saved reservation.
 */
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Testy;
using weldaZa.Formy;
using weldaZa.Kontrolki;
using Xunit;

namespace weldaZa.Testy;

/// <summary>Start programu na nowej bazie: logowanie, okno główne z menu i kafelkami, grafik (kod 101).</summary>
public sealed class StartProgramuTesty(BazaTestowa b) : IClassFixture<BazaTestowa>
{
    [Fact]
    public void Logowanie_OknoGlowne_GrafikPokazujeRezerwacje()
    {
        var k = new Kontekst(b.Baza);
        var pokojId = k.Pokoje.Zapisz(new Pokoj { Numer = "101", Typ = "2" });
        var zapis = k.Recepcja.Zapisz(new Rezerwacja { PokojId = pokojId, GoscId = 1, PlatnikId = 1, Data = DateTime.Today, IloscDni = 2 }, "R");
        // The save result's message is used as the failure text, so a rejected reservation shows
        // why.
        Assert.True(zapis.Ok, zapis.Komunikat);

        // logowanie tak jak w Program.Main: ostatni login podpowiedziany, hasło wpisane, „Zaloguj”
        var logowanie = new FormLogowanie(k, "admin");
        logowanie.Show();
        // Kontrolki walks controls depth-first, so the last TextBox found is the one taking the
        // password.
        Kontrolki<TextBox>(logowanie).Last().Text = "1234";
        ((Button)logowanie.AcceptButton).PerformClick();
        Assert.Equal(DialogResult.OK, logowanie.DialogResult);
        Assert.Equal("admin", logowanie.Uzytkownik?.Login);
        // The main window is built from the context, so the logged-in user must be set on it
        // first.
        k.Pracownik = logowanie.Uzytkownik;

        using var glowna = new FormGlowna(k);
        glowna.Show();
        var menu = glowna.MainMenuStrip.Items.OfType<ToolStripMenuItem>().ToList();
        Assert.Contains(menu, m => m.Text == "Recepcja");
        Assert.Contains(Kontrolki<Button>(glowna), p => p.Text.StartsWith("Grafik"));

        menu.First(m => m.Text == "Recepcja").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Grafik").PerformClick();
        // The schedule opens as a window owned by the main form; Single fails if there is none or
        // more than one.
        var grafik = glowna.OwnedForms.OfType<FormGrafik>().Single();
        var kontrolka = grafik.Controls.OfType<GrafikControl>().Single();
        Assert.Equal(DateTime.Today.AddDays(-2), kontrolka.Start);
        Assert.True(kontrolka.Koniec > kontrolka.Start);
        // jedyna rezerwacja wczytana przez grafik trafia do kontrolki
        Assert.Equal(1, kontrolka.IloscPasujacych);
        // The schedule is closed here, before the using declaration disposes the main window.
        grafik.Close();
    }

    /// <summary>Kontrolki danego typu w oknie, w kolejności dodawania.</summary>
    internal static IEnumerable<T> Kontrolki<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(x => (x is T t ? [t] : Enumerable.Empty<T>()).Concat(Kontrolki<T>(x)));
}
