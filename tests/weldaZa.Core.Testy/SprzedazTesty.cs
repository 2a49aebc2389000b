/*
 * Runs sales and cash workflows against a throwaway database. They cover room bills with
 * prepayment and an advance invoice, quick receipts, browsing and changing documents, storno and
 * deletion, corrective invoices, collective invoices, cash reports and extra payments. Each test
 * builds a Stan that logs in the admin and saves one room, a payer with a NIP and a guest without
 * one. Stan.Wystaw issues a one-line document through Rachunki.Wystaw, with an optional single
 * payment. Stan.Dokument reads the raw stored row so tests can check its columns. Numbering starts
 * fresh in every test, so expected numbers follow from the documents issued earlier in that same
 * test.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>
/// Sprzedaż (J20–J25) przez te same wywołania rdzenia co formularze 010: FormRachunek, FormDokumenty,
/// FormFakturaZbiorcza, FormFakturyZbiorcze, FormDokumentKasowy, FormRaportKasowy, FormDoplaty.
/// </summary>
public class SprzedazTesty
{
    /// <summary>Baza z programu, zalogowany admin/1234, pokój 101, firma z NIP-em i gość bez NIP-u.</summary>
    private sealed class Stan : IDisposable
    {
        public readonly BazaTestowa B = new();
        public readonly Kontekst K;
        public readonly Pokoj P1 = new() { Numer = "101" };
        /// <summary>
        /// The company carries a NIP, so it passes kinds that require one. The guest has none, so
        /// the same bill is refused for him.
        /// </summary>
        public readonly Gosc Firma = new() { Nazwisko = "Biuro Podróży", Plec = "F", Nip = "5250001009" };
        public readonly Gosc Jan = new() { Nazwisko = "Kowalski", Imie = "Jan" };

        public Stan()
        {
            K = new Kontekst(B.Baza);
            // The admin is logged in first, so the Recepcja, Kasa and Rachunki calls below run
            // with that employee's id and rights.
            K.Pracownik = K.Uzytkownicy.Zaloguj("admin", "1234");
            K.Pokoje.Zapisz(P1);
            K.Goscie.Zapisz(Firma);
            K.Goscie.Zapisz(Jan);
        }

        /// <summary>
        /// The document kind is read again on every call, so settings saved through Administracja
        /// are seen without a stale copy.
        /// </summary>
        public RodzajDokumentu Rodzaj(string symbol) => K.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == symbol);

        /// <summary>Dokument z jedną pozycją, zapłacony w podanej kwocie (FormRachunek → Rachunki.Wystaw).</summary>
        public (long id, string numer) Wystaw(string symbol, Gosc platnik, decimal ilosc, decimal cena, decimal zaplata,
            string forma = "G", decimal upust = 0) =>
            K.Rachunki.Wystaw(new Rachunek
            {
                PlatnikId = platnik.Id, Rodzaj = Rodzaj(symbol), FormaPlatnosci = forma,
                Pozycje = [new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = ilosc, Cena = cena, Upust = upust, Vat = "B" }],
                Platnosci = zaplata == 0 ? [] : [new Platnosc { Forma = forma, Kwota = zaplata }],
            });

        /// <summary>
        /// Reads the whole stored row, so tests can assert on columns such as kwota, zaplata, brb,
        /// kod, nrorig and idk.
        /// </summary>
        public DataRow Dokument(long id) => B.Baza.Zapytanie("SELECT * FROM dokument WHERE id=@id", new { id }).Rows[0];

        public void Dispose() => B.Dispose();
    }

    private static readonly DateTime Dzis = DateTime.Today;

    [Fact]
    public void RachunekZaPokoj_PrzedplataZaliczkaDwieFormyPlatnosciINumerWgWzoru()
    {
        using var t = new Stan();
        // Rodzaje dokumentów (705): faktura z wzorem numeru i wymaganym NIP-em
        RodzajDokumentu fv = t.Rodzaj("FV");
        // The FV pattern becomes FV/#N/#R and a NIP becomes required. The settings are passed as a
        // name/value dictionary.
        t.K.Administracja.ZapiszRodzaj(fv.Id, new Dictionary<string, object?> { ["wzor"] = "FV/#N/#R", ["wymaganip"] = "1" });
        // A check-in two days ago for two nights at 150, with the company as payer, gives 300 for
        // the room.
        var r = new Rezerwacja { PokojId = t.P1.Id, GoscId = t.Jan.Id, PlatnikId = t.Firma.Id, Data = Dzis.AddDays(-2), IloscDni = 2, Cena = 150 };
        Assert.True(t.K.Recepcja.Zapisz(r, "Z").Ok);
        // The company's cash prepayment of 100 becomes the first KP.
        t.K.Kasa.Przedplata(r.Id, t.Firma.Id, "G", 100, "Przedpłata", t.K.IdPracownika);
        // faktura zaliczkowa przypisana pobytowi (rezerwacje.idemp) – 50 zł w stawce B
        (long zaliczka, _) = t.Wystaw("PA", t.Firma, 1, 50, 50);
        // The PA is linked to the stay through idemp, so the room bill deducts it as an advance
        // line. Its cash payment of 50 makes KP 2.
        t.B.Baza.Wykonaj("UPDATE rezerwacje SET idemp=@zaliczka WHERE id=@id", new { zaliczka, id = r.Id });

        // FormRachunek (201): meldunki płatnika, przedpłata zaznaczonych, „Przenieś na rachunek”
        Gosc firma = t.K.Goscie.Pobierz(t.Firma.Id)!;
        // Meldunki lists the payer's unsettled stays, and each arrives already selected.
        List<MeldunekDoRozliczenia> meldunki = t.K.Rachunki.Meldunki(firma.Id);
        Assert.True(Assert.Single(meldunki).Zaznaczony);
        // Sums the prepayments reached through the stays' Rekasy links, giving 100 here.
        decimal przedplata = t.K.Rachunki.Repo.Przedplaty(meldunki.Select(m => m.Rekasy));
        var ostrzezenia = new List<string>();
        List<PozycjaRachunku> pozycje = t.K.Rachunki.PozycjeZaPokoje(meldunki, firma, ostrzezenia);
        Assert.Empty(ostrzezenia);
        // The room line is 2 × 150 = 300, and the linked advance invoice adds a line of −50 with
        // IndTyp ZALICB.
        Assert.Equal([300m, -50m], pozycje.Select(p => p.Wartosc));
        Assert.Equal("ZALICB", pozycje[1].IndTyp);
        // do zapłaty teraz 250 − 100 = 150: gotówka i karta z numerem (pytanie formy płatności z parametrów, 706)
        t.K.Administracja.UstawParametr(25002, "K - Karta płatnicza", "Nr karty");
        t.K.Parametry.Odswiez();
        Assert.Equal(("Karta płatnicza", "Nr karty"), (t.K.Parametry.FormyPlatnosci()["K"], t.K.Parametry.PytaniaFormPlatnosci()["K"]));
        fv = t.Rodzaj("FV");
        var rach = new Rachunek
        {
            PlatnikId = firma.Id, Rodzaj = fv, Pozycje = pozycje, Przedplata = przedplata, Meldunki = meldunki,
            Platnosci = [new Platnosc { Forma = "G", Kwota = 100 }, new Platnosc { Forma = "K", Kwota = 50, Numer = "4321" }],
        };
        // płatnik bez NIP-u – odmowa
        Assert.Equal("Nie można wystawić dokumentu – płatnik nie ma numeru NIP.", t.K.Rachunki.Sprawdz(rach, t.K.Goscie.Pobierz(t.Jan.Id)!).Komunikat);
        // With the payer that has a NIP, the same bill passes with no warnings.
        WynikOperacji w = t.K.Rachunki.Sprawdz(rach, firma);
        Assert.True(w.Ok && w.Ostrzezenia.Count == 0);

        (long id, string numer) = t.K.Rachunki.Wystaw(rach);

        // The number follows FV/#N/#R: the first FV number, then the current year.
        Assert.Equal($"FV/1/{Dzis:yyyy}", numer);
        DataRow d = t.Dokument(id);
        // kwota and brb are 300 − 50 = 250. zaplata is 250 = 100 cash + 50 card + 100 prepayment.
        // spzaplaty records G.
        Assert.Equal((250m, 250m, 100m, 250m, "G"), (d.Dec("kwota"), d.Dec("zaplata"), d.Dec("przedplata"), d.Dec("brb"), d.Str("spzaplaty")));
        // The stay is now settled: its Idem holds the bill id, and it drops out of Meldunki.
        Assert.Equal(id, t.K.Rezerwacje.Pobierz(r.Id)!.Idem);
        Assert.Empty(t.K.Rachunki.Meldunki(firma.Id));
        // The cash part is KP 3, because KP 1 was the prepayment and KP 2 the advance PA. The card
        // payment is listed under the number that was entered.
        Assert.Equal(["KP     3:100.00:G", "4321:50.00:K"], t.K.Kasa.DokumentyKasoweDoDokumentu(id).Rows.Cast<DataRow>()
            .Select(x => $"{x.Str("nr")}:{x.Dec("kwota"):0.00}:{x.Str("rodzaj")}".Replace(',', '.')));
        // Cash balance 250 = 100 prepayment + 50 advance + 100 cash. The card payment of 50 is not
        // part of it.
        Assert.Equal(250m, t.K.Kasa.StanKasy());
        // kolejny numer tego rodzaju
        Assert.Equal($"FV/2/{Dzis:yyyy}", t.Wystaw("FV", firma, 1, 10, 10).numer);
    }

    [Fact]
    public void SzybkiParagon_UslugaZeSlownikaDlaPlatnikaDomyslnego()
    {
        using var t = new Stan();
        // Zapisz returns the new service id. PozycjaZeSlownika uses it, and it is later compared
        // with idt on the stored line.
        long kawa = t.K.Uslugi.Zapisz(new Usluga { Symbol = "KAWA", Nazwa = "Kawa", Cena = 8.50m, Vat = "A" });
        // FormRachunek (208): płatnik nr 1, rodzaj PA, bez pozycji oczekujących
        Gosc klient = t.K.Goscie.Pobierz(1)!;
        RodzajDokumentu pa = t.Rodzaj("PA");
        // Payer 1 has no pending services, so the bill starts empty and Sprawdz refuses it.
        var r = new Rachunek { PlatnikId = klient.Id, Rodzaj = pa, Pozycje = t.K.Rachunki.PozycjeZaUslugi(klient, zPokoiPlatnika: false) };
        Assert.Equal("Dokument nie ma żadnej pozycji.", t.K.Rachunki.Sprawdz(r, klient).Komunikat);

        // „Dodaj usługę…” i zmiana ilości w tabeli pozycji
        PozycjaRachunku kawy = t.K.Rachunki.Repo.PozycjaZeSlownika(kawa)!;
        kawy.Ilosc = 3;
        r.Pozycje.Add(kawy);
        // The payment is set after the line is added, so r.Kwota already equals 3 × 8.50 = 25.50.
        r.Platnosci = [new Platnosc { Forma = "G", Kwota = r.Kwota }];
        Assert.True(t.K.Rachunki.Sprawdz(r, klient).Ok);
        (long id, string numer) = t.K.Rachunki.Wystaw(r);

        Assert.Equal("1/PA", numer);
        DataRow d = t.Dokument(id);
        // This rate-A bill fills bra, where the rate-B bills fill brb. kod stores payer id 1.
        Assert.Equal((25.50m, 25.50m, 25.50m, 1L), (d.Dec("kwota"), d.Dec("zaplata"), d.Dec("bra"), d.Long("kod")));
        DataRow o = t.K.Dokumenty.Pozycje(id).Rows[0];
        Assert.Equal(("KAWA", "Kawa", 3m, kawa), (o.Str("ind_typ"), o.Str("usluga"), o.Dec("ilosc"), o.Long("idt")));
    }

    [Fact]
    public void PrzegladDokumentow_FiltrPozycjeZmianaRodzajuIPlatnikaStornoIUsuniecie()
    {
        using var t = new Stan();
        // 3 × 10,05 z upustem 5%: cena po upuście 9,55 → 28,65
        (long fv, string nrFv) = t.Wystaw("FV", t.Jan, 3, 10.05m, 28.65m, upust: 5);
        (long pa, _) = t.Wystaw("PA", t.Firma, 1, 100, 0, forma: "P");

        // FormDokumenty: każda kolumna filtra jest poprawnym warunkiem listy
        string wszystkie = "1=1 AND (" + string.Join(" OR ", t.K.Dokumenty.KolumnyFiltra().Select(k => $"{k.Sql} IS NOT NULL")) + ")";
        // OR-ing IS NOT NULL over every filter column checks that each column's SQL works inside
        // the list query. Both of today's documents match.
        Assert.Equal(2, t.K.Dokumenty.Lista(wszystkie, Dzis, Dzis, StatusZaplaty.Wszystkie).Rows.Count);
        DataTable lista = t.K.Dokumenty.Lista("1=1 AND (t.symbol IN ('FV'))", Dzis, Dzis, StatusZaplaty.Wszystkie);
        // Rows start with zaznacz at 0.
        Assert.Equal((nrFv, "Kowalski Jan", 0), (lista.Rows[0].Str("sdow"), lista.Rows[0].Str("platnik"), lista.Rows[0].Int("zaznacz")));
        Assert.Single(lista.Rows);
        // Only the PA, issued with no payment, counts as unpaid, because the FV was paid in full.
        Assert.Equal(pa, t.K.Dokumenty.Lista("1=1", Dzis, Dzis, StatusZaplaty.Niezaplacone).Rows.Cast<DataRow>().Single().Long("id"));
        // A range covering only tomorrow returns none of today's documents.
        Assert.Empty(t.K.Dokumenty.Lista("1=1", Dzis.AddDays(1), Dzis.AddDays(1), StatusZaplaty.Wszystkie).Rows);
        // pozycje i wydruk: wartość pozycji jak kwota dokumentu
        Assert.Equal(t.Dokument(fv).Dec("kwota"), t.K.Dokumenty.Pozycje(fv).Rows[0].Dec("wartosc"));

        // zmiana paragonu na fakturę z innym płatnikiem, potem zmiana płatnika
        Assert.Equal("FV", t.K.Dokumenty.SymbolFakturyDoParagonu());
        // The PA becomes an FV for another payer and gets the next FV number, 2, marked with a
        // leading asterisk. The stored typ and kod change to match.
        Assert.Equal("*2/FV", t.K.Dokumenty.ZmienRodzaj(pa, t.Rodzaj("FV"), t.Jan.Id));
        Assert.Equal((t.Rodzaj("FV").Id, t.Jan.Id), (t.Dokument(pa).Long("typ"), t.Dokument(pa).Long("kod")));
        t.K.Dokumenty.ZmienPlatnika(pa, t.Firma.Id);
        Assert.Equal(t.Firma.Id, t.Dokument(pa).Long("kod"));

        // storno z korektą kasy: dokument ujemny i KW na wpłaconą gotówkę
        Assert.Equal((28.65m, 1), t.K.Korekty.GotowkaDoDokumentu(fv));
        (long idStorno, string nrStorno, DokumentKasowy? kw) = t.K.Korekty.Storno(fv, t.K.IdPracownika, true);
        // Passing true returned kw, a cash correction for the 28.65 paid in cash that
        // GotowkaDoDokumentu reported.
        Assert.Equal(nrFv + " STORNO", nrStorno);
        DataRow s = t.Dokument(idStorno);
        // The storno negates the amount, brb and zaplata. nrorig and idk point back at the
        // original document.
        Assert.Equal((-28.65m, -28.65m, -28.65m, nrFv, fv), (s.Dec("kwota"), s.Dec("brb"), s.Dec("zaplata"), s.Str("nrorig"), s.Long("idk")));
        Assert.Equal(-3m, t.K.Dokumenty.Pozycje(idStorno).Rows[0].Dec("ilosc"));
        // The correction is the first KW, for −28.65.
        Assert.Equal(("KW     1", -28.65m), (kw!.Nr, kw.Kwota));
        // A second storno of the same document throws, and so does a storno of a storno document.
        Assert.Equal("Dokument został już wcześniej wystornowany.", Assert.Throws<InvalidOperationException>(() => t.K.Korekty.Storno(fv, 1, false)).Message);
        Assert.Equal("Ten dokument jest już dokumentem storno.", Assert.Throws<InvalidOperationException>(() => t.K.Korekty.Storno(idStorno, 1, false)).Message);

        // usunięcie rachunku za pokój: pobyt znów do rozliczenia
        var r = new Rezerwacja { PokojId = t.P1.Id, GoscId = t.Jan.Id, PlatnikId = t.Jan.Id, Data = Dzis, IloscDni = 1, Cena = 80 };
        // A one-night check-in at 80 gives a stay to bill and then delete.
        Assert.True(t.K.Recepcja.Zapisz(r, "Z").Ok);
        List<MeldunekDoRozliczenia> m = t.K.Rachunki.Meldunki(t.Jan.Id);
        (long rach, _) = t.K.Rachunki.Wystaw(new Rachunek
        {
            PlatnikId = t.Jan.Id, Rodzaj = t.Rodzaj("PA"), Meldunki = m, Pozycje = t.K.Rachunki.PozycjeZaPokoje(m, t.Jan, []),
            Platnosci = [new Platnosc { Forma = "G", Kwota = 80 }],
        });
        Assert.Empty(t.K.Rachunki.Meldunki(t.Jan.Id));
        // Deleting with true returns a KW of −80 for the cash paid. It also removes the document
        // lines and clears the stay's Idem, so the stay can be billed again.
        DokumentKasowy? zwrot = t.K.Korekty.Usun(rach, t.K.IdPracownika, true);
        Assert.Equal(-80m, zwrot!.Kwota);
        Assert.Empty(t.K.Dokumenty.Pozycje(rach).Rows);
        Assert.Equal(0, t.K.Rezerwacje.Pobierz(r.Id)!.Idem);
        Assert.Single(t.K.Rachunki.Meldunki(t.Jan.Id));
        // Deleting the same document a second time throws, because it no longer exists.
        Assert.Equal("Dokument nie istnieje.", Assert.Throws<InvalidOperationException>(() => t.K.Korekty.Usun(rach, 1, false)).Message);
    }

    [Fact]
    public void FakturaKorygujaca_PozycjeOryginaluOdwroconeIPoprawione()
    {
        using var t = new Stan();
        (long fv, string nrFv) = t.Wystaw("FV", t.Jan, 2, 100, 200);

        // FormDokumenty „Korekta…” → FormRachunek{Korekta}: pozycje oryginału z ilością ujemną i ich kopie do poprawienia
        List<PozycjaRachunku> oryginal = t.K.Korekty.PozycjeDoKorekty(fv);
        // The correction starts with the original lines as returned, worth −200, and then adds
        // copies of them to edit.
        List<PozycjaRachunku> pozycje = [.. oryginal];
        foreach (PozycjaRachunku p in oryginal)
        {
            // Zsumuj on a single line returns a separate object. Flipping its quantity to +2
            // therefore leaves the original −200 line unchanged, as the assertion below requires.
            PozycjaRachunku odwrocona = Rachunki.Zsumuj([p])[0];
            odwrocona.Ilosc = -p.Ilosc;
            odwrocona.Korekta = 1;
            pozycje.Add(odwrocona);
        }
        Assert.Equal([-200m, 200m], pozycje.Select(p => p.Wartosc));
        // Cutting the copy to 1 makes the net −200 + 100 = −100, which the cash refund of −100
        // matches.
        pozycje[1].Ilosc = 1;
        RodzajDokumentu fk = t.Rodzaj("FK");
        var r = new Rachunek { PlatnikId = t.Jan.Id, Rodzaj = fk, Pozycje = pozycje, Platnosci = [new Platnosc { Forma = "G", Kwota = -100 }] };
        Gosc jan = t.K.Goscie.Pobierz(t.Jan.Id)!;
        // Sprawdz asks for the original number first. It then rejects a number that matches no
        // document, and passes once a real number and date are given.
        Assert.Equal("Podaj numer dokumentu korygowanego.", t.K.Rachunki.Sprawdz(r, jan).Komunikat);
        r.NrOryginalu = "99/FV";
        Assert.Equal("Błędny numer dokumentu pierwotnego.", t.K.Rachunki.Sprawdz(r, jan).Komunikat);
        r.NrOryginalu = nrFv;
        r.DataOryginalu = Dzis;
        Assert.True(t.K.Rachunki.Sprawdz(r, jan).Ok);

        (long id, string numer) = t.K.Rachunki.Wystaw(r);

        Assert.Equal("1/FK", numer);
        DataRow d = t.Dokument(id);
        Assert.Equal((-100m, -100m, nrFv, fv), (d.Dec("kwota"), d.Dec("zaplata"), d.Str("nrorig"), d.Long("idk")));
        // The stored quantities are −2 and 1, in line order.
        Assert.Equal([-2m, 1m], t.K.Dokumenty.Pozycje(id).Rows.Cast<DataRow>().Select(x => x.Dec("ilosc")));
        DataRow kw = t.K.Kasa.DokumentyKasoweDoDokumentu(id).Rows[0];
        // The negative payment becomes KW 1, with a description built from the correction's number
        // and date.
        Assert.Equal(("KW     1", $"Zwrot do 1/FK z dnia {Dzis:yyyy-MM-dd}"), (kw.Str("nr"), kw.Str("cynk")));
    }

    [Fact]
    public void FakturaZbiorcza_ZZaznaczonychDokumentowPrzegladIUsuniecie()
    {
        using var t = new Stan();
        (long a, string nrA) = t.Wystaw("PA", t.Firma, 1, 123, 123);
        (long b, string nrB) = t.Wystaw("PA", t.Firma, 2, 54, 0, forma: "P");
        (long c, _) = t.Wystaw("PA", t.Jan, 1, 10, 10);

        // FormDokumenty: zaznaczone dokumenty różnych płatników – odmowa
        Assert.Equal("Wszystkie dokumenty muszą mieć tego samego płatnika.", t.K.Dokumenty.SprawdzDoFakturyZbiorczej([a, c]));
        // SprawdzDoFakturyZbiorczej returns a message when it refuses and null when the selection
        // can be invoiced.
        Assert.Equal("Nie zaznaczono dokumentów.", t.K.Dokumenty.SprawdzDoFakturyZbiorczej([]));
        Assert.Null(t.K.Dokumenty.SprawdzDoFakturyZbiorczej([a, b]));
        Assert.Equal("FZB", t.K.Dokumenty.RodzajFakturyZbiorczej().Symbol);

        // FormFakturaZbiorcza: numer automatycznie (pole puste)
        (long idF, string numer) = t.K.Dokumenty.WystawFaktureZbiorcza([a, b], Dzis, Dzis.AddDays(7), "Pobyt grupy", t.K.IdPracownika, "");

        // An empty number argument means automatic numbering, giving the first FZB.
        Assert.Equal("1/FZB", numer);
        // a is already on a collective invoice, so it is refused again, and the message names its
        // number.
        Assert.Equal($"Dokumenty mają już fakturę: {nrA}", t.K.Dokumenty.SprawdzDoFakturyZbiorczej([a, c]));
        // FormFakturyZbiorcze (112): brutto 231 w stawce B 8% → VAT 17,11
        DataRow f = t.K.Dokumenty.FakturyZbiorcze(Dzis.AddMonths(-1), Dzis).Rows.Cast<DataRow>().Single();
        // 231 = 123 + 2 × 54. Net 231 / 1.08 = 213.89 and VAT 231 − 213.89 = 17.11. zaplacono is
        // 123 because b was issued unpaid.
        Assert.Equal((numer, 231m, 213.89m, 17.11m, 2L, 123m, "Biuro Podróży"),
            (f.Str("dokument"), f.Dec("kwota"), f.Dec("kwotan"), f.Dec("vat"), f.Long("dokumentow"), f.Dec("zaplacono"), f.Str("platnik")));
        var wydruk = t.K.Dokumenty.FakturaZbiorczaDoWydruku(idF);
        // dozaplaty 108 is b's unpaid 2 × 54.
        Assert.Equal((231m, 108m, 231m), (wydruk.Naglowek.Dec("kwota"), wydruk.Naglowek.Dec("dozaplaty"), wydruk.Naglowek.Dec("brb")));
        Assert.Equal([123m, 108m], wydruk.Pozycje.Rows.Cast<DataRow>().Select(x => x.Dec("wartosc")));
        Assert.Equal($"{nrA} z dnia {Dzis:yyyy-MM-dd}, {nrB} z dnia {Dzis:yyyy-MM-dd}", wydruk.OpisDokumentow);

        // Deleting the collective invoice frees both documents for a new one.
        t.K.Dokumenty.UsunFaktureZbiorcza(idF);
        Assert.Empty(t.K.Dokumenty.FakturyZbiorcze(Dzis.AddMonths(-1), Dzis).Rows);
        Assert.Null(t.K.Dokumenty.SprawdzDoFakturyZbiorczej([a, b]));
    }

    [Fact]
    public void Kasa_WplataWyplataRaportKasowyIZamkniecie()
    {
        using var t = new Stan();
        // FormDokumentKasowy (409): wpłata, wypłata, kwota 0 – odmowa
        DokumentKasowy kp = t.K.Kasa.Wystaw(KasaRepo.BezDokumentu, t.Jan.Id, "G", 500, "Wpłata do kasy", t.K.IdPracownika);
        DokumentKasowy kw = t.K.Kasa.Wystaw(KasaRepo.BezDokumentu, t.Jan.Id, "G", -120, "Zakupy", t.K.IdPracownika);
        // KP and KW each start at 1, while NrPozycji runs 1, 2 across both kinds within the
        // report.
        Assert.Equal(("KP     1", 1L, "KW     1", 2L), (kp.Nr, kp.NrPozycji, kw.Nr, kw.NrPozycji));
        Assert.Equal("Nie można wystawić dokumentu kasowego – kwota jest równa 0.",
            Assert.Throws<InvalidOperationException>(() => t.K.Kasa.Wystaw(KasaRepo.BezDokumentu, t.Jan.Id, "G", 0, "x", 1)).Message);

        // FormRaportKasowy (404): bieżący raport
        long nr = t.K.Kasa.NumerRaportu();
        DataTable raport = t.K.Kasa.RaportKasowy(nr);
        // One row per cash document: the 500 inflow in przychod, the 120 outflow in rozchod.
        Assert.Equal([(500m, 0m), (0m, 120m)], raport.Rows.Cast<DataRow>().Select(x => (x.Dec("przychod"), x.Dec("rozchod"))));
        Assert.Equal("Kowalski Jan", raport.Rows[0].Str("kontrahent"));
        // Nothing precedes the first report, so its carried-over balance is 0.
        Assert.Equal(0m, t.K.Kasa.StanPoprzedni(nr));

        // zamknięcie raportu (407): kolejne wpłaty w raporcie nr+1, stan poprzedni = saldo
        t.K.Kasa.ZamknijRaport();
        Assert.Equal(nr + 1, t.K.Kasa.NumerRaportu());
        // The closed report's balance, 500 − 120 = 380, carries over.
        Assert.Equal(380m, t.K.Kasa.StanPoprzedni(nr + 1));
        DokumentKasowy nastepny = t.K.Kasa.Wystaw(KasaRepo.BezDokumentu, t.Jan.Id, "G", 20, "Wpłata", t.K.IdPracownika);
        // KP numbering goes on to 2, but NrPozycji restarts at 1 in the new report, and the old
        // report still holds its two rows.
        Assert.Equal(("KP     2", nr + 1, 1L), (nastepny.Nr, nastepny.NrRaportu, nastepny.NrPozycji));
        Assert.Equal(2, t.K.Kasa.RaportKasowy(nr).Rows.Count);
        // Cash balance 380 + 20 = 400 over both reports.
        Assert.Equal(400m, t.K.Kasa.StanKasy());
    }

    [Fact]
    public void Doplaty_DoNiezaplaconegoRachunku()
    {
        using var t = new Stan();
        (long id, string numer) = t.Wystaw("FV", t.Firma, 1, 300, 100);

        // FormDoplaty (408): niezapłacone dokumenty kontrahenta i wpłaty do wybranego
        DataRow d = t.K.Kasa.DokumentyKontrahenta(t.Firma.Id, true).Rows.Cast<DataRow>().Single();
        // A 300 FV paid 100 at issue leaves 200 outstanding.
        Assert.Equal((numer, 200m), (d.Str("sdow"), d.Dec("pozostalo")));
        // A card payment of 200 with the entered number 7777. The cash document takes that number
        // and not a KP number.
        DokumentKasowy doplata = t.K.Kasa.Doplata(id, "K", 200, $"Rozliczenie do {numer}", t.K.IdPracownika, "7777");

        // zaplata rises to 300. The document leaves the unpaid list (true) but stays in the full
        // list (false), now with two cash documents.
        Assert.Equal(("7777", "K", 300m), (doplata.Nr, doplata.Rodzaj, t.Dokument(id).Dec("zaplata")));
        Assert.Empty(t.K.Kasa.DokumentyKontrahenta(t.Firma.Id, true).Rows);
        Assert.Single(t.K.Kasa.DokumentyKontrahenta(t.Firma.Id, false).Rows);
        Assert.Equal(2, t.K.Kasa.DokumentyKasoweDoDokumentu(id).Rows.Count);
        // An unknown document id throws.
        Assert.Equal("Dokument nie istnieje.", Assert.Throws<InvalidOperationException>(() => t.K.Kasa.Doplata(id + 100, "G", 1, "x", 1)).Message);
    }
}
