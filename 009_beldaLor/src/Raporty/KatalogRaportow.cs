/*
 * Defines the report catalogue as static factories. Each one returns a DefinicjaRaportu that ties
 * a numeric code and title to option flags, a data loader over the Kontekst repositories and one
 * or more views of the loaded DataTable. A view lists the rows as they come, groups them by
 * KluczGrupy keys and computes named Agregat results, or first reshapes the table through
 * Przeksztalc; in each case its Kol names and Sumy names must match columns of the resulting
 * table. Column and aggregate arrays held in static fields are the same instances in every
 * definition that uses them, so changing one changes several reports. Some reports add a
 * Podsumowanie footer computed from the loaded table, or an Akcja that opens dialogs and changes
 * data. Wszystkie maps codes to factories, and a key can differ from the Kod it builds: 605 and
 * 606 both give Kod 606, and 311 gives Kod 304.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Kontrakt;
using beldaLor.Wspolne;

namespace beldaLor.Raporty
{
    /// <summary>Definicje wszystkich raportów beldaLor, w tym raporty kelnera.</summary>
    public static class KatalogRaportow
    {
        /// <summary>
        /// .NET custom date format passed as the column format for timestamp columns; it keeps
        /// hours and minutes, so a value of 14:05:37 on a given day is shown as that day followed
        /// by 14:05.
        /// </summary>
        private const string Data = "yyyy-MM-dd HH:mm";
        /// <summary>
        /// Date-only format for columns where the time of day does not matter, such as the sale
        /// date, the payment term or the dzien grouping key in the Dni views.
        /// </summary>
        private const string Dzien = "yyyy-MM-dd";

        // ---------------------------------------------------------------- wspólne zestawy kolumn

        private static readonly Kol[] KolumnyPozycjiDokumentu =
        {
            new("ind_typ", "Indeks", 65), new("usluga", "Opis pozycji", 200), new("nazwa", "Potrawa (słownik)", 170, "", false),
            new("ilosc", "Ilość", 65, "N3"), new("jm", "J.m.", 40), new("cena", "Cena", 75, "N2"),
            new("cena_cennik", "Cena cennik", 75, "N2", false), new("upust", "Upust %", 55, "N2"),
            new("wartosc", "Wartość", 85, "N2"), new("vat", "VAT", 35), new("grupa", "Grupa", 50, "", false),
            new("magazyn", "Mag.", 40), new("cena1", "Cena gastr.", 75, "N2", false),
        };

        /// <summary>Kolumny pozycji z dokumentem i potrawą.</summary>
        private static readonly Kol[] KolumnyPozycji =
        {
            new("data", "Data", 115, Data), new("sdow", "Dokument", 95), new("ind_typ", "Indeks", 65),
            new("nazwa", "Potrawa", 200), new("usluga", "Opis pozycji", 170, "", false),
            new("grupa", "Grupa", 50, "", false), new("grupa_nazwa", "Nazwa grupy", 120, "", false),
            new("vat", "VAT", 35, "", false), new("magazyn", "Mag.", 40), new("ilosc", "Ilość", 65, "N3"),
            new("cena", "Cena", 75, "N2"), new("cena_cennik", "Cena cennik", 75, "N2", false),
            new("upust", "Upust %", 55, "N2", false), new("wartosc", "Wartość", 85, "N2"),
            new("netto", "Netto", 80, "N2", false), new("wargas", "Wart. gastr.", 80, "N2", false),
            new("warza", "Wart. zakupu", 80, "N2", false), new("forma", "Forma płatności", 105, "", false),
            new("pracownik", "Pracownik", 120), new("platnik", "Płatnik", 160, "", false),
            new("kod", "Kod", 55, "", false),
            new("idd", "Id dok.", 60, "", false),
        };

        /// <summary>
        /// Key-independent half of every WgDokumentow view. Each name here must have a same-named
        /// result in SumyDokumentow, because the grouped table only holds key columns plus
        /// aggregate results.
        /// </summary>
        private static readonly Kol[] KolumnySum =
        {
            new("ile", "Ilość dok.", 75),
            new("kwota", "Kwota", 95, "N2"), new("zaplata", "Zapłata", 95, "N2"),
            new("netto", "Netto", 95, "N2"), new("vat", "VAT", 85, "N2"), new("osob", "Osób", 55),
        };

        /// <summary>
        /// Totals for the plain document view. The VAT variant of WidokDokumentow replaces this
        /// with a longer list that also totals netto and vat.
        /// </summary>
        private static readonly string[] SumyDok = { "kwota", "zaplata" };
        /// <summary>
        /// Groups by the raw payment-form text. The SumyWgForm footer, by contrast, trims the text
        /// before grouping.
        /// </summary>
        private static readonly KluczGrupy KForma = KluczGrupy.Kolumna("forma");
        /// <summary>
        /// Day key named dzien, taken from the data column. The Dni views show it with the Dzien
        /// format, so documents from one calendar day fall into one group.
        /// </summary>
        private static readonly KluczGrupy KDzien = KluczGrupy.Dzien("dzien", "data");
        /// <summary>
        /// Employee number as a long key. Views pair it with KPracownik, so each number/name pair
        /// forms its own group and both can be shown as columns.
        /// </summary>
        private static readonly KluczGrupy KPrac = KluczGrupy.Kolumna("prac", typeof(long));
        private static readonly KluczGrupy KPracownik = KluczGrupy.Kolumna("pracownik");

        /// <summary>
        /// Layout of the rows that RejestrVat creates. The names and order match the columns that
        /// RejestrVat adds, so the two must be changed together.
        /// </summary>
        private static readonly Kol[] KolumnyVat =
        {
            new("stawka", "Stawka", 55), new("opis", "Opis", 90), new("ile", "Dokumentów", 85),
            new("brutto", "Brutto", 110, "N2"), new("netto", "Netto", 110, "N2"), new("vat", "VAT", 100, "N2"),
        };

        /// <summary>
        /// Aggregates shared by the dish and group views of reports 309 and 310. Each result name
        /// has a matching entry in KolumnySumPotraw, eight in both arrays. Licz gives the number of
        /// position rows in the group and every Suma totals the same-named source column.
        /// </summary>
        private static readonly Agregat[] SumyPotraw =
        {
            Agregat.Licz("ile"), Agregat.Suma("ilosc", "ilosc"), Agregat.Suma("wartosc", "wartosc"), Agregat.Suma("netto", "netto"),
            Agregat.Suma("vat_kwota", "vat_kwota"), Agregat.Suma("wargas", "wargas"), Agregat.Suma("warza", "warza"), Agregat.Suma("marza", "marza"),
        };

        /// <summary>
        /// Columns for the SumyPotraw results. The views append this array after their own key
        /// columns, so a renamed aggregate must be renamed here too.
        /// </summary>
        private static readonly Kol[] KolumnySumPotraw =
        {
            new("ile", "Ilość poz.", 70), new("ilosc", "Ilość", 75, "N3"),
            new("wartosc", "Wartość brutto", 105, "N2"), new("netto", "Netto", 95, "N2"),
            new("vat_kwota", "VAT", 85, "N2"), new("wargas", "Wartość gastr.", 95, "N2", false),
            new("warza", "Wartość zakupu", 95, "N2"), new("marza", "Marża", 90, "N2"),
        };

        /// <summary>
        /// Order columns used by the open-order and archive reports and as the detail list of the
        /// Kelnerzy view. The id column is what the Szczegoly lambdas read to load positions.
        /// </summary>
        private static readonly Kol[] KolumnyZamowien =
        {
            new("stolik", "Stolik", 60), new("numer", "Numer", 90), new("data", "Otwarte", 115, Data),
            new("kelner_nazwa", "Kelner", 140), new("osob", "Osób", 45), new("pozycji", "Pozycji", 55),
            new("wartosc", "Wartość", 90, "N2"), new("rodzaj", "Rodzaj", 50), new("opis", "Opis", 220),
            new("datareal", "Realizacja", 115, Data, false), new("rola", "Wydanie", 55, "", false),
            new("id", "Id", 60, "", false),
        };

        /// <summary>
        /// Detail columns for one order's positions, filled by PozycjeZamowienia for both open and
        /// archived orders.
        /// </summary>
        private static readonly Kol[] KolumnyPozycjiZamowienia =
        {
            new("poz", "Lp.", 40), new("ind_typ", "Indeks", 65), new("usluga", "Potrawa", 200),
            new("ilosc", "Ilość", 65, "N3"), new("cena", "Cena", 75, "N2"), new("wartosc", "Wartość", 85, "N2"),
            new("magazyn", "Mag.", 40), new("godz", "Godz.", 50), new("opsi", "Uwagi", 160),
            new("stan", "Stan", 40), new("wydruk", "Wydruk", 50, "", false),
            new("datagotowe", "Gotowe", 115, Data, false),
        };

        /// <summary>Kolumny dokumentów.</summary>
        private static Kol[] KolumnyDokumentow(bool vat = false) => new[]
        {
            new Kol("sdow", "Numer", 95), new Kol("typ_symbol", "Typ", 40), new Kol("data", "Data", 115, Data),
            new Kol("datasp", "Data sprzedaży", 85, Dzien, false), new Kol("kod", "Kod", 55),
            new Kol("platnik", "Płatnik", 190), new Kol("k_nip", "NIP", 100, "", vat),
            new Kol("forma", "Forma płatności", 110),
            new Kol("kwota", "Kwota", 85, "N2"), new Kol("zaplata", "Zapłata", 85, "N2"),
            new Kol("pozostalo", "Pozostało", 80, "N2", false),
            new Kol("netto", "Netto", 85, "N2", vat), new Kol("vat", "VAT", 75, "N2", vat),
            new Kol("bra", "Brutto A", 75, "N2", vat), new Kol("netto_A", "Netto A", 75, "N2", false),
            new Kol("vat_A", "VAT A", 70, "N2", vat), new Kol("brb", "Brutto B", 75, "N2", vat),
            new Kol("netto_B", "Netto B", 75, "N2", false), new Kol("vat_B", "VAT B", 70, "N2", vat),
            new Kol("brc", "Brutto C", 75, "N2", false), new Kol("netto_C", "Netto C", 75, "N2", false),
            new Kol("vat_C", "VAT C", 70, "N2", false), new Kol("brd", "Brutto D", 75, "N2", false),
            new Kol("vat_D", "VAT D", 70, "N2", false), new Kol("bre", "Brutto E", 75, "N2", false),
            new Kol("brf", "Brutto F", 75, "N2", false), new Kol("br0", "Brutto 0%", 75, "N2", false),
            new Kol("brz", "Brutto zw.", 75, "N2", false), new Kol("wargas", "Wart. gastr.", 80, "N2", false),
            new Kol("prac", "Prac.", 45), new Kol("pracownik", "Pracownik", 130),
            new Kol("wydanie", "Wydanie", 60, "", false), new Kol("osob", "Osób", 45, "", false),
            new Kol("karta", "Karta", 75, "N2", false), new Kol("przelew", "Przelew", 75, "N2", false),
            new Kol("kaucja", "Kaucja", 70, "N2", false), new Kol("zafiskalizowany", "Fiskal.", 45, "", false),
            new Kol("nrorig", "Nr oryginału", 90, "", false), new Kol("stanowisko", "Stan.", 40, "", false),
            new Kol("filia", "Filia", 40, "", false), new Kol("id", "Id", 60, "", false),
        };

        /// <summary>
        /// Builds a new array on each call, so every grouped document view gets its own aggregate
        /// instances. The names line up one to one with KolumnySum: ile counts documents in the
        /// group, and the rest total the source columns of the same name.
        /// </summary>
        private static Agregat[] SumyDokumentow() => new[]
        {
            Agregat.Licz("ile"), Agregat.Suma("kwota", "kwota"), Agregat.Suma("zaplata", "zaplata"),
            Agregat.Suma("netto", "netto"), Agregat.Suma("vat", "vat"), Agregat.Suma("osob", "osob"),
        };

        /// <summary>
        /// Plain document list. The vat flag changes both the column flags and the totals. Opening
        /// a row's details calls PozycjeDokumentu with that row's id, so the source table must
        /// contain an id column.
        /// </summary>
        private static WidokRaportu WidokDokumentow(bool vat = false) => new()
        {
            Nazwa = "Dokumenty", Kolumny = KolumnyDokumentow(vat),
            Sumy = vat ? new[] { "kwota", "zaplata", "netto", "vat" } : SumyDok,
            Szczegoly = (k, r) => k.Raporty.PozycjeDokumentu(r.Long("id")),
            KolumnySzczegolow = KolumnyPozycjiDokumentu, TytulSzczegolow = "Pozycje dokumentu",
        };

        /// <summary>Widok z grupowaniem po kluczach + kolumny + ogólny zestaw sum dokumentów.</summary>
        private static WidokRaportu WgDokumentow(string nazwa, KluczGrupy[] klucze, Kol[] kolumnyKluczy,
            string sort = null, bool vat = false) => new()
        {
            Nazwa = nazwa, Klucze = klucze, Agregaty = SumyDokumentow(),
            Kolumny = kolumnyKluczy.Concat(KolumnySum).ToArray(),
            Sumy = new[] { "kwota", "zaplata", "netto", "vat" }, Sortowanie = sort,
            KolumnySzczegolow = KolumnyDokumentow(vat), TytulSzczegolow = "Dokumenty",
        };

        /// <summary>Sumy dokumentów według formy płatności – podpis raportu.</summary>
        private static string SumyWgForm(DataTable dt, string kolumnaFormy = "forma", string kolumnaKwoty = "kwota")
            => string.Join("   ", dt.Rows.Cast<DataRow>()
                .GroupBy(r => r.Str(kolumnaFormy).Trim()).OrderBy(g => g.Key)
                .Select(g => g.Key + ": " + Ui.Kwota(g.Sum(r => r.Dec(kolumnaKwoty)))));

        /// <summary>Rejestr VAT: sumy w podziale na stawki VAT A–F, 0% i zw.</summary>
        private static DataTable RejestrVat(Kontekst k, DataTable dok)
        {
            // Supplies the descriptive text for each rate letter that goes into the opis column.
            beldaLor.Core.Model.StawkiVat sv = k.Parametry.StawkiVat();
            // Output table whose column names and order match KolumnyVat. Rows are added
            // positionally in that same order further down.
            var t = new DataTable();
            t.Columns.Add("stawka", typeof(string));
            t.Columns.Add("opis", typeof(string));
            t.Columns.Add("ile", typeof(int));
            t.Columns.Add("brutto", typeof(decimal));
            t.Columns.Add("netto", typeof(decimal));
            t.Columns.Add("vat", typeof(decimal));
            // Produces one row per rate letter that has data, in the order of StawkiVat.Litery. An
            // empty source table yields an empty register.
            foreach (char s in StawkiVat.Litery)
            {
                // For a letter B this gives the gross column brb. ToLowerInvariant keeps the
                // column name the same under any current culture.
                string kol = "br" + char.ToLowerInvariant(s);
                // A rate without a gross column in the source is skipped instead of causing a
                // failed column lookup.
                if (!dok.Columns.Contains(kol))
                {
                    continue;
                }
                // Keeps only the documents that carry an amount at this rate. Because the test is
                // != 0, negative amounts are included as well. For example, gross values 12.30, 0
                // and 5.00 at rate A leave two documents.
                var grupa = dok.Rows.Cast<DataRow>().Where(r => r.Dec(kol) != 0).ToList();
                // Rates with no document produce no row, so the register lists only the rates that
                // were actually used in the period.
                if (grupa.Count > 0)
                {
                    // The netto_ and vat_ columns use the letter as it stands, unlike the
                    // lowercased br column. With the example above, rate A gets ile 2 and brutto
                    // 17.30, plus the matching sums of netto_A and vat_A over the same two
                    // documents.
                    t.Rows.Add(s.ToString(), sv.Opis(s), grupa.Count, grupa.Sum(r => r.Dec(kol)),
                        grupa.Sum(r => r.Dec("netto_" + s)), grupa.Sum(r => r.Dec("vat_" + s)));
                }
            }
            // The result is only the reshaped table for this view; the source document table
            // passed in is left unchanged.
            return t;
        }

        /// <summary>301 – Raport sprzedaży (widoki dokumenty/formy/dni).</summary>
        public static DefinicjaRaportu RaportSprzedazy() => new()
        {
            Kod = 301, Tytul = "Raport sprzedaży", Zrodlo = "rap_sprzedazy",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.FormyPlatnosci | OpcjeRaportu.Platnik | OpcjeRaportu.Filia | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.DokumentySprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraDokumentow(),
            Podsumowanie = (k, p, dt) => SumyWgForm(dt),
            Widoki = new List<WidokRaportu>
            {
                WidokDokumentow(),
                WgDokumentow("Formy płatności", new[] { KForma },
                    new[] { new Kol("forma", "Forma płatności", 160) }),
                WgDokumentow("Dni", new[] { KDzien }, new[] { new Kol("dzien", "Dzień", 95, Dzien) }),
            },
        };

        /// <summary>304 – Rozszerzony raport sprzedaży.</summary>
        public static DefinicjaRaportu RozszerzonyRaportSprzedazy() => new()
        {
            Kod = 304, Tytul = "Rozszerzony raport sprzedaży", Zrodlo = "rap_sprzedext",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.WgDatySprzedazy | OpcjeRaportu.FormyPlatnosci
                  | OpcjeRaportu.RodzajeDokumentow | OpcjeRaportu.Pracownik | OpcjeRaportu.Platnik
                  | OpcjeRaportu.Grupa | OpcjeRaportu.Filia | OpcjeRaportu.RodzajWydania | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.DokumentySprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraDokumentow(),
            Podsumowanie = (k, p, dt) => SumyWgForm(dt),
            Widoki = new List<WidokRaportu>
            {
                WidokDokumentow(vat: true),
                new()
                {
                    Nazwa = "Rejestr VAT (stawki)", Kolumny = KolumnyVat,
                    Przeksztalc = RejestrVat,
                    Sumy = new[] { "brutto", "netto", "vat" },
                },
                WgDokumentow("Formy płatności", new[] { KForma },
                    new[] { new Kol("forma", "Forma płatności", 160) }, vat: true),
                WgDokumentow("Rodzaje dokumentów",
                    new[] { KluczGrupy.Kolumna("typ_symbol"), KluczGrupy.Kolumna("typ_nazwa") },
                    new[] { new Kol("typ_symbol", "Typ", 45), new Kol("typ_nazwa", "Rodzaj dokumentu", 150) }, vat: true),
                WgDokumentow("Pracownicy", new[] { KPrac, KPracownik },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 160) }, vat: true),
                WgDokumentow("Pracownicy i formy płatności", new[] { KPrac, KPracownik, KForma },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 160),
                        new Kol("forma", "Forma płatności", 130) }, vat: true),
                WgDokumentow("Rodzaj wydania (sala/wywóz/odbiór)", new[] { KluczGrupy.Kolumna("wydanie") },
                    new[] { new Kol("wydanie", "Wydanie", 120) }, vat: true),
                WgDokumentow("Kontrahenci", new[] { KluczGrupy.Kolumna("kod", typeof(long)), KluczGrupy.Kolumna("platnik") },
                    new[] { new Kol("kod", "Kod", 60), new Kol("platnik", "Płatnik", 220) }, "kwota DESC", vat: true),
                WgDokumentow("Dni", new[] { KDzien }, new[] { new Kol("dzien", "Dzień", 95, Dzien) }, vat: true),
            },
        };

        /// <summary>102 – Raport kelnera (własny) i 303 – Raporty kelnera.</summary>
        public static DefinicjaRaportu RaportKelnera(bool tylkoZalogowany = false) => new()
        {
            Kod = tylkoZalogowany ? 102 : 303,
            Tytul = tylkoZalogowany ? "Raport kelnera (własny)" : "Raporty kelnera", Zrodlo = tylkoZalogowany ? "rapkel0" : "rapkeln",
            TylkoZalogowany = tylkoZalogowany,
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.RodzajeDokumentow | OpcjeRaportu.Pracownik
                  | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.PozycjeSprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraPozycji(),
            Podsumowanie = (k, p, dt) => SumyWgForm(dt, "forma", "wartosc"),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // The waiter report loads sale positions rather than documents, so ile here
                    // counts positions per payment form. The footer built by SumyWgForm totals the
                    // wartosc column for the same reason.
                    Nazwa = "Formy płatności", Klucze = new[] { KForma },
                    Agregaty = new[] { Agregat.Licz("ile"), Agregat.Suma("wartosc", "wartosc"), Agregat.Suma("wargas", "wargas") },
                    Kolumny = new[] { new Kol("forma", "Forma płatności", 170), new Kol("ile", "Ilość poz.", 80),
                        new Kol("wartosc", "Wartość brutto", 110, "N2"), new Kol("wargas", "Wartość gastr.", 110, "N2") },
                    Sumy = new[] { "wartosc", "wargas" }, TytulSzczegolow = "Pozycje",
                },
                new()
                {
                    Nazwa = "Magazyny", Klucze = new[] { KluczGrupy.Kolumna("magazyn") },
                    Agregaty = new[] { Agregat.Licz("ile"), Agregat.Suma("wartosc", "wartosc"), Agregat.Suma("wargas", "wargas") },
                    Kolumny = new[] { new Kol("magazyn", "Magazyn", 70), new Kol("ile", "Ilość poz.", 80),
                        new Kol("wartosc", "Wartość brutto", 110, "N2"), new Kol("wargas", "Wartość gastr.", 110, "N2") },
                    Sumy = new[] { "wartosc", "wargas" }, TytulSzczegolow = "Pozycje",
                },
                new()
                {
                    Nazwa = "Potrawy", Klucze = new[] { KluczGrupy.Kolumna("ind_typ"), KluczGrupy.Kolumna("magazyn") },
                    Agregaty = new[] { Agregat.Pierwsza("nazwa", "nazwa", typeof(string)), Agregat.Licz("ile"),
                        Agregat.Suma("ilosc", "ilosc"), Agregat.Suma("wartosc", "wartosc"), Agregat.Suma("wargas", "wargas"), Agregat.Min("mice", "cena"),
                        Agregat.Max("mace", "cena"), Agregat.Srednia("srce", "cena") },
                    Kolumny = new[] { new Kol("ind_typ", "Indeks", 65), new Kol("nazwa", "Nazwa potrawy", 200),
                        new Kol("ile", "Ilość poz.", 70), new Kol("magazyn", "Mag.", 45),
                        new Kol("wartosc", "Wartość brutto", 100, "N2"), new Kol("wargas", "Wartość gastr.", 100, "N2"),
                        new Kol("ilosc", "Ilość", 70, "N3"), new Kol("mice", "Cena min.", 75, "N2"),
                        new Kol("mace", "Cena max.", 75, "N2"), new Kol("srce", "Cena średnia", 80, "N2") },
                    Sumy = new[] { "wartosc", "wargas" }, Sortowanie = "ind_typ", TytulSzczegolow = "Pozycje",
                },
                new()
                {
                    Nazwa = "Dokumenty",
                    Klucze = new[] { KluczGrupy.Kolumna("idd", typeof(long)) },
                    Agregaty = new[]
                    {
                        Agregat.Pierwsza("sdow", "sdow", typeof(string)), Agregat.Pierwsza("kod", "kod", typeof(long)),
                        Agregat.Pierwsza("data", "data", typeof(DateTime)), Agregat.Pierwsza("datasp", r => r["datasp"], typeof(object)),
                        Agregat.Pierwsza("kwota", "kwota_dok", typeof(decimal)),
                        Agregat.Pierwsza("zaplata", "zaplata_dok", typeof(decimal)),
                        Agregat.Pierwsza("termin", r => r["termin"], typeof(object)), Agregat.Pierwsza("forma", "forma", typeof(string)),
                        Agregat.Pierwsza("pracownik", "pracownik", typeof(string)), Agregat.Licz("ile"),
                        Agregat.Suma("wartosc", "wartosc"), Agregat.Suma("wargas", "wargas"),
                    },
                    Kolumny = new[]
                    {
                        new Kol("sdow", "Dokument", 95), new Kol("kod", "Kod kon.", 60),
                        new Kol("data", "Data", 115, Data), new Kol("datasp", "Data sprzedaży", 85, Dzien),
                        new Kol("kwota", "Kwota", 85, "N2"), new Kol("zaplata", "Zapłata", 85, "N2"),
                        new Kol("termin", "Termin", 85, Dzien), new Kol("forma", "Forma płatności", 110),
                        new Kol("pracownik", "Pracownik", 130), new Kol("ile", "Pozycji", 55),
                        new Kol("wartosc", "Wartość poz.", 90, "N2"),
                        new Kol("wargas", "Wartość gastr.", 90, "N2", false),
                    },
                    Sumy = new[] { "kwota", "zaplata" }, TytulSzczegolow = "Pozycje dokumentu",
                },
                new() { Nazwa = "Wszystkie pozycje", Kolumny = KolumnyPozycji,
                    Sumy = new[] { "wartosc", "wargas" } },
            },
        };

        /// <summary>306 – Najlepsi klienci (dokumenty sprzedaży wg kontrahenta).</summary>
        public static DefinicjaRaportu NajlepsiKlienci() => new()
        {
            Kod = 306, Tytul = "Najlepsi klienci", Zrodlo = "topklient",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.FormyPlatnosci | OpcjeRaportu.RodzajeDokumentow
                  | OpcjeRaportu.Filia | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.DokumentySprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraDokumentow(),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Groups documents by customer code. The address and NIP fields are taken from
                    // the first document of each group. count holds the document count and kwota
                    // the summed amount. Sorting by kwota descending puts the customer with the
                    // highest total first, and the document details reuse the non-VAT column set.
                    Nazwa = "Klienci", Klucze = new[] { KluczGrupy.Kolumna("kod", typeof(long)) },
                    Agregaty = new[] { Agregat.Pierwsza("platnik", "platnik", typeof(string)), Agregat.Pierwsza("k_miasto", "k_miasto", typeof(string)),
                        Agregat.Pierwsza("k_ulica", "k_ulica", typeof(string)), Agregat.Pierwsza("k_nip", "k_nip", typeof(string)),
                        Agregat.Pierwsza("k_grupa", "k_grupa", typeof(string)), Agregat.Licz("count"), Agregat.Suma("kwota", "kwota") },
                    Kolumny = new[]
                    {
                        new Kol("kod", "Kod", 60), new Kol("platnik", "Kontrahent", 220),
                        new Kol("k_miasto", "Miasto", 120), new Kol("k_ulica", "Ulica", 150),
                        new Kol("k_nip", "NIP", 105), new Kol("k_grupa", "Grupa", 55),
                        new Kol("count", "Dokumentów", 80), new Kol("kwota", "Kwota", 110, "N2"),
                    },
                    Sumy = new[] { "kwota" }, Sortowanie = "kwota DESC",
                    TytulSzczegolow = "Dokumenty", KolumnySzczegolow = KolumnyDokumentow(),
                },
                WidokDokumentow(),
            },
        };

        /// <summary>307 – Raport kelnerów.</summary>
        public static DefinicjaRaportu RaportKelnerow() => new()
        {
            Kod = 307, Tytul = "Raport kelnerów", Zrodlo = "rapkelnerow",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.WgDatySprzedazy | OpcjeRaportu.Filia | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.DokumentySprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraDokumentow(),
            Widoki = new List<WidokRaportu>
            {
                WgDokumentow("Pracownicy", new[] { KPrac, KPracownik },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 180) }, "prac"),
                WgDokumentow("Pracownicy i dni", new[] { KPrac, KPracownik, KDzien },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 180),
                        new Kol("dzien", "Dzień", 95, Dzien) }, "prac, dzien"),
                WgDokumentow("Pracownicy i formy płatności", new[] { KPrac, KPracownik, KForma },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 180),
                        new Kol("forma", "Forma płatności", 130) }, "prac, forma"),
                WidokDokumentow(),
            },
        };

        /// <summary>308 – Raport udzielonych upustów.</summary>
        public static DefinicjaRaportu RaportUpustow() => new()
        {
            Kod = 308, Tytul = "Raport udzielonych upustów", Zrodlo = "rap_upust",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.RodzajeDokumentow | OpcjeRaportu.Pracownik
                  | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.Upusty | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.Upusty(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraPozycji(),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Flat list of the rows returned by Upusty, without grouping. Each row keeps
                    // the sale price next to the price-list price, so the discount percent and the
                    // amount-based rabat can be compared per position.
                    Nazwa = "Pozycje z upustem",
                    Kolumny = new[]
                    {
                        new Kol("sdow", "Dokument", 95), new Kol("kod", "Kod", 55),
                        new Kol("platnik", "Kontrahent", 170), new Kol("data", "Data", 115, Data),
                        new Kol("ind_typ", "Indeks", 65), new Kol("nazwa", "Potrawa", 180),
                        new Kol("ilosc", "Ilość", 65, "N3"), new Kol("cena", "Cena sprzed.", 80, "N2"),
                        new Kol("cena_cennik", "Cena cennik", 80, "N2"), new Kol("upust", "Upust %", 60, "N2"),
                        new Kol("rabat", "Rabat kwotowo", 90, "N2"), new Kol("wartosc", "Wartość", 85, "N2"),
                        new Kol("cena1", "Cena gastr.", 75, "N2", false), new Kol("cenaza", "Cena zakupu", 75, "N2", false),
                        new Kol("pracownik", "Pracownik", 120),
                    },
                    Sumy = new[] { "rabat", "wartosc" },
                },
                Upusty("Potrawy", new[] { KluczGrupy.Kolumna("ind_typ"), KluczGrupy.Kolumna("nazwa") },
                    new[] { new Kol("ind_typ", "Indeks", 65), new Kol("nazwa", "Potrawa", 200) }),
                Upusty("Kontrahenci", new[] { KluczGrupy.Kolumna("kod", typeof(long)), KluczGrupy.Kolumna("platnik") },
                    new[] { new Kol("kod", "Kod", 60), new Kol("platnik", "Kontrahent", 200) }),
                Upusty("Pracownicy", new[] { KPrac, KPracownik },
                    new[] { new Kol("prac", "Nr", 45), new Kol("pracownik", "Pracownik", 180) }),
                Upusty("Upust %", new[] { KluczGrupy.Kolumna("upust", typeof(decimal)) },
                    new[] { new Kol("upust", "Upust %", 70, "N2") }),
            },
        };

        /// <summary>Widok raportu upustów (ten sam agregat we wszystkich widokach).</summary>
        private static WidokRaportu Upusty(string nazwa, KluczGrupy[] klucze, Kol[] kolumny) => new()
        {
            Nazwa = nazwa, Klucze = klucze,
            Agregaty = new[]
            {
                Agregat.Licz("ile"), Agregat.Suma("ilosc", "ilosc"), Agregat.Suma("rabat", "rabat"), Agregat.Suma("wartosc", "wartosc"),
            },
            Kolumny = kolumny.Concat(new[]
            {
                new Kol("ile", "Pozycji", 60), new Kol("ilosc", "Ilość", 70, "N3"),
                new Kol("rabat", "Rabat kwotowo", 100, "N2"), new Kol("wartosc", "Wartość", 100, "N2"),
            }).ToArray(),
            Sumy = new[] { "rabat", "wartosc" }, Sortowanie = "rabat DESC",
            TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
        };

        /// <summary>309 – Raport ilościowy potraw.</summary>
        public static DefinicjaRaportu RaportIlosciowyPotraw() => new()
        {
            Kod = 309, Tytul = "Raport ilościowy potraw", Zrodlo = "rap_il_potraw",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.RodzajeDokumentow | OpcjeRaportu.Pracownik
                  | OpcjeRaportu.Grupa | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.Imprezy | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.PozycjeSprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraPozycji(),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Groups positions by dish index. The aggregate list is built from three
                    // parts: first name and group, then the shared SumyPotraw, then min, max and
                    // average of cena. The column list is built in the same three parts so that
                    // every shown column has a result. Rows are sorted by index.
                    Nazwa = "Potrawy", Klucze = new[] { KluczGrupy.Kolumna("ind_typ") },
                    Agregaty = new[] { Agregat.Pierwsza("nazwa", "nazwa", typeof(string)), Agregat.Pierwsza("grupa", "grupa", typeof(string)) }
                        .Concat(SumyPotraw).Concat(new[]
                        {
                            Agregat.Min("mice", "cena"), Agregat.Max("mace", "cena"), Agregat.Srednia("srce", "cena"),
                        }).ToArray(),
                    Kolumny = new[] { new Kol("ind_typ", "Indeks", 65), new Kol("nazwa", "Nazwa potrawy", 210),
                        new Kol("grupa", "Grupa", 50) }.Concat(KolumnySumPotraw).Concat(new[]
                        {
                            new Kol("mice", "Cena min.", 75, "N2"), new Kol("mace", "Cena max.", 75, "N2"),
                            new Kol("srce", "Cena średnia", 80, "N2"),
                        }).ToArray(),
                    Sumy = new[] { "wartosc", "warza", "marza" }, Sortowanie = "ind_typ",
                    TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
                },
                new()
                {
                    Nazwa = "Grupy potraw", Klucze = new[] { KluczGrupy.Kolumna("grupa"), KluczGrupy.Kolumna("grupa_nazwa") },
                    Agregaty = SumyPotraw,
                    Kolumny = new[] { new Kol("grupa", "Grupa", 55), new Kol("grupa_nazwa", "Nazwa grupy", 160) }
                        .Concat(KolumnySumPotraw).ToArray(),
                    Sumy = new[] { "wartosc", "warza", "marza" }, Sortowanie = "grupa",
                    TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
                },
                new() { Nazwa = "Wszystkie pozycje", Kolumny = KolumnyPozycji, Sumy = new[] { "wartosc" } },
            },
        };

        /// <summary>310 – Sprzedaż wg grup potraw.</summary>
        public static DefinicjaRaportu SprzedazWgGrup() => new()
        {
            Kod = 310, Tytul = "Sprzedaż wg grup potraw", Zrodlo = "rap_sprzedgrup",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.FormyPlatnosci | OpcjeRaportu.RodzajeDokumentow
                  | OpcjeRaportu.Platnik | OpcjeRaportu.Grupa | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.Filtr,
            Dane = (k, p) => k.Raporty.PozycjeSprzedazy(p),
            KolumnyFiltra = k => k.Raporty.KolumnyFiltraPozycji(),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Same grouping as the Grupy potraw view of report 309, but here the footer
                    // totals gross, net and VAT amount instead of purchase value and margin. The
                    // grouping keys are the group code and the group name.
                    Nazwa = "Grupy", Klucze = new[] { KluczGrupy.Kolumna("grupa"), KluczGrupy.Kolumna("grupa_nazwa") },
                    Agregaty = SumyPotraw,
                    Kolumny = new[] { new Kol("grupa", "Grupa", 55), new Kol("grupa_nazwa", "Nazwa grupy", 160) }
                        .Concat(KolumnySumPotraw).ToArray(),
                    Sumy = new[] { "wartosc", "netto", "vat_kwota" }, Sortowanie = "grupa",
                    TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
                },
                new()
                {
                    Nazwa = "Grupy i stawki VAT",
                    Klucze = new[] { KluczGrupy.Kolumna("grupa"), KluczGrupy.Kolumna("grupa_nazwa"), KluczGrupy.Kolumna("vat") },
                    Agregaty = SumyPotraw,
                    Kolumny = new[] { new Kol("grupa", "Grupa", 55), new Kol("grupa_nazwa", "Nazwa grupy", 160),
                        new Kol("vat", "VAT", 40) }.Concat(KolumnySumPotraw).ToArray(),
                    Sumy = new[] { "wartosc", "netto", "vat_kwota" }, Sortowanie = "grupa, vat",
                    TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
                },
                new()
                {
                    Nazwa = "Stawki VAT", Klucze = new[] { KluczGrupy.Kolumna("vat") }, Agregaty = SumyPotraw,
                    Kolumny = new[] { new Kol("vat", "Stawka", 55) }.Concat(KolumnySumPotraw).ToArray(),
                    Sumy = new[] { "wartosc", "netto", "vat_kwota" }, Sortowanie = "vat",
                    TytulSzczegolow = "Pozycje", KolumnySzczegolow = KolumnyPozycji,
                },
                new() { Nazwa = "Wszystkie pozycje", Kolumny = KolumnyPozycji,
                    Sumy = new[] { "wartosc", "netto" } },
            },
        };

        /// <summary>403 – Raport kasowy (raporty numerowane kolejnymi liczbami).</summary>
        public static DefinicjaRaportu RaportKasowy() => new()
        {
            Kod = 403, Tytul = "Raport kasowy", Zrodlo = "rap_kasowy",
            Opcje = OpcjeRaportu.NumerRaportu, SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Raporty.RaportKasowy(p.NumerRaportu),
            Podsumowanie = (k, p, dt) =>
            {
                // Balance carried over from the previous cash report. It is the starting point of
                // the running balance shown at the end of the footer.
                decimal stanPoprz = k.Raporty.StanPoprzedniKasy(p.NumerRaportu);
                // Income and expense are summed from separate columns. Both are needed for the
                // final balance; for example, 100.00 carried over plus 250.00 income minus 80.00
                // expense gives 270.00.
                decimal przychod = dt.Rows.Cast<DataRow>().Sum(r => r.Dec("przychod"));
                decimal rozchod = dt.Rows.Cast<DataRow>().Sum(r => r.Dec("rozchod"));
                // Rows with a non-negative kwota are counted as KP, and all other rows as KW, so a
                // zero amount counts as KP. For example, five rows of which three have kwota >= 0
                // give 3 KP and 2 KW.
                int kp = dt.Rows.Cast<DataRow>().Count(r => r.Dec("kwota") >= 0);
                return $"stan poprzedni {Ui.Kwota(stanPoprz)}   •   przychód {Ui.Kwota(przychod)} ({kp} KP)   •   " +
                       $"rozchód {Ui.Kwota(rozchod)} ({dt.Rows.Count - kp} KW)   •   stan obecny {Ui.Kwota(stanPoprz + przychod - rozchod)}";
            },
            Akcja = ("Zamknij raport kasowy", (w, k, p) =>
            {
                // The current report number is read before closing, so both messages can name the
                // report being closed, nr, and the next one, nr + 1, that new entries will go to.
                long nr = k.Raporty.NumerRaportuKasowego();
                // Closing happens only after the user confirms. The lambda is invoked at once, so
                // the close and the info message run before the value is produced. Both branches
                // yield false.
                return Ui.Pytanie(w, $"Czy na pewno chcesz zamknąć raport kasowy nr {nr}?\n\nKolejne wpisy KP/KW trafią do raportu nr {nr + 1}.",
                    "Zamykanie raportu kasowego")
                    ? new Func<bool>(() => { k.Raporty.ZamknijRaportKasowy(); Ui.Info(w, $"Raport kasowy nr {nr} został zamknięty. Bieżący raport: nr {nr + 1}."); return false; })()
                    : false;
            }),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Rows of one numbered cash report. Income and expense are in separate columns
                    // so that both can be totalled, and those totals match the sums used in the
                    // footer.
                    Nazwa = "Raport kasowy",
                    Kolumny = new[]
                    {
                        new Kol("nrpoz", "Lp.", 45), new Kol("nr", "Dokument", 100), new Kol("data", "Data", 95, Dzien),
                        new Kol("tresc", "Treść", 260), new Kol("przychod", "Przychód", 100, "N2"),
                        new Kol("rozchod", "Rozchód", 100, "N2"), new Kol("kod", "Kod kon.", 65),
                        new Kol("dokument_id", "Id dok.", 65, "", false), new Kol("prac", "Prac.", 45),
                    },
                    Sumy = new[] { "przychod", "rozchod" },
                },
            },
        };

        // ---------------------------------------------------------------- 205 – Zużycie surowców

        public static DefinicjaRaportu ZuzycieSurowcow() => new()
        {
            Kod = 205, Tytul = "Zużycie surowców", Zrodlo = "rapzuzycia",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia,
            Dane = (k, p) => k.Raporty.ZuzycieSurowcow(p),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // One row per raw material, sorted by its index. Usage is shown at both
                    // purchase and gastronomic prices, and both values are totalled.
                    Nazwa = "Surowce", Sortowanie = "ind_mat",
                    Kolumny = new[]
                    {
                        new Kol("ind_mat", "Indeks", 65), new Kol("nazwasur", "Surowiec", 260),
                        new Kol("jm", "J.m.", 40), new Kol("rozch", "Zużycie", 90, "N3"),
                        new Kol("cenazak", "Cena zakupu", 85, "N2"), new Kol("wartosc_zak", "Wartość zakupu", 100, "N2"),
                        new Kol("cenagas", "Cena gastr.", 85, "N2"), new Kol("wartosc_gas", "Wartość gastr.", 100, "N2"),
                        new Kol("vat", "VAT", 40),
                    },
                    Sumy = new[] { "wartosc_zak", "wartosc_gas" },
                },
            },
        };

        // ---------------------------------------------------------------- 204 – Stany surowców

        public static DefinicjaRaportu StanySurowcow() => new()
        {
            Kod = 204, Tytul = "Stany surowców", Zrodlo = "stanysur",
            Opcje = OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.TylkoNiezerowe | OpcjeRaportu.NaDzien,
            Dane = (k, p) => k.Raporty.StanySurowcow(p),
            Podsumowanie = (k, p, dt) => $"od bilansu otwarcia {k.Parametry.DataBilansuOtwarcia():yyyy-MM-dd}   •   " +
                                         $"poniżej minimum: {dt.Rows.Cast<DataRow>().Count(r => r.Int("ponizej_min") == 1)}",
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Stock list. The ponizej_min column is the one the footer counts as 1 to
                    // report how many materials are under their minimum. Only purchase value is
                    // totalled.
                    Nazwa = "Stany",
                    Kolumny = new[]
                    {
                        new Kol("ind_mat", "Indeks", 65), new Kol("nazwasur", "Surowiec", 220),
                        new Kol("jm", "J.m.", 40), new Kol("grupa", "Grupa", 50),
                        new Kol("przych", "Przychód", 90, "N3"), new Kol("rozch", "Rozchód", 90, "N3"),
                        new Kol("stan", "Stan", 90, "N3"), new Kol("cenazak", "Cena zakupu", 85, "N2"),
                        new Kol("wartosc_zak", "Wartość", 100, "N2"), new Kol("minstan", "Stan min.", 75, "N3"),
                        new Kol("ponizej_min", "Poniżej min.", 80), new Kol("cenagas", "Cena gastr.", 85, "N2", false),
                        new Kol("vat", "VAT", 40, "", false),
                    },
                    Sumy = new[] { "wartosc_zak" },
                },
            },
        };

        // ---------------------------------------------------------------- 315 – Kartoteki magazynowe

        public static DefinicjaRaportu Kartoteki() => new()
        {
            Kod = 315, Tytul = "Kartoteki magazynowe", Zrodlo = "kartoteki",
            Opcje = OpcjeRaportu.Magazyny | OpcjeRaportu.Filia | OpcjeRaportu.NaDzien,
            SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Raporty.StanySurowcow(p),
            Podsumowanie = (k, p, dt) => $"ruch od bilansu otwarcia {k.Parametry.DataBilansuOtwarcia():yyyy-MM-dd} " +
                                         $"– dwuklik / Enter na surowcu pokazuje kartotekę",
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Uses the same stock query as report 204. Opening a row's details loads that
                    // material's card by its ind_mat text. Per the detail title, the card lists
                    // receipts as plus and usage from sales as minus, with a running balance.
                    Nazwa = "Surowce",
                    Kolumny = new[]
                    {
                        new Kol("ind_mat", "Indeks", 65), new Kol("nazwasur", "Surowiec", 240),
                        new Kol("jm", "J.m.", 40), new Kol("przych", "Przychód", 90, "N3"),
                        new Kol("rozch", "Rozchód", 90, "N3"), new Kol("stan", "Stan", 90, "N3"),
                        new Kol("cenazak", "Cena zakupu", 85, "N2"),
                    },
                    Szczegoly = (k, r) => k.Raporty.KartotekaSurowca(r.Str("ind_mat")),
                    TytulSzczegolow = "Kartoteka surowca (przyjęcia +, zużycie ze sprzedaży −, stan narastająco)",
                    KolumnySzczegolow = new[]
                    {
                        new Kol("data", "Data", 120, Data), new Kol("dokument", "Dokument", 110),
                        new Kol("potrawa", "Potrawa", 70), new Kol("zestaw", "Zestaw", 60),
                        new Kol("magazyn", "Mag.", 40), new Kol("ilosc_potraw", "Il. potraw", 75, "N3"),
                        new Kol("przych", "Przychód", 85, "N3"), new Kol("rozch", "Rozchód", 85, "N3"),
                        new Kol("stan", "Stan", 85, "N3"), new Kol("cena", "Cena PZ", 75, "N2"),
                    },
                },
            },
        };

        // ---------------------------------------------------------------- 203 – Raport obrotu

        /// <summary>203 – Raport obrotu.</summary>
        public static DefinicjaRaportu RaportObrotu() => new()
        {
            Kod = 203, Tytul = "Raport obrotu", Zrodlo = "rapobrotow",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia,
            Dane = (k, p) => k.Raporty.RaportObrotu(p),
            Podsumowanie = (k, p, dt) => "stany i zużycie w cenach gastronomicznych, zakupy w cenach z PZ",
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Two-column statement, item text and value. No Sumy is set, so no total row
                    // is requested for this view.
                    Nazwa = "Obrót",
                    Kolumny = new[] { new Kol("pozycja", "Pozycja", 360), new Kol("wartosc", "Wartość", 120, "N2") },
                },
            },
        };

        // ---------------------------------------------------------------- 215 – Kalkulacje

        public static DefinicjaRaportu Kalkulacje()
        {
            // One column set shared by both views, so the filtered view keeps exactly the layout
            // of the full list.
            Kol[] kolumny =
            {
                new("ind_mat", "Surowiec", 65), new("nazwasur", "Nazwa surowca", 200), new("jm_sur", "J.m.", 40),
                new("zuzycie", "Zużycie", 80, "N4"), new("ind_typ", "Potrawa", 65), new("nazw_mat", "Nazwa potrawy", 200),
                new("jm", "J.m.", 40), new("wydaj", "Wydajność", 75, "N3"), new("gram", "Gramatura", 75, "N3"),
                new("grupa", "Grupa", 50), new("blad", "Błąd kalkulacji", 180),
            };
            // The loader takes no parameters from p; all recipes are loaded and only the second
            // view narrows them. The footer counts the same rows that the second view keeps, those
            // with a non-empty blad.
            return new DefinicjaRaportu
            {
                Kod = 215, Tytul = "Surowce – potrawy (kalkulacje)", Zrodlo = "surowcepotr",
                SzukajPrzyOtwarciu = true,
                Dane = (k, p) => k.Raporty.Kalkulacje(),
                Podsumowanie = (k, p, dt) => $"błędnych pozycji kalkulacji: {dt.Rows.Cast<DataRow>().Count(r => r.Str("blad").Length > 0)}",
                Widoki = new List<WidokRaportu>
                {
                    new() { Nazwa = "Wszystkie kalkulacje", Kolumny = kolumny },
                    new()
                    {
                        Nazwa = "Błędne kalkulacje", Kolumny = kolumny,
                        Przeksztalc = (k, dt) =>
                        {
                            // Clone copies the schema but no rows. This gives ImportRow target
                            // columns with the same names and types, so imported rows keep their
                            // values.
                            var t = dt.Clone();
                            // Keeps only the rows whose blad text is non-empty, which is the same
                            // test the footer uses for its count.
                            foreach (DataRow r in dt.Rows.Cast<DataRow>().Where(r => r.Str("blad").Length > 0))
                            {
                                // ImportRow copies the row into the new table, leaving the loaded
                                // table and its other views untouched.
                                t.ImportRow(r);
                            }
                            // Returns the filtered copy. When no recipe has an error, this is an
                            // empty table with the full column set.
                            return t;
                        },
                    },
                },
            };
        }

        // ---------------------------------------------------------------- 305 – Automatyczna zmiana cen

        public static DefinicjaRaportu ZmianaCenZKalkulacji() => new()
        {
            Kod = 305, Tytul = "Automatyczna zmiana cen (z kalkulacji)",
            Zrodlo = "autzmcen", SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Raporty.CenyZKalkulacji(),
            Podsumowanie = (k, p, dt) => $"potraw z kalkulacją: {dt.Rows.Cast<DataRow>().Count(r => r["wzak"] is not DBNull)}, " +
                                         $"z inną ceną zakupu: {dt.Rows.Cast<DataRow>().Count(r => r["roznica_zak"] is decimal z && z != 0)}",
            Akcja = ("Zmień ceny…", (w, k, p) =>
            {
                // The using declaration disposes the dialog when the lambda returns, whichever
                // return path is taken.
                using var f = new Form();
                Ui.UstawFormularz(f, "Automatyczna zmiana cen", new System.Drawing.Size(420, 150));
                var cGas = new CheckBox { Text = "Zmień cenę gastronomiczną potraw (cenagas)", AutoSize = true, Location = new System.Drawing.Point(16, 14) };
                var cZak = new CheckBox { Text = "Zmień cenę zakupu potraw (cenaza)", AutoSize = true, Location = new System.Drawing.Point(16, 40) };
                // Setting DialogResult on a form shown with ShowDialog closes it, and ShowDialog
                // then returns OK.
                var ok = Ui.PrzyciskGlowny("Zmień ceny", (_, _) => { f.DialogResult = DialogResult.OK; });
                f.Controls.Add(cGas);
                f.Controls.Add(cZak);
                // Close on a modal form leaves ShowDialog returning Cancel, which the check below
                // treats as no change.
                f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close()), ok));
                // Nothing is changed if the dialog was not confirmed, or if neither price kind was
                // chosen.
                if (f.ShowDialog(w) != DialogResult.OK || (!cGas.Checked && !cZak.Checked))
                {
                    return false;
                }
                // A second confirmation comes before any change to the data, and it states that
                // the changes go to the event log.
                if (!Ui.Pytanie(w, "Zmienić ceny potraw na wyliczone z kalkulacji? Każda zmiana trafi do dziennika zdarzeń (kod 100500).",
                        "Automatyczna zmiana cen"))
                {
                    return false;
                }
                // Passes the two checkbox choices, the current employee id and the log to the
                // repository, and gets back the number of dishes whose prices were changed.
                int ile = k.Raporty.ZmienCenyZKalkulacji(cGas.Checked, cZak.Checked, k.IdPracownika, k.Dziennik);
                Ui.Info(w, $"Zmieniono ceny {ile} potraw.");
                // Returns true only on this path, after prices were changed; every cancel path
                // returns false.
                return true;
            }),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Current prices are shown next to the values computed from the recipes and
                    // the differences. The footer counts rows with a non-null wzak and rows with a
                    // non-zero roznica_zak. Gastronomic prices use four decimals, purchase prices
                    // two.
                    Nazwa = "Potrawy",
                    Kolumny = new[]
                    {
                        new Kol("ind_typ", "Indeks", 65), new Kol("nazw_mat", "Potrawa", 230), new Kol("jm", "J.m.", 40),
                        new Kol("wydaj", "Wydajność", 70, "N3"), new Kol("gram", "Gramatura", 70, "N3"),
                        new Kol("cenaza", "Cena zakupu", 85, "N2"), new Kol("wzak", "Z kalkulacji", 85, "N2"),
                        new Kol("roznica_zak", "Różnica", 75, "N2"),
                        new Kol("cenagas", "Cena gastr.", 85, "N4"), new Kol("wgas", "Z kalkulacji", 85, "N4"),
                        new Kol("roznica_gas", "Różnica", 75, "N4"),
                    },
                },
            },
        };

        // ---------------------------------------------------------------- 216 – Sprzedaż w cenie zakupu

        public static DefinicjaRaportu SprzedazWCenieZakupu() => new()
        {
            Kod = 216, Tytul = "Sprzedaż w cenie zakupu", Zrodlo = "rapzap",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.Magazyny | OpcjeRaportu.Filia,
            Dane = (k, p) => k.Raporty.SprzedazWCenieZakupu(p),
            Podsumowanie = (k, p, dt) => "koszt surowców z dostaw PZ rozchodowanych po kolei (FIFO) od bilansu otwarcia",
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Builds a per-dish summary from rows that, as the grouping below shows,
                    // repeat each sale position once per raw-material row.
                    Nazwa = "Potrawy (podstawowy)",
                    Przeksztalc = (k, dt) =>
                    {
                        var t = new DataTable();
                        t.Columns.Add("ind_typ", typeof(string));
                        t.Columns.Add("usluga", typeof(string));
                        t.Columns.Add("ilosc", typeof(decimal));
                        t.Columns.Add("wartosc_sprzedazy", typeof(decimal));
                        t.Columns.Add("wartosc_zakupu", typeof(decimal));
                        t.Columns.Add("marza", typeof(decimal));
                        // One output row per dish index. Rows with the same index but different
                        // positions fall into the same group.
                        foreach (var g in dt.Rows.Cast<DataRow>().GroupBy(r => r.Str("ind_typ")))
                        {
                            // Keeps one row per sale position (idp). Sale value and dish quantity
                            // are taken once per position, not once per raw-material row.
                            var pojPotrawy = g.GroupBy(r => r.Long("idp")).Select(x => x.First()).ToList();
                            // For example, position idp 7 with three raw-material rows, each
                            // carrying a sale value of 20.00, adds 20.00 here, not 60.00.
                            decimal sprz = pojPotrawy.Sum(r => r.Dec("wartosc_sprzedazy"));
                            // Purchase cost, unlike the sale value, is summed over all
                            // raw-material rows. In the example, costs of 2.00, 3.00 and 1.00 give
                            // 6.00.
                            decimal zak = g.Sum(r => r.Dec("wartosc_zakupu"));
                            // The name comes from the group's first row. The margin is the
                            // difference; in the example 20.00 − 6.00 gives 14.00.
                            t.Rows.Add(g.Key, g.First().Str("usluga"), pojPotrawy.Sum(r => r.Dec("ilosc_potraw")), sprz, zak, sprz - zak);
                        }
                        // Returns the new table. The other two views of this report still see the
                        // original raw-material rows.
                        return t;
                    },
                    Kolumny = new[]
                    {
                        new Kol("ind_typ", "Indeks", 65), new Kol("usluga", "Potrawa", 240),
                        new Kol("ilosc", "Ilość", 75, "N3"), new Kol("wartosc_sprzedazy", "Sprzedaż", 100, "N2"),
                        new Kol("wartosc_zakupu", "Koszt zakupu", 100, "N2"), new Kol("marza", "Marża", 100, "N2"),
                    },
                    Sumy = new[] { "wartosc_sprzedazy", "wartosc_zakupu", "marza" },
                },
                new()
                {
                    Nazwa = "Pozycje sprzedaży (rozszerzony)",
                    Klucze = new[] { new KluczGrupy("idp", r => r.Long("idp"), typeof(long)) },
                    Agregaty = new[]
                    {
                        Agregat.Pierwsza("data", "data", typeof(DateTime)), Agregat.Pierwsza("dokument", "dokument", typeof(string)),
                        Agregat.Pierwsza("ind_typ", "ind_typ", typeof(string)), Agregat.Pierwsza("usluga", "usluga", typeof(string)),
                        Agregat.Pierwsza("ilosc_potraw", "ilosc_potraw", typeof(decimal)),
                        Agregat.Pierwsza("wartosc_sprzedazy", "wartosc_sprzedazy", typeof(decimal)),
                        Agregat.Suma("wartosc_zakupu", "wartosc_zakupu"),
                    },
                    Kolumny = new[]
                    {
                        new Kol("data", "Data", 120, Data), new Kol("dokument", "Dokument", 110),
                        new Kol("ind_typ", "Indeks", 65), new Kol("usluga", "Potrawa", 200),
                        new Kol("ilosc_potraw", "Ilość", 70, "N3"), new Kol("wartosc_sprzedazy", "Sprzedaż", 90, "N2"),
                        new Kol("wartosc_zakupu", "Koszt zakupu", 95, "N2"),
                    },
                    Sumy = new[] { "wartosc_sprzedazy", "wartosc_zakupu" }, Sortowanie = "data",
                },
                new()
                {
                    Nazwa = "W rozbiciu na surowce",
                    Kolumny = new[]
                    {
                        new Kol("data", "Data", 120, Data), new Kol("dokument", "Dokument", 100),
                        new Kol("ind_typ", "Potrawa", 65), new Kol("ind_mat", "Surowiec", 65),
                        new Kol("nazwasur", "Nazwa surowca", 180), new Kol("ilosc", "Ilość", 80, "N4"),
                        new Kol("dostawa", "Dostawa (PZ)", 110), new Kol("cena_zakupu", "Cena", 75, "N2"),
                        new Kol("wartosc_zakupu", "Wartość", 90, "N2"),
                    },
                    Sumy = new[] { "wartosc_zakupu" },
                },
            },
        };

        // ---------------------------------------------------------------- 313 – Przegląd faktur zbiorczych

        /// <summary>313 – Przegląd faktur zbiorczych.</summary>
        public static DefinicjaRaportu FakturyZbiorcze() => new()
        {
            Kod = 313, Tytul = "Przegląd faktur zbiorczych", Zrodlo = "przegfak",
            Opcje = OpcjeRaportu.OkresDni | OpcjeRaportu.Platnik | OpcjeRaportu.Filtr,
            OkresDomyslny = () => (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today),
            SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Raporty.FakturyZbiorcze(p),
            KolumnyFiltra = _ => new()
            {
                new("Numer faktury", "f.dokument"), new("Kwota", "f.kwota"), new("Zapłata", "f.zaplata"),
                new("Kod płatnika", "f.kod"), new("Płatnik", "concat(k.kto,' ',k.kto1)"), new("NIP", "k.nip"),
                new("Miasto", "k.miasto"), new("Status", "f.status"), new("Opis", "f.opis"),
            },
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Collective invoices with their net, VAT, gross, paid and remaining amounts.
                    // By default the period runs from the first day of the current month to today.
                    // Opening a row's details loads the documents covered by that invoice, using
                    // the invoice id.
                    Nazwa = "Faktury",
                    Kolumny = new[]
                    {
                        new Kol("dokument", "Faktura", 130), new Kol("data", "Data", 85, Dzien), new Kol("termin", "Termin", 85, Dzien),
                        new Kol("kod", "Kod", 55), new Kol("platnik", "Płatnik", 210), new Kol("k_nip", "NIP", 100),
                        new Kol("kwotan", "Netto", 90, "N2"), new Kol("vat", "VAT", 80, "N2"), new Kol("kwota", "Brutto", 90, "N2"),
                        new Kol("zaplata", "Zapłata", 90, "N2"), new Kol("pozostalo", "Pozostało", 85, "N2"),
                        new Kol("status", "Status", 50), new Kol("opis", "Opis", 200, "", false),
                        new Kol("id", "Id", 60, "", false),
                    },
                    Sumy = new[] { "kwotan", "vat", "kwota", "zaplata" },
                    Szczegoly = (k, r) => k.Raporty.DokumentyFaktury(r.Long("id")),
                    KolumnySzczegolow = new Kol[]
                    {
                        new("sdow", "Dokument", 100), new("data", "Data", 115, Data), new("kwota", "Kwota", 90, "N2"),
                        new("zaplata", "Zapłata", 90, "N2"), new("spzaplaty", "Forma", 50), new("prac", "Prac.", 45),
                    },
                    TytulSzczegolow = "Dokumenty objęte fakturą",
                },
            },
        };

        // ---------------------------------------------------------------- Kelner: zamówienia, dziennik zdarzeń, rezerwacje

        /// <summary>9101 – Zamówienia i stoliki.</summary>
        public static DefinicjaRaportu ZamowieniaOtwarte() => new()
        {
            Kod = 9101, Tytul = "Otwarte zamówienia (stoliki)", Zrodlo = "zamowie",
            Opcje = OpcjeRaportu.Brak, SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Raporty.ZamowieniaOtwarte(),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Open orders. Opening a row's details loads that order's positions by id from
                    // the current tables.
                    Nazwa = "Zamówienia", Kolumny = KolumnyZamowien, Sumy = new[] { "wartosc", "osob" },
                    Szczegoly = (k, r) => k.Raporty.PozycjeZamowienia(r.Long("id")),
                    KolumnySzczegolow = KolumnyPozycjiZamowienia, TytulSzczegolow = "Pozycje zamówienia",
                },
                new()
                {
                    Nazwa = "Kelnerzy", Klucze = new[] { KluczGrupy.Kolumna("kelner", typeof(long)), KluczGrupy.Kolumna("kelner_nazwa") },
                    Agregaty = new[] { Agregat.Licz("ile"), Agregat.Suma("osob", "osob"), Agregat.Suma("wartosc", "wartosc") },
                    Kolumny = new[]
                    {
                        new Kol("kelner", "Nr", 45), new Kol("kelner_nazwa", "Kelner", 180),
                        new Kol("ile", "Zamówień", 75), new Kol("osob", "Osób", 60),
                        new Kol("wartosc", "Wartość", 100, "N2"),
                    },
                    Sumy = new[] { "wartosc", "osob" }, KolumnySzczegolow = KolumnyZamowien, TytulSzczegolow = "Zamówienia",
                },
            },
        };

        /// <summary>9102 – Archiwum zamówień i stolików.</summary>
        public static DefinicjaRaportu ZamowieniaArchiwalne() => new()
        {
            Kod = 9102, Tytul = "Archiwum zamówień", Zrodlo = "zamarch",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.Pracownik,
            Dane = (k, p) => k.Raporty.ZamowieniaArchiwalne(p),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Same layout as the open-order view, but archiwum: true makes the detail
                    // query read archived positions.
                    Nazwa = "Zamówienia", Kolumny = KolumnyZamowien, Sumy = new[] { "wartosc", "osob" },
                    Szczegoly = (k, r) => k.Raporty.PozycjeZamowienia(r.Long("id"), archiwum: true),
                    KolumnySzczegolow = KolumnyPozycjiZamowienia, TytulSzczegolow = "Pozycje zamówienia",
                },
            },
        };

        /// <summary>606 – Dziennik zdarzeń syslog.</summary>
        public static DefinicjaRaportu DziennikZdarzen() => new()
        {
            Kod = 606, Tytul = "Dziennik zdarzeń (syslog)", Zrodlo = "syslog",
            Opcje = OpcjeRaportu.Okres | OpcjeRaportu.Pracownik,
            Dane = (k, p) => k.Dziennik.Lista(p.Od, p.Do, p.CaliPracownicy ? 0 : p.PracownikOd),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Event log. When all employees are selected, the loader is given 0 as the
                    // employee; otherwise it gets PracownikOd. Timestamps keep seconds so that
                    // events in the same minute stay distinguishable.
                    Nazwa = "Zdarzenia",
                    Kolumny = new[]
                    {
                        new Kol("data", "Data", 125, "yyyy-MM-dd HH:mm:ss"), new Kol("kto", "Nr", 45),
                        new Kol("pracownik", "Pracownik", 150), new Kol("co", "Kod", 60), new Kol("idx", "Id", 70),
                        new Kol("objaw", "Opis", 420),
                    },
                },
            },
        };

        /// <summary>9104 – Dziennik zmian rezerwacji stolików.</summary>
        public static DefinicjaRaportu RezerwacjeDziennik() => new()
        {
            Kod = 9104, Tytul = "Rezerwacje stolików – dziennik zmian", Zrodlo = "rezstollog",
            Opcje = OpcjeRaportu.Okres, SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Rezerwacje.DziennikTabela(p.Od, p.Do),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Change log of table bookings for the chosen period. Each row shows when the
                    // change happened, who made it and where it came from, next to the booking's
                    // own date.
                    Nazwa = "Zmiany",
                    Kolumny = new[]
                    {
                        new Kol("data", "Kiedy", 125, "yyyy-MM-dd HH:mm:ss"), new Kol("idrez", "Rez.", 50),
                        new Kol("stolik", "Stolik", 55), new Kol("dataod", "Termin", 115, Data),
                        new Kol("nazwisko", "Nazwisko", 130), new Kol("akcja", "Co", 90),
                        new Kol("opis", "Opis zmiany", 430), new Kol("kto", "Nr", 40),
                        new Kol("pracownik", "Pracownik", 140), new Kol("skad", "Skąd", 140),
                    },
                },
            },
        };

        /// <summary>9105 – Bieżąca lista rezerwacji stolików.</summary>
        public static DefinicjaRaportu RezerwacjeLista() => new()
        {
            Kod = 9105, Tytul = "Rezerwacje stolików – lista", Zrodlo = "rezstol",
            Opcje = OpcjeRaportu.Okres,
            OkresDomyslny = () => (DateTime.Today, DateTime.Today.AddDays(8).AddSeconds(-1)),
            SzukajPrzyOtwarciu = true,
            Dane = (k, p) => k.Rezerwacje.ListaTabela(p.Od, p.Do),
            Widoki = new List<WidokRaportu>
            {
                new()
                {
                    // Current bookings. The default period starts at today's midnight and ends one
                    // second before midnight eight days later, so it covers today through 23:59:59
                    // of the seventh following day. Only the guest count is totalled.
                    Nazwa = "Rezerwacje",
                    Kolumny = new[]
                    {
                        new Kol("dataod", "Od", 115, Data), new Kol("datado", "Do", 115, Data),
                        new Kol("stolik", "Stolik", 55), new Kol("nazwisko", "Nazwisko", 150), new Kol("osob", "Osób", 50),
                        new Kol("telefon", "Telefon", 110), new Kol("stan_nazwa", "Stan", 110),
                        new Kol("uwagi", "Uwagi", 250), new Kol("pracownik", "Przyjął", 140),
                        new Kol("utworzono", "Przyjęto", 115, Data), new Kol("idz", "Zamówienie", 80),
                        new Kol("id", "Nr", 50),
                    },
                    Sumy = new[] { "osob" },
                },
            },
        };

        // ---------------------------------------------------------------- katalog

        public static Dictionary<int, Func<DefinicjaRaportu>> Wszystkie() => new()
        {
            [102] = () => RaportKelnera(tylkoZalogowany: true),
            [204] = StanySurowcow,
            [205] = ZuzycieSurowcow,
            [203] = RaportObrotu,
            [215] = Kalkulacje,
            [216] = SprzedazWCenieZakupu,
            [305] = ZmianaCenZKalkulacji,
            [315] = Kartoteki,
            [605] = DziennikZdarzen,
            [301] = RaportSprzedazy,
            [303] = () => RaportKelnera(),
            [304] = RozszerzonyRaportSprzedazy,
            [306] = NajlepsiKlienci,
            [307] = RaportKelnerow,
            [308] = RaportUpustow,
            [309] = RaportIlosciowyPotraw,
            [310] = SprzedazWgGrup,
            [311] = RozszerzonyRaportSprzedazy,
            [313] = FakturyZbiorcze,
            [403] = RaportKasowy,
            [606] = DziennikZdarzen,
            [9101] = ZamowieniaOtwarte,
            [9102] = ZamowieniaArchiwalne,
            [9104] = RezerwacjeDziennik,
            [9105] = RezerwacjeLista,
        };
    }
}
