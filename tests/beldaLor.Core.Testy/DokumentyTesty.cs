/*
 * Tests sales documents against a new database for each test, created by BazaTestowa and dropped
 * when its using scope ends, with a Kontekst built over it. Sprzedaz builds a document the way a
 * table bill does: it opens an order, adds menu items at their card prices and calls
 * Rozliczenie.Wystaw. The tests then cover listing with filters, collective invoices, storno,
 * deletion and change to an invoice, cash receipts and payouts, and advance invoices. The expected
 * amounts follow from the card prices seen here: 000001 costs 12, 000002 costs 32, 000003 costs 9
 * and 000004 costs 12.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Fiskalne;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Dokument sprzedaży wystawiony jak z rachunku stolika: zamówienie, pozycje z karty, Rozliczenie.Wystaw.</summary>
internal static class Sprzedaz
{
    /// <summary>
    /// A null zaplata leaves the document fully paid (the PA shows up under Zaplacone), while 0m
    /// leaves the whole amount outstanding. Both Potrawa and the Single lookup of the document type
    /// throw if the index or the symbol is missing.
    /// </summary>
    public static WynikRachunku Wystaw(Kontekst k, string symbol, long kod, decimal? zaplata, params (string indeks, decimal ilosc)[] pozycje)
    {
        long idz = k.Sala.NoweZamowienie("1", 1, "0", 1);
        foreach (var (indeks, ilosc) in pozycje)
        {
            var p = k.Sala.Potrawa(indeks)!;
            // The name and warehouse taken from the card are trimmed before the item is added to
            // the order.
            k.Sala.DodajPozycje(idz, indeks, p.Long("id"), p.Str("nazw_mat").Trim(), ilosc, p.Dec("cena"), p.Str("magazyn").Trim(), "", 1);
        }
        var rodzaj = k.Rozliczenie.RodzajeDokumentow("0").Single(r => r.Symbol == symbol);
        return k.Rozliczenie.Wystaw(new DaneRachunku
        {
            IdZamowienia = idz, Rodzaj = rodzaj, KodGoscia = kod, Zaplata = zaplata, Pracownik = 1, DataSprzedazy = DateTime.Today,
        });
    }

    /// <summary>Kontrahent słownika gości (slowodb) o podanym kodzie; zwraca jego id.</summary>
    public static long Kontrahent(Baza b, long kod, string nazwa, string nip) => b.Wstaw("slowodb", new Dictionary<string, object?>
    {
        ["kod"] = kod, ["kto"] = nazwa, ["ulica"] = "Długa 1", ["kodpocz"] = "00-001", ["miasto"] = "Łódź", ["nip"] = nip,
    });

    /// <summary>
    /// The expected document numbers are built from this value, for example FP1/ followed by
    /// today's month and year.
    /// </summary>
    public static string Miesiac => DateTime.Today.ToString("MM/yyyy");
}

/// <summary>Dokumenty sprzedaży (312), faktury zbiorcze (313), anulowanie (104), płatności (404/405), zaliczki (107).</summary>
public class DokumentyTesty
{
    [Fact]
    public void Przeglad_FiltrStatusPozycjeImpreza()
    {
        using var b = BazaTestowa.Nowa("dok");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        var pa = Sprzedaz.Wystaw(k, "PA", 1, null, ("000001", 2));
        var fp = Sprzedaz.Wystaw(k, "FP", 2, 0m, ("000002", 1), ("000003", 2));

        // warunek jak z kontrolki Filtr: kolumna z KolumnyFiltra, wartość w cudzysłowie
        Assert.Contains(k.Dokumenty.KolumnyFiltra(), c => c.Sql == "d.impreza");
        var dt = k.Dokumenty.Lista("1=1 AND (t.symbol = 'FP')", DateTime.Today, DateTime.Today, StatusZaplaty.Wszystkie);
        var r = Assert.Single(dt.Rows.Cast<DataRow>());
        // pozostalo is 50 = 32 + 2 × 9, because the FP was issued with a payment of 0.
        Assert.Equal(("zaznacz", $"FP1/{Sprzedaz.Miesiac}", "Firma Żak", 50m), (dt.Columns[0].ColumnName, r.Str("sdow"), r.Str("platnik"), r.Dec("pozostalo")));
        Assert.Equal([fp.IdDokumentu], Ids(k.Dokumenty.Lista("", DateTime.Today, DateTime.Today, StatusZaplaty.Niezaplacone)));
        Assert.Equal([pa.IdDokumentu], Ids(k.Dokumenty.Lista("", DateTime.Today, DateTime.Today, StatusZaplaty.Zaplacone)));
        // A range that ends yesterday leaves out both of today's documents.
        Assert.Empty(k.Dokumenty.Lista("", DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), StatusZaplaty.Wszystkie).Rows);

        var poz = k.Dokumenty.Pozycje(fp.IdDokumentu).Rows.Cast<DataRow>().ToList();
        // Positions come back in the order they were added; Kawa is 2 × 9 = 18.
        Assert.Equal([("Kotlet schabowy", 32m), ("Kawa", 18m)], poz.Select(p => (p.Str("nazwa"), p.Dec("wartosc"))));

        // UstawImpreza returns the number of documents it marked, here the single paragon.
        Assert.Equal(1, k.Dokumenty.UstawImpreza([pa.IdDokumentu], true));
        Assert.Equal([pa.IdDokumentu], Ids(k.Dokumenty.Lista("1=1 AND (d.impreza = '1')", DateTime.Today, DateTime.Today, StatusZaplaty.Wszystkie)));
    }

    [Fact]
    public void FakturaZbiorcza_ZZaznaczonych_PrzegladDuplikatOdbiorcaUsun()
    {
        using var b = BazaTestowa.Nowa("fzb");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        long idFirmy = Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        long idInnej = Sprzedaz.Kontrahent(b.Baza, 3, "Inna", "");
        var d1 = Sprzedaz.Wystaw(k, "PA", 2, null, ("000002", 1));
        var d2 = Sprzedaz.Wystaw(k, "PA", 2, 0m, ("000004", 2));
        long[] ids = [d1.IdDokumentu, d2.IdDokumentu];

        // jak FormFakturaZbiorcza: projekt, odbiorca = najmniejsze id płatnika, numer automatyczny
        var p = k.Faktury.Projekt(ids);
        // Both documents have payer code 2, so there is one payer. Kwota is 32 + 24 = 56, and
        // Zaplacono is 32 because only d1 (null payment) counts as paid.
        Assert.Equal((2L, 1, 56m, 32m), (p.KodPlatnika, p.IluPlatnikow, p.Kwota, p.Zaplacono));
        long idf = k.Faktury.WystawFaktureZbiorcza(p.Dokumenty, idFirmy, DateTime.Today, DateTime.Today, "", 1, "0");
        var f = Assert.Single(k.Faktury.FakturyZbiorcze(DateTime.Today, DateTime.Today).Rows.Cast<DataRow>());
        // brutto 32 (B 8%) + 24 (A 23%): netto 29,63 + 19,51
        Assert.Equal(($"FS1/{Sprzedaz.Miesiac}", "Firma Żak", 2L, 56m, 49.14m, 24m), (f.Str("dokument"), f.Str("platnik"), f.Long("dokumentow"), f.Dec("kwota"), f.Dec("kwotan"), f.Dec("pozostalo")));
        // Issuing a second collective invoice over the same documents throws.
        var e = Assert.Throws<InvalidOperationException>(() => k.Faktury.WystawFaktureZbiorcza(ids, idFirmy, DateTime.Today, DateTime.Today, "", 1, "0"));
        Assert.StartsWith("Dokumenty są już objęte fakturą zbiorczą", e.Message);

        var wydruk = k.Faktury.Wydruk(idf, ["Restauracja"], duplikat: true);
        Assert.Contains($"FAKTURA ZBIORCZA nr FS1/{Sprzedaz.Miesiac}   DUPLIKAT", wydruk);
        Assert.Contains("         NIP 1234563218", wydruk);
        Assert.Contains(wydruk, l => l.Contains("Kotlet schabowy") && l.Contains("32,00"));

        k.Faktury.ZmienOdbiorce(idf, idInnej);
        Assert.Equal("Inna", k.Faktury.FakturyZbiorcze(DateTime.Today, DateTime.Today).Rows[0].Str("platnik"));
        // The expected result is 2, the number of documents the invoice covered.
        Assert.Equal(2, k.Faktury.UsunFaktureZbiorcza(idf));
        Assert.Empty(k.Faktury.FakturyZbiorcze(DateTime.Today, DateTime.Today).Rows);
        // After the invoice is deleted, the documents are no longer reported as already invoiced.
        Assert.Empty(k.Faktury.Projekt(ids).JuzZafakturowane);
    }

    [Fact]
    public void Anulowanie_StornoUsuniecieZmianaNaFakture()
    {
        using var b = BazaTestowa.Nowa("anu");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        var pa = Sprzedaz.Wystaw(k, "PA", 1, null, ("000001", 2), ("000004", 1));

        // Storno creates a new document and returns its id.
        long st = k.Rozliczenie.Storno(pa.IdDokumentu, 1);
        var s = k.Rozliczenie.Dokument(st)!;
        // The storno takes the original number with -STORNO added, and its amount is -(2 × 12 +
        // 12) = -36, with no payment.
        Assert.Equal(("PA1-STORNO", -36m, -24m, 0m), (s.Str("sdow"), s.Dec("kwota"), s.Dec("brb"), s.Dec("zaplata")));
        // Each quantity is negated, and positions keep their order.
        Assert.Equal([-2m, -1m], k.Dokumenty.Pozycje(st).Rows.Cast<DataRow>().Select(r => r.Dec("ilosc")));
        // storno storna – komunikat programu
        Assert.Equal("To jest już dokument storna.", Assert.Throws<InvalidOperationException>(() => k.Rozliczenie.Storno(st, 1)).Message);
        // drugie storno tego samego paragonu – komunikat, bez drugiego dokumentu storna
        Assert.Equal("Ten dokument został już wystornowany.", Assert.Throws<InvalidOperationException>(() => k.Rozliczenie.Storno(pa.IdDokumentu, 1)).Message);

        // paragon na fakturę: numer rodzaju FP z gwiazdką, nowy płatnik; faktury już się nie zmienia
        Assert.Equal($"FP1/{Sprzedaz.Miesiac}*", k.Rozliczenie.ZmienNaFakture(pa.IdDokumentu, 2, "0", "0"));
        // ZmienNaFakture keeps the same document id and changes its type and payer code on that
        // row.
        var d = k.Rozliczenie.Dokument(pa.IdDokumentu)!;
        Assert.Equal((1L, 2L), (d.Long("typ"), d.Long("kod")));
        Assert.Equal("Zmienić na fakturę można tylko RW lub paragon!",
            Assert.Throws<InvalidOperationException>(() => k.Rozliczenie.ZmienNaFakture(pa.IdDokumentu, 2, "0", "0")).Message);

        // Deleting the storno removes the document and its positions, and writes a syslog entry
        // that names its number.
        k.Rozliczenie.Usun(st, 1);
        Assert.Null(k.Rozliczenie.Dokument(st));
        Assert.Empty(k.Dokumenty.Pozycje(st).Rows);
        Assert.True(b.Baza.SkalarLong("SELECT COUNT(*) FROM syslog WHERE co=6000101 AND objaw LIKE '%PA1-STORNO%'") > 0);
    }

    [Fact]
    public void Platnosci_DoplataDoDokumentu_KpKw()
    {
        using var b = BazaTestowa.Nowa("kpkw");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        var fp = Sprzedaz.Wystaw(k, "FP", 2, 0m, ("000002", 1));

        // With a payment of 0, the whole 32 is still outstanding in the list of unpaid documents.
        Assert.Equal(32m, Assert.Single(k.Rozliczenie.DokumentyKontrahenta(2, true).Rows.Cast<DataRow>()).Dec("pozostalo"));
        // Doplata returns the id of the KP cash document, which has a padded number and refers to
        // the paid document.
        long kp = k.Rozliczenie.Doplata(fp.IdDokumentu, 32m, "G", 1);
        var r = k.Rozliczenie.DokumentKasowy(kp)!;
        Assert.Equal(("KP     1", 32m, "Firma Żak", 1L), (r.Str("nr"), r.Dec("kwota"), r.Str("kto"), r.Long("nrpoz")));
        // After the full 32 is paid, the document drops out of the unpaid list.
        Assert.Empty(k.Rozliczenie.DokumentyKontrahenta(2, true).Rows);
        Assert.Equal(32m, Assert.Single(k.Rozliczenie.WplatyDoDokumentu(fp.IdDokumentu).Rows.Cast<DataRow>()).Dec("kwota"));

        // KW: wypłata bez dokumentu sprzedaży; stan kasy 32 − 20
        r = k.Rozliczenie.DokumentKasowy(k.Rozliczenie.Wplata(2, 0m, 20m, "G", "Zwrot zaliczki", 1))!;
        Assert.Equal(("KW     1", -20m, 999_999L), (r.Str("nr"), r.Dec("kwota"), r.Long("dokument_id")));
        // The cash balance is 32 from the KP minus 20 from the KW.
        Assert.Equal(12m, b.Baza.Zapytanie("SELECT stkasy FROM stkasy").Rows[0].Dec("stkasy"));
        // A description made only of whitespace is rejected.
        Assert.Throws<InvalidOperationException>(() => k.Rozliczenie.Wplata(2, 0m, 20m, "G", " ", 1));
    }

    [Fact]
    public void Zaliczka_FakturaParagonKorekta()
    {
        using var b = BazaTestowa.Nowa("zal");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");

        // ZALICB is 0, so only the ZALICA position is created; Pozycja checks that with
        // Assert.Single.
        var fz = k.Faktury.WystawZaliczke(new DaneZaliczki { KodKlienta = 2, Kwoty = new() { ["ZALICA"] = 100m, ["ZALICB"] = 0m }, Zaplata = 100m, Pracownik = 1 });
        var d = k.Rozliczenie.Dokument(fz.IdDokumentu)!;
        Assert.Equal(($"FZ1/{Sprzedaz.Miesiac}", 4L, 100m, 100m, "3"), (d.Str("sdow"), d.Long("typ"), d.Dec("kwota"), d.Dec("bra"), d.Str("stfz")));
        Assert.Equal(("ZALICA", "Zaliczka 23%", 1m), Pozycja(k, fz.IdDokumentu));

        // paragon zaliczki na drukarce fiskalnej (symulacja)
        var s = new KanalSymulacja();
        // The simulated channel records every frame sent, so the receipt text can be checked
        // without a printer.
        new DrukarkaPosnet(s, new KonfiguracjaFiskalna { Symulacja = true }).Paragon(k.Rozliczenie.DaneParagonu(fz.IdDokumentu));
        Assert.Contains("trline\tnaZaliczka 23%\tvt0\tpr10000\til1.00\t", s.Odebrane);

        // A correction with a negative amount gets an FK number.
        var fk = k.Faktury.WystawZaliczke(new DaneZaliczki { KodKlienta = 2, Korekta = true, Kwoty = new() { ["ZALICA"] = -40m }, Zaplata = -40m, Pracownik = 1 });
        Assert.Equal(($"FK1/{Sprzedaz.Miesiac}", -40m), (fk.Numer, k.Rozliczenie.Dokument(fk.IdDokumentu)!.Dec("kwota")));
        // The +100 advance payment produces KP 1 and the -40 correction produces KW 1, each
        // numbered in its own series.
        Assert.Equal(["KP     1", "KW     1"], b.Baza.Zapytanie("SELECT nr FROM raport ORDER BY id").Rows.Cast<DataRow>().Select(r => r.Str("nr")));
        Assert.Equal("Nie wybrano klienta.", Assert.Throws<InvalidOperationException>(
            () => k.Faktury.WystawZaliczke(new DaneZaliczki { Kwoty = new() { ["ZALICA"] = 1m } })).Message);
    }

    private static List<long> Ids(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => r.Long("id")).ToList();

    /// <summary>
    /// Assert.Single requires the document to have exactly one position.
    /// </summary>
    private static (string, string, decimal) Pozycja(Kontekst k, long id)
    {
        var r = Assert.Single(k.Dokumenty.Pozycje(id).Rows.Cast<DataRow>());
        return (r.Str("ind_typ"), r.Str("usluga"), r.Dec("ilosc"));
    }
}
