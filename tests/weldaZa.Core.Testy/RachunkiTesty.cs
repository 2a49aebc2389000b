/*
 * Covers three parts of billing. The first part formats document numbers from a pattern. The
 * second merges bill lines and rounds the discounted price. The third issues a full bill over a
 * throwaway test database. The first two tests call static helpers and need no database. The third
 * builds a Kontekst over BazaTestowa, queues a room service and issues a receipt for it. It then
 * checks the stored document row, the turnover entry, the pending-service list, the cash document
 * and the cash balance, and finally checks how a manually entered number affects numbering.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>Numeracja dokumentów, wartości pozycji rachunku i wystawienie rachunku za usługi pokoju.</summary>
public class RachunkiTesty
{
    [Fact]
    public void FormatujNumer_WstawiaKodyWzoru()
    {
        var d = new DateTime(2026, 3, 5);
        // #N inserts the running number, #M the zero-padded month of the date and #R its
        // four-digit year. The symbol argument does not appear in this pattern.
        Assert.Equal("12/03/2026", RachunkiRepo.FormatujNumer("#N/#M/#R", 12, "FV", d));
        // #D gives the zero-padded day (05) and #r the two-digit year, so this pattern yields
        // day.year and not month.year.
        Assert.Equal("FV-05.26-7", RachunkiRepo.FormatujNumer("FV-#D.#r-#N", 7, "FV", d));
        // '#' obejmuje jeden znak; nieznany kod zostaje jako zwykły znak
        Assert.Equal("7N/X", RachunkiRepo.FormatujNumer("#NN/#X", 7, "FV", d));
        // pusty wzór: numer/symbol – tak jak w ostrzeżeniu o zajętym numerze
        Assert.Equal("7/PA", RachunkiRepo.FormatujNumer("", 7, "PA", d));
    }

    private static PozycjaRachunku Poz(decimal ilosc, decimal cena, decimal upust, long oczekujaca) => new()
    {
        IndTyp = "MINIBAR", Nazwa = "Minibar", Ilosc = ilosc, Cena = cena, Upust = upust, Vat = "B",
        Oczekujace = [oczekujaca],
    };

    [Fact]
    public void Zsumuj_LaczyTakiePozycjeAWartoscLiczyZCenyPoUpuscie()
    {
        // The first two lines match on type, name, price, discount and VAT, so they are merged
        // into one line. The third differs only by having no discount, so it stays separate, which
        // leaves two lines.
        var pozycje = Rachunki.Zsumuj([Poz(1, 10.05m, 5, 1), Poz(2, 10.05m, 5, 2), Poz(1, 10.05m, 0, 3)]);

        Assert.Equal(2, pozycje.Count);
        PozycjaRachunku razem = pozycje[0];
        Assert.Equal(3, razem.Ilosc);
        // The merged line keeps the pending-service ids of both source lines, in input order.
        Assert.Equal([1L, 2L], razem.Oczekujace);
        // 10,05 − 5% = 9,5475 → 9,55; × 3 = 28,65
        Assert.Equal(28.65m, razem.Wartosc);
        Assert.Equal(10.05m, pozycje[1].Wartosc);

        // Kwota sums the line values (28.65 + 10.05 = 38.70) and Zaplacono sums the payments (20 +
        // 18.70 = 38.70).
        var rachunek = new Rachunek { Pozycje = pozycje, Platnosci = [new Platnosc { Forma = "G", Kwota = 20 }, new Platnosc { Forma = "K", Kwota = 18.70m }] };
        Assert.Equal(38.70m, rachunek.Kwota);
        Assert.Equal(38.70m, rachunek.Zaplacono);
    }

    [Fact]
    public void Wystaw_RachunekZaUslugiPokoju_NumerPozycjeUslugiIWplata()
    {
        using var b = new BazaTestowa();
        var k = new Kontekst(b.Baza);
        k.UslugiOczekujace.Dopisz(new UslugaOczekujaca { PokojId = 3, UslugaId = 1, Nazwa = "Dostawka", Ilosc = 2, Cena = 150 });
        Gosc platnik = k.Goscie.Pobierz(1)!;
        RodzajDokumentu pa = k.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == "PA");
        var r = new Rachunek
        {
            PlatnikId = platnik.Id, Rodzaj = pa, Pozycje = k.Rachunki.PozycjeZaUslugi(platnik, false, pokojId: 3),
            Platnosci = [new Platnosc { Forma = "G", Kwota = 300 }],
        };

        (long id, string numer) = k.Rachunki.Wystaw(r);

        // The first PA document in a fresh test database gets number 1.
        Assert.Equal("1/PA", numer);
        DataRow d = b.Baza.Zapytanie("SELECT * FROM dokument WHERE id=@id", new { id }).Rows[0];
        // The amount, the payment and brb all equal the 2 × 150 service value, so the single cash
        // payment of 300 covers the bill exactly.
        Assert.Equal((300m, 300m, 300m), (d.Dec("kwota"), d.Dec("zaplata"), d.Dec("brb")));
        Assert.Equal("Dostawka", b.Baza.Zapytanie("SELECT usluga FROM obroty WHERE idd=@id", new { id }).Rows[0].Str("usluga"));
        Assert.Empty(k.UslugiOczekujace.Lista(3));
        // The cash payment produced one cash document numbered "KP     1", and the cash balance
        // rises by the same 300.
        Assert.Equal("KP     1", k.Kasa.DokumentyKasoweDoDokumentu(id).Rows[0].Str("nr"));
        Assert.Equal(300m, k.Kasa.StanKasy());

        // numer wpisany ręcznie bez zapamiętania nie zmienia numeracji
        r.NumerReczny = 5;
        Assert.Equal("5/PA", k.Rachunki.Wystaw(r).numer);
        // The document kinds are reloaded here because pa still holds the counter that was read
        // before either issue.
        Assert.Equal(1, k.Rachunki.Repo.RodzajeDokumentow().Single(x => x.Id == pa.Id).Numer);
    }
}
