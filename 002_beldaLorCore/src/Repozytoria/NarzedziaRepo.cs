/*
 * Runs maintenance tasks for the dish and raw-material database through `baza`, using MySQL-style
 * SQL (`UPDATE … JOIN`, `IF()`, backtick quoting, `information_schema`). The tasks are printing
 * recipe cost sheets, building and saving automatic layouts of dish keys, checking and repairing
 * purchase and sales documents, and clearing selected tables. Every method builds its SQL text and
 * runs it through `baza`, reading result rows with the `Str`, `Dec` and `Long` helpers. `Rozmiesc`
 * only computes a key plan; `ZapiszRozmieszczenie` takes that plan and writes it. The only shared
 * state is the two repositories passed to the constructor.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Repozytoria;

public sealed class NarzedziaRepo
{
    /// <summary>
    /// All queries, updates, inserts and transactions in this class go through this object.
    /// </summary>
    private readonly Baza baza;
    /// <summary>
    /// Used here only to fetch VAT rate descriptions for the calculation printout.
    /// </summary>
    private readonly ParametryRepo parametry;

    /// <summary>
    /// `Zeruj` compares the trimmed password argument with this constant before changing anything.
    /// </summary>
    public const string HasloZerowania = "korba";
    public const string HasloRozmieszczenia = "ascf4";

    public NarzedziaRepo(Baza baza, ParametryRepo parametry)
    {
        this.baza = baza;
        this.parametry = parametry;
    }

    // ---- kalkulacje ---------------------------------------------------

    public DataTable PotrawyZKalkulacja() => baza.Zapytanie(
        "SELECT p.id, p.ind_typ, p.nazw_mat, p.grupa, p.jm, p.wydaj, p.gram, p.cena, p.cenagas, " +
        "(SELECT COUNT(*) FROM zesurow z WHERE z.ind_typ=p.ind_typ) AS skladnikow " +
        "FROM slpotraw p ORDER BY p.ind_typ");

    /// <summary>Wydruk kalkulacji potraw dla zaznaczonych indeksów.</summary>
    public List<string> WydrukKalkulacji(IEnumerable<string> indeksy, IEnumerable<string> naglowek)
    {
        // Normalises the selection by trimming, dropping blanks and removing duplicates, so `["
        // 12", "12", ""]` becomes `["12"]`.
        var ind = indeksy.Select(i => i.Trim()).Where(i => i.Length > 0).Distinct().ToList();

        // Any value that is not a `DateTime`, such as `DBNull`, prints as blank, and so does a
        // date in year 1900 or earlier.
        string Dt(object? p) => p is DateTime d && d.Year > 1900 ? d.ToString("yyyy-MM-dd") : "";
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // Money is printed with two decimals in Polish format, so `1234.5` becomes "1 234,50".
        string Dk(decimal x) => x.ToString("N2", pl);
        // Optional dish columns fall back to `NULL` under the same alias, so the query still runs
        // and `p0[...]` lookups by name still find the column.
        string P(string kol) => baza.MaKolumne("slpotraw", kol) ? "sp." + kol : "NULL AS " + kol;
        var stawki = parametry.StawkiVat();

        // The caller's header lines come first, followed by the title with the current time.
        var linie = new List<string>(naglowek) { "", "KALKULACJA POTRAWY" + $"   wydruk {DateTime.Now:yyyy-MM-dd HH:mm}", "" };
        // With nothing selected, only the heading is returned and no query runs.
        if (ind.Count == 0) return linie;

        // The condition's SQL text and its parameters are spliced into the query below.
        var w = new WarunekSql().W("sp.ind_typ", ind);
        // Inner joins mean a dish with no components, or whose components are missing from
        // `slsurow`, produces no rows and is left out of the printout. `wydaj>0` also drops
        // zero-yield dishes. Sorting by dish and then material keeps each dish's rows together.
        var wiersze = baza.Zapytanie(
            $"SELECT sp.ind_typ, sp.nazw_mat AS potrawa, sp.vat, {P("datawazod")}, {P("datawaz")}, sp.wydaj, sp.gram, sp.jm, sp.cena, " +
            $"sp.cenagas, {P("cenahh")}, {P("cenad")}, {P("cena2")}, " +
            $"zs.ind_mat, zs.nazw_mat AS surowiec, zs.zuzycie, ss.jm AS jms, ss.cenazak AS cenazaks, ss.cenagas AS cenagass " +
            $"FROM slpotraw sp JOIN zesurow zs ON zs.ind_typ=sp.ind_typ JOIN slsurow ss ON ss.ind_mat=zs.ind_mat " +
            $"WHERE sp.wydaj>0 AND {w.Sql} ORDER BY sp.ind_typ, zs.ind_mat", w.Parametry);

        var sepa = new string('-', 100);
        // Groups by the trimmed index in order of first appearance. The dish columns repeat on
        // every component row, so the header is read from the first row.
        foreach (var grupa in wiersze.Rows.Cast<DataRow>().GroupBy(r => r.Str("ind_typ").Trim()))
        {
            var p0 = grupa.First();
            linie.Add(sepa);
            linie.Add(grupa.Key + "  " + p0.Str("potrawa").Trim());
            linie.Add($"Ważna od: {Dt(p0["datawazod"])}   do: {Dt(p0["datawaz"])}   wydajność: {p0.Dec("wydaj"):0.###}   gramatura: {p0.Dec("gram"):0.###} {p0.Str("jm").Trim()}   VAT: {stawki.Opis(SumyPZ.Litera(p0.Str("vat")))}");
            linie.Add($"Cena det. brutto: {Dk(p0.Dec("cena"))}   gastronomiczna: {Dk(p0.Dec("cenagas"))}   happy hour: {Dk(p0.Dec("cenahh"))}   dodatkowa: {Dk(p0.Dec("cenad"))}   zniżkowa: {Dk(p0.Dec("cena2"))}");
            // The header widths match the column widths in the per-component line below.
            linie.Add($"{"Lp",3} {"Indeks",-6} {"Nazwa surowca",-26} {"J.m.",-4} {"Zużycie",10} {"Cena zak.",10} {"Wart. netto",11} {"Cena gastr.",11} {"Wart. gastr.",12}");
            var lp0 = 0;
            decimal zn = 0, zg = 0;
            foreach (var r in grupa)
            {
                // Names are cut to 26 characters so the later columns stay aligned.
                var sur = r.Str("surowiec").Trim(); if (sur.Length > 26) sur = sur[..26];
                var zuz = r.Dec("zuzycie");
                // `zn` totals purchase value and `zg` totals gastronomic value, each as price
                // times consumption for the whole yield.
                zn += r.Dec("cenazaks") * zuz; zg += r.Dec("cenagass") * zuz;
                linie.Add($"{++lp0,3} {r.Str("ind_mat").Trim(),-6} {sur,-26} {r.Str("jms").Trim(),-4} {zuz.ToString("0.####", pl),10} " +
                       $"{Dk(r.Dec("cenazaks")),10} {Dk(r.Dec("cenazaks") * zuz),11} {Dk(r.Dec("cenagass")),11} {Dk(r.Dec("cenagass") * zuz),12}");
            }
            var wyd = p0.Dec("wydaj");
            linie.Add($"{"Razem na wydajność:",-64} {Dk(zn),11} {"",11} {Dk(zg),12}");
            // Per-portion cost is the total divided by the yield and multiplied by the grammage.
            // For example, `zn`=50, `wydaj`=10 and `gram`=2 give 10,00. A zero yield prints 0.
            linie.Add($"{"Razem na porcję:",-64} {Dk(wyd == 0 ? 0 : zn / wyd * p0.Dec("gram")),11} {"",11} {Dk(wyd == 0 ? 0 : zg / wyd * p0.Dec("gram")),12}");
            linie.Add("");
        }
        return linie;
    }

    // ---- rozmieszczenie klawiszy potraw -------------------------------

    /// <summary>
    /// Automatyczne rozmieszczenie klawiszy potraw.
    /// Tryb 0 = dział (grupy 1–9, A–Z), tryb 1 = grupy (oddzielne panele).
    /// </summary>
    public List<KlawiszAuto> Rozmiesc(RozmieszczenieKlawiszy tryb, bool pominNieaktywne)
    {
        // A missing column is replaced by an empty literal under its name. An empty `nieakt`
        // therefore never counts as inactive.
        string NieMaKol(string kol) => baza.MaKolumne("slpotraw", kol) ? kol : "'' AS " + kol;

        // Sorts by `grupa` in group mode and by `nazwa` otherwise, so keys are placed in that
        // order. With the flag set, rows whose trimmed `nieakt` is "T" (any case) are skipped.
        var potrawy = baza.Zapytanie(
            $"SELECT id, ind_typ, nazw_mat, grupa, {NieMaKol("nazwa")}, {NieMaKol("nieakt")} FROM slpotraw " +
            $"ORDER BY {(tryb == RozmieszczenieKlawiszy.WgGrup ? "grupa, nazw_mat" : "nazwa, nazw_mat")}")
            .Rows.Cast<DataRow>()
            .Where(r => !pominNieaktywne || r.Str("nieakt").Trim().ToUpperInvariant() != "T")
            .ToList();

        var plan = new List<KlawiszAuto>();
        if (tryb == RozmieszczenieKlawiszy.WgGrup)
        {
            foreach (var dzial in potrawy.GroupBy(r => r.Str("grupa")))
            {
                // Takes the first character of the trimmed group. The appended space keeps an
                // empty group from failing the index.
                var znak = (dzial.Key.Trim() + " ")[0];
                // Digits '1'–'9' map to levels 1–9 and letters map to 11–36 (A=11, C=13, Z=36).
                // Any other character maps to level 1.
                int poziom = znak is >= '1' and <= '9' ? znak - '0' : (char.ToUpperInvariant(znak) is >= 'A' and <= 'Z' ? 10 + char.ToUpperInvariant(znak) - 'A' + 1 : 1);
                // Key positions restart at the top-left for each group.
                int x = 0, y = 0;
                foreach (var r in dzial)
                {
                    plan.Add(new KlawiszAuto(r.Long("id"), r.Str("ind_typ").Trim(), r.Str("nazw_mat").Trim(), poziom, x + 5, y + 1));
                    // Eleven keys per row fill columns 5–15, after which a new row starts. The
                    // number of rows has no limit.
                    if (++x > 10) { x = 0; y++; }
                }
            }
        }
        else
        {
            // Rows whose `nazwa` evaluates to zero get no key. The others are grouped by its
            // integer part.
            foreach (var grupa in potrawy.Where(r => ParametryRepo.Val(r.Str("nazwa")) != 0).GroupBy(r => (int)ParametryRepo.Val(r.Str("nazwa"))))
            {
                // Each group starts on level key×2+10, so group 3 starts on level 16, which leaves
                // two levels per group.
                int poziom = grupa.Key * 2 + 10, x = 0, y = 0;
                foreach (var r in grupa)
                {
                    plan.Add(new KlawiszAuto(r.Long("id"), r.Str("ind_typ").Trim(), r.Str("nazw_mat").Trim(), poziom, x + 2, y + 1));
                    // Seven columns (2–8) by eight rows (1–8) hold 56 keys. The 57th key moves to
                    // the next level at column 2, row 1.
                    if (++x > 6) { if (y == 7) { poziom++; x = y = 0; } else { x = 0; y += 1; } }
                }
            }
        }
        // Only levels 1–99 are kept. In group mode, a key of 45 gives level 100 and its keys are
        // dropped.
        return plan.Where(x => x.Poziom is >= 1 and <= 99).ToList();
    }

    /// <summary>Zapisuje rozmieszczenie (wszystko w transakcji).</summary>
    public int ZapiszRozmieszczenie(IReadOnlyList<KlawiszAuto> plan, bool usunWszystkieKlawiszePotraw) => baza.Transakcja(() =>
    {
        // Either every dish key (`typ='P'`) is removed, or only the keys on levels that the plan
        // will fill. Levels are compared as two-digit text, so 7 becomes "07".
        if (usunWszystkieKlawiszePotraw)
            baza.Wykonaj("DELETE FROM klawisze WHERE typ='P'");
        else
        {
            var poz = new WarunekSql().W("poziomz", plan.Select(p => p.Poziom.ToString("00")).Distinct());
            baza.Wykonaj("DELETE FROM klawisze WHERE typ='P' AND " + poz.Sql, poz.Parametry);
        }
        // Each key is written with fixed label and background styling. Coordinates and level are
        // stored as two-digit text, so x=5 is stored as "05".
        foreach (var k in plan)
            baza.Wstaw("klawisze", new Dictionary<string, object?>
            {
                ["label1c"] = 65000, ["label2c"] = 65000, ["label1f"] = 9, ["label2f"] = 9, ["tloc"] = 0xFF0000,
                ["typ"] = "P", ["nazwa"] = k.Nazwa, ["nazw_mat"] = k.Nazwa, ["ind_typ"] = k.Indeks, ["idt"] = k.IdPotrawy,
                ["bitmapa"] = "", ["poziomx"] = k.X.ToString("00"), ["poziomy"] = k.Y.ToString("00"),
                ["poziomz"] = k.Poziom.ToString("00"), ["poziomgo"] = "00",
            });
        // Returns the number of keys inserted, which equals the plan size.
        return plan.Count;
    });

    // ---- odtworzenie/poprawa bazy --------------------------------------

    /// <summary>
    /// Odtworzenia i sprawdzenia bazy. Zwraca log.
    /// </summary>
    public List<string> Odtworz(OpcjeOdtwarzania opcje, DateTime od, DateTime @do)
    {
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        var log = new List<string> { $"Błędy odtwarzania na dzień: {DateTime.Now:yyyy-MM-dd HH:mm:ss}   okres {od:yyyy-MM-dd HH:mm} – {@do:yyyy-MM-dd HH:mm}" };
        // Supplies the `@od`/`@do` parameters for the period-filtered queries in this method,
        // including those run by `KomunikatOdtworzenia`.
        var okres = new { od, @do };

        // Pozycje z inną ceną gastronomiczną niż w słowniku
        if (opcje.HasFlag(OpcjeOdtwarzania.SprawdzCenyGastronomiczne))
        {
            // Compares the dictionary gastronomic price with each purchase position's `cena1` for
            // documents dated in the period.
            const string sqlZ = "SELECT o.ind_typ, d.sdow, s.cenagas, o.cena1, s.cenagas-o.cena1 AS roznica, o.ilosc " +
                                "FROM obrpz o JOIN dokupz d ON d.id=o.idd JOIN slsurow s ON s.ind_mat=o.ind_typ " +
                                "WHERE d.data BETWEEN @od AND @do";
            KomunikatOdtworzenia(log, pl, "Zakup", sqlZ);
            const string sqlS = "SELECT o.ind_typ, d.sdow, s.cenagas, o.cena1, s.cenagas-o.cena1 AS roznica, o.ilosc " +
                                "FROM obroty o JOIN dokument d ON d.id=o.idd JOIN slpotraw s ON s.ind_typ=o.ind_typ " +
                                "WHERE d.data BETWEEN @od AND @do";
            KomunikatOdtworzenia(log, pl, "Sprzedaż", sqlS);
        }

        // A `LEFT JOIN` with a null header id finds purchase positions whose document header is
        // gone, counted per missing id.
        if (opcje.HasFlag(OpcjeOdtwarzania.PozycjePzBezNaglowkow))
        {
            var brak = baza.Zapytanie("SELECT o.idd, COUNT(*) AS ile FROM obrpz o LEFT JOIN dokupz d ON d.id=o.idd WHERE d.id IS NULL GROUP BY o.idd");
            log.Add($"Pozycje dokumentów zakupu bez nagłówków: {brak.Rows.Cast<DataRow>().Sum(r => r.Long("ile"))}");
            foreach (DataRow r in brak.Rows)
                log.Add($"   brak nagłówka id {r.Long("idd")} – pozycji {r.Long("ile")}");
        }
        if (opcje.HasFlag(OpcjeOdtwarzania.PozycjePzBezSurowcow))
        {
            var brakSur = baza.Zapytanie("SELECT o.idd, o.ind_typ, o.usluga, o.ilosc, o.cena FROM obrpz o LEFT JOIN slsurow s ON s.ind_mat=o.ind_typ WHERE s.ind_mat IS NULL");
            log.Add($"Pozycje dokumentów zakupu bez surowców w słowniku: {brakSur.Rows.Count}");
            foreach (DataRow r in brakSur.Rows)
                log.Add($"Brak towaru w słowniku jest w dokumencie: {r.Long("idd")} {r.Str("ind_typ").Trim()} {r.Str("usluga").Trim()} {r.Dec("cena").ToString("N2", pl)} {r.Dec("ilosc").ToString("N2", pl)}");
        }
        // Recomputes `wargas` for every purchase document, regardless of the period, as the sum of
        // quantity × `cena1` rounded to 2 decimals.
        if (opcje.HasFlag(OpcjeOdtwarzania.NaprawWartosciPz))
        {
            var n = baza.Wykonaj("UPDATE dokupz d JOIN (SELECT idd, SUM(ilosc*cena1) AS w FROM obrpz GROUP BY idd) x ON x.idd=d.id SET d.wargas=ROUND(x.w,2)");
            log.Add($"Naprawione ceny ewidencyjne dokumentów zakupu (wargas z pozycji): {n} dokumentów zmienionych");
        }

        // The save flag affects only the sales-document check below. Without it, that check only
        // logs.
        var zapisz = opcje.HasFlag(OpcjeOdtwarzania.ZapiszPoprawkiSprzedazy);
        if (opcje.HasFlag(OpcjeOdtwarzania.SprawdzDokumentySprzedazy))
        {
            // Recomputes each sales document's totals per VAT letter of the dish, plus the gross
            // and gastronomic totals. Positions whose dish is not in `slpotraw` are not counted.
            // The `LEFT JOIN` keeps positions whose header is missing, and only existing headers
            // are filtered by the period.
            var sql = "SELECT o.idd, SUM(o.ilosc*o.cena) AS kwota, SUM(o.ilosc*o.cena1) AS kwota1, " +
                      "SUM(IF(s.vat='A',o.ilosc*o.cena,0)) AS va, SUM(IF(s.vat='B',o.ilosc*o.cena,0)) AS vb, " +
                      "SUM(IF(s.vat='C',o.ilosc*o.cena,0)) AS vc, SUM(IF(s.vat='D',o.ilosc*o.cena,0)) AS vd, " +
                      "SUM(IF(s.vat='E',o.ilosc*o.cena,0)) AS ve, SUM(IF(s.vat='F',o.ilosc*o.cena,0)) AS vf, " +
                      "SUM(IF(s.vat='Z',o.ilosc*o.cena,0)) AS vz, SUM(IF(s.vat='0',o.ilosc*o.cena,0)) AS v0, " +
                      "d.id AS did, d.bra, d.brb, d.brc, d.brd, d.bre, d.brf, d.brz, d.br0, d.kwota AS dkwota, d.wargas " +
                      "FROM obroty o JOIN slpotraw s ON s.ind_typ=o.ind_typ LEFT JOIN dokument d ON d.id=o.idd " +
                      "WHERE o.idd>0 AND (d.id IS NULL OR d.data BETWEEN @od AND @do) GROUP BY o.idd";
            var dokumenty = baza.Zapytanie(sql, okres);
            var suma = 0; var poprawione = 0;
            foreach (DataRow r in dokumenty.Rows)
            {
                // A missing header is counted and logged. When saving, the header is recreated
                // with the position id, number "PA"+id, today's dates, and totals taken from the
                // positions.
                if (r["did"] is DBNull)
                {
                    suma++;
                    log.Add($"Brak id: {r.Long("idd")} w pliku dokument");
                    if (zapisz)
                    {
                        baza.Wstaw("dokument", new Dictionary<string, object?>
                        {
                            ["id"] = r.Long("idd"), ["sdow"] = "PA" + r.Long("idd").ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["typ"] = 2, ["kod"] = 1, ["data"] = DateTime.Today,
                            ["bra"] = Podbij("va"), ["brb"] = Podbij("vb"), ["brc"] = Podbij("vc"), ["brd"] = Podbij("vd"),
                            ["bre"] = Podbij("ve"), ["brf"] = Podbij("vf"), ["br0"] = Podbij("v0"), ["brz"] = Podbij("vz"),
                            ["kwota"] = Podbij("kwota"), ["zaplata"] = Podbij("kwota"), ["termin"] = DateTime.Today,
                            ["spzaplaty"] = "G", ["datasp"] = DateTime.Today, ["prac"] = 1, ["wargas"] = Podbij("kwota1"),
                        });
                        poprawione++;
                    }
                    continue;
                }
                // Rounds with `Math.Round`'s default banker's rounding, so 2.345 becomes 2.34. As
                // a local function it is also usable in the insert above.
                decimal Podbij(string k) => Math.Round(r.Dec(k), 2);
                bool CzyKol((string MojaKol, string KolZPrawdziwegoVat) x) => Podbij(x.MojaKol) == Podbij(x.KolZPrawdziwegoVat);
                // A document is wrong if any of the eight VAT totals or the gross total differs
                // from the recomputed value after rounding both.
                if (!new[] { ("bra", "va"), ("brb", "vb"), ("brc", "vc"), ("brd", "vd"), ("bre", "ve"), ("brf", "vf"), ("br0", "v0"), ("brz", "vz"), ("dkwota", "kwota") } .All(CzyKol))
                {
                    suma++;
                    // The log shows stored/recomputed values for each pair. `wargas` against
                    // `kwota1` is shown for information only; it is neither checked nor updated.
                    log.Add($"Błędnie podsumowany dokument: {r.Long("idd")} # " + string.Join(", ",
                        new[] { ("bra", "va"), ("brb", "vb"), ("brc", "vc"), ("brd", "vd"), ("bre", "ve"), ("brf", "vf"), ("br0", "v0"), ("brz", "vz"), ("dkwota", "kwota") }
                            .Select(x => Podbij(x.Item1).ToString("N2", pl) + "/" + Podbij(x.Item2).ToString("N2", pl))
                        ) + ", wargas " + Podbij("wargas").ToString("N2", pl) + "/" + Podbij("kwota1").ToString("N2", pl));
                    if (zapisz)
                    {
                        // Overwrites the VAT totals and the gross total with the recomputed
                        // values. `wargas` is left unchanged.
                        baza.Wykonaj("UPDATE dokument SET bra=@a, brb=@b, brc=@c, brd=@d, bre=@e, brf=@f, br0=@z0, brz=@zz, kwota=@k WHERE id=@id",
                            new { a = Podbij("va"), b = Podbij("vb"), c = Podbij("vc"), d = Podbij("vd"), e = Podbij("ve"),
                                  f = Podbij("vf"), z0 = Podbij("v0"), zz = Podbij("vz"), k = Podbij("kwota"), id = r.Long("idd") });
                        poprawione++;
                    }
                }
            }
            log.Add($"Dokumenty sprzedaży z błędnym podsumowaniem: {suma}" + (zapisz ? $", poprawione: {poprawione}" : ""));
        }

        // Sets `wargas` for every sales document from current dictionary prices, not from the
        // positions' `cena1`.
        if (opcje.HasFlag(OpcjeOdtwarzania.WartosciGastrSprzedazy))
        {
            var n = baza.Wykonaj("UPDATE dokument d JOIN (SELECT o.idd, SUM(s.cenagas*o.ilosc) AS w FROM obroty o JOIN slpotraw s " +
                                 "ON s.ind_typ=o.ind_typ GROUP BY o.idd) x ON x.idd=d.id SET d.wargas=ROUND(x.w,2)");
            log.Add($"Uaktualnione wartości gastronomiczne dokumentów sprzedaży: {n}");
        }
        // Overwrites `cena1` on every sales position. This runs after the sales check, which has
        // therefore already read the old prices.
        if (opcje.HasFlag(OpcjeOdtwarzania.CenyGastrPozycjiSprzedazy))
        {
            var n = baza.Wykonaj("UPDATE obroty o JOIN slpotraw s ON s.ind_typ=o.ind_typ SET o.cena1=s.cenagas");
            log.Add($"Uaktualnione ceny gastronomiczne pozycji sprzedaży: {n}");
        }

        // Runs after the `cena1`-based repair at 184, so with both flags set these
        // dictionary-price values are the ones that remain.
        if (opcje.HasFlag(OpcjeOdtwarzania.WartosciGastrZakupu))
        {
            var n = baza.Wykonaj("UPDATE dokupz d JOIN (SELECT o.idd, SUM(s.cenagas*o.ilosc) AS w FROM obrpz o JOIN slsurow s " +
                                 "ON s.ind_mat=o.ind_typ GROUP BY o.idd) x ON x.idd=d.id SET d.wargas=ROUND(x.w,2)");
            log.Add($"Uaktualnione wartości gastronomiczne dokumentów zakupu: {n}");
        }
        if (opcje.HasFlag(OpcjeOdtwarzania.CenyGastrPozycjiZakupu))
        {
            var n = baza.Wykonaj("UPDATE obrpz o JOIN slsurow s ON s.ind_mat=o.ind_typ SET o.cena1=s.cenagas");
            log.Add($"Uaktualnione ceny gastronomiczne pozycji zakupu: {n}");
        }

        // Runs whatever the options are, counting distinct sales indices that have no dish in the
        // dictionary.
        var nieslown = baza.SkalarLong("SELECT COUNT(DISTINCT o.ind_typ) FROM obroty o LEFT JOIN slpotraw s ON s.ind_typ=o.ind_typ WHERE s.ind_typ IS NULL");
        if (nieslown > 0) log.Add($"Uwaga: w pozycjach sprzedaży jest {nieslown} indeksów, których nie ma w słowniku potraw.");
        return log;

        // Uses the enclosing `baza` and `okres`. Zero differences are filtered out in C# rather
        // than in SQL.
        void KomunikatOdtworzenia(List<string> lg, System.Globalization.CultureInfo cul, string tytul, string sql)
        {
            var wynik = baza.Zapytanie(sql, okres).Rows.Cast<DataRow>().Where(r => r.Dec("roznica") != 0).ToList();
            lg.Add($"{tytul}: pozycji z inną ceną gastronomiczną niż w słowniku: {wynik.Count}");
            if (wynik.Count == 0) return;
            lg.Add("Indeks; Dokument; C.ew.słownik; C.ew.dokument; Różnica; Ilość; Wartość");
            foreach (var r in wynik)
                lg.Add($"{r.Str("ind_typ").Trim()}; {r.Str("sdow").Trim()}; {r.Dec("cenagas").ToString("N2", cul)}; {r.Dec("cena1").ToString("N2", cul)}; {r.Dec("roznica").ToString("N2", cul)}; {r.Dec("ilosc").ToString("N3", cul)}; {(r.Dec("roznica") * r.Dec("ilosc")).ToString("N2", cul)}");
            lg.Add("Razem różnica: " + wynik.Sum(r => r.Dec("roznica") * r.Dec("ilosc")).ToString("N2", cul));
            lg.Add("");
        }
    }

    // ---- zerowanie menu -----------------------------------------------

    /// <summary>Zerowanie pliku menu. Hasło "korba".</summary>
    public List<string> Zeruj(ZakresZerowania z, string haslo)
    {
        // A wrong password throws before any table is touched.
        if (haslo.Trim() != HasloZerowania) throw new InvalidOperationException("Złe hasło.");
        var log = new List<string>();

        if (z.HasFlag(ZakresZerowania.Hasla))
        {
            // Clears the user table and inserts two default accounts with fixed permission
            // strings.
            Ciety("alsah");
            var prawa = new string('2', 44);
            foreach (var (nazw, has, imie, pr) in new[] { ("Administrator programu", "1234567890", "Imię administratora", "9"), ("Kelner", "2", "Imię kelnera", "1") })
                baza.Wstaw("alsah", new Dictionary<string, object?>
                {
                    ["nazwisko"] = nazw, ["haslo"] = has, ["imie"] = imie, ["prawa"] = pr,
                    ["perm_slgos"] = prawa, ["perm_slpot"] = prawa, ["perm_slsur"] = "", ["perm_stoliki"] = new string('1', 47),
                    ["perm_potrawy"] = new string('1', 48), ["perm_prac"] = new string('2', 42),
                });
            log.Add("alsah – administrator (hasło 1234567890) i kelner (hasło 2)");
        }
        if (z.HasFlag(ZakresZerowania.BonyKelnerskie)) Ciety("bonykeln", "bonykeln2");
        if (z.HasFlag(ZakresZerowania.Dokumenty))
        {
            // Clears sales documents and resets document numbering to zero.
            Ciety("dokument", "obroty", "faktury");
            baza.Wykonaj("UPDATE dokseth SET numer=0");
            log.Add("dokseth – numeracja od zera");
        }
        if (z.HasFlag(ZakresZerowania.Zakup)) Ciety("dokupz", "obrpz");
        if (z.HasFlag(ZakresZerowania.Gridy)) Ciety("gridy");
        if (z.HasFlag(ZakresZerowania.Inwentaryzacje)) Ciety("inwent", "inwentok");
        // Deletes every key except those on level "01" and logs the number of rows deleted.
        if (z.HasFlag(ZakresZerowania.Klawisze))
            log.Add($"klawisze – usunięto {baza.Wykonaj("DELETE FROM klawisze WHERE poziomz<>'01'")} (bez poziomu 1)");
        if (z.HasFlag(ZakresZerowania.Plany)) Ciety("plan", "planobr");
        // Skipped entirely when the `poziomy` table does not exist.
        if (z.HasFlag(ZakresZerowania.Poziomy) && Istnieje("poziomy"))
            log.Add($"poziomy – usunięto {baza.Wykonaj("DELETE FROM poziomy WHERE poziom<>'01'")} (bez poziomu 1)");
        if (z.HasFlag(ZakresZerowania.TowaryIZestawy)) Ciety("slpotraw", "slzestaw");
        if (z.HasFlag(ZakresZerowania.Odbiorcy))
        {
            Ciety("slowodb");
            // Leaves a single default customer with code 1.
            baza.Wstaw("slowodb", new Dictionary<string, object?> { ["kto"] = " Detalista", ["kod"] = 1 });
            log.Add("slowodb – detalista (kod 1)");
        }
        if (z.HasFlag(ZakresZerowania.SurowceIKalkulacje)) Ciety("slsurow", "zesurow");
        if (z.HasFlag(ZakresZerowania.Logi)) Ciety("syslog");
        if (z.HasFlag(ZakresZerowania.Zamowienia)) Ciety("zamdokupz", "zamobrpz", "zamowie", "zamowie1", "zamst", "zamstn");
        if (z.HasFlag(ZakresZerowania.Rezerwacje)) Ciety("rezstol", "rezstollog");

        return log;

        // Looks for the table in the current schema through `information_schema`.
        bool Istnieje(string tabela) => baza.SkalarLong(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name=@n", new { n = tabela }) > 0;
        // Tables that don't exist are logged and skipped. Each existing table is emptied with
        // `TRUNCATE`. Table names come only from the literals in this method.
        void Ciety(params string[] tabele)
        {
            foreach (var t in tabele)
            {
                if (!Istnieje(t)) { log.Add(t + " – brak tabeli"); continue; }
                baza.Wykonaj("TRUNCATE TABLE `" + t + "`");
                log.Add(t + " – wyzerowana");
            }
        }
    }
}
