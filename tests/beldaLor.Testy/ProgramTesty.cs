using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Core.Testy;
using beldaLor.Formy;
using beldaLor.Sala;
using Xunit;
using static beldaLor.Testy.OknaTestu;

namespace beldaLor.Testy;

/// <summary>Start programu: logowanie hasłem, okno główne i okna, które z niego otwiera.</summary>
public class ProgramTesty
{
    [Fact]
    public void Logowanie_OknoGlowne_Stoliki_Rezerwacje_Parametry()
    {
        using var b = BazaTestowa.Nowa("prg");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());

        // hasło 1234 z klawiatury ekranowej i „Zaloguj”, jak przy starcie programu
        using (var log = new FormLogowanie(k, false))
        {
            log.Show();
            foreach (var c in "1234") Kliknij(log, c.ToString());
            Kliknij(log, "Zaloguj");
            Assert.Equal(DialogResult.OK, log.DialogResult);
            k.Pracownik = log.Pracownik;
        }
        Assert.Equal(1, k.IdPracownika);

        // okno główne buduje menu i pasek stanu w Load (zamknięcie pytałoby o koniec pracy)
        using (var glowna = new FormGlowna(k)) glowna.Show();

        // rezerwacja zapisana jak z okna rezerwacji stoi na grafiku dnia: 12:00–14:00 = cztery pół godziny
        var r = new Rezerwacja { Stolik = "2", Od = DateTime.Today.AddHours(12), Do = DateTime.Today.AddHours(14), Nazwisko = "Kowalski" };
        Assert.True(RezerwacjeUi.Zapisz(null!, k, r, k.IdPracownika));
        using (var rez = new FormRezerwacje(k, k.Pracownik))
        {
            rez.Show();
            var grafik = Wszystkie(rez).OfType<DataGridView>().Single();
            Assert.Equal(k.Rezerwacje.Stoliki().Count, grafik.Rows.Count);
            var wiersz = grafik.Rows.Cast<DataGridViewRow>().Single(w => (string)w.Tag == "2");
            Assert.Equal(4, wiersz.Cells.Cast<DataGridViewCell>().Count(c => (c.Tag as Rezerwacja)?.Id == r.Id));
        }

        using (var par = new FormParametry(k, 0, _ => null))
        {
            par.Show();
            Assert.Equal(k.Parametry.ParametryStanowiska(1), Wszystkie(par).OfType<TextBox>().First().Text);
        }

        using (var stoliki = new FormStoliki(k, k.Pracownik!))
        {
            stoliki.Show();
            // stoliki z bazy startowej widoczne na pierwszym ekranie sali
            Assert.Equal(k.Sala.Klawisze(TrybEkranu.Stoliki, "01").Count(x => x.JestStolikiem),
                Wszystkie(stoliki).OfType<KlawiszControl>().Count(x => x.Klawisz.JestStolikiem && x.Top >= 0 && x.Left >= 0));
        }
    }

    [Fact]
    public void Logowanie_BazaZmieniaPolaczenie()
    {
        using var b = BazaTestowa.Nowa("prb");
        using var log = new FormLogowanie(new Kontekst(b.Baza, new UstawieniaProgramu()), false);
        log.Show();
        Kliknij(log, "Baza…");
        // Program.Main zmienia połączenie i loguje ponownie tylko po Retry
        Assert.Equal((DialogResult.Retry, true), (log.DialogResult, log.ZmienPolaczenie));
    }
}
