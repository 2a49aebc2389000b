/*
 * Each test starts its own SerwerTestowy over a fresh database, using a distinct short prefix, and
 * drives it through KlientBeldaLor just as a phone would. The server is reached over HTTP for
 * requests and over UDP for discovery. Most tests start with a logged-in client, because their
 * calls need the session from Zaloguj. Disposal through await using stops the UDP loop and the web
 * application and removes the database.
 */
using System.Net;
using beldaLor.Core.Instalacja;
using beldaLor.Kontrakt;
using Xunit;

namespace beldaLor.Serwer.Testy;

/// <summary>Zadania serwera telefonów przez KlientBeldaLor, tak jak wywołuje je telefon i program.</summary>
public class SerwerTelefonowTesty
{
    [Fact]
    public async Task Ping_Wyszukiwanie_DolaczenieStanowiska()
    {
        await using var s = SerwerTestowy.Start("sp");
        Assert.Equal(SerwerTestowy.Restauracja, (await s.Klient.Ping()).Restauracja);

        // Discovery searches only the loopback address on the test's UDP port, so exactly one
        // reply is expected, and it must advertise the HTTP port.
        var w = Assert.Single(await WyszukiwanieSerwera.Szukaj(TimeSpan.FromSeconds(1.5), [IPAddress.Loopback], s.PortUdp));
        Assert.Equal(s.PortHttp, w.Port);
        Assert.Equal(SerwerTestowy.Restauracja, w.Restauracja);

        // kod z komputera głównego (Nadzór → Dodaj stanowisko); błędny kod – 403, poprawny działa raz
        var (kod, _) = new ParowanieStanowisk(s.K.Baza, s.K.Parametry).NowyKod();
        // A code that was never issued is refused with 403 Forbidden before the valid code is
        // used.
        var zly = await Assert.ThrowsAsync<BeldaLorException>(() => s.Klient.DolaczStanowisko("000000", "KOMP2"));
        Assert.Equal(HttpStatusCode.Forbidden, zly.Status);
        var odp = await s.Klient.DolaczStanowisko(kod, "KOMP2");
        // The joining workstation receives number 2 and, along with it, the database name and the
        // host it should connect to.
        Assert.Equal(2, odp.Stanowisko);
        Assert.Equal(s.Baza.Nazwa, odp.Baza);
        Assert.Equal("127.0.0.1", odp.Host);
        // The same code used a second time is refused again with 403, so a code works for only one
        // join.
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Assert.ThrowsAsync<BeldaLorException>(() => s.Klient.DolaczStanowisko(kod, "KOMP3"))).Status);
    }

    [Fact]
    public async Task Logowanie_Ekrany_Kategorie()
    {
        await using var s = SerwerTestowy.Start("sl");
        // A wrong password, and a protected call made before any login, both fail with an
        // exception whose WymagaLogowania flag is set.
        var zle = await Assert.ThrowsAsync<BeldaLorException>(() => s.Klient.Zaloguj("4321", "test"));
        Assert.True(zle.WymagaLogowania);
        Assert.True((await Assert.ThrowsAsync<BeldaLorException>(() => s.Klient.Kategorie())).WymagaLogowania);

        var log = await s.Klient.Zaloguj("1234", "test");
        Assert.Equal(1, log.Pracownik.Id);
        // A successful login returns employee 1 and a session token that is 48 characters long.
        Assert.Equal(48, log.Token.Length);

        var sala = await s.Klient.Ekran("S", "01");
        Assert.Equal(["1", "2", "3", "4"], sala.Klawisze.Select(k => k.Indeks).Order());
        var menu = await s.Klient.Ekran("P", "01");
        Assert.Contains(menu.Klawisze, k => k.Indeks == "000002" && k.Cena == 32m);
        Assert.Contains(await s.Klient.Kategorie(), k => k.Poziom == "01");
        Assert.Equal(4, (await s.Klient.Potrawy("01")).Count);
    }

    [Fact]
    public async Task Zamowienie_Pozycje_Rachunek_Bony_Kasowanie()
    {
        await using var s = await SerwerTestowy.StartZalogowany("sz");
        // potrawa bez ceny w słowniku („danie dnia”)
        s.K.Baza.Wykonaj("INSERT INTO slpotraw (id, ind_typ, nazw_mat, nazwa, grupa, vat, jm, cena, cena2, magazyn) " +
                         "VALUES (5, '000005', 'Danie dnia', 'Danie dnia', '2', 'B', 'szt', 0, 0, 'K')");

        var zam = await s.Klient.NoweZamowienie("2", 2);
        Assert.Equal("2", zam.Stolik);
        Assert.True((await s.Klient.DodajPozycje(zam.Id, new DodajPozycjeZadanie { Indeks = "000001" })).Dodano);
        Assert.True((await s.Klient.DodajPozycje(zam.Id, new DodajPozycjeZadanie { Indeks = "000003" })).Dodano);
        // bez ceny: telefon dopytuje o cenę, potem o opis; dopiero wtedy pozycja
        var d = new DodajPozycjeZadanie { Indeks = "000005" };
        // The dish is priced at 0 in slpotraw, so the server adds nothing and asks for a price.
        // The same request object is sent again with the price filled in, and the server then asks
        // for a description.
        Assert.Equal("cena", (await s.Klient.DodajPozycje(zam.Id, d)).Wymaga);
        d.Cena = 25m;
        Assert.Equal("opis", (await s.Klient.DodajPozycje(zam.Id, d)).Wymaga);
        d.Opis = "pierogi";
        zam = (await s.Klient.DodajPozycje(zam.Id, d)).Zamowienie!;
        // The asserted totals give soup 12 and coffee 9, so 12 + 9 + 25 = 46.
        Assert.Equal(46m, zam.Razem);

        var zupa = zam.Pozycje.Single(p => p.Indeks == "000001");
        var kawa = zam.Pozycje.Single(p => p.Indeks == "000003");
        zam = await s.Klient.ZmienPozycje(zam.Id, zupa.Id, new ZmianaPozycjiZadanie { Ilosc = 2, Kolejnosc = 1 });
        zam = await s.Klient.OpisPozycji(zam.Id, zupa.Id, "bez śmietany");
        zam = await s.Klient.Storno(zam.Id, kawa.Id);
        zam = await s.Klient.LiczbaOsob(zam.Id, 3);
        Assert.Equal(3, zam.Osob);
        zupa = zam.Pozycje.Single(p => p.Indeks == "000001");
        Assert.Equal((2m, 1, "bez śmietany"), (zupa.Ilosc, zupa.Kolejnosc, zupa.Opis));
        Assert.DoesNotContain(zam.Pozycje, p => p.Indeks == "000003");
        // Doubling the soup and cancelling the coffee gives 2 × 12 + 25 = 49.
        Assert.Equal(49m, zam.Razem);

        var rach = await s.Klient.RachunekProbny(zam.Id);
        Assert.Contains(rach.Linie, l => l.Contains("Pomidorowa") || l.Contains("Zupa pomidorowa"));
        Assert.Contains(rach.Linie, l => l.Contains("49"));

        // bony: jeden bon kuchni (obie pozycje z magazynu K) na drukarce stanowiska; zamknięcie nie drukuje drugi raz
        var bony = await s.Klient.WyslijBony(zam.Id);
        Assert.True(bony.Ok, bony.Komunikat);
        // The kitchen ticket is captured by the print callback in SerwerTestowy.Bony, under the
        // workstation's printer name.
        var bon = Assert.Single(s.Bony);
        Assert.Equal("EKRAN", bon.Drukarka);
        Assert.Contains(bon.Linie, l => l.Contains("pierogi"));
        Assert.All(bony.Zamowienie!.Pozycje, p => Assert.True(p.Wydrukowana));
        Assert.True((await s.Klient.Zamknij(zam.Id)).Ok);
        // Closing the order adds no ticket, because every item is already marked as printed.
        Assert.Single(s.Bony);
        Assert.Contains(await s.Klient.ZamowieniaStolika("2"), z => z.Id == zam.Id);

        // kasowanie zamówienia: bon kasujący i zamówienia już nie ma
        Assert.True((await s.Klient.Kasuj(zam.Id)).Ok);
        // Deleting the order prints a cancelling ticket, which is the second entry.
        Assert.Equal(2, s.Bony.Count);
        Assert.Equal(HttpStatusCode.NotFound,
            (await Assert.ThrowsAsync<BeldaLorException>(() => s.Klient.Zamowienie(zam.Id))).Status);
        Assert.Empty(await s.Klient.MojeZamowienia());
    }

    [Fact]
    public async Task Rezerwacje_Grafik_Kolizja_Edycja_Stan_Historia()
    {
        await using var s = await SerwerTestowy.StartZalogowany("sr");
        var dzien = DateTime.Today.AddDays(1);
        var grafik = await s.Klient.Rezerwacje(dzien);
        Assert.Equal(dzien, grafik.Dzien);
        Assert.Equal(4, grafik.Stoliki.Count);
        Assert.Empty(grafik.Rezerwacje);

        var r = new RezerwacjaDto { Stolik = "3", Od = dzien.AddHours(18), Do = dzien.AddHours(20), Osob = 4, Nazwisko = "Kowalski" };
        var zap = await s.Klient.ZapiszRezerwacje(r);
        Assert.True(zap.Zapisano);
        long id = zap.Rezerwacja!.Id;

        // ten sam stolik, nakładające się godziny: odmowa z listą kolizji, potem zapis mimo kolizji
        var druga = new RezerwacjaDto { Stolik = "3", Od = dzien.AddHours(19), Do = dzien.AddHours(21), Osob = 2, Nazwisko = "Nowak" };
        // The new booking runs from 19 to 21 and overlaps the 18 to 20 booking on the same table
        // between 19 and 20. The server therefore refuses it and lists that first booking as the
        // conflict.
        var kol = await s.Klient.ZapiszRezerwacje(druga);
        Assert.False(kol.Zapisano);
        Assert.Equal(id, Assert.Single(kol.Kolizje).Id);
        // With mimoKolizji the same booking is saved despite the overlap.
        Assert.True((await s.Klient.ZapiszRezerwacje(druga, mimoKolizji: true)).Zapisano);
        Assert.Equal(2, (await s.Klient.Rezerwacje(dzien)).Rezerwacje.Count);

        var edycja = await s.Klient.Rezerwacja(id);
        edycja.Osob = 6;
        Assert.Equal(6, (await s.Klient.ZapiszRezerwacje(edycja, mimoKolizji: true)).Rezerwacja!.Osob);
        var odwolana = await s.Klient.StanRezerwacji(id, "O");
        Assert.Equal(("O", "odwołana"), (odwolana.Stan, odwolana.StanNazwa));

        var historia = await s.Klient.HistoriaRezerwacji(id);
        // Each of the three actions adds one history entry, and every entry records the source
        // "telefon test".
        Assert.Equal(["dodanie", "zmiana", "odwołanie"], historia.OrderBy(h => h.Data).Select(h => h.Akcja));
        Assert.All(historia, h => Assert.Equal("telefon test", h.Skad));
    }
}
