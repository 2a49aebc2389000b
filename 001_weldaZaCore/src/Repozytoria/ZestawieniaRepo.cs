/*
 * Builds report tables from the MySQL data behind the shared Baza: sales documents with net/VAT
 * splits, service and group sales, payments, unsettled documents, room movement, cleaning state,
 * occupancy, breakfasts, guest lists and the GUS monthly and per-country forms. Each public method
 * builds a SELECT and passes its parameters as a dictionary or anonymous object. Several then
 * post-process the returned DataTable in memory, adding computed columns or building a fresh table
 * day by day or month by month. Sales methods share their filter through WarunekDokumentow and
 * their gross-to-VAT arithmetic through the rates from ParametryRepo.StawkiVat. SumyWgForm and
 * SumyVat expect a table already produced by Sprzedaz.
 */
using System.Data;
using weldaZa.Core.Dane;
using MySql.Data.MySqlClient;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Zestawienia: nadzór nad sprzedażą usług, ruchem pokoi i gośćmi.
///
/// Zapytania przyjmują parametry jako słownik lub obiekt anonimowy
/// (<c>Baza.Zapytanie</c>), więc warunki są składane jednolicie.
/// </summary>
public sealed class ZestawieniaRepo
{
    /// <summary>
    /// Database access shared by every query in the class; optional columns and tables are also
    /// probed through it with MaKolumne and TabelaIstnieje.
    /// </summary>
    private readonly Baza _baza;

    /// <summary>
    /// SQL condition that marks a guest as foreign. A missing id_panstwa counts as 0, so guests
    /// with no country id, or with id 1, are treated as domestic.
    /// </summary>
    private const string Zagraniczny = "IFNULL(g.id_panstwa,0)>1";
    /// <summary>
    /// SQL expression for a line's gross value: the price less the discount percent is rounded to 2
    /// places first, then multiplied by quantity and rounded again. Example: cena 10.00, upust 5,
    /// ilosc 3 gives 10*95*0.01 = 9.50, then 3*9.50 = 28.50.
    /// </summary>
    private const string WartoscPozycji = "ROUND(o.ilosc*ROUND(o.cena*(100-o.upust)*0.01,2),2)";
    /// <summary>
    /// Format template for a person's full name. {0} is replaced with a table alias such as g or
    /// pl, and a NULL part becomes an empty string before trimming.
    /// </summary>
    private const string Osoba = "TRIM(CONCAT(IFNULL({0}.kto,''),' ',IFNULL({0}.kto1,'')))";

    public ZestawieniaRepo(Baza baza) => _baza = baza;

    /// <summary>
    /// Stawki VAT w kolejności wyświetlania — parą (kod, kolumna dokumentu).
    /// </summary>
    private static readonly (string Kod, string Kolumna)[] Stawki =
    [
        ("A", "bra"), ("B", "brb"), ("C", "brc"), ("D", "brd"),
        ("E", "bre"), ("F", "brf"), ("0", "br0"), ("Z", "brz"),
    ];

