/*
 * Runs one table order through the dish rule and kitchen printing on a fresh test database.
 * Bony.Drukuj is called with callbacks that throw, decline or collect the printed lines. The
 * callback's result decides whether a position counts as printed, and so whether it still waits
 * for a ticket.
 */
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Zamówienie przy stoliku: potrawa z klawisza ekranu potraw i bon kuchni.</summary>
public class SalaTesty
{
    [Fact]
    public void Zamowienie_PotrawaZKlawisza_BonKuchni()
    {
        using var b = BazaTestowa.Nowa("bon");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        var prac = new Pracownik { Id = 1, Nazwisko = "Admin" };
        // Takes the first dish key on screen 01 that has a price, so Ustal needs no further data.
        var kl = k.Sala.Klawisze(TrybEkranu.Potrawy, "01").First(x => x.Typ == "P" && x.Cena > 0);
        long id = k.Sala.NoweZamowienie("1", prac.Id, "0", 2);
        var zam = k.Sala.Pobierz(id)!;

        // potrawa jak z ekranu stolików: reguła potraw, potem pozycja zamówienia
        var d = RegulyPotrawy.Ustal(k.Sala.Potrawa(kl.Indeks), new ZadaniePotrawy { Indeks = kl.Indeks, Idt = kl.Idt, NazwaKlawisza = kl.Nazwa, Ilosc = 2, Kolejnosc = 1 },
            zam, prac, 0, "");
        Assert.Equal((BrakDanychPotrawy.Brak, kl.Cena), (d.Wymaga, d.Cena));
        k.Sala.DodajPozycje(id, d.Indeks, d.Idt, d.Nazwa, d.Ilosc, d.Cena, d.Magazyn, d.Opis, 1);

        // A local wrapper that fixes station 1 and both formatting flags as false, so only the
        // print callback varies between calls.
        WynikBonow Drukuj(Func<DrukarkaBonowDane, IReadOnlyList<string>, string, bool> druk)
            => k.Bony.Drukuj(zam, prac, 1, k.Parametry.NazwyDan(), false, false, druk);

        // błąd drukarki i wydruk pominięty: pozycja zostaje do wydruku
        var w = Drukuj((_, _, _) => throw new InvalidOperationException("brak papieru"));
        Assert.Equal((false, 0), (w.Ok, w.Wydrukowane));
        Assert.Contains("brak papieru", Assert.Single(w.Bledy));
        // Returning false skips printing without an error, and the position stays pending.
        w = Drukuj((_, _, _) => false);
        Assert.Equal((true, 0, 1), (w.Ok, w.Wydrukowane, w.Oczekujace));

        var bony = new List<IReadOnlyList<string>>();
        w = Drukuj((_, linie, _) => { bony.Add(linie); return true; });
        Assert.Equal((true, 1, 0), (w.Ok, w.Wydrukowane, w.Oczekujace));
        // The item line is the name cut to 29 characters, a colon, then the quantity right
        // aligned.
        Assert.Contains(Assert.Single(bony), l => l.StartsWith(TrescBonu.Utnij(d.Nazwa, 29) + ":      2.00"));
        Assert.Contains(Assert.Single(bony), l => l.StartsWith("Stolik:1"));

        // wydrukowana pozycja nie trafia na następny bon
        Assert.Empty(k.Sala.DoWydruku(id));
        Assert.Equal(0, Drukuj((_, _, _) => true).Wydrukowane);
    }
}
