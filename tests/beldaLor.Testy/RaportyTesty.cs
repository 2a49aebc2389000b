/*
 * Runs report definitions from KatalogRaportow against data made by the core services. Helpers
 * fill a fresh BazaTestowa with bills, purchase receipts, raw materials and recipes. Each test
 * then calls a definition's Dane, builds every view through Widok, which repeats how the report
 * window fills a grid, and checks details, summaries and sometimes the definition's Akcja. Each
 * test calls the Kontekst helper first, because it sets the pl-PL culture that the formatted
 * summary strings are compared in. Okna answers dialogs opened by actions or buttons: it polls
 * Application.OpenForms on a timer while the blocking call runs on the same thread. The last test
 * drives the FormRaport window itself through search, view switching, Excel export and print
 * preview.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Core.Testy;
using beldaLor.Raporty;
using CustomGrid;
using Xunit;
using static beldaLor.Testy.OknaTestu;

namespace beldaLor.Testy;

/// <summary>
/// Katalog raportów (§2.5): dane raportów tak, jak wywołuje je KatalogRaportow (Dane, widoki, szczegóły, akcja),
/// na dokumentach, zakupach i zamówieniach zrobionych przez rdzeń; raz przez FormRaport – widok, podgląd wydruku, Excel.
/// </summary>
public class RaportyTesty
{
    // ------------------------------------------------ dane jak z programu (za testami beldaLor.Core)

    /// <summary>Rachunek stolika: zamówienie, pozycje (cena z karty albo zmieniona), Rozliczenie.Wystaw.</summary>
    internal static WynikRachunku Wystaw(Kontekst k, string symbol, long kod, decimal? zaplata, string forma, params (string indeks, decimal ilosc, decimal? cena)[] pozycje)
    {
        // Opens a new order on table "1" and keeps its id, so that each bill gets its own order
        // and the positions below are tied to it.
        long idz = k.Sala.NoweZamowienie("1", 1, "0", 2);
        // Each tuple adds one position; a null price takes the menu price p.Dec("cena"), while a
        // given price acts as a changed price (the 7 instead of 9 for coffee that report 308 later
        // reports).
        foreach (var (indeks, ilosc, cena) in pozycje)
        {
            // The dish must exist in the starting database; the null-forgiving operator means a
            // missing index fails later with a NullReferenceException, not with a clear message.
            var p = k.Sala.Potrawa(indeks)!;
            // Name and warehouse are trimmed because the table stores padded text columns; the
            // warehouse here ("K" or "B") is what report 303 later groups by.
            k.Sala.DodajPozycje(idz, indeks, p.Long("id"), p.Str("nazw_mat").Trim(), ilosc, cena ?? p.Dec("cena"), p.Str("magazyn").Trim(), "", 1);
        }
        // Single throws unless exactly one document type for branch "0" has this symbol, so "PA"
        // and "FP" must each be defined once.
        var rodzaj = k.Rozliczenie.RodzajeDokumentow("0").Single(r => r.Symbol == symbol);
        // A null Zaplata leaves the payment to Rozliczenie; in the sales data, paragons issued
        // with null count as fully paid (the 31 paid in report 301 is 24 + 0 + 7).
        return k.Rozliczenie.Wystaw(new DaneRachunku
        {
            IdZamowienia = idz, Rodzaj = rodzaj, KodGoscia = kod, Zaplata = zaplata, FormaPlatnosci = forma, Pracownik = 1, DataSprzedazy = DateTime.Today,
        });
    }

    /// <summary>
    /// Inserts a customer with the given code and returns the id from Wstaw; code 2 is the payer
    /// that the FP invoice and the collective invoice point to.
    /// </summary>
    internal static long Kontrahent(Baza b, long kod, string nazwa) => b.Wstaw("slowodb", new Dictionary<string, object?>
    {
        ["kod"] = kod, ["kto"] = nazwa, ["ulica"] = "Długa 1", ["kodpocz"] = "00-001", ["miasto"] = "Łódź", ["nip"] = "1234563218",
    });

    /// <summary>Surowiec jak z okna słownika (wszystkie pola, niewpisane puste).</summary>
    private static void Surowiec(Kontekst k, string ind, string nazwa, decimal cenazak, decimal cenagas)
    {
        // Goes through the same dictionary-driven save as the dictionary window, so the required
        // columns come from the definition and not from a fixed list.
        var d = SlownikiRepo.Surowce;
        // Case-insensitive keys let the assignments below overwrite the defaults even if
        // PolaDostepne spells a column with other casing.
        var w = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Every available field gets an empty value of its own type (0m, 0L, the "no" value of a
        // yes/no field or "N", PustaData, or ""), so the save never meets a null.
        foreach (var p in k.Slowniki.PolaDostepne(d))
            w[p.Kolumna] = p.Rodzaj switch
            {
                RodzajPola.Liczba or RodzajPola.Kwota => 0m,
                RodzajPola.Calkowita or RodzajPola.ListaIndeks => 0L,
                RodzajPola.TakNie => p.TakNie?.nie ?? "N",
                RodzajPola.Data => Baza.PustaData,
                _ => (object)"",
            };
        // Only these columns get real values: purchase price cenazak and gastronomic price cenagas
        // are what the stock, usage and price reports later multiply by quantities.
        w["ind_mat"] = ind; w["nazwasur"] = nazwa; w["vat"] = "B"; w["jm"] = "kg"; w["cenazak"] = cenazak; w["cenagas"] = cenagas;
        // Writes the filled row through the dictionary repository with identifier 0.
        k.Slowniki.Zapisz(d, 0, w);
    }

    /// <summary>
    /// Adds one recipe line: zuzycie is the quantity of raw material used per one dish, for example
    /// 0.1 kg of flour per soup.
    /// </summary>
    private static void Kalkulacja(Baza b, string potrawa, string surowiec, decimal zuzycie) =>
        b.Wstaw("zesurow", new Dictionary<string, object?> { ["ind_typ"] = potrawa, ["ind_mat"] = surowiec, ["zuzycie"] = zuzycie });

    /// <summary>Przyjęcie PZ jak w FormZakupy.</summary>
    private static void PrzyjeciePZ(Kontekst k, params (string ind, decimal ilosc, decimal cena, string mag)[] pozycje)
    {
        // Creates a purchase order for contractor 1, to which the PZ positions are written before
        // the document is issued.
        long idz = k.Zakupy.NoweZamowienie(1);
        foreach (var (ind, ilosc, cena, mag) in pozycje)
            k.Zakupy.ZapiszPozycje(idz, new PozycjaPZ { Indeks = ind, Ilosc = ilosc, Cena = cena, Magazyn = mag });
        // Looks up the id of the "PZ" document type for branch "0"; First throws if none exists.
        long rodzaj = k.Zakupy.RodzajeDokumentow("0").Rows.Cast<DataRow>().First(r => r.Str("symbol") == "PZ").Long("id");
        // Plan(idz, false) gives the posting plan that Wystaw needs; the receipt is dated now, so
        // it falls inside the Dzis() range used by the warehouse reports.
        k.Zakupy.Wystaw(new DanePZ { IdZamowienia = idz, IdRodzaju = rodzaj, KodKontrahenta = 1, DataPrzyjecia = DateTime.Now, Pracownik = 1 }, k.Zakupy.Plan(idz, false));
    }

    /// <summary>
    /// Paragon 2 × zupa (12, B) gotówką, faktura dla kodu 2: schabowy 32 (B) + 2 × piwo 12 (A) przelewem bez zapłaty,
    /// paragon kawy po 7 zamiast 9 (zmiana ceny) kartą.
    /// </summary>
    private static (WynikRachunku pa, WynikRachunku fp, WynikRachunku kawa) Sprzedaz(Kontekst k, Baza b)
    {
        // Payer with code 2 must exist before the invoice for code 2 is issued.
        Kontrahent(b, 2, "Firma Żak");
        // Paragon: 2 × soup 12.00 = 24.00, cash.
        var pa = Wystaw(k, "PA", 1, null, "G", ("000001", 2, null));
        // Invoice: cutlet 32.00 + 2 × beer 12.00 = 56.00 by transfer, with zero paid.
        var fp = Wystaw(k, "FP", 2, 0m, "P", ("000002", 1, null), ("000004", 2, null));
        // Coffee at 7.00 instead of the menu 9.00, by card; the total of all three documents is 24
        // + 56 + 7 = 87.
        var kawa = Wystaw(k, "PA", 1, null, "K", ("000003", 1, 7m));
        return (pa, fp, kawa);
    }

    /// <summary>
    /// From today's midnight to 23:59:59 today, so all documents issued during the test day are
    /// included.
    /// </summary>
    private static ParametryRaportu Dzis() => new() { Od = DateTime.Today, Do = DateTime.Today.AddDays(1).AddSeconds(-1) };

    /// <summary>
    /// Tabela widoku jak FormRaport.ZasilWidok (przekształcenie, grupowanie albo dane); każda kolumna widoku musi w niej być.
    /// </summary>
    private static List<DataRow> Widok(Kontekst k, DefinicjaRaportu d, DataTable dane, string nazwa)
    {
        // Single requires each view name to be unique within the definition.
        var w = d.Widoki.Single(x => x.Nazwa == nazwa);
        // Order of choice: a custom transform wins, then grouping by the view's keys and
        // aggregates, otherwise the raw data is shown as it is.
        var t = w.Przeksztalc is not null ? w.Przeksztalc(k, dane)
            : w.Grupowany ? Agregacja.Grupuj(dane, w.Klucze!.Select(x => (x.Nazwa, x.Wartosc, x.Typ)).ToArray(), w.Agregaty) : dane;
        // Fails when any view column is not in the resulting table, which is exactly what would
        // break the grid binding in the report window.
        Assert.Empty(w.Kolumny.Select(c => c.Pole).Where(c => !t.Columns.Contains(c)));
        // DataView.ToTable returns a new sorted table, so the returned rows come out in the view's
        // own order, which the ordered assertions rely on.
        if (w.Sortowanie is not null) t = new DataView(t) { Sort = w.Sortowanie }.ToTable();
        return t.Rows.Cast<DataRow>().ToList();
    }

    /// <summary>Każdy widok definicji daje tabelę z wszystkimi swoimi kolumnami.</summary>
    private static void WszystkieWidoki(Kontekst k, DefinicjaRaportu d, DataTable dane)
    {
        // Builds each view only for the column check inside Widok; the rows are discarded.
        foreach (var w in d.Widoki) Widok(k, d, dane, w.Nazwa);
    }

    /// <summary>Szczegóły wiersza widoku z kolumnami szczegółów.</summary>
    private static List<DataRow> Szczegoly(Kontekst k, DefinicjaRaportu d, string widok, DataRow r)
    {
        // The view must define Szczegoly and KolumnySzczegolow; the null-forgiving operators make
        // a view without details fail with an exception.
        var w = d.Widoki.Single(x => x.Nazwa == widok);
        // Details are computed from one row of the view, as when the user expands a row.
        var t = w.Szczegoly!(k, r);
        // Same column check as in Widok, applied to the detail columns.
        Assert.Empty(w.KolumnySzczegolow!.Select(c => c.Pole).Where(c => !t.Columns.Contains(c)));
        return t.Rows.Cast<DataRow>().ToList();
    }

    /// <summary>Kontekst programu; kultura pl-PL jak ustawia Program.Main (kwoty w podsumowaniach).</summary>
    private static Kontekst Kontekst(BazaTestowa b)
    {
        // pl-PL formats 24 as "24,00" and uses a non-breaking space as the thousands separator,
        // which is why summary strings are compared after replacing U+00A0 with a space.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // Each test gets a new context over its own database, with default program settings.
        return new Kontekst(b.Baza, new UstawieniaProgramu());
    }

    /// <summary>
    /// Wszystkie() maps a report code to a factory; each call builds a new definition, so tests do
    /// not share definition state.
    /// </summary>
    private static DefinicjaRaportu Kod(int kod) => KatalogRaportow.Wszystkie()[kod]();

    // ------------------------------------------------ raporty

    [Fact]
    public void Sprzedaz_301_304_306_307_DokumentyFormyVatKlienciKelnerzy()
    {
        // Each test uses a database under its own name, so tests of this class do not see each
        // other's documents.
        using var b = BazaTestowa.Nowa("rsp");
        var k = Kontekst(b);
        // Produces 3 documents: pa, fp and the coffee paragon (not needed here).
        var (pa, fp, _) = Sprzedaz(k, b.Baza);

        // Report 301: sales documents.
        var d301 = Kod(301);
        var dane = d301.Dane(k, Dzis());
        WszystkieWidoki(k, d301, dane);
        // 3 documents, amount 24 + 56 + 7 = 87, paid 24 + 0 + 7 = 31.
        Assert.Equal((3, 87m, 31m), (dane.Rows.Count, dane.Rows.Cast<DataRow>().Sum(r => r.Dec("kwota")), dane.Rows.Cast<DataRow>().Sum(r => r.Dec("zaplata"))));
        // Grouping by payment form gives one document each: cash 24, card 7, transfer 56; sorted
        // by form text because the view order is not asserted.
        Assert.Equal([("G - Gotówka", 1L, 24m), ("K - Karta", 1L, 7m), ("P - Przelew", 1L, 56m)],
            Widok(k, d301, dane, "Formy płatności").OrderBy(r => r.Str("forma")).Select(r => (r.Str("forma"), r.Long("ile"), r.Dec("kwota"))));
        // The summary lists payment forms with amounts in the pl-PL format.
        Assert.Equal("G - Gotówka: 24,00   K - Karta: 7,00   P - Przelew: 56,00", d301.Podsumowanie!(k, Dzis(), dane).Replace('\u00a0', ' '));
        // The invoice row is found by document id, not by position, because the row order of Dane
        // is not asserted.
        var fv = dane.Rows.Cast<DataRow>().Single(r => r.Long("id") == fp.IdDokumentu);
        // Invoice details: cutlet 1 × 32 and beer 2 × 12 = 24.
        Assert.Equal([("000002", 32m), ("000004", 24m)], Szczegoly(k, d301, "Dokumenty", fv).Select(r => (r.Str("ind_typ"), r.Dec("wartosc"))));
        // filtr form płatności i płatnika jak z panelu kryteriów
        Assert.Equal([pa.IdDokumentu], d301.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), FormyPlatnosci = ["G"] }).Rows.Cast<DataRow>().Select(r => r.Long("id")));
        // Payer range 2..2 keeps only the invoice; the two paragons were issued for code 1.
        Assert.Equal([fp.IdDokumentu], d301.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), PlatnikOd = 2, PlatnikDo = 2 }).Rows.Cast<DataRow>().Select(r => r.Long("id")));

        // 304: wg daty sprzedaży (sam dzień) i rodzaju dokumentu; rejestr VAT – B: 24 + 32 + 7, A: 24 (23%)
        var d304 = Kod(304);
        // With WgDatySprzedazy the range is compared with the sale date, which is DateTime.Today,
        // so a range of only that day still returns all three documents.
        Assert.Equal(3, d304.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Today, WgDatySprzedazy = true }).Rows.Count);
        // Filtering by document type id 1 returns only the invoice, so in the starting database id
        // 1 is the FP type.
        Assert.Equal([fp.IdDokumentu], d304.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), RodzajeDokumentow = [1] }).Rows.Cast<DataRow>().Select(r => r.Long("id")));
        // The 304 views are built on the 301 data table, so they need the same columns.
        WszystkieWidoki(k, d304, dane);
        // Rate A: 24 gross / 1.23 = 19.51 net, VAT 4.49; rate B: 3 positions for 24 + 32 + 7 = 63
        // gross, 58.33 net, 4.67 VAT.
        Assert.Equal([("A", 1, 24m, 19.51m, 4.49m), ("B", 3, 63m, 58.33m, 4.67m)],
            Widok(k, d304, dane, "Rejestr VAT (stawki)").Select(r => (r.Str("stawka"), r.Int("ile"), r.Dec("brutto"), r.Dec("netto"), r.Dec("vat"))));

        // 306: klienci wg kwoty; 307: kelner
        var d306 = Kod(306);
        // Report 306 also works on the 301 data.
        WszystkieWidoki(k, d306, dane);
        // Customers sorted by amount descending: code 2 with 56, then code 1 with 24 + 7 = 31.
        Assert.Equal([(2L, "Firma Żak", 56m), (1L, "Detalista", 31m)], Widok(k, d306, dane, "Klienci").Select(r => (r.Long("kod"), r.Str("platnik"), r.Dec("kwota"))));
        // Report 307 groups the same data by employee.
        var d307 = Kod(307);
        WszystkieWidoki(k, d307, dane);
        // All three documents were issued by employee 1, so there is one row.
        var kel = Assert.Single(Widok(k, d307, dane, "Pracownicy"));
        // Employee 1 is the administrator account of the starting database: 3 documents, 87.
        Assert.Equal((1L, "Administrator programu", 3L, 87m), (kel.Long("prac"), kel.Str("pracownik"), kel.Long("ile"), kel.Dec("kwota")));
    }

    /// <summary>
    /// Report 303 gives positions of sold dishes; 309, 310 and 308 are built on the same sales.
    /// </summary>
    [Fact]
    public void Kelner_102_303_309_310_308_PozycjePotrawyGrupyUpusty()
    {
        // Separate database so these sales are the only data.
        using var b = BazaTestowa.Nowa("rke");
        var k = Kontekst(b);
        // Same three documents as in the sales test.
        Sprzedaz(k, b.Baza);

        // Report 303: document positions.
        var d303 = Kod(303);
        // Positions for today.
        var dane = d303.Dane(k, Dzis());
        // Every 303 view must find its columns in the position table.
        WszystkieWidoki(k, d303, dane);
        // 4 positions (soup, cutlet, beer, coffee) with value 24 + 32 + 24 + 7 = 87.
        Assert.Equal((4, 87m), (dane.Rows.Count, dane.Rows.Cast<DataRow>().Sum(r => r.Dec("wartosc"))));
        // Warehouse K: soup 24 + cutlet 32 = 56; warehouse B: beer 24 + coffee 7 = 31, listed from
        // the larger value.
        Assert.Equal([("K", 56m), ("B", 31m)], Widok(k, d303, dane, "Magazyny").Select(r => (r.Str("magazyn"), r.Dec("wartosc"))));
        // The first document is paragon PA1 with amount and position value both 24; the number is
        // trimmed because sdow is stored padded.
        Assert.Equal([("PA1", 24m, 24m)],
            Widok(k, d303, dane, "Dokumenty").Take(1).Select(r => (r.Str("sdow").Trim(), r.Dec("kwota"), r.Dec("wartosc"))));
        // 102 – raport własny: ten sam raport zawężony do pracownika
        Assert.True(Kod(102).TylkoZalogowany);
        // Employee range 2..2 gives no rows, because every position was sold by employee 1.
        Assert.Empty(Kod(102).Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), PracownikOd = 2, PracownikDo = 2 }).Rows);

        // Report 309 totals per dish.
        var d309 = Kod(309);
        // The 309 views must find their columns in the 303 positions.
        WszystkieWidoki(k, d309, dane);
        // The "Potrawy" view, one row per dish index.
        var potrawy = Widok(k, d309, dane, "Potrawy");
        // One row per dish index in index order: soup 2 for 24, cutlet 1 for 32, coffee 1 for 7
        // (changed price), beer 2 for 24.
        Assert.Equal([("000001", 2m, 24m), ("000002", 1m, 32m), ("000003", 1m, 7m), ("000004", 2m, 24m)], potrawy.Select(r => (r.Str("ind_typ"), r.Dec("ilosc"), r.Dec("wartosc"))));
        // Beer at rate A: 24 / 1.23 = 19.51 net, the same as in the VAT register.
        Assert.Equal(19.51m, potrawy[3].Dec("netto"));

        // Report 310 groups dishes by menu group.
        var d310 = Kod(310);
        // The 310 views must find their columns in the 303 positions.
        WszystkieWidoki(k, d310, dane);
        // Drinks group: beer 24 + coffee 7 = 31.
        Assert.Equal([("1", "Zupy", 24m), ("2", "Dania główne", 32m), ("3", "Napoje", 31m)],
            Widok(k, d310, dane, "Grupy").Select(r => (r.Str("grupa"), r.Str("grupa_nazwa"), r.Dec("wartosc"))));

        // 308: kawa po 7 zamiast 9 – rabat 2,00
        var d308 = Kod(308);
        // Both percentage discounts and price changes are asked for, so the coffee sold below its
        // menu price is included.
        var up = d308.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), UpustyProcentowe = true, ZmianyCen = true });
        // The 308 views run on the discount data itself, not on the 303 positions.
        WszystkieWidoki(k, d308, up);
        // Only the coffee position differs from the menu price.
        var r308 = Assert.Single(up.Rows.Cast<DataRow>());
        // Discount 9 − 7 = 2.
        Assert.Equal(("000003", 9m, 7m, 2m), (r308.Str("ind_typ"), r308.Dec("cena_cennik"), r308.Dec("cena"), r308.Dec("rabat")));
        // Asking only for percentage discounts leaves the price change out, so the result is
        // empty.
        Assert.Empty(d308.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), UpustyProcentowe = true }).Rows);
    }

    /// <summary>
    /// Warehouse reports 205, 204, 315, 203 and 216 on one receipt and one sale.
    /// </summary>
    [Fact]
    public void Magazyn_205_204_315_203_216_ZuzycieStanyKartotekaObrotSprzedazWCenieZakupu()
    {
        // Separate database for the warehouse data.
        using var b = BazaTestowa.Nowa("rmg");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // mąka: 0,1 kg na zupę; PZ 10 kg po 2,00 (gastr. 3,00); sprzedane 2 zupy
        Surowiec(k, "S001", "Mąka", 2m, 3m);
        // 0.1 kg of flour per soup.
        Kalkulacja(b.Baza, "000001", "S001", 0.1m);
        // 10 kg at 2.00 into warehouse K, so the stock value is 20.00 at purchase price and 30.00
        // at gastronomic price.
        PrzyjeciePZ(k, ("S001", 10, 2m, "K"));
        // Soup × 2 uses flour; coffee has no recipe and uses nothing.
        Wystaw(k, "PA", 1, null, "G", ("000001", 2, null), ("000003", 1, null));

        // Report 205: usage of raw materials.
        var d205 = Kod(205);
        // Usage for today.
        var zu = d205.Dane(k, Dzis());
        // The 205 views must find their columns in the usage data.
        WszystkieWidoki(k, d205, zu);
        // Only flour was used.
        var z = Assert.Single(zu.Rows.Cast<DataRow>());
        // 2 × 0.1 = 0.2 kg; 0.2 × 2.00 = 0.40 at purchase price, 0.2 × 3.00 = 0.60 at gastronomic
        // price.
        Assert.Equal(("S001", 0.2m, 0.40m, 0.60m), (z.Str("ind_mat"), z.Dec("rozch"), z.Dec("wartosc_zak"), z.Dec("wartosc_gas")));

        // Report 204: stock of raw materials.
        var d204 = Kod(204);
        // Stock for today.
        var st = d204.Dane(k, Dzis());
        // The 204 views must find their columns in the stock data.
        WszystkieWidoki(k, d204, st);
        // Flour is found by index, as the stock may list other raw materials.
        var s = st.Rows.Cast<DataRow>().Single(r => r.Str("ind_mat") == "S001");
        // Stock 10 − 0.2 = 9.8; value 9.8 × 2.00 = 19.60.
        Assert.Equal((10m, 0.2m, 9.8m, 19.60m), (s.Dec("przych"), s.Dec("rozch"), s.Dec("stan"), s.Dec("wartosc_zak")));

        // Report 315 shows the stock card history and works on the 204 stock table.
        var d315 = Kod(315);
        WszystkieWidoki(k, d315, st);
        // Card: the receipt brings the stock to 10, the usage takes it to 9.8.
        Assert.Equal([(10m, 0m, 10m), (0m, 0.2m, 9.8m)], Szczegoly(k, d315, "Surowce", s).Select(r => (r.Dec("przych"), r.Dec("rozch"), r.Dec("stan"))));

        // obrót: początek 0 + zakupy 30 (gastr.) − zużycie 0,60 − koniec 29,40 = 0
        var d203 = Kod(203);
        // Turnover for today.
        var ob = d203.Dane(k, Dzis());
        // The 203 views must find their columns in the turnover data.
        WszystkieWidoki(k, d203, ob);
        // Values in row order; the rows form a fixed balance sheet, not data rows.
        var wart = ob.Rows.Cast<DataRow>().Select(r => r.Dec("wartosc")).ToList();
        // Start 0, purchases 10 × 3 = 30, subtotal 30, usage 0.60, end 9.8 × 3 = 29.40, difference
        // 30 − 0.60 − 29.40 = 0.
        Assert.Equal([0m, 30m, 30m, 0.60m, 29.40m, 0m], wart);
        // Every balance row has a label.
        Assert.All(ob.Rows.Cast<DataRow>(), r => Assert.NotEqual("", r.Str("pozycja").Trim()));

        // 216: koszt mąki z PZ1 po 2,00 (FIFO); kawa bez kalkulacji nie ma kosztu
        var d216 = Kod(216);
        // FIFO costing for today.
        var fifo = d216.Dane(k, Dzis());
        // The 216 views must find their columns in the costing data.
        WszystkieWidoki(k, d216, fifo);
        // Only the soup appears in this view, because coffee has no recipe.
        var p = Assert.Single(Widok(k, d216, fifo, "Potrawy (podstawowy)"));
        // Sales 24, purchase cost 0.2 × 2.00 = 0.40, margin 24 − 0.40 = 23.60.
        Assert.Equal(("000001", 2m, 24m, 0.40m, 23.60m), (p.Str("ind_typ"), p.Dec("ilosc"), p.Dec("wartosc_sprzedazy"), p.Dec("wartosc_zakupu"), p.Dec("marza")));
        // The split by raw material names the delivery the cost came from: the first PZ.
        Assert.Equal("PZ1", Assert.Single(Widok(k, d216, fifo, "W rozbiciu na surowce")).Str("dostawa"));
    }

    /// <summary>
    /// Report 215 checks recipes.
    /// </summary>
    [Fact]
    public void Kalkulacje_215_BledneKalkulacje()
    {
        // Separate database for the recipe data.
        using var b = BazaTestowa.Nowa("rkl");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // Only S001 is defined as a raw material.
        Surowiec(k, "S001", "Mąka", 2m, 3m);
        Kalkulacja(b.Baza, "000001", "S001", 0.1m);
        // The cutlet recipe points at S999, which was never saved as a raw material.
        Kalkulacja(b.Baza, "000002", "S999", 0.2m);

        var d = Kod(215);
        // Empty parameters: recipes are not limited by date.
        var dane = d.Dane(k, new ParametryRaportu());
        // The 215 views must find their columns in the recipe data.
        WszystkieWidoki(k, d, dane);
        // Both recipe lines are listed, the valid one and the broken one.
        Assert.Equal(2, dane.Rows.Count);
        // Only the S999 line is reported as an error.
        var bl = Assert.Single(Widok(k, d, dane, "Błędne kalkulacje"));
        // The error text names the missing raw material.
        Assert.Equal(("000002", "brak surowca"), (bl.Str("ind_typ"), bl.Str("blad")));
        // The summary counts the erroneous lines.
        Assert.Equal("błędnych pozycji kalkulacji: 1", d.Podsumowanie!(k, new ParametryRaportu(), dane));
    }

    /// <summary>
    /// Report 305 computes dish prices from recipes; its action writes them and logs an event read
    /// by 606.
    /// </summary>
    [Fact]
    public void ZmianaCen_305_AkcjaZmieniaCenyIZapisujeDziennik_606()
    {
        // Separate database for the price data.
        using var b = BazaTestowa.Nowa("rzc");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // The logged-in employee is set so that the action's log entry carries a name.
        k.Pracownik = k.Pracownicy.Pobierz(1);
        // Flour at 2.00 purchase and 3.00 gastronomic price.
        Surowiec(k, "S001", "Mąka", 2m, 3m);
        // The soup uses 0.1 kg of flour.
        Kalkulacja(b.Baza, "000001", "S001", 0.1m);

        // Report 305: prices computed from recipes.
        var d = Kod(305);
        // Empty parameters: no date range.
        var dane = d.Dane(k, new ParametryRaportu());
        // The 305 views must find their columns in the price data.
        WszystkieWidoki(k, d, dane);
        // The soup row is found by its index.
        var zupa = dane.Rows.Cast<DataRow>().Single(r => r.Str("ind_typ") == "000001");
        // 0.1 × 2.00 = 0.20 and 0.1 × 3.00 = 0.3000; the second value keeps four decimal places.
        Assert.Equal((0.20m, 0.3000m), (zupa.Dec("wzak"), zupa.Dec("wgas")));

        // akcja: okienko – obie ceny, „Zmień ceny”, potwierdzenie „Tak”, informacja
        var komunikaty = new List<string>();
        // The action gets a null owner window; the handler sees the price change dialog and every
        // message box it opens.
        bool wynik = Okna(() => d.Akcja!.Value.Wykonaj(null!, k, new ParametryRaportu()), f =>
        {
            // The dialog is matched by title and by exact type Form, so a message box with the
            // same title is not treated as it.
            if (f.Text == "Automatyczna zmiana cen" && f.GetType() == typeof(Form))
            {
                // Every check box is ticked, so both prices are changed.
                foreach (var c in Wszystkie(f).OfType<CheckBox>()) c.Checked = true;
                Wszystkie(f).OfType<Button>().Single(x => x.Text == "Zmień ceny").PerformClick();
            }
            else { komunikaty.Add(Tresc(f)); f.DialogResult = f.GetType().Name == "MessageBoxForm" && Tresc(f).StartsWith("Zmienić") ? DialogResult.Yes : DialogResult.OK; }
        });
        // The action reports success.
        Assert.True(wynik);
        // The question text is cut to its start because its full text is not fixed; after "Yes" an
        // information box reports one dish changed.
        Assert.Equal(["Zmienić", "Zmieniono ceny 1 potraw."], komunikaty.Select(x => x.StartsWith("Zmienić") ? "Zmienić" : x));
        // The saved prices are read straight from the dish table.
        var p = b.Baza.Zapytanie("SELECT cenaza, cenagas FROM slpotraw WHERE ind_typ='000001'").Rows[0];
        // Saved with two decimals: 0.3000 becomes 0.30.
        Assert.Equal((0.20m, 0.30m), (p.Dec("cenaza"), p.Dec("cenagas")));

        // dziennik zdarzeń (606/605): wpis zmiany cen z nazwiskiem pracownika, filtr pracownika
        var dz = Kod(606);
        // Log from today's midnight to one minute after now, so the entry just written is
        // included.
        var log = dz.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1) });
        // The 606 views must find their columns in the log.
        WszystkieWidoki(k, dz, log);
        // The entry is picked by its event code 100500; Single also proves it was written once.
        var w = log.Rows.Cast<DataRow>().Single(r => r.Long("co") == 100500);
        Assert.Equal("Administrator programu", w.Str("pracownik"));
        // The description starts with the fixed prefix and the dish index.
        Assert.StartsWith("Aut. zmiana cen (c.g.s./c.g.n./c.z.s./c.z.n.):000001-", w.Str("objaw"));
        // Report 605 with employee range 2..2 is empty, because the change was made by employee 1.
        Assert.Empty(Kod(605).Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), PracownikOd = 2, PracownikDo = 2 }).Rows);
    }

    /// <summary>
    /// Report 403 is the cash report, with entries, a summary and closing.
    /// </summary>
    [Fact]
    public void RaportKasowy_403_WpisyPodsumowanieZamkniecie()
    {
        // Separate database for the cash data.
        using var b = BazaTestowa.Nowa("rks");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // Cash paragon of 24 gives a KP receipt in the cash report.
        Wystaw(k, "PA", 1, null, "G", ("000001", 2, null));
        // Creates a cash withdrawal of 20, which appears as a KW entry.
        k.Rozliczenie.Wplata(1, 0m, 20m, "G", "Zakupy drobne", 1);

        // Report 403: cash report.
        var d = Kod(403);
        // The number of the currently open cash report is used.
        var p = new ParametryRaportu { NumerRaportu = k.Raporty.NumerRaportuKasowego() };
        // Entries of that cash report.
        var dane = d.Dane(k, p);
        // The 403 views must find their columns in the entries.
        WszystkieWidoki(k, d, dane);
        // Entry numbers are padded text.
        Assert.Equal([("KP     1", 24m, 0m), ("KW     1", 0m, 20m)], dane.Rows.Cast<DataRow>().Select(r => (r.Str("nr"), r.Dec("przychod"), r.Dec("rozchod"))));
        // Balance 0 + 24 − 20 = 4.00.
        Assert.Equal("stan poprzedni 0,00   •   przychód 24,00 (1 KP)   •   rozchód 20,00 (1 KW)   •   stan obecny 4,00",
            d.Podsumowanie!(k, p, dane).Replace('\u00a0', ' '));

        // akcja „Zamknij raport kasowy”: pytanie „Tak”, potem informacja; kolejne wpisy w raporcie nr 2
        var komunikaty = new List<string>();
        // The first window is the closing question, answered Yes; every later window is
        // acknowledged with OK.
        Okna(() => d.Akcja!.Value.Wykonaj(null!, k, p), f => { komunikaty.Add(Tresc(f)); f.DialogResult = komunikaty.Count == 1 ? DialogResult.Yes : DialogResult.OK; });
        // The last message confirms closing report 1 and names report 2 as current.
        Assert.Equal("Raport kasowy nr 1 został zamknięty. Bieżący raport: nr 2.", komunikaty.Last());
        // The open cash report is now number 2.
        Assert.Equal(2, k.Raporty.NumerRaportuKasowego());
        // Parameters pointing at the new report 2.
        var p2 = new ParametryRaportu { NumerRaportu = 2 };
        // The new report starts empty.
        Assert.Empty(d.Dane(k, p2).Rows);
        // The closing balance of report 1 becomes the previous balance of report 2.
        Assert.StartsWith("stan poprzedni 4,00", d.Podsumowanie!(k, p2, d.Dane(k, p2)).Replace('\u00a0', ' '));
    }

    /// <summary>
    /// Report 313 lists collective invoices with their source documents.
    /// </summary>
    [Fact]
    public void FakturyZbiorcze_9313_FakturaIJejDokumenty()
    {
        // Separate database for the invoice data.
        using var b = BazaTestowa.Nowa("rfz");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // The id of the payer row is needed by the collective invoice.
        long idFirmy = Kontrahent(b.Baza, 2, "Firma Żak");
        // Cash paragon for payer 2: cutlet 32, fully paid.
        var d1 = Wystaw(k, "PA", 2, null, "G", ("000002", 1, null));
        // Paragon for payer 2 by transfer with zero paid: 2 × beer = 24.
        var d2 = Wystaw(k, "PA", 2, 0m, "P", ("000004", 2, null));
        // Projekt builds the list of documents to merge from the two paragons.
        var pr = k.Faktury.Projekt([d1.IdDokumentu, d2.IdDokumentu]);
        // The collective invoice for payer 2 is issued today by employee 1, branch "0".
        k.Faktury.WystawFaktureZbiorcza(pr.Dokumenty, idFirmy, DateTime.Today, DateTime.Today, "", 1, "0");

        // 9313 w menu to ta sama definicja co 313 (FormGlowna)
        var d = Kod(313);
        // Range from today's midnight to 23:59:59.
        var dane = d.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Today.AddDays(1).AddSeconds(-1) });
        // The 313 views must find their columns in the invoice list.
        WszystkieWidoki(k, d, dane);
        // One collective invoice.
        var f = Assert.Single(dane.Rows.Cast<DataRow>());
        // Amount 32 + 24 = 56; the unpaid 24 comes from the transfer paragon; 49.14 is the net
        // amount asserted.
        Assert.Equal(("Firma Żak", 56m, 49.14m, 24m), (f.Str("platnik"), f.Dec("kwota"), f.Dec("kwotan"), f.Dec("pozostalo")));
        // Details list the merged paragons by their numbers and amounts.
        Assert.Equal([(d1.Numer, 32m), (d2.Numer, 24m)], Szczegoly(k, d, "Faktury", f).Select(r => (r.Str("sdow").Trim(), r.Dec("kwota"))));
    }

    /// <summary>
    /// Reports 9101 (open orders) and 9102 (archived orders).
    /// </summary>
    [Fact]
    public void Zamowienia_9101_Otwarte_9102_Archiwum()
    {
        // Separate database for the order data.
        using var b = BazaTestowa.Nowa("rzm");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // The paragon settles its order, which moves it to the archive.
        var pa = Wystaw(k, "PA", 1, null, "G", ("000001", 2, null));
        // Table "3" for 4 guests, left open without a bill.
        long idz = k.Sala.NoweZamowienie("3", 1, "0", 4);
        // Positions are added as in Wystaw, but no bill is issued.
        foreach (var (ind, il) in new[] { ("000002", 2m), ("000003", 1m) })
        {
            // The dish must exist in the starting database.
            var p = k.Sala.Potrawa(ind)!;
            // The menu price is used: cutlet 2 × 32 = 64, coffee 9.
            k.Sala.DodajPozycje(idz, ind, p.Long("id"), p.Str("nazw_mat").Trim(), il, p.Dec("cena"), p.Str("magazyn").Trim(), "", 1);
        }

        // Report 9101: open orders.
        var d = Kod(9101);
        // Empty parameters: open orders are not limited by date.
        var otw = d.Dane(k, new ParametryRaportu());
        // The 9101 views must find their columns in the orders.
        WszystkieWidoki(k, d, otw);
        // Only the unbilled order is still open.
        var z = Assert.Single(otw.Rows.Cast<DataRow>());
        // 2 positions, 64 + 9 = 73, waiter shown by name.
        Assert.Equal(("3", 4, 2L, 73m, "Administrator programu"), (z.Str("stolik").Trim(), z.Int("osob"), z.Long("pozycji"), z.Dec("wartosc"), z.Str("kelner_nazwa")));
        // Details are the two positions with their values.
        Assert.Equal([("000002", 64m), ("000003", 9m)], Szczegoly(k, d, "Zamówienia", z).Select(r => (r.Str("ind_typ"), r.Dec("wartosc"))));
        // Grouping by waiter gives one row.
        var kel = Assert.Single(Widok(k, d, otw, "Kelnerzy"));
        // One order for 73.
        Assert.Equal((1L, 73m), (kel.Long("ile"), kel.Dec("wartosc")));

        // archiwum: zamówienie rozliczone paragonem, z pozycjami z zamarch1
        var da = Kod(9102);
        // Range from today's midnight to one minute after now.
        var arch = da.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1) });
        // The 9102 views must find their columns in the archive.
        WszystkieWidoki(k, da, arch);
        // Only the order settled by the paragon is archived.
        var a = Assert.Single(arch.Rows.Cast<DataRow>());
        // Table "1", value 2 × 12 = 24.
        Assert.Equal(("1", 24m), (a.Str("stolik").Trim(), a.Dec("wartosc")));
        // Archived positions come with the order's details.
        Assert.Equal([("000001", 2m)], Szczegoly(k, da, "Zamówienia", a).Select(r => (r.Str("ind_typ"), r.Dec("ilosc"))));
        // Employee range 2..2 gives nothing, because everything was taken by employee 1.
        Assert.Empty(da.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1), PracownikOd = 2, PracownikDo = 2 }).Rows);
    }

    /// <summary>
    /// Reports 9104 (reservation log) and 9105 (reservation list).
    /// </summary>
    [Fact]
    public void Rezerwacje_9104_Dziennik_9105_Lista()
    {
        // Separate database for the reservation data.
        using var b = BazaTestowa.Nowa("rrz");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // Reservation for tomorrow 18:00–20:00.
        var r = new Rezerwacja { Stolik = "2", Od = DateTime.Today.AddDays(1).AddHours(18), Do = DateTime.Today.AddDays(1).AddHours(20), Osob = 4, Nazwisko = "Zięba" };
        // Saving returns the id needed to change its state.
        long id = k.Rezerwacje.Zapisz(r, 1, "test");
        // A second reservation for the day after tomorrow, 12:00–13:00.
        k.Rezerwacje.Zapisz(new Rezerwacja { Stolik = "3", Od = DateTime.Today.AddDays(2).AddHours(12), Do = DateTime.Today.AddDays(2).AddHours(13), Osob = 2, Nazwisko = "Kos" }, 1, "test");
        // State "O" is shown later as a cancelled reservation.
        k.Rezerwacje.ZmienStan(id, "O", 1, "test");

        // Report 9104: reservation log.
        var dz = Kod(9104);
        // The log is read by the time of the change, today, even though the reservations are for
        // later days.
        var log = dz.Dane(k, new ParametryRaportu { Od = DateTime.Today, Do = DateTime.Now.AddMinutes(1) });
        // The 9104 views must find their columns in the log.
        WszystkieWidoki(k, dz, log);
        // Three log entries with the newest first: the cancellation, then both additions.
        Assert.Equal(["odwołanie", "dodanie", "dodanie"], log.Rows.Cast<DataRow>().Select(x => x.Str("akcja")));

        // Report 9105: reservation list.
        var li = Kod(9105);
        // The default range is used, since both reservations lie in the future.
        var (od, @do) = li.OkresDomyslny!();
        // List for the default range.
        var lista = li.Dane(k, new ParametryRaportu { Od = od, Do = @do });
        // The 9105 views must find their columns in the list.
        WszystkieWidoki(k, li, lista);
        // Both reservations are listed, the cancelled one with its state name.
        Assert.Equal([("Zięba", "odwołana", 4), ("Kos", "zarezerwowana", 2)], lista.Rows.Cast<DataRow>().Select(x => (x.Str("nazwisko"), x.Str("stan_nazwa"), x.Int("osob"))));
    }

    // ------------------------------------------------ okno raportu: widok, wydruk, Excel

    [Fact]
    public void FormRaport_SzukajWidokWydrukWPodgladzie_EksportExcel()
    {
        // Separate database for the window test.
        using var b = BazaTestowa.Nowa("rfm");
        // Context with the pl-PL culture.
        var k = Kontekst(b);
        // The logged-in employee must be set for the window.
        k.Pracownik = k.Pracownicy.Pobierz(1);
        // Same three documents as in the sales test.
        Sprzedaz(k, b.Baza);

        // The window gets report 301.
        using var f = new FormRaport(k, KatalogRaportow.Wszystkie()[301]());
        // Text of every unexpected window.
        var nieznane = new List<string>();
        // Show and DoEvents let the window finish its layout before "Szukaj" is clicked; any
        // dialog that appears is closed and recorded by Zamknij.
        Okna(() => { f.Show(); Application.DoEvents(); Wszystkie(f).OfType<Button>().Single(x => x.Text == "Szukaj").PerformClick(); }, o => Zamknij(o, nieznane));
        // No dialog appeared during the search.
        Assert.Empty(nieznane);
        // The first view's grid is found by its name and must be visible.
        var grid = Wszystkie(f).OfType<CustomDataGridView>().First(g => g.Visible && g.Name == "raprap_sprzedazy_0");
        // One grid row per document.
        Assert.Equal(3, grid.Rows.Count);
        // The status label starting "Pozycji: 3" also holds the total 87,00.
        Assert.Contains("kwota 87,00", Wszystkie(f).OfType<Label>().Select(l => l.Text.Replace('\u00a0', ' ')).First(t => t.StartsWith("Pozycji: 3")));

        // widok „Formy płatności”: te same dane pogrupowane
        Wszystkie(f).OfType<ComboBox>().Single(c => c.Items.Contains("Formy płatności")).SelectedItem = "Formy płatności";
        // The grouped view fills its own grid, with index 1 in the name.
        var gf = Wszystkie(f).OfType<CustomDataGridView>().First(g => g.Name == "raprap_sprzedazy_1");
        // tabela narysowana na ekranie, jak przed kliknięciem użytkownika (wydruk bierze kolumny wyświetlone)
        gf.Refresh();
        // One row per payment form.
        Assert.Equal(3, gf.Rows.Count);

        // Excel: plik w katalogu programu z widocznymi kolumnami widoku i wierszami
        var folder = Path.Combine(Application.StartupPath, "Excel");
        // Files already present are remembered, so the new export can be found by difference.
        var przed = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xlsx") : [];
        // bez programu skojarzonego z .xlsx ExcelClass pokazuje ścieżkę pliku w komunikacie
        var komunikaty = new List<string>();
        // Messages from the export are closed and collected; their text is not asserted.
        Okna(() => Wszystkie(f).OfType<Button>().Single(x => x.Text == "Excel").PerformClick(), o => Zamknij(o, komunikaty));
        // Single requires exactly one new .xlsx file.
        var plik = Directory.GetFiles(folder, "*.xlsx").Except(przed).Single();
        // The file is deleted even when an assertion below fails.
        try
        {
            // The export is read back with the same Excel class.
            var excel = new ExcelClass();
            // The workbook must have one sheet.
            var t = excel.ExcelToDataTable(plik, excel.Excel_GetSheets(plik).Single());
            // The headers are the displayed column captions of the view, not field names.
            Assert.Equal(["Forma płatności", "Ilość dok.", "Kwota", "Zapłata", "Netto", "VAT", "Osób"], t.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // One row per payment form.
            Assert.Equal(3, t.Rows.Count);
        }
        finally { File.Delete(plik); }

        // Drukuj: okno drukarki → podgląd, strony rysowane kontrolerem podglądu (bez drukarki)
        Assert.True(new System.Drawing.Printing.PrinterSettings().IsValid, "Brak drukarki (CUPS z drukarką PDF)");
        // The print document is taken from the preview dialog.
        System.Drawing.Printing.PrintDocument? dokument = null;
        // "Drukuj" opens the printer dialog and then the preview.
        Okna(() => Wszystkie(f).OfType<Button>().Single(x => x.Text == "Drukuj").PerformClick(), o =>
        {
            // The preview is found among the modal windows.
            if (o is PrintPreviewDialog pp)
            {
                // podgląd zamykany dopiero po narysowaniu swoich stron (pod Mono zamknięcie w trakcie rysowania zawiesza okno)
                dokument = pp.Document;
                // The preview is closed one second later, after it has drawn its pages.
                var pozniej = new System.Windows.Forms.Timer { Interval = 1000 };
                // The timer disposes itself before closing the preview, so it fires once.
                pozniej.Tick += (_, _) => { pozniej.Dispose(); pp.Close(); };
                // Start is needed, or the preview is never closed and the click never returns.
                pozniej.Start();
            }
            else if (o.GetType().Name == "DialogForm" && o.Text == "Print") Wszystkie(o).OfType<Button>().First(x => x.Text == "OK").PerformClick();
            else Zamknij(o, nieznane);
        });
        // No unexpected window appeared during printing.
        Assert.Empty(nieznane);
        // Counts the pages printed again below.
        int strony = 0;
        // The document is printed again into preview pages in memory, with no printer output.
        var kontroler = new System.Drawing.Printing.PreviewPrintController();
        // The null-forgiving operator fails here if the preview never appeared.
        dokument!.PrintController = kontroler;
        // Each printed page raises PrintPage once.
        dokument.PrintPage += (_, _) => strony++;
        // Windows opened during printing are recorded as unexpected.
        Okna(() => dokument.Print(), o => Zamknij(o, nieznane));
        // No window appeared.
        Assert.Empty(nieznane);
        // The preview controller holds the rendered pages.
        Assert.NotEmpty(kontroler.GetPreviewPageInfo());
        // At least one page was printed.
        Assert.True(strony > 0);

        // The window is closed before the using statement disposes it.
        f.Close();
    }

    // ------------------------------------------------ okna

    /// <summary>Zamyka nieoczekiwane okno (komunikat: OK), zapisując jego treść.</summary>
    private static void Zamknij(Form o, List<string> teksty)
    {
        // okno główne testu i okno postępu wydruku Mono (zamyka się samo)
        if (o is FormRaport || o.GetType().Name == "PrintingDialog") return;
        // The type name and text are kept, so an assertion failure shows which window appeared.
        teksty.Add(o.GetType().Name + ": " + Tresc(o));
        // A message box is ended through its DialogResult, as the user would with OK; other forms
        // are closed.
        if (o.GetType().Name == "MessageBoxForm") o.DialogResult = DialogResult.OK; else o.Close();
    }

    /// <summary>Wykonuje akcję otwierającą okna modalne; każde nowe okno modalne przekazuje do obsluz (okna innych testów pomija).</summary>
    private static T Okna<T>(Func<T> akcja, Action<Form> obsluz)
    {
        // Forms open before the action are marked as seen and are never handled.
        var znane = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        // The timer runs on this UI thread; its ticks are processed by the message loop of
        // whatever modal dialog the action is blocked in.
        using var zegar = new System.Windows.Forms.Timer { Interval = 200 };
        // Each tick checks every open form.
        zegar.Tick += (_, _) =>
        {
            // ToList copies the collection, because handlers close forms and so change
            // Application.OpenForms while it is read.
            foreach (var o in Application.OpenForms.Cast<Form>().ToList())
                if (znane.Add(o) && o.Modal) obsluz(o);
        };
        // The timer starts before the action, since the action blocks until its dialogs close.
        zegar.Start();
        // Stopping in finally keeps the timer from handling forms of a later call after this
        // action ends or throws.
        try { return akcja(); }
        finally { zegar.Stop(); }
    }

    /// <summary>
    /// Lets actions without a result use the same polling; the 0 is discarded.
    /// </summary>
    private static void Okna(Action akcja, Action<Form> obsluz) => Okna(() => { akcja(); return 0; }, obsluz);
}
