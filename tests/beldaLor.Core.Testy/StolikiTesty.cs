/*
 * Replays the table-screen flows on a fresh database per test. The flows are opening an order from
 * a reservation, editing positions, kitchen and bar tickets, bills with fiscal receipts on the
 * simulated printer, splitting and merging orders, and closing a waiter shift. Dishes are added
 * through the Potrawa helper, which runs RegulyPotrawy.Ustal before DodajPozycje. Tickets go
 * through the Bony helper, whose callback accepts every printer. Printing marks positions as sent,
 * so deletion corrections, splits and reports depend on Bony having run first. The traced prices
 * are soup 12, cutlet 32, coffee 9 and beer 12.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Fiskalne;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Ekran stolików (101): rdzeń wołany tak jak w FormStoliki, FormRachunek, FormPodzial i BonyKuchenne.</summary>
public class StolikiTesty
{
    /// <summary>
    /// The symulacja printer setting makes KonfiguracjaFiskalna report Symulacja, which the bill
    /// test asserts.
    /// </summary>
    private static Kontekst Kontekst(BazaTestowa b) => new(b.Baza, new UstawieniaProgramu { DrukarkaFiskalna = "symulacja" });

    /// <summary>Potrawa z klawisza jak FormStoliki.DodajPotrawe: reguła potraw, potem pozycja zamówienia.</summary>
    private static long Potrawa(Kontekst k, Zamowienie zam, Pracownik prac, string indeks, decimal ilosc, int kolejnosc = 1)
    {
        // The station's default warehouse settles dishes served from several places. Wymaga is not
        // checked here, so callers must pass dishes that need no further data.
        var d = RegulyPotrawy.Ustal(k.Sala.Potrawa(indeks), new ZadaniePotrawy { Indeks = indeks, Ilosc = ilosc, Kolejnosc = kolejnosc },
            zam, prac, 0, k.Ustawienia.MagazynDomyslny);
        // Returns the new position id, which later edits, corrections and splits use.
        return k.Sala.DodajPozycje(zam.Id, d.Indeks, d.Idt, d.Nazwa, d.Ilosc, d.Cena, d.Magazyn, d.Opis, kolejnosc, "4");
    }

    /// <summary>Bony jak BonyKuchenne.Drukuj na drukarce „EKRAN” (podgląd): zwraca treści bonów.</summary>
    private static List<IReadOnlyList<string>> Bony(Kontekst k, Pracownik prac, Zamowienie zam)
    {
        var bony = new List<IReadOnlyList<string>>();
        // Every ticket must go to the EKRAN printer, and the callback returns true so the
        // positions are marked as printed.
        var w = k.Bony.Drukuj(zam, prac, k.Ustawienia.Stanowisko, k.Parametry.NazwyDan(), k.Ustawienia.WaskieBony,
            k.Ustawienia.BonyBezPolskichZnakow, (d, linie, _) => { Assert.Equal("EKRAN", d.Nazwa); bony.Add(linie); return true; });
        Assert.True(w.Ok);
        return bony;
    }

    private static List<DataRow> Wiersze(DataTable t) => t.Rows.Cast<DataRow>().ToList();

    [Fact]
    public void Stolik_NoweZamowienieZRezerwacji_IstniejaceDoWyboru()
    {
        using var b = BazaTestowa.Nowa("stol");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        // The reservation starts in 10 minutes, so Najblizsze, called with the configured warning
        // minutes, picks it up for table 2.
        var rez = new Rezerwacja { Stolik = "2", Od = DateTime.Now.AddMinutes(10), Do = DateTime.Now.AddHours(2), Osob = 4, Nazwisko = "Nowak" };
        k.Rezerwacje.Zapisz(rez, prac.Id, "stanowisko 1");

        // nowe zamówienie: stolik zarezerwowany – goście z rezerwacji, liczba osób z rezerwacji
        var zarez = k.Rezerwacje.Najblizsze(DateTime.Now, k.Ustawienia.Rezerwacje.OstrzezenieMinut, k.Ustawienia.FiliaStanowiska)["2"];
        long id = k.Sala.NoweZamowienie("2", prac.Id, k.Ustawienia.FiliaStanowiska, zarez.Osob);
        // Switching to P ties the reservation to the new order, and the table then drops out of
        // the upcoming list.
        k.Rezerwacje.ZmienStan(zarez.Id, "P", prac.Id, "stanowisko 1", id);
        Assert.Equal(("P", id), (k.Rezerwacje.Pobierz(rez.Id)!.Stan, k.Rezerwacje.Pobierz(rez.Id)!.IdZamowienia));
        Assert.DoesNotContain("2", k.Rezerwacje.Najblizsze(DateTime.Now, 30, "0").Keys);
        var zam = k.Sala.Pobierz(id)!;
        // The order number is its id as text, the role is S and the guest code is 1.
        Assert.Equal((id.ToString(), "2", 4, "S", 1L), (zam.Numer, zam.Stolik, zam.Osob, zam.Rola, zam.KodGoscia));

        // stolik zajęty; przy ponownym otwarciu lista zamówień stolika z wartością i pozycjami
        Potrawa(k, zam, prac, "000001", 2);
        var stan = k.Sala.StanStolikow(["1", "2"], "0");
        // StanStolikow lists only tables with orders, so table 1 is absent.
        Assert.Equal((1, 4, false), (stan["2"].Zamowien, stan["2"].Osob, stan.ContainsKey("1")));
        var r = Assert.Single(Wiersze(k.Sala.ZamowieniaStolika("2", k.Ustawienia.Filia, prac)));
        // The value is 24 = 2 × 12 for the soup, and pozycje summarises the quantity and name.
        Assert.Equal((id, 24m, "2 × Zupa pomidorowa"), (r.Long("id"), r.Dec("wartosc"), r.Str("pozycje")));
        // kelner bez prawa widoku grupy nie widzi cudzych zamówień
        var inny = k.Pracownicy.Pobierz(k.Pracownicy.Dodaj("Kelner", "Drugi", 1, k.Dziennik))!;
        Assert.Empty(k.Sala.ZamowieniaStolika("2", k.Ustawienia.Filia, inny).Rows);
    }

    [Fact]
    public void Zamowienie_KlawiszeEdycji()
    {
        using var b = BazaTestowa.Nowa("edyc");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("1", prac.Id, "0", 1))!;

        // ilość 0 odrzucona przez regułę potraw
        Assert.Equal("Ilość jest równa 0.", RegulyPotrawy.Ustal(k.Sala.Potrawa("000001"), new ZadaniePotrawy { Indeks = "000001", Ilosc = 0 }, zam, prac, 0, "").Blad);
        long zupa = Potrawa(k, zam, prac, "000001", 3);
        long piwo = Potrawa(k, zam, prac, "000004", 1);
        long kawa = Potrawa(k, zam, prac, "000003", 1);

        // Prices are set per unit: the beer becomes 10, and the soup becomes 10 after a 2 zł
        // discount.
        k.Sala.UstawCene(piwo, 10m);                       // 1021 zmiana ceny
        k.Sala.UstawCene(zupa, 12m - 2m);                  // 1041 upust złotówkowy
        // The coffee was never printed, so it is deleted outright and the call returns true.
        Assert.True(k.Sala.UsunLubKoryguj(kawa));          // 1018 niewydrukowana – kasowana
        b.Baza.Wykonaj("UPDATE slpotraw SET maxupust=5 WHERE ind_typ='000004'");
        // The 10 % discount applies in full to the soup but is capped at the beer's maxupust of 5.
        k.Sala.UstawRabat(zam.Id, 10m);                    // 1038 rabat – nie ponad maxupust potrawy
        k.Sala.UstawOpisPozycji(zupa, "bez śmietany");     // 1044
        k.Sala.UstawOsoby(zam.Id, 3);                      // 1033
        k.Sala.PrzeniesNaStolik(zam.Id, "3");              // 1035
        var poz = Wiersze(k.Sala.Pozycje(zam.Id));
        // upust holds a percentage: soup 3 × 10 × 0.90 = 27.00, beer 10 × 0.95 = 9.50.
        Assert.Equal([("000001", 3m, 10m, 10m, "bez śmietany"), ("000004", 1m, 10m, 5m, "")],
            poz.Select(r => (r.Str("ind_typ"), r.Dec("ilosc"), r.Dec("cena"), r.Dec("upust"), r.Str("opsi"))));
        zam = k.Sala.Pobierz(zam.Id)!;
        // The order is now on table 3 with 3 guests, and the special discount flag is set.
        Assert.Equal(("3", 3, true), (zam.Stolik, zam.Osob, zam.UpustSpecjalny));
        Assert.Single(k.Sala.ZamowieniaStolika("3", "0", prac).Rows);

        // 1048 serwis 10% wartości po upustach (27 + 9,50) jako pozycja „Serwis” (w słowniku potraw z bazy startowej)
        k.Sala.DodajPozycje(zam.Id, "Serwis", 0, "Serwis", 1, Math.Round(36.50m * 10 / 100, 2), "K", "", 1, "4");
        // 1045 zamknij na kwotę: ceny ×2, a na rachunku (po upustach pozycji) dokładnie kwota klienta
        k.Sala.UstawKwoteZamowienia(zam.Id, 80.30m);
        // Trace for 80.30: list prices double, so soup is 20, beer 20 and service 3.65 becomes
        // 7.30. After position discounts, 3 × 20 × 0.90 = 54 plus 20 × 0.95 = 19 plus 7.30 gives
        // exactly 80.30.
        var rach = k.Rozliczenie.Pozycje(zam.Id);
        Assert.Equal([20m, 20m, 7.30m], rach.Select(p => p.CenaCennikowa));
        // All three positions keep WSlowniku, including Serwis.
        Assert.All(rach, p => Assert.True(p.WSlowniku));
        Assert.Equal(80.30m, k.Rozliczenie.Sumy(rach).Brutto);
    }

    [Fact]
    public void Bony_KolejnoscWydawania_KasowanieZamowienia()
    {
        using var b = BazaTestowa.Nowa("bony");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("1", prac.Id, "0", 1))!;
        // Order numbers 2 and 3 give the ZUPA and DANIE GŁÓWNE headings from NazwyDan, while the
        // coffee uses the default 1.
        Potrawa(k, zam, prac, "000001", 2, kolejnosc: 2);
        Potrawa(k, zam, prac, "000002", 1, kolejnosc: 3);
        Potrawa(k, zam, prac, "000003", 1);

        // wyjście z zamówienia: bon kuchni (dania z nazwami kolejności 1022) i bon baru
        var bony = Bony(k, prac, zam);
        // There is one ticket per warehouse, bar before kitchen, and each starts with its header
        // line.
        Assert.Equal(["B - Bar", "K - Kuchnia"], bony.Select(x => x[0]));
        Assert.Contains("Stolik:1  Danie:ZUPA", bony[1]);
        Assert.Contains("  Danie:DANIE GŁÓWNE", bony[1]);
        // A second print finds nothing new.
        Assert.Empty(Bony(k, prac, zam));

        // 1019 kasowanie: nowa, niewydrukowana pozycja i bony korekty tylko dla tego, co kuchnia dostała
        Potrawa(k, zam, prac, "000004", 1);
        // The order is marked, then printed, then deleted, so the correction tickets are produced
        // while it still exists.
        k.Sala.OznaczKasowanie(zam.Id);
        bony = Bony(k, prac, zam);
        k.Sala.UsunZamowienie(zam.Id);
        // Each corrected item follows a line containing " korekta ". The beer added after the
        // first print gets no correction.
        var linie = bony.SelectMany(x => x).ToList();
        Assert.Equal(["Kawa", "Zupa pomidorowa", "Kotlet schabowy"],
            linie.Where((l, i) => i > 0 && linie[i - 1].Contains(" korekta ")).Select(l => l.Split(':')[0].Trim()));
        Assert.Null(k.Sala.Pobierz(zam.Id));
        // Corrections cancel the sent quantities, so the ticket table sums to zero.
        Assert.Equal(0m, b.Baza.Zapytanie("SELECT SUM(ilosc*cena) AS s FROM bonykeln2").Rows[0].Dec("s"));
        Assert.Equal(3, b.Baza.SkalarLong("SELECT COUNT(*) FROM syslog WHERE co=611"));
    }

    [Fact]
    public void Rachunek_RodzajPlatnoscUpust_ParagonNaSymulacji()
    {
        using var b = BazaTestowa.Nowa("rach");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        // bez uprawnienia 14 przycisk upustu rachunku jest wyłączony
        Assert.False(k.Pracownicy.Pobierz(k.Pracownicy.Dodaj("Kelner", "Bez upustu", 1, k.Dziennik))!.Moze(14));
        Assert.True(prac.Moze(14));
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("1", prac.Id, "0", 2))!;
        Potrawa(k, zam, prac, "000002", 2);
        Potrawa(k, zam, prac, "000004", 1);
        // Tickets are printed before the bill, as they are on leaving the order.
        Assert.Equal(2, Bony(k, prac, zam).Count);     // bony przed rachunkiem

        // FormRachunek: upust gościa przy otwarciu, upust 10%, rodzaj PA, płatność kartą
        k.Rozliczenie.UstawUpustGoscia(zam.Id, zam.UpustGoscia);
        k.Sala.UstawRabat(zam.Id, 10m);
        var rodzaj = k.Rozliczenie.RodzajeDokumentow(k.Ustawienia.FiliaStanowiska, k.Ustawienia.BlokadaDokumentow).Single(r => r.Symbol == "PA");
        var forma = k.Parametry.FormyPlatnosci().Single(f => f.Symbol == "K");
        // 64 + 12 is two cutlets at 32 plus one beer at 12.
        var sumy = k.Rozliczenie.Sumy(k.Rozliczenie.Pozycje(zam.Id));
        Assert.Equal(68.40m, sumy.DoZaplaty);          // (64 + 12) − 10%
        // DokumentKasowy is true unless station parameter 18 is "1". Issuing the bill closes and
        // archives the order.
        var wynik = k.Rozliczenie.Wystaw(new DaneRachunku
        {
            IdZamowienia = zam.Id, Rodzaj = rodzaj, KodGoscia = zam.KodGoscia, FormaPlatnosci = forma.Symbol, Zaplata = sumy.DoZaplaty,
            Pracownik = prac.Id, Stanowisko = k.Ustawienia.Stanowisko, Filia = k.Ustawienia.FiliaStanowiska, FiliaNumeru = k.Ustawienia.Filia,
            Osob = zam.Osob, Rola = zam.Rola, DokumentKasowy = k.Parametry.ParStan(k.Ustawienia.Stanowisko, 18) != "1",
        });
        Assert.Equal("PA1", wynik.Numer);
        Assert.Null(k.Sala.Pobierz(zam.Id));
        // The closed order moves to zamarch, and a single cash report row records the card amount.
        Assert.Equal(1L, b.Baza.SkalarLong("SELECT COUNT(*) FROM zamarch WHERE id=@id", new { id = zam.Id }));
        var kasa = Assert.Single(Wiersze(b.Baza.Zapytanie("SELECT rodzaj, kwota FROM raport")));
        Assert.Equal(("K", 68.40m), (kasa.Str("rodzaj"), kasa.Dec("kwota")));

        // DrukFiskalny.Dokument: paragon na symulacji, suma paragonu = suma rachunku
        var konf = k.KonfiguracjaFiskalna();
        // The PA type must be fiscal, with Symulacja on and Brak off, before printing.
        Assert.True(rodzaj.Fiskal > 0 && konf.Symulacja && !konf.Brak);
        var sym = new KanalSymulacja();
        // The channel opened by Otworz is disposed after the receipt.
        using (var kanal = konf.Otworz(sym))
            new DrukarkaPosnet(kanal, konf).Paragon(k.Rozliczenie.DaneParagonu(wynik.IdDokumentu));
        // The receipt total equals the bill, 68.40 sent as 6840, with no packaging.
        Assert.Contains("trend\tto6840\top0\tom0\tfp6840\tfe0\t", sym.Odebrane);
        // Card form K is sent as payment type ty2.
        Assert.Contains(sym.Odebrane, t => t.StartsWith("trpayment\tty2\t"));
        k.Rozliczenie.OznaczFiskalizacje(wynik.IdDokumentu, 2, k.Ustawienia.Stanowisko);
        // Once marked as fiscalised, the document comes back as the last fiscal one for station 1.
        Assert.Equal(wynik.IdDokumentu, k.Rozliczenie.OstatniDokumentFiskalny(1)!.Long("id"));
    }

    [Fact]
    public void SzybkiParagon_GotowkaZResztaIKp()
    {
        using var b = BazaTestowa.Nowa("szyb");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("4", prac.Id, "0", 1))!;
        Potrawa(k, zam, prac, "000001", 1);
        Potrawa(k, zam, prac, "000003", 1);
        // Changes a station parameter row directly. Odswiez runs before any parameter is read, so
        // ParStan(1, 17) returns "1".
        b.Baza.Wykonaj("UPDATE startmag SET tresc='11110000000000001' WHERE pomeg=500001");
        k.Parametry.Odswiez();

        // 1029: paragon gotówkowy bez okna rachunku
        var rodzaj = k.Rozliczenie.Paragon();
        // No branch, amount or bill window is involved; form G and station 1 drive the cash path.
        var wynik = k.Rozliczenie.Wystaw(new DaneRachunku
        {
            IdZamowienia = zam.Id, Rodzaj = rodzaj, KodGoscia = zam.KodGoscia, FormaPlatnosci = "G", Pracownik = prac.Id,
            Stanowisko = 1, Osob = zam.Osob, Rola = zam.Rola, DokumentKasowy = k.Parametry.ParStan(1, 18) != "1",
        });
        var sym = new KanalSymulacja();
        new DrukarkaPosnet(k.KonfiguracjaFiskalna().Otworz(sym), k.KonfiguracjaFiskalna()).Paragon(k.Rozliczenie.DaneParagonu(wynik.IdDokumentu));
        // Soup 12 + coffee 9 = 21.00, sent as 2100.
        Assert.Contains("trend\tto2100\top0\tom0\tfp2100\tfe0\t", sym.Odebrane);
        // reszta liczona z parametru stanowiska 17: wpłata 50 – do zapłaty 21
        Assert.Equal(("1", 29m), (k.Parametry.ParStan(1, 17), 50m - wynik.Sumy.DoZaplaty));
        var kp = b.Baza.Zapytanie("SELECT nr, kwota FROM raport").Rows[0];
        // The KP number is padded, and stkasy grows by the 21.00 taken in cash.
        Assert.Equal(("KP     1", 21m), (kp.Str("nr"), kp.Dec("kwota")));
        Assert.Equal(21m, b.Baza.Zapytanie("SELECT stkasy FROM stkasy").Rows[0].Dec("stkasy"));
    }

    [Fact]
    public void Podzial_Zlaczenie_Przejecie()
    {
        using var b = BazaTestowa.Nowa("podz");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("1", prac.Id, "0", 2))!;
        long zupa = Potrawa(k, zam, prac, "000001", 2);
        long piwo = Potrawa(k, zam, prac, "000004", 1);
        Bony(k, prac, zam);

        // FormPodzial: ilość 0 do nowego odrzucona, potem 1 zupa i piwo do nowego
        var e = Assert.Throws<InvalidOperationException>(() => k.Sala.PodzielZamowienie(zam.Id, new Dictionary<long, decimal> { [zupa] = 0m }, prac.Id, "0"));
        Assert.Equal("Nieprawidłowa ilość do przeniesienia: Zupa pomidorowa.", e.Message);
        // Moves one of the two soups and the only beer, so the source keeps one soup.
        long nowe = k.Sala.PodzielZamowienie(zam.Id, new Dictionary<long, decimal> { [zupa] = 1m, [piwo] = 1m }, prac.Id, "0");
        Assert.Equal([1m], Wiersze(k.Sala.Pozycje(zam.Id)).Select(r => r.Dec("ilosc")));
        // Moved positions keep wydruk = 1, and the new order stays on table 1.
        Assert.Equal([("000001", 1m, "1"), ("000004", 1m, "1")], Wiersze(k.Sala.Pozycje(nowe)).Select(r => (r.Str("ind_typ"), r.Dec("ilosc"), r.Str("wydruk"))));
        Assert.Equal("1", k.Sala.Pobierz(nowe)!.Stolik);
        Assert.Empty(Bony(k, prac, k.Sala.Pobierz(nowe)!));   // przeniesione pozycje były już na bonie

        // 1026 złączenie: oba na liście, źródło znika
        Assert.Equal(2, k.Sala.ZamowieniaDoZlaczenia("0").Rows.Count);
        Assert.Equal("Nie można złączyć zamówienia z samym sobą.", Assert.Throws<InvalidOperationException>(() => k.Sala.ZlaczZamowienia(zam.Id, zam.Id)).Message);
        k.Sala.ZlaczZamowienia(zam.Id, nowe);
        Assert.Null(k.Sala.Pobierz(nowe));
        // Merging appends positions: the soup from each order stays separate, which gives 3.
        Assert.Equal(3, k.Sala.IlePozycji(zam.Id));

        // 1028 przejęcie przez innego kelnera
        long inny = k.Pracownicy.Dodaj("Kelner", "Drugi", 1, k.Dziennik);
        // Taking over changes the waiter on the order and in the branch list, and writes one
        // syslog row with co 712.
        k.Sala.PrzejmijZamowienie(zam.Id, inny);
        Assert.Equal(inny, k.Sala.Pobierz(zam.Id)!.Kelner);
        Assert.Equal(inny, Assert.Single(Wiersze(k.Sala.ZamowieniaFilii("0"))).Long("kelner"));
        Assert.Equal(1L, b.Baza.SkalarLong("SELECT COUNT(*) FROM syslog WHERE co=712"));
    }

    [Fact]
    public void RaportKelnerow_ZamkniecieZmiany()
    {
        using var b = BazaTestowa.Nowa("zmia");
        var k = Kontekst(b);
        var prac = k.Pracownicy.Pobierz(1)!;
        var zam = k.Sala.Pobierz(k.Sala.NoweZamowienie("1", prac.Id, "0", 1))!;
        Potrawa(k, zam, prac, "000002", 1);
        Bony(k, prac, zam);
        // Only the order, document type and waiter are set, and the bill uses defaults for the
        // rest.
        k.Rozliczenie.Wystaw(new DaneRachunku { IdZamowienia = zam.Id, Rodzaj = k.Rozliczenie.Paragon(), Pracownik = prac.Id });
        // This order is left open so the shift report shows an unclosed 9.00 coffee.
        var otwarte = k.Sala.Pobierz(k.Sala.NoweZamowienie("2", prac.Id, "0", 1))!;
        Potrawa(k, otwarte, prac, "000003", 1);

        // 1025 raport kelnera (własny): pozycje sprzedaży zalogowanego kelnera z dziś
        var sprzedaz = k.Raporty.PozycjeSprzedazy(new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Today.AddDays(1).AddMinutes(-1), PracownikOd = prac.Id, PracownikDo = prac.Id });
        var w = Assert.Single(Wiersze(sprzedaz));
        Assert.Equal(("Kotlet schabowy", 32m), (w.Str("nazwa"), w.Dec("wartosc")));

        // 1043: zamknięcie zmiany grupy kelnera i raport zamykanej zmiany
        var (od, @do) = k.Zmiana.ZamknijZmiane(prac.Grupa);
        var raport = k.Zmiana.RaportKelnerow(prac.Grupa, od, @do);
        // Report lines pad the name plus a colon to 15 characters and the amount to 12.
        string L(string nazwa, string kwota) => (nazwa + ":").PadRight(15) + kwota.PadLeft(12);
        // Skip(4) passes the header. The 32.00 cutlet was ticketed, is held as G and was sold; the
        // 9.00 coffee is still open, and the balance is 0.
        Assert.Equal(["Razem wszyscy:", L("Zabonowano", "32.00"), L("Posiada", "32.00") + " G", L("Nie zamknięte", "9.00"),
            L("Wystornowano", "0.00"), L("Sprzedano", "32.00"), L("Bilans", "0.00"), "", "   1 Administrator programu"], raport.Skip(4).Take(9));
        // następna zmiana zaczyna się tam, gdzie skończyła poprzednia
        Assert.Equal(@do, k.Zmiana.ZamknijZmiane(prac.Grupa).Od);
        // 1042 dla grupy bez kelnerów
        Assert.Equal(["Nie ma danych dla tego zakresu"], k.Zmiana.RaportKelnerow(5, od, DateTime.Now));
    }
}