    /// <summary>
    /// Dokumenty sprzedaży zgodne z filtrem, z rozbiciem kwot na netto
    /// i VAT wg stawek.
    /// </summary>
    public DataTable Sprzedaz(FiltrSprzedazy f)
    {
        // The date range always applies; the other conditions are added only when their filter
        // field is set. All of them are joined with AND below.
        var warunki = new List<string> { "d.data BETWEEN @od AND @do" };
        // Rodzaje values are joined straight into the IN list as given, not as parameters.
        if (f.Rodzaje.Count > 0)
            warunki.Add("d.typ IN (" + string.Join(",", f.Rodzaje) + ")");
        // Each payment form gets its own parameter named @f0, @f1 and so on; the loop after the
        // dictionary fills these under the same indexes.
        if (f.Formy.Count > 0)
            warunki.Add("d.spzaplaty IN (" + string.Join(",",
                f.Formy.Select((_, i) => "@f" + i)) + ")");
        // A zero or negative value means no filter for the employee and for both payer code
        // bounds.
        if (f.Pracownik > 0) warunki.Add("d.prac=@prac");
        if (f.PlatnikOd > 0) warunki.Add("d.kod>=@pOd");
        if (f.PlatnikDo > 0) warunki.Add("d.kod<=@pDo");
        if (!string.IsNullOrEmpty(f.GodzinaOd)) warunki.Add("d.czas>=@gOd");
        if (!string.IsNullOrEmpty(f.GodzinaDo)) warunki.Add("d.czas<=@gDo");

        // filtr «faktura zbiorcza / jednostkowa» — tylko tam, gdzie struktura
        // ma kolumnę idf
        if (f.FakturaZbiorcza != 0 && _baza.MaKolumne("dokument", "idf"))
            warunki.Add(f.FakturaZbiorcza == 1 ? "d.idf=0" : "d.idf<>0");

        // Every key is always supplied, even when its condition was not added, so the SQL text and
        // the parameter set can be built independently.
        var p = new Dictionary<string, object?>
        {
            ["od"] = f.Od.Date, ["do"] = f.Do.Date,
            ["prac"] = f.Pracownik,
            ["pOd"] = f.PlatnikOd, ["pDo"] = f.PlatnikDo,
            ["gOd"] = f.GodzinaOd, ["gDo"] = f.GodzinaDo,
        };
        // Matches the @f0..@fN placeholders generated for the IN list above.
        for (var i = 0; i < f.Formy.Count; i++) p["f" + i] = f.Formy[i];

        // rodzaj z dokseth (symbol), kwota, zapłata, do zapłaty
        var dt = _baza.Zapytanie(
            "SELECT d.id, d.data, d.czas, t.symbol AS typ, d.sdow, d.kod, " +
            "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, " +
            "k.nip, k.miasto, d.spzaplaty, d.kwota, d.zaplata, " +
            "d.kwota-d.zaplata AS dozaplaty, d.prac, " +
            string.Join(", ", Stawki.Select(s => "d." + s.Kolumna)) +
            " FROM dokument d " +
            "LEFT JOIN dokseth t ON t.id=d.typ " +
            "LEFT JOIN slowodb k ON k.id=d.kod " +
            "WHERE " + string.Join(" AND ", warunki) +
            " ORDER BY d.data, d.czas, d.id", p);

        // kwoty netto/VAT ze stawek; stawka nieznana w słowniku liczy się
        // jako 0%, a «Z» zawsze jako zwolniona
        var st = new ParametryRepo(_baza).StawkiVat();
        // Overall net and VAT columns, followed by one pair per rate in Stawki order, named e.g.
        // netto_a and vat_a.
        foreach (var kol in new[] { "netto", "vat" })
            dt.Columns.Add(kol, typeof(decimal));
        foreach (var s in Stawki)
        {
            dt.Columns.Add("netto_" + s.Kod.ToLowerInvariant(), typeof(decimal));
            dt.Columns.Add("vat_" + s.Kod.ToLowerInvariant(), typeof(decimal));
        }
        // Per row, each rate column holds a gross amount; VAT is extracted as
        // gross*rate/(100+rate). Example: 123.00 at rate 23 gives 123*23/123 = 23.00 VAT and
        // 100.00 net; 100.00 at rate 8 gives 7.407… which rounds to 7.41 VAT and 92.59 net.
        foreach (DataRow w in dt.Rows)
        {
            decimal netto = 0, vat = 0;
            foreach (var (kod, kol) in Stawki)
            {
                var kwota = w.Dec(kol);
                // Z is forced to 0% whatever the rate dictionary says; a code missing from the
                // dictionary also falls back to 0%, so the whole gross amount becomes net.
                var procent = kod == "Z" ? 0m
                    : st.GetValueOrDefault(kod, 0m);
                var v = Math.Round(kwota * procent / (100 + procent),
                    2, MidpointRounding.AwayFromZero);
                w["netto_" + kod.ToLowerInvariant()] = kwota - v;
                w["vat_" + kod.ToLowerInvariant()] = v;
                netto += kwota - v;
                vat += v;
            }
            w["netto"] = netto;
            w["vat"] = vat;
        }
        // Marks the computed values as unchanged, so the rows do not appear as modified to any
        // later consumer.
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>
    /// Sumy dokumentów wg form płatności — dla «Zestawień wg form
    /// platności».
    /// </summary>
    public static List<(string Forma, int Dokumenty, decimal Kwota)> SumyWgForm(
        DataTable sprzedaz) =>
        sprzedaz.Rows.Cast<DataRow>()
            .GroupBy(r => r.Str("spzaplaty").Trim())
            .Select(g => (
                Forma: g.Key,
                Dokumenty: g.Count(),
                Kwota: g.Sum(r => r.Dec("kwota"))))
            .OrderBy(x => x.Forma)
            .ToList();

    /// <summary>
    /// Sumy sprzedaży wg stawek VAT — szablon «Suma zestawienia VAT».
    /// </summary>
    public List<(string Opis, decimal Netto, decimal Vat, decimal Brutto)>
        SumyVat(DataTable sprzedaz)
    {
        // Reads the rates again only to build the descriptions; the amounts come from the
        // netto_/vat_ columns that Sprzedaz added, so the table must come from that method.
        var st = new ParametryRepo(_baza).StawkiVat();
        var wynik = new List<(string, decimal, decimal, decimal)>();
        foreach (var (kod, kol) in Stawki)
        {
            var brutto = sprzedaz.Rows.Cast<DataRow>().Sum(r => r.Dec(kol));
            // Rates with no sales in the table produce no row at all.
            if (brutto == 0) continue;
            var netto = sprzedaz.Rows.Cast<DataRow>()
                .Sum(r => r.Dec("netto_" + kod.ToLowerInvariant()));
            var vat = sprzedaz.Rows.Cast<DataRow>()
                .Sum(r => r.Dec("vat_" + kod.ToLowerInvariant()));
            // Z is labelled "zw."; other codes show the code and the percent without trailing
            // zeros, e.g. rate 8.00 for code B gives "B 8%". Code 0 is always shown as 0%.
            var opis = kod == "Z" ? "zw."
                : $"{kod} {(kod == "0" ? 0m : st.GetValueOrDefault(kod, 0m)):0.##}%";
            wynik.Add((opis, netto, vat, brutto));
        }
        return wynik;
    }

    /// <summary>
    /// Księga meldunkowa — osobno, bo to lista zameldowań, nie
    /// sprzedaży: liczona jest po datach przyjazdu rezerwacji w zakresie
    /// i numerowana dalej od liczby zameldowań przed tym zakresem.
    /// </summary>
    public DataTable KsiegaMeldunkowa(DateTime od, DateTime @do)
    {
        // The number of check-ins (rodzaj Z) dated before the range; numbering in the range
        // continues from this count.
        var przed = _baza.SkalarLong(
            "SELECT COUNT(*) FROM rezerwacje WHERE rodzaj='Z' AND data<@od",
            new
            {
                od = od.Date
            });

        // Only check-in stays (rodzaj Z) whose arrival falls in the inclusive date range are
        // listed. Departure is derived as arrival plus ilosc_dni.
        var dt = _baza.Zapytanie(
            "SELECT r.id, r.data AS przyjazd, " +
            "DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd, " +
            "r.ilosc_dni AS doby, p.pokoj, " +
            "TRIM(CONCAT(IFNULL(g.kto,''),' ',IFNULL(g.kto1,''))) AS gosc, " +
            "g.datau, g.miejsceu, " +
            "TRIM(CONCAT(IFNULL(g.ulica,''),', ',IFNULL(g.kodpocz,''),' ',IFNULL(g.miasto,''))) AS adres, " +
            "g.panstwo, g.dowod, g.id AS gosc_id " +
            "FROM rezerwacje r " +
            "LEFT JOIN slowodb g ON g.id=r.gosc_id " +
            "LEFT JOIN slpoko p ON p.id=r.pokoj_id " +
            "WHERE r.rodzaj='Z' AND r.data BETWEEN @od AND @do " +
            "ORDER BY r.data, r.id", new
            {
                od = od.Date,
                @do = @do.Date
            });

        // The running-number column is moved to position 0 so it becomes the first column.
        var lp = new DataColumn("lp", typeof(long));
        dt.Columns.Add(lp);
        lp.SetOrdinal(0);
        var numer = przed;
        // Pre-increment numbers consecutively from przed+1: with 40 earlier check-ins and three
        // rows in range, lp is 41, 42, 43.
        foreach (DataRow w in dt.Rows) w["lp"] = ++numer;

        dt.AcceptChanges();
        return dt;
    }

    /// <summary>
    /// Formularz GUS: korzystający krajowi i zagraniczni wg miesięcy.
    /// Długość pobytu liczona w noclegach przypadających na miesiąc
    /// (pobyt przez kilka miesięcy dzieli się noclegami), a
    /// korzystający — pobytami rozpoczętymi w miesiącu.
    /// </summary>
    public DataTable GusMiesiace(int rok)
    {
        // One row per month 1–12, then a totals row with miesiac 13.
        var dt = new DataTable();
        dt.Columns.Add("miesiac", typeof(int));
        dt.Columns.Add("nazwa", typeof(string));
        foreach (var kol in new[]
        {
            "korzystajacy", "korzystajacy_zagr", "noclegi",
            "noclegi_zagr", "pokoje", "pokoje_zagr", "pokojonoce"
        }) dt.Columns.Add(kol, typeof(long));

        var odRoku = new DateTime(rok, 1, 1);
        var doRoku = new DateTime(rok + 1, 1, 1);
        // Takes every check-in that overlaps the year: it starts before next January 1 and ends
        // after this January 1, so stays crossing the year boundary are included and then clipped
        // per month.
        var rezerwacje = _baza.Zapytanie(
            "SELECT r.data, r.ilosc_dni, r.pokoj_id, " +
            "IF(" + Zagraniczny + ",1,0) AS zagr " +
            "FROM rezerwacje r LEFT JOIN slowodb g ON g.id=r.gosc_id " +
            "WHERE r.rodzaj='Z' AND r.data<@doRoku " +
            "AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>@odRoku", new
            {
                odRoku,
                doRoku
            })
            .Rows.Cast<DataRow>()
            .Select(r => (Od: r.Data("data") ?? odRoku,
                          Noclegi: Math.Max(1, r.Int("ilosc_dni")),
                          Pokoj: r.Long("pokoj_id"),
                          Zagr: r.Int("zagr") == 1))
            .ToList();

        var ci = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        for (var m = 1; m <= 12; m++)
        {
            var od = new DateTime(rok, m, 1);
            var @do = od.AddMonths(1);
            // Nights of a stay falling in the current month: the stay is clipped to [od, @do) and
            // the day difference is taken. Example: arrival Jan 30 with 4 nights ends Feb 3,
            // giving 2 nights for January and 2 for February.
            long NocWMiesiacu((DateTime Od, int N, long P, bool Z) x)
            {
                var a = x.Od > od ? x.Od : od;
                var b = x.Od.AddDays(x.N) < @do ? x.Od.AddDays(x.N) : @do;
                return Math.Max(0, (b - a).Days);
            }

            // Guests (korzystajacy) and rooms are counted only from stays that start in this
            // month, whereas nights are spread over every month the stay touches.
            var wMies = rezerwacje
                .Where(x => x.Od >= od && x.Od < @do).ToList();
            // Distinct (room, day) pairs within the month, so two stays sharing a room on the same
            // night count as one room-night.
            var pokojDni = new HashSet<(long, DateTime)>();
            foreach (var x in rezerwacje)
                for (var i = 0; i < x.Noclegi; i++)
                {
                    var dzien = x.Od.AddDays(i);
                    if (dzien >= od && dzien < @do) pokojDni.Add((x.Pokoj, dzien));
                }

            dt.Rows.Add(m, ci.DateTimeFormat.GetMonthName(m),
                wMies.Count,
                wMies.Count(x => x.Zagr),
                rezerwacje.Sum(NocWMiesiacu),
                rezerwacje.Where(x => x.Zagr).Sum(NocWMiesiacu),
                wMies.Select(x => x.Pokoj).Distinct().Count(),
                wMies.Where(x => x.Zagr)
                    .Select(x => x.Pokoj).Distinct().Count(),
                pokojDni.Count);
        }

        // The totals row simply sums the monthly values; a room used in two months therefore
        // counts twice in pokoje.
        var razem = dt.NewRow();
        razem["miesiac"] = 13; razem["nazwa"] = "RAZEM";
        foreach (var kol in new[]
        {
            "korzystajacy", "korzystajacy_zagr", "noclegi",
            "noclegi_zagr", "pokoje", "pokoje_zagr", "pokojonoce"
        }) razem[kol] = dt.Rows.Cast<DataRow>().Sum(r => r.Long(kol));
        dt.Rows.Add(razem);
        return dt;
    }

    /// <summary>
    /// Formularz GUS wg krajów — państwa i ich liczba korzystających.
    /// </summary>
    public DataTable GusPanstwa(int rok)
    {
        var odRoku = new DateTime(rok, 1, 1);
        var doRoku = new DateTime(rok + 1, 1, 1);
        // Same overlap condition as GusMiesiace. An empty or NULL country name is replaced with
        // "(nie podano)" in SQL.
        var rezerwacje = _baza.Zapytanie(
            "SELECT r.data, r.ilosc_dni, " +
            "IF(IFNULL(g.panstwo,'')='', '(nie podano)', g.panstwo) AS panstwo " +
            "FROM rezerwacje r LEFT JOIN slowodb g ON g.id=r.gosc_id " +
            "WHERE r.rodzaj='Z' AND r.data<@doRoku " +
            "AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>@odRoku", new
            {
                odRoku,
                doRoku
            })
            .Rows.Cast<DataRow>()
            .Select(r => (Od: r.Data("data") ?? odRoku,
                          Noclegi: Math.Max(1, r.Int("ilosc_dni")),
                          Panstwo: r.Str("panstwo").Trim()))
            .ToList();

        var dt = new DataTable();
        dt.Columns.Add("panstwo", typeof(string));
        dt.Columns.Add("korzystajacy", typeof(long));
        dt.Columns.Add("noclegi", typeof(long));
        for (var m = 1; m <= 12; m++) dt.Columns.Add("m" + m.ToString("00"), typeof(long));

        // Grouping on the upper-cased name merges spellings that differ only in case; the
        // displayed name is taken from the first stay in the group.
        foreach (var grupa in rezerwacje.GroupBy(x => x.Panstwo.ToUpperInvariant())
                                        .OrderBy(g => g.Key))
        {
            var wiersz = dt.NewRow();
            wiersz["panstwo"] = grupa.First().Panstwo;
            // Only stays starting on or after January 1 count as guests; stays carried over from
            // the previous year add nights only.
            wiersz["korzystajacy"] = grupa.Count(x => x.Od >= odRoku);
            // Nights are clipped to the year: a stay from Dec 30 of the year with 5 nights
            // contributes 2 nights (Dec 30, 31).
            wiersz["noclegi"] = grupa.Sum(x =>
            {
                var a = x.Od > odRoku ? x.Od : odRoku;
                var b = x.Od.AddDays(x.Noclegi) < doRoku
                    ? x.Od.AddDays(x.Noclegi) : doRoku;
                return (long)Math.Max(0, (b - a).Days);
            });
            // Columns m01..m12 count the stays that start in each month of the year.
            for (var m = 1; m <= 12; m++)
                wiersz["m" + m.ToString("00")] = grupa.Count(x => x.Od.Year == rok && x.Od.Month == m);
            dt.Rows.Add(wiersz);
        }
        return dt;
    }

    /// <summary>
    /// Warunek dokumentów + słownik parametrów — wspólna baza dla
    /// zestawień usług. Same filtry co <see cref="Sprzedaz"/>,
    /// bez przeliczania na netto/VAT.
    /// </summary>
    private string WarunekDokumentow(FiltrSprzedazy f,
        Dictionary<string, object?> p)
    {
        // Builds the same filter as Sprzedaz and fills the caller's dictionary with the
        // parameters. Callers pass the same dictionary to Zapytanie, so this has to run before the
        // query executes, which it does while the SQL text is built.
        var warunki = new List<string> { "d.data BETWEEN @od AND @do" };
        if (f.Rodzaje.Count > 0)
            warunki.Add("d.typ IN (" + string.Join(",", f.Rodzaje) + ")");
        if (f.Formy.Count > 0)
            warunki.Add("d.spzaplaty IN (" + string.Join(",",
                f.Formy.Select((_, i) => "@f" + i)) + ")");
        if (f.Pracownik > 0) warunki.Add("d.prac=@prac");
        if (f.PlatnikOd > 0) warunki.Add("d.kod>=@pOd");
        if (f.PlatnikDo > 0) warunki.Add("d.kod<=@pDo");
        if (!string.IsNullOrEmpty(f.GodzinaOd)) warunki.Add("d.czas>=@gOd");
        if (!string.IsNullOrEmpty(f.GodzinaDo)) warunki.Add("d.czas<=@gDo");
        if (f.FakturaZbiorcza != 0 && _baza.MaKolumne("dokument", "idf"))
            warunki.Add(f.FakturaZbiorcza == 1 ? "d.idf=0" : "d.idf<>0");
        p["od"] = f.Od.Date; p["do"] = f.Do.Date;
        p["prac"] = f.Pracownik;
        p["pOd"] = f.PlatnikOd; p["pDo"] = f.PlatnikDo;
        p["gOd"] = f.GodzinaOd; p["gDo"] = f.GodzinaDo;
        for (var i = 0; i < f.Formy.Count; i++) p["f" + i] = f.Formy[i];
        return string.Join(" AND ", warunki);
    }

    /// <summary>
    /// Procent VAT ze stawki (kod litery lub „0") — do wyliczenia kwoty
    /// netto/VAT z brutto.
    /// </summary>
    private decimal StawkaProcent(Dictionary<string, decimal> st,
        string litera) =>
        litera is "Z" or "0" or ""
            ? 0
            : st.GetValueOrDefault(litera, 0m);

    /// <summary>
    /// VAT contained in a gross amount, rounded half away from zero; for example 54.00 at 8 gives
    /// 4.00.
    /// </summary>
    private static decimal Vat(decimal brutto, decimal stawka) =>
        Math.Round(brutto * stawka / (100 + stawka), 2,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Sprzedaż usług — ilości i kwoty pozycji dokumentów (tabela obrotów)
    /// wg usługi i stawki VAT ze słownika usług <c>slusl</c>.
    /// </summary>
    public DataTable SprzedazUslug(FiltrSprzedazy f)
    {
        // Filled by WarunekDokumentow while the SQL string is built, before Zapytanie receives it.
        var p = new Dictionary<string, object?>();
        // Lines are grouped by service and rate. A service missing from slusl defaults to rate A,
        // and MAX(o.usluga) picks one name when lines of the same service carry different names.
        var dt = _baza.Zapytanie(
            "SELECT o.ind_typ, MAX(o.usluga) AS usluga, IFNULL(s.vat,'A') AS stawka, " +
            "SUM(o.ilosc) AS ilosc, SUM(" + WartoscPozycji + ") AS brutto " +
            "FROM dokument d JOIN obroty o ON o.idd=d.id " +
            "LEFT JOIN slusl s ON s.ind_typ=o.ind_typ " +
            "WHERE " + WarunekDokumentow(f, p) +
            " GROUP BY o.ind_typ, IFNULL(s.vat,'A') ORDER BY o.ind_typ", p);
        DodajNettoVat(dt);
        return dt;
    }

    /// <summary>
    /// Sprzedaż grup usług — pozycje zsumowane wg grupy ze słownika
    /// usług (<c>slusl.grupa</c>) i stawki VAT.
    /// </summary>
    public DataTable SprzedazGrup(FiltrSprzedazy f)
    {
        var p = new Dictionary<string, object?>();
        // Services missing from slusl fall into an empty group with rate A.
        var dt = _baza.Zapytanie(
            "SELECT IFNULL(s.grupa,'') AS grupa, IFNULL(s.vat,'A') AS stawka, " +
            "SUM(o.ilosc) AS ilosc, SUM(" + WartoscPozycji + ") AS brutto " +
            "FROM dokument d JOIN obroty o ON o.idd=d.id " +
            "LEFT JOIN slusl s ON s.ind_typ=o.ind_typ " +
            "WHERE " + WarunekDokumentow(f, p) +
            " GROUP BY IFNULL(s.grupa,''), IFNULL(s.vat,'A') ORDER BY grupa, stawka", p);
        DodajNettoVat(dt);
        return dt;
    }

    /// <summary>
    /// Zestawienie szczegółowe — pozycje dokumentów, z filtrem grup
    /// usług od/do (puste = wszystkie grupy).
    /// </summary>
    public DataTable Szczegolowy(FiltrSprzedazy f, string? grupaOd = null, string? grupaDo = null)
    {
        var p = new Dictionary<string, object?>();
        var warunek = WarunekDokumentow(f, p);
        // The group range applies only when at least one bound is given. A missing lower bound
        // becomes "", which is open below; a missing upper bound becomes "zzzz". The comparison
        // follows the database collation.
        if (!string.IsNullOrWhiteSpace(grupaOd) || !string.IsNullOrWhiteSpace(grupaDo))
        {
            warunek += " AND IFNULL(s.grupa,'') BETWEEN @gr1 AND @gr2";
            p["gr1"] = (grupaOd ?? "").Trim();
            p["gr2"] = string.IsNullOrWhiteSpace(grupaDo) ? "zzzz" : grupaDo.Trim();
        }
        // One row per document line (obroty); a document with several lines repeats its header
        // columns on each row.
        var dt = _baza.Zapytanie(
            "SELECT d.id, d.data, d.czas, d.sdow, d.spzaplaty, d.kwota, d.zaplata, d.kod, " +
            "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto, " +
            "o.ind_typ, o.usluga, IFNULL(s.grupa,'') AS grupa, o.ilosc, o.cena, o.upust, " +
            "IFNULL(s.vat,'A') AS stawka, " + WartoscPozycji + " AS brutto " +
            "FROM dokument d JOIN obroty o ON o.idd=d.id " +
            "LEFT JOIN slusl s ON s.ind_typ=o.ind_typ " +
            "LEFT JOIN slowodb k ON k.id=d.kod " +
            "WHERE " + warunek + " ORDER BY d.data, d.czas, d.id, o.id", p);
        DodajNettoVat(dt);
        return dt;
    }

    /// <summary>
    /// Dodaje kolumny netto/vat/stawka_proc do tabeli z brutto i stawką
    /// (procenty z <see cref="ParametryRepo.StawkiVat"/>).
    /// </summary>
    private void DodajNettoVat(DataTable dt)
    {
        // Rates come from ParametryRepo per call; the table must already hold the stawka and
        // brutto columns.
        var st = new ParametryRepo(_baza).StawkiVat();
        dt.Columns.Add("netto", typeof(decimal));
        dt.Columns.Add("vat", typeof(decimal));
        dt.Columns.Add("stawka_proc", typeof(string));
        foreach (DataRow w in dt.Rows)
        {
            // The rate code is trimmed and upper-cased before lookup, so "a " matches A.
            var li = w.Str("stawka").Trim().ToUpperInvariant();
            var procent = StawkaProcent(st, li);
            var brutto = w.Dec("brutto");
            var vat = Vat(brutto, procent);
            w["vat"] = vat;
            w["netto"] = brutto - vat;
            // The label is "zw." for Z and otherwise the percent without trailing zeros, e.g. 8.00
            // → "8%", 5.5 → "5.5%".
            w["stawka_proc"] = li == "Z" ? "zw." : $"{procent:0.##}%";
        }
        dt.AcceptChanges();
    }

    /// <summary>
    /// Formy płatności wg dni — kolumny per forma płatności (suma kwot
    /// dokumentów), wiersz per dzień sprzedaży.
    /// </summary>
    public DataTable FormyPlatnosciWgDni(FiltrSprzedazy f,
        IDictionary<string, string> nazwyForm)
    {
        var p = new Dictionary<string, object?>();
        // SQL returns one row per day and payment form, holding the summed amount and the document
        // count.
        var dt = _baza.Zapytanie(
            "SELECT d.data, d.spzaplaty, SUM(d.kwota) AS kwota, COUNT(*) AS ile " +
            "FROM dokument d WHERE " + WarunekDokumentow(f, p) +
            " GROUP BY d.data, d.spzaplaty ORDER BY d.data", p);
        // Only non-blank forms get their own column, sorted by code; documents with a blank form
        // still count in dokumentow and razem.
        var formy = dt.Rows.Cast<DataRow>()
            .Select(r => r.Str("spzaplaty").Trim())
            .Where(x => x != "").Distinct().OrderBy(x => x).ToList();

        var wynik = new DataTable();
        wynik.Columns.Add("data", typeof(DateTime));
        wynik.Columns.Add("dokumentow", typeof(int));
        foreach (var fz in formy)
            wynik.Columns.Add("f_" + fz, typeof(decimal)).Caption =
                nazwyForm.TryGetValue(fz, out var n) ? fz + " – " + n : fz;
        wynik.Columns.Add("razem", typeof(decimal));

        // Rows with no date are grouped under DateTime.MinValue.
        var grupy = dt.Rows.Cast<DataRow>()
            .GroupBy(r => r.Data("data") ?? DateTime.MinValue);
        foreach (var g in grupy)
        {
            var w = wynik.NewRow();
            w["data"] = g.Key;
            // Every form column starts at 0 so days without a given form show zero rather than
            // DBNull.
            foreach (var fz in formy) w["f_" + fz] = 0m;
            foreach (var r in g)
            {
                var fz = r.Str("spzaplaty").Trim();
                // Plain assignment is enough because the SQL grouping leaves at most one row per
                // day and form.
                if (fz != "") w["f_" + fz] = r.Dec("kwota");
            }
            w["dokumentow"] = g.Sum(r => r.Int("ile"));
            w["razem"] = g.Sum(r => r.Dec("kwota"));
            wynik.Rows.Add(w);
        }
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>
    /// Zapłaty: dokumenty sprzedaży z kwotą, zapłatą, dozapłatą i
    /// terminem, a gdy istnieje tabela <c>raport</c> — także z
    /// powiązanymi pozycjami raportów kasowych.
    /// </summary>
    public DataTable Zaplaty(FiltrSprzedazy f)
    {
        var p = new Dictionary<string, object?>();
        // When raport exists, each document joins its cash-report lines, so a document with
        // several lines appears several times and one with none gets NULL report fields. Without
        // the table, constant placeholder columns keep the result shape the same.
        var maRaporty = _baza.TabelaIstnieje("raport");
        var sql =
            "SELECT d.id, d.data, d.sdow, d.kwota, d.zaplata, d.kwota-d.zaplata AS dozaplaty, " +
            "d.termin, d.spzaplaty, d.kod, TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto, k.nip, " +
            (maRaporty
                ? "r.nr AS kasowy, r.data AS data_kas, IFNULL(r.kwota,0) AS kwota_kas, IFNULL(r.rodzaj,'') AS forma_kas, r.nrrap, r.nrpoz "
                : "'' AS kasowy, NULL AS data_kas, 0 AS kwota_kas, '' AS forma_kas, 0 AS nrrap, 0 AS nrpoz ") +
            "FROM dokument d LEFT JOIN slowodb k ON k.id=d.kod " +
            (maRaporty ? "LEFT JOIN raport r ON r.dokument_id=d.id " : "") +
            "WHERE " + WarunekDokumentow(f, p) + " ORDER BY d.data, d.id" + (maRaporty ? ", r.id" : "");
        return _baza.Zapytanie(sql, p);
    }

    /// <summary>
    /// Rachunki nierozliczone: dokumenty z okresu, gdzie kwota &lt;&gt;
    /// zapłata — wszystkie formy prócz gotówki albo jedna wskazana forma.
    /// </summary>
    public DataTable Nierozliczone(DateTime od, DateTime @do, string? forma = null) =>
        _baza.Zapytanie(
            "SELECT d.id, d.data, d.sdow, d.termin, d.spzaplaty, d.kwota, d.zaplata, d.kwota-d.zaplata AS dozaplaty, " +
            "d.kod, TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto, k.telefon, " +
            "DATEDIFF(CURDATE(), d.termin) AS dni_po_terminie " +
            "FROM dokument d LEFT JOIN slowodb k ON k.id=d.kod " +
            "WHERE d.kwota<>d.zaplata AND d.data BETWEEN @od AND @do AND " +
            (string.IsNullOrEmpty(forma) ? "d.spzaplaty<>'G'" : "d.spzaplaty=@forma") +
            " ORDER BY d.data, d.id", new
            {
                od = od.Date,
                @do = @do.Date,
                forma
            });

    /// <summary>
    /// Ruch pokoi: wszystkie czynne pokoje z rezerwacjami obejmującymi
    /// dany dzień, posortowane wg pokoju, ze stanem «posprzątany».
    /// Kolumna <c>ruch</c> mówi, co dzieje się z pokojem (przyjazd,
    /// wyjazd, pobyt).
    /// </summary>
    public DataTable RuchPokoi(DateTime dzien)
    {
        // Every room not flagged with xx19='1' appears, because the reservation condition sits in
        // the LEFT JOIN's ON clause. A room without a matching stay gets NULL reservation fields
        // and an empty ruch. The range includes the departure day, so on a changeover day a room
        // can appear twice: one row 'wyjazd' and one 'przyjazd'. Arrival is tested first, so a
        // 0-day stay reads 'przyjazd'.
        return _baza.Zapytanie(
            "SELECT p.id AS pokoj_id, p.pokoj, p.typpok, p.grupap, " +
            "CASE WHEN p.xx13='1' THEN 'tak' ELSE 'nie' END AS posprzatany, " +
            "r.id, r.rodzaj, r.data AS przyjazd, " +
            "DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd, r.ilosc_dni AS doby, " +
            string.Format(Osoba, "g") + " AS gosc, " +
            string.Format(Osoba, "pl") + " AS platnik, r.rezinfo, " +
            "CASE WHEN r.id IS NULL THEN '' " +
            "WHEN r.data=@d THEN 'przyjazd' " +
            "WHEN DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)=@d THEN 'wyjazd' " +
            "ELSE 'pobyt' END AS ruch " +
            "FROM slpoko p " +
            "LEFT JOIN rezerwacje r ON r.pokoj_id=p.id " +
            "AND @d BETWEEN r.data AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) " +
            "LEFT JOIN slowodb g ON g.id=r.gosc_id LEFT JOIN slowodb pl ON pl.id=r.platnik_id " +
            "WHERE IFNULL(p.xx19,'')<>'1' " +
            "ORDER BY p.pokoj, r.data",
            new
            {
                d = dzien.Date
            });
    }

    /// <summary>
    /// Pokoje posprzątane — czynne pokoje ze stanem sprzątania i rodzajami
    /// rezerwacji obejmujących dany dzień. <c>posprzatane</c>
    /// ogranicza listę do jednego stanu.
    /// </summary>
    public DataTable Posprzatane(DateTime dzien, bool? posprzatane = null)
    {
        // true keeps rooms with xx13='1', false keeps all others including NULL, and null applies
        // no filter.
        var warunek = posprzatane == true ? " AND p.xx13='1'"
            : posprzatane == false ? " AND IFNULL(p.xx13,'')<>'1'"
            : "";
        // zajety lists the distinct reservation kinds covering the day, departure day included,
        // and is NULL when there are none.
        return _baza.Zapytanie(
            "SELECT p.id, p.budynek, p.pietro, p.pokoj, p.typpok, p.grupap, p.innedane, " +
            "CASE WHEN p.xx13='1' THEN 'posprzątany' ELSE 'do sprzątania' END AS stan, " +
            "(SELECT GROUP_CONCAT(DISTINCT r.rodzaj) FROM rezerwacje r " +
            " WHERE r.pokoj_id=p.id AND r.data<=@d AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@d) AS zajety " +
            "FROM slpoko p WHERE IFNULL(p.xx19,'')<>'1'" + warunek +
            " ORDER BY p.budynek, p.pietro, p.pokoj",
            new
            {
                d = dzien.Date
            });
    }

    /// <summary>
    /// Pokoje niezapłacone/niezafakturowane — pobyty zameldowane
    /// nachodzące na okres, których sprzedaż nie jest rozliczona (brak
    /// dokumentu, dozapłata albo zero zapłaty).
    /// </summary>
    public DataTable PokojeNiezaplacone(DateTime od, DateTime @do,
        bool tylkoZFaktura = false, bool tylkoGotowka = false)
    {
        // A stay qualifies when it has no linked document (idem) or its document is not fully paid
        // or has zero payment. With tylkoGotowka, the d.spzaplaty='G' test also drops stays
        // without a document, since their d columns are NULL.
        return _baza.Zapytanie(
            "SELECT r.id, p.pokoj, r.data AS przyjazd, " +
            "DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd, r.ilosc_dni AS doby, r.cena, " +
            string.Format(Osoba, "g") + " AS gosc, " +
            string.Format(Osoba, "pl") + " AS platnik, r.platnik_id, " +
            "d.sdow, d.data AS datadok, d.spzaplaty, IFNULL(d.kwota,0) AS kwota, IFNULL(d.zaplata,0) AS zaplata, " +
            "IFNULL(d.kwota,0)-IFNULL(d.zaplata,0) AS dozaplaty " +
            "FROM rezerwacje r LEFT JOIN dokument d ON d.id=r.idem " +
            "LEFT JOIN slowodb g ON g.id=r.gosc_id LEFT JOIN slowodb pl ON pl.id=r.platnik_id " +
            "LEFT JOIN slpoko p ON p.id=r.pokoj_id " +
            "WHERE r.rodzaj='Z' AND r.data<=@do AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@od " +
            "AND (d.id IS NULL OR d.kwota<>d.zaplata OR d.zaplata=0)" +
            (tylkoZFaktura ? " AND r.idem<>0" : "") +
            (tylkoGotowka ? " AND d.spzaplaty='G'" : "") +
            " ORDER BY p.pokoj, r.data",
            new
            {
                od = od.Date,
                @do = @do.Date
            });
    }

    /// <summary>
    /// Wykaz gości — pobyty z przyjazdem w okresie, filtr krajowcy/zagraniczni
    /// (kraj: 0 obaj, 1 krajowcy, 2 zagraniczni), rodzaj pobytu (R/Z/M/G lub
    /// puste) i grupa gości ze słownika.
    /// </summary>
    public DataTable WykazGosci(DateTime od, DateTime @do, int kraj = 0,
        string? rodzaj = null, string? grupa = null)
    {
        // kraj is applied only when slowodb has id_panstwa. With kraj 1, a NULL id counts as
        // domestic; with kraj 2, only ids above 1 match, which agrees with Zagraniczny.
        var warunek = "r.data BETWEEN @od AND @do";
        if (kraj != 0 && _baza.MaKolumne("slowodb", "id_panstwa"))
            warunek += kraj == 1 ? " AND IFNULL(g.id_panstwa,1)<=1" : " AND g.id_panstwa>1";
        if (!string.IsNullOrEmpty(rodzaj)) warunek += " AND r.rodzaj=@rodzaj";
        if (!string.IsNullOrWhiteSpace(grupa)) warunek += " AND g.grupa=@grupa";
        return _baza.Zapytanie(
            "SELECT r.id, p.pokoj, r.rodzaj, r.data AS przyjazd, " +
            "DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd, r.ilosc_dni AS doby, r.cena, " +
            string.Format(Osoba, "g") + " AS gosc, g.miasto, g.grupa, g.panstwo, g.dowod, g.miejsceu, " +
            string.Format(Osoba, "pl") + " AS platnik, d.sdow, d.data AS datadok, d.kwota, d.zaplata " +
            "FROM rezerwacje r LEFT JOIN slowodb g ON g.id=r.gosc_id LEFT JOIN slowodb pl ON pl.id=r.platnik_id " +
            "LEFT JOIN slpoko p ON p.id=r.pokoj_id LEFT JOIN dokument d ON d.id=r.idem " +
            "WHERE " + warunek + " ORDER BY r.data, p.pokoj",
            new
            {
                od = od.Date,
                @do = @do.Date,
                rodzaj,
                grupa = grupa?.Trim()
            });
    }

    /// <summary>
    /// Informacja o gościu / o płatniku — pobyty osoby jako
    /// gość (jakoGosc=true) lub płatnik (false) w okresie; odwrotną stroną
    /// jest druga osoba rezerwacji.
    /// </summary>
    public DataTable InformacjaOGosciu(long osobaId, bool jakoGosc,
        DateTime od, DateTime @do)
    {
        // Both column names come from fixed literals chosen by the flag; only osobaId and the
        // dates go in as parameters.
        var kogo = jakoGosc ? "r.gosc_id" : "r.platnik_id";
        var druga = jakoGosc ? "r.platnik_id" : "r.gosc_id";
        return _baza.Zapytanie(
            "SELECT r.id, p.pokoj, r.rodzaj, r.data AS przyjazd, " +
            "DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd, r.ilosc_dni AS doby, r.cena, " +
            "TRIM(CONCAT(IFNULL(o.kto,''),' ',IFNULL(o.kto1,''))) AS osoba, " +
            "d.sdow, d.data AS datadok, d.kwota, d.zaplata " +
            "FROM rezerwacje r LEFT JOIN slowodb o ON o.id=" + druga +
            " LEFT JOIN slpoko p ON p.id=r.pokoj_id LEFT JOIN dokument d ON d.id=r.idem " +
            "WHERE " + kogo + "=@osobaId AND r.data<=@do AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@od " +
            "ORDER BY r.data",
            new
            {
                osobaId,
                od = od.Date,
                @do = @do.Date
            });
    }

    /// <summary>
    /// Usługi oczekujące na dokument: pobyty gości niewystawione
    /// jeszcze na dokument (idem=0) oraz pozycje zapisane w
    /// <c>uslczeka</c>. Wartość wg ceny pobytu; cena ujemna to kod
    /// ceny pokoju (-3 cena1, -4 cena2, inaczej cena podstawowa).
    /// </summary>
    public DataTable UslugiOczekujace(DateTime od, DateTime @do)
    {
        // Stays of kind Z or M with idem=0 overlapping the range, departure day included. Room
        // prices cena0..cena2 are fetched only to resolve negative price codes below.
        var dt = _baza.Zapytanie(
            "SELECT 'pobyt' AS pozycja, r.id, p.pokoj, r.data, CAST(r.ilosc_dni AS DECIMAL(10,3)) AS ilosc, r.cena, p.cena AS cena0, p.cena1, p.cena2, " +
            "CONCAT('Pobyt do ', DATE_FORMAT(DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY),'%Y-%m-%d')) AS nazwa, " +
            "TRIM(CONCAT(IFNULL(g.kto,''),' ',IFNULL(g.kto1,''))) AS gosc, TRIM(CONCAT(IFNULL(pl.kto,''),' ',IFNULL(pl.kto1,''))) AS platnik " +
            "FROM rezerwacje r LEFT JOIN slpoko p ON p.id=r.pokoj_id LEFT JOIN slowodb g ON g.id=r.gosc_id LEFT JOIN slowodb pl ON pl.id=r.platnik_id " +
            "WHERE r.rodzaj IN ('Z','M') AND r.idem=0 AND r.data<=@do AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@od " +
            "ORDER BY p.pokoj, r.data",
            new
            {
                od = od.Date,
                @do = @do.Date
            });
        dt.Columns.Add("wartosc", typeof(decimal));
        foreach (DataRow w in dt.Rows)
        {
            var cena = w.Dec("cena");
            // A negative price selects a room price: -3 → cena1, -4 → cena2, any other negative →
            // cena0. The cast truncates, so -3.5 also selects cena1. Example: cena -3, cena1
            // 150.00, 2 days gives cena 150.00 and wartosc 300.00.
            if (cena < 0)
            {
                var kol = (int)-cena;
                cena = kol == 3 ? w.Dec("cena1") : kol == 4 ? w.Dec("cena2") : w.Dec("cena0");
            }
            w["cena"] = cena;
            // Uses Math.Round's default midpoint rule, unlike the away-from-zero rounding of the
            // service rows below.
            w["wartosc"] = Math.Round(cena * w.Dec("ilosc"), 2);
        }

        if (_baza.TabelaIstnieje("uslczeka"))
        {
            // The guest name is joined only when uslczeka has a gosc column; otherwise it is an
            // empty string.
            var maGoscCol = _baza.MaKolumne("uslczeka", "gosc");
            var uslugi = _baza.Zapytanie(
                "SELECT u.id, p.pokoj, u.data, u.ilosc, u.cena, u.upust, u.nazwa, " + (maGoscCol ? string.Format(Osoba, "g") : "''") + " AS gosc " +
                "FROM uslczeka u LEFT JOIN slpoko p ON p.id=u.pokoj_id " + (maGoscCol ? "LEFT JOIN slowodb g ON g.id=u.gosc " : "") +
                "WHERE u.data BETWEEN @od AND @do ORDER BY p.pokoj, u.data",
                new
                {
                    od = od.Date,
                    @do = @do.Date
                });
            foreach (DataRow u in uslugi.Rows)
            {
                var w = dt.NewRow();
                w["pozycja"] = "usługa";
                w["id"] = u["id"];
                w["pokoj"] = u["pokoj"];
                w["data"] = u["data"];
                w["ilosc"] = u.Dec("ilosc");
                w["cena"] = u.Dec("cena");
                w["nazwa"] = u.Str("nazwa").Trim();
                w["gosc"] = u.Str("gosc").Trim();
                w["platnik"] = "";
                // The discounted unit price is rounded first and then multiplied by quantity: 2 ×
                // 50.00 at upust 10 gives 45.00 × 2 = 90.00.
                w["wartosc"] = Math.Round(u.Dec("ilosc") * Math.Round(u.Dec("cena") * (100 - u.Dec("upust")) / 100, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
                dt.Rows.Add(w);
            }
        }
        // The room price helper columns are dropped only after both loops, since the stay rows
        // need them and the service rows leave them empty.
        foreach (var zb in new[]
        {
            "cena0", "cena1", "cena2"
        })
            dt.Columns.Remove(zb);
        dt.AcceptChanges();
        // Stay and service rows are merged into one new table ordered by room and date.
        dt.DefaultView.Sort = "pokoj, data";
        return dt.DefaultView.ToTable();
    }

    /// <summary>
    /// Obłożenie — wiersz per dzień: ile pokoi zameldowanych (Z, M)
    /// i zarezerwowanych (pozostałe rodzaje), ile zajętych i wolnych,
    /// przyjazdy i wyjazdy dnia, procent obłożenia.
    /// </summary>
    public DataTable Oblozenie(DateTime od, DateTime @do)
    {
        // The total counts all rooms not flagged xx19='1' and is the base for free rooms and the
        // percentage.
        var liczbaPokoi = _baza.SkalarLong(
            "SELECT COUNT(*) FROM slpoko WHERE IFNULL(xx19,'')<>'1'");
        // Stays overlapping the range, departure day included. Missing dates become
        // DateTime.MinValue and 0-day stays count as one day.
        var pobyty = _baza.Zapytanie(
            "SELECT r.pokoj_id, r.data, r.ilosc_dni, r.rodzaj " +
            "FROM rezerwacje r JOIN slpoko p ON p.id=r.pokoj_id " +
            "WHERE IFNULL(p.xx19,'')<>'1' AND r.rodzaj IN ('Z','M','R','G') " +
            "AND r.data<=@do AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@od",
            new { od = od.Date,
                  @do = @do.Date })
            .Rows.Cast<DataRow>()
            .Select(r => (Pokoj: r.Long("pokoj_id"),
                          Od: (r.Data("data") ?? DateTime.MinValue).Date,
                          Dni: Math.Max(1, r.Int("ilosc_dni")),
                          Rodzaj: r.Str("rodzaj").Trim()))
            .ToList();

        var wynik = new DataTable();
        wynik.Columns.Add("data", typeof(DateTime));
        wynik.Columns.Add("dzien", typeof(string));
        wynik.Columns.Add("zameldowane", typeof(int));
        wynik.Columns.Add("zarezerwowane", typeof(int));
        wynik.Columns.Add("zajete", typeof(int));
        wynik.Columns.Add("wolne", typeof(int));
        wynik.Columns.Add("przyjazdy", typeof(int));
        wynik.Columns.Add("wyjazdy", typeof(int));
        wynik.Columns.Add("oblozenie", typeof(decimal));

        var ci = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        for (var dzien = od.Date; dzien <= @do.Date; dzien = dzien.AddDays(1))
        {
            // A room is occupied from arrival up to, but not including, its departure day: arrival
            // Jan 10 with 2 days covers Jan 10 and 11.
            var tegoDnia = pobyty.Where(x => x.Od <= dzien && dzien < x.Od.AddDays(x.Dni)).ToList();
            // A room with both a Z/M stay and another kind that day counts as checked in;
            // zarezerwowane then holds rooms occupied only by other kinds.
            var zameldowane = tegoDnia.Where(x => x.Rodzaj == "Z" || x.Rodzaj == "M")
                .Select(x => x.Pokoj).Distinct().Count();
            var zajete = tegoDnia.Select(x => x.Pokoj).Distinct().Count();
            var w = wynik.NewRow();
            w["data"] = dzien;
            w["dzien"] = ci.DateTimeFormat.GetAbbreviatedDayName(dzien.DayOfWeek);
            w["zameldowane"] = zameldowane;
            w["zarezerwowane"] = zajete - zameldowane;
            w["zajete"] = zajete;
            // Floored at zero in case more occupied rooms are found than the total count.
            w["wolne"] = Math.Max(0L, liczbaPokoi - zajete);
            w["przyjazdy"] = pobyty.Where(x => x.Od == dzien).Select(x => x.Pokoj).Distinct().Count();
            w["wyjazdy"] = pobyty.Where(x => x.Od.AddDays(x.Dni) == dzien).Select(x => x.Pokoj).Distinct().Count();
            // Occupancy to one decimal: 12 of 40 rooms gives 30.0. A zero room count gives 0.
            w["oblozenie"] = liczbaPokoi == 0 ? 0m : Math.Round(100m * zajete / liczbaPokoi, 1);
            wynik.Rows.Add(w);
        }
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>
    /// Śniadania — wiersz per dzień: ile pobytów z włączonym śniadaniem
    /// (pole <c>sniadanie</c> rezerwacji; bez niego zestawienie puste)
    /// i w jakich pokojach.
    /// </summary>
    public DataTable Sniadania(DateTime od, DateTime @do)
    {
        var dt = new DataTable();
        dt.Columns.Add("data", typeof(DateTime));
        dt.Columns.Add("dzien", typeof(string));
        dt.Columns.Add("sniadan", typeof(int));
        dt.Columns.Add("pokoje", typeof(string));
        // Without the sniadanie column the table is returned with its columns but no rows.
        if (!_baza.MaKolumne("rezerwacje", "sniadanie")) return dt;

        var pobyty = _baza.Zapytanie(
            "SELECT r.data, r.ilosc_dni, p.pokoj FROM rezerwacje r " +
            "LEFT JOIN slpoko p ON p.id=r.pokoj_id " +
            "WHERE r.sniadanie=1 AND r.rodzaj IN ('Z','M','R','G') " +
            "AND r.data<@do AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)>=@od",
            new { od = od.Date,
                  @do = @do.Date })
            .Rows.Cast<DataRow>()
            .Select(r => (Od: (r.Data("data") ?? DateTime.MinValue).Date,
                          Dni: Math.Max(1, r.Int("ilosc_dni")),
                          Pokoj: r.Str("pokoj").Trim()))
            .ToList();

        var ci = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        for (var dzien = od.Date; dzien <= @do.Date; dzien = dzien.AddDays(1))
        {
            // śniadanie rano po każdej nocy pobytu, także w dniu wyjazdu
            var tego = pobyty.Where(x => x.Od < dzien && dzien <= x.Od.AddDays(x.Dni)).ToList();
            var w = dt.NewRow();
            w["data"] = dzien;
            w["dzien"] = ci.DateTimeFormat.GetAbbreviatedDayName(dzien.DayOfWeek);
            w["sniadan"] = tego.Count;
            // Padding to 6 characters sorts numeric room names by length first, so "9" comes
            // before "10".
            w["pokoje"] = string.Join(", ", tego.Select(x => x.Pokoj).OrderBy(x => x.PadLeft(6)));
            dt.Rows.Add(w);
        }
        dt.AcceptChanges();
        return dt;
    }
}
