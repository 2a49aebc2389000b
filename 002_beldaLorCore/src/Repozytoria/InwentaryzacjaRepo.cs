/*
 * Handles inventory counting and period closing through Baza. Counted quantities live in the stani
 * columns of slsurow and slpotraw. Wylicz combines them with book stock from
 * RaportyRepo.StanySurowcow and with raw material worked out from counted dishes by
 * SurowiecWPotrawach. Zapisz stores that result as a type-9 dokupz header with obrpz rows and
 * traces in inwentok and inwent, which the report methods read back and format as fixed-width text
 * lines. ZamknijOkres uses StanyNaZamkniecie to get per-warehouse stock just before the closing
 * moment, copies the movement tables, writes that stock as an opening document and deletes older
 * documents. Stock calculations start from the opening-balance date kept by ParametryRepo, and
 * closing can move that date forward.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Repozytoria;

/// <summary>Inwentaryzacja i zamykanie okresu (DRUCNTY, INWPRINT, Z_OKRESU_V1).</summary>
public sealed class InwentaryzacjaRepo
{
    /// <summary>
    /// raporty supplies stock calculations and consumption norms; parametry supplies the
    /// opening-balance date and the warehouse dictionary.
    /// </summary>
    private readonly Baza baza; private readonly ParametryRepo parametry; private readonly RaportyRepo raporty;
    public InwentaryzacjaRepo(Baza baza, ParametryRepo parametry, RaportyRepo raporty)
    { this.baza = baza; this.parametry = parametry; this.raporty = raporty; }

    /// <summary>Spis surowców: id, indeks, nazwa, J.m., stan, cenazak, vat.</summary>
    public DataTable SpisSurowcow() =>
        baza.Zapytanie("SELECT id, ind_mat, nazwasur, jm, stani, cenazak, vat FROM slsurow ORDER BY ind_mat");
    /// <summary>Spis potraw: id, indeks, nazwa, J.m., stan, zestaw.</summary>
    public DataTable SpisPotraw() =>
        baza.Zapytanie("SELECT id, ind_typ, nazw_mat, jm, stani, zestaw FROM slpotraw ORDER BY ind_typ");
    /// <summary>
    /// The counted quantity is rounded to three decimals before it is stored; an id with no
    /// matching row updates nothing.
    /// </summary>
    public void UstawSpisSurowca(long id, decimal stani) =>
        baza.Wykonaj("UPDATE slsurow SET stani=@s WHERE id=@id", new { s = Math.Round(stani, 3), id });
    public void UstawSpisPotrawy(long id, decimal stani) =>
        baza.Wykonaj("UPDATE slpotraw SET stani=@s WHERE id=@id", new { s = Math.Round(stani, 3), id });
    /// <summary>
    /// Clears the counts of every raw material at once; the result is the row count reported by
    /// Wykonaj.
    /// </summary>
    public int ZerujSpisSurowcow() => baza.Wykonaj("UPDATE slsurow SET stani=0");
    public int ZerujSpisPotraw() => baza.Wykonaj("UPDATE slpotraw SET stani=0");

    /// <summary>
    /// Marks the dokupz headers written both by Zapisz and by ZamknijOkres.
    /// </summary>
    public const int TypDokumentu = 9;
    public const string HasloZamkniecia = "abfg";

    /// <summary>Wcześniejsze inwentaryzacje (DRUCNTY), nagłówek dokupz typ 9.</summary>
    public DataTable Inwentaryzacje()
    {
        // Without the trace table an empty table with no columns is returned, so callers get no
        // rows instead of a query error.
        if (!baza.TabelaIstnieje("inwentok")) return new DataTable();
        // Gives one row per saved inventory, newest id first. The LEFT JOIN keeps traces whose
        // header no longer exists, with empty sdow and data. MAX picks a single warehouse value
        // per inventory.
        return baza.Zapytanie(
            "SELECT i.idd AS id, d.sdow, d.data, MAX(i.magazyn) AS magazyn, COUNT(*) AS pozycji FROM inwentok i LEFT JOIN dokupz d ON d.id=i.idd GROUP BY i.idd, d.sdow, d.data ORDER BY i.idd DESC");
    }
    /// <summary>Wczytuje spis z natury z zapisanej inwentaryzacji (DRUCNTY).</summary>
    public int Przywroc(long idd) => baza.Transakcja(() =>
    {
        // Zeroes every raw-material and dish count, then copies raw-material counts back from the
        // trace rows of inventory idd, matched by index. Dish counts stay zero. The result is the
        // number of raw-material rows updated.
        baza.Wykonaj("UPDATE slsurow SET stani=0");
        baza.Wykonaj("UPDATE slpotraw SET stani=0");
        return baza.Wykonaj("UPDATE slsurow s JOIN inwentok i ON i.ind_mat=s.ind_mat AND i.idd=@idd SET s.stani=i.stani", new { idd });
    });

    /* ===================== Inwentaryzacja / Z_OKRESU_V1 ===================== */

    /// <summary>Ile wynosi surowiec ukryty w potrawach (DRUCNTY): każda potrawa
    /// ze spisu rozpada się do surowców wg normy zużycia (zestawy ze slzestaw).
    /// Słownik indeks surowca → ilość.</summary>
    public Dictionary<string, decimal> SurowiecWPotrawach()
    {
        // Only dishes with a nonzero count are broken down.
        var potrawy = baza.Zapytanie("SELECT ind_typ, stani, zestaw FROM slpotraw WHERE stani<>0");
        // Builds a map from each set's trimmed index to its component indexes and quantities;
        // without the slzestaw table the map is empty, so every dish counts as itself.
        var skladniki = baza.TabelaIstnieje("slzestaw")
            ? baza.Zapytanie("SELECT ind_typ, ind_typ1, ilosc FROM slzestaw").Rows.Cast<DataRow>()
                .GroupBy(r => r.Str("ind_typ").Trim())
                .ToDictionary(g => g.Key,
                    g => g.Select(r => (ind: r.Str("ind_typ1").Trim(), il: r.Dec("ilosc"))).ToList())
            : new Dictionary<string, List<(string, decimal)>>();

        var ilosci = new Dictionary<string, decimal>(); // indeks → ilość
        // Adds to the running total for a key, starting from 0 the first time the key appears.
        void Dodaj(string u, decimal il) => ilosci[u] = ilosci.GetValueOrDefault(u) + il;
        foreach (DataRow r in potrawy.Rows)
        {
            string potrawa = r.Str("ind_typ").Trim();
            // Splits a dish flagged T (in any letter case) that has components: each component
            // gets its quantity times the dish count. For example, a set counted 2 with components
            // X 1 and Y 0.5 adds 2 to X and 1 to Y. Flagged dishes without components, and all
            // other dishes, are added under their own index.
            if (r.Str("zestaw").Trim().ToUpperInvariant() == "T" && skladniki.TryGetValue(potrawa, out var czesci))
                foreach (var (ind, il) in czesci) Dodaj(ind, il * r.Dec("stani"));
            else
                Dodaj(potrawa, r.Dec("stani"));
        }

        var w = new Dictionary<string, decimal>();
        // With no counted dishes there is nothing to spread, so the norms query is skipped.
        if (ilosci.Count == 0) return w;
        // Each norm row links a dish or component index to a raw material with a consumption per
        // unit. The raw material receives quantity times zuzjedn, summed over every row that uses
        // it. For example, 3 portions with zuzjedn 0.15 give 0.45. Indexes without norm rows
        // contribute nothing.
        foreach (DataRow r in raporty.NormyZuzycia().Rows)
        {
            string potrawa = r.Str("ind_typ").Trim();
            string surowiec = r.Str("ind_mat").Trim();
            if (surowiec.Length > 0 && ilosci.TryGetValue(potrawa, out decimal il))
                w[surowiec] = w.GetValueOrDefault(surowiec) + il * r.Dec("zuzjedn");
        }
        // Rounding is applied once after summing, not per norm row. The keys are copied to a list
        // because the dictionary is changed inside the loop.
        foreach (var k in w.Keys.ToList()) w[k] = Math.Round(w[k], 3);
        return w;
    }

    /// <summary>Wyliczenie inwentaryzacji bez zapisu (INWPRINT):
    /// tabela surowców ze spisem z natury, spisem z potraw, stanem
    /// kartotekowym i różnicami — zasila arkusz spisowy i zapis.</summary>
    public WynikInwentaryzacji Wylicz(DateTime naDzien, string magazyn, string filia, bool czesciowa)
    {
        // A null magazyn becomes empty, so it is rejected by the one-character check before any
        // query runs.
        magazyn = (magazyn ?? "").Trim();
        if (magazyn.Length != 1) // identyfikator magazynu ma 1 znak
            throw new InvalidOperationException("Wybierz jeden magazyn inwentaryzacji.");
        // stan kartotekowy: od bilansu otwarcia do dnia spisu
        var stany = raporty.StanySurowcow(new ParametryRaportu
        {
            Od = parametry.DataBilansuOtwarcia(), Do = naDzien, Magazyny = magazyn, Filie = filia, TylkoNiezerowe = false
        }).Rows.Cast<DataRow>().ToDictionary(r => r.Str("ind_mat").Trim(), r => r.Dec("stan"));
        // The dish breakdown covers all counted dishes; the warehouse and branch passed here do
        // not filter it.
        var wPotrawach = SurowiecWPotrawach();

        // Every raw material gets a position, including ones with zero count and zero book stock.
        // Indexes missing from the book-stock or dish maps get 0. The book-stock map above expects
        // one row per trimmed index.
        var wszystkie = baza.Zapytanie("SELECT ind_mat, nazwasur, jm, vat, cenazak, cenagas, stani FROM slsurow ORDER BY ind_mat")
            .Rows.Cast<DataRow>().Select(r =>
            {
                string indeks = r.Str("ind_mat").Trim();
                return new PozycjaInwentaryzacji
                {
                    Indeks = indeks,
                    Nazwa = r.Str("nazwasur").Trim(),
                    Jm = r.Str("jm").Trim(),
                    Vat = r.Str("vat").Trim(),
                    CenaZak = r.Dec("cenazak"),
                    CenaGas = r.Dec("cenagas"),
                    SpisSurowca = r.Dec("stani"),
                    SpisWPotrawach = Math.Round(wPotrawach.GetValueOrDefault(indeks), 3),
                    StanKartotekowy = Math.Round(stany.GetValueOrDefault(indeks), 3)
                };
            }).ToList();
        // The branch is cut to its first character, or set to "0" when empty.
        return new WynikInwentaryzacji
        {
            NaDzien = naDzien,
            Magazyn = magazyn,
            Filia = filia.Length > 0 ? filia[..1] : "0",
            Czesciowa = czesciowa,
            Wszystkie = wszystkie
        };
    }

    /// <summary>Zapisuje inwentaryzację: dokument dokupz (typ 9, numer roboczy
    /// INW-magazyn), pozycje obrpz i slad w inwentok. Zwraca id nagłówka.</summary>
    public long Zapisz(WynikInwentaryzacji w, long prac)
    {
        // The differences are taken once into a list and reused for both the obrpz and the inwent
        // inserts.
        var rozn = w.Roznice.ToList();
        return baza.Transakcja(() =>
        {
            // Header number is INW plus the warehouse. Date and time come from the counting date
            // and the entry date is today. Totals and per-VAT-letter values are taken from the
            // result, with nothing paid.
            long id = baza.Wstaw("dokupz", new Dictionary<string, object?>
            {
                ["sdow"] = "INW-" + w.Magazyn, ["filia"] = w.Filia, ["typ"] = TypDokumentu,
                ["data"] = w.NaDzien, ["czas"] = w.NaDzien.ToString("HH:mm"), ["datasp"] = DateTime.Today,
                ["dekret"] = "", ["dokument"] = "inwentaryzacja", ["prac"] = prac, ["kod"] = 1,
                ["kwota"] = w.Razem, ["wargas"] = w.RazemGas,
                ["bra"] = w.WgVat('A'), ["brb"] = w.WgVat('B'), ["brc"] = w.WgVat('C'),
                ["brd"] = w.WgVat('D'), ["bre"] = w.WgVat('E'), ["brf"] = w.WgVat('F'), ["br0"] = w.WgVat('0'),
                ["brz"] = w.WgVat('Z'), ["termin"] = DateTime.Today,
                ["spzaplaty"] = "G", ["zaplata"] = 0m
            });
            // One obrpz row per difference, with the difference as the quantity and linked to the
            // header by idd.
            foreach (var p in rozn)
                baza.Wstaw("obrpz", new Dictionary<string, object?>
                {
                    ["idd"] = id, ["ind_typ"] = p.Indeks, ["ilosc"] = p.Roznica, ["cena"] = p.CenaZak,
                    ["cena1"] = p.CenaGas, ["usluga"] = p.Nazwa, ["magazyn"] = w.Magazyn
                });
            // Writes every position, not only the differences, into inwentok. This is what
            // Inwentaryzacje, Przywroc and RaportRoznic read later.
            if (baza.TabelaIstnieje("inwentok"))
                foreach (var p in w.Wszystkie)
                    baza.Wstaw("inwentok", new Dictionary<string, object?>
                    {
                        ["idd"] = id, ["ind_mat"] = p.Indeks, ["nazwasur"] = p.Nazwa, ["magazyn"] = w.Magazyn,
                        ["stani"] = p.StanNatury, ["stank"] = p.StanKartotekowy, ["stan"] = p.Roznica
                    });
            if (baza.TabelaIstnieje("inwent")) // ślad bieżący różnic
            {
                // Replaces earlier rows for this warehouse, so inwent holds only the latest saved
                // differences per warehouse.
                baza.Wykonaj("DELETE FROM inwent WHERE magazyn=@m", new { m = w.Magazyn });
                foreach (var p in rozn)
                    baza.Wstaw("inwent", new Dictionary<string, object?>
                    {
                        ["ind_mat"] = p.Indeks, ["nazwasur"] = p.Nazwa, ["magazyn"] = w.Magazyn, ["stan"] = p.Roznica
                    });
            }
            return id;
        });
    }

    /// <summary>Różnice zapisane w inwentok (DRUCNTY).</summary>
    public DataTable RaportRoznic(long idd) => baza.Zapytanie(
        @"SELECT i.ind_mat, i.nazwasur, s.jm, i.stani, i.stank, i.stani-i.stank AS roznica,
s.cenazak, s.cenagas, ROUND((i.stani-i.stank)*s.cenazak,2) AS wartosc_zak,
ROUND((i.stani-i.stank)*s.cenagas,2) AS wartosc_gas, i.magazyn
FROM inwentok i LEFT JOIN slsurow s ON s.ind_mat=i.ind_mat
WHERE i.idd=@idd AND (i.stani<>0 OR i.stank<>0)
ORDER BY i.ind_mat", new { idd });

    /// <summary>Druk raportu różnic inwentaryzacyjnych (DMAGAZ) ze
    /// standardowym nagłówkiem raportu.</summary>
    public static List<string> WydrukRoznic(IEnumerable<string> naglowek, string tytul,
        IEnumerable<PozycjaInwentaryzacji> roznice)
    {
        // Numbers are formatted with Polish group and decimal separators.
        var li = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // The caller's header lines come first, then a blank line, the title and another blank
        // line.
        var linie = new List<string>(naglowek) { "", tytul, "" };
        string linia = new('-', 104);
        linie.Add(linia);
        linie.Add($"{"Indeks",-6} {"Nazwa",-26} {"J.m.",-4} {"Natura",10} {"Kartot.",10} {"Różnica",10} {"Cena zak.",9} {"Wart. zak.",11} {"Wart. gastr.",12}");
        linie.Add(linia);
        decimal suWZ = 0, suWG = 0;
        foreach (var p in roznice)
        {
            // Names longer than 26 characters are cut so the following columns stay in place.
            var nazwa = p.Nazwa.Length > 26 ? p.Nazwa[..26] : p.Nazwa;
            linie.Add($"{p.Indeks,-6} {nazwa,-26} {p.Jm,-4} {p.StanNatury.ToString("N3", li),10} {p.StanKartotekowy.ToString("N3", li),10} {p.Roznica.ToString("N3", li),10} {p.CenaZak.ToString("N2", li),9} {Math.Round(p.WartoscZak, 2).ToString("N2", li),11} {Math.Round(p.WartoscGas, 2).ToString("N2", li),12}");
            // Totals add the rounded row values, so the printed total matches the sum of the
            // printed rows.
            suWZ += Math.Round(p.WartoscZak, 2); suWG += Math.Round(p.WartoscGas, 2);
        }
        linie.Add(linia);
        linie.Add($"{"Razem",-82} {suWZ.ToString("N2", li),11} {suWG.ToString("N2", li),12}");
        return linie;
    }

    /// <summary>Wczytuje pozycje inwentaryzacji z tabeli inwentok (INWPRINT).</summary>
    public List<string> WydrukRoznic(long idd, IEnumerable<string> naglowek)
    {
        // If the header is missing, the title carries no document number or date.
        var nag = baza.Zapytanie("SELECT sdow, data FROM dokupz WHERE id=@idd", new { idd });
        string tytul = "RAPORT RÓŻNIC INWENTARYZACYJNYCH" + (nag.Rows.Count > 0
            ? $"   {nag.Rows[0].Str("sdow").Trim()}   na dzień {Convert.ToDateTime(nag.Rows[0]["data"]):yyyy-MM-dd HH:mm}" : "");
        // Rows come from RaportRoznic, which leaves out positions where both count and book stock
        // are zero. The stored count goes into SpisSurowca, and SpisWPotrawach keeps its default.
        var roznice = RaportRoznic(idd).Rows.Cast<DataRow>().Select(r => new PozycjaInwentaryzacji
        {
            Indeks = r.Str("ind_mat").Trim(), Nazwa = r.Str("nazwasur").Trim(), Jm = r.Str("jm").Trim(),
            CenaZak = r.Dec("cenazak"), CenaGas = r.Dec("cenagas"),
            SpisSurowca = r.Dec("stani"), StanKartotekowy = r.Dec("stank")
        });
        return WydrukRoznic(naglowek, tytul, roznice);
    }

    /// <summary>Arkusz spisowy w wersji papierowej (DMAGAZ): komplet wszystkich
    /// pozycji ze spisu (bez wyliczania) z miejscem na wpisanie stanu z
    /// natury. Z ilościami — tylko pozycje z wpisanym stanem.</summary>
    public List<string> ArkuszSpisowy(IEnumerable<string> naglowek, bool potrawy, bool zIlosciami)
    {
        var li = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // A blank sheet is sorted by name for counting; a sheet with quantities is sorted by
        // index. The ORDER BY column is always one of the fixed literals.
        DataTable pozycje = !potrawy
            ? baza.Zapytanie("SELECT ind_mat AS ind, nazwasur AS nazwa, jm, stani FROM slsurow ORDER BY " + (zIlosciami ? "ind_mat" : "nazwasur"))
            : baza.Zapytanie("SELECT ind_typ AS ind, nazw_mat AS nazwa, jm, stani FROM slpotraw ORDER BY " + (zIlosciami ? "ind_typ" : "nazw_mat"));
        var linie = new List<string>(naglowek)
        {
            "", (potrawy ? "SPIS Z NATURY POTRAW" : "SPIS Z NATURY SUROWCÓW") + $"   {DateTime.Now:yyyy-MM-dd HH:mm}", ""
        };
        string linia = new('-', 72);
        linie.Add(linia);
        linie.Add($"{"Lp",4} {"Indeks",-6} {"Nazwa",-36} {"J.m.",-5} {"Ilość",14}");
        linie.Add(linia);
        int lp = 0;
        foreach (var r in pozycje.Rows.Cast<DataRow>())
        {
            // With quantities, zero-count rows are skipped, and lp numbers only the printed rows.
            if (zIlosciami && r.Dec("stani") == 0) continue;
            string nazwa = r.Str("nazwa").Trim();
            if (nazwa.Length > 36) nazwa = nazwa[..36];
            // A blank sheet prints a dotted field in place of the quantity.
            linie.Add($"{++lp,4} {r.Str("ind").Trim(),-6} {nazwa,-36} {r.Str("jm").Trim(),-5} {(zIlosciami ? r.Dec("stani").ToString("N3", li) : "..............."),14}");
        }
        linie.Add(linia);
        linie.Add("");
        linie.Add("Spisał: ......................     Sprawdził: ......................");
        return linie;
    }

    /// <summary>Zamykanie okresu (DRUCNTY): na chwilę przed datą zamknięcia
    /// wylicza stany surowców jak raport stanu, robi kopie tabel ruchu,
    /// zapisuje stany jako dokument otwarcia i usuwa wcześniejsze dokumenty.</summary>
    public WynikZamkniecia ZamknijOkres(DateTime @do, long prac, bool ustawBilansOtwarcia)
    {
        // Stock is calculated up to one second before the closing moment.
        var stany = StanyNaZamkniecie(@do.AddSeconds(-1));

        // kopie ruchu
        var kopie = new List<string>();
        // Copies of both movement tables are made before, and outside, the transaction below. The
        // name is the table plus today's yyyyMMdd. If that name exists, _2, _3 and so on are tried
        // until a free one is found.
        foreach (var tab in new[] { "dokupz", "obrpz" })
        {
            var nazwa = tab + DateTime.Today.ToString("yyyyMMdd");
            for (int n = 2; TabelaJest(nazwa); n++) nazwa = $"{tab}{DateTime.Today:yyyyMMdd}_{n}";
            baza.Wykonaj($"CREATE TABLE `{nazwa}` SELECT * FROM `{tab}`");
            kopie.Add(nazwa);
        }

        var wynik = baza.Transakcja(() =>
        {
            // dokument B.O.: wartości wg stawki VAT
            decimal VatW(char v) => Math.Round(stany.Where(s => SumyPZ.Litera(s.Vat) == v).Sum(s => s.CenaZak * s.Stan), 2);
            // The opening document is dated at the closing moment itself, and its totals are
            // computed from all stock lines.
            long id = baza.Wstaw("dokupz", new Dictionary<string, object?>
            {
                ["sdow"] = "INW-Zamknięcie", ["typ"] = TypDokumentu, ["data"] = @do,
                ["czas"] = @do.ToString("HH:mm"), ["datasp"] = DateTime.Today, ["dekret"] = "",
                ["dokument"] = "B.O.", ["prac"] = prac, ["kod"] = 1,
                ["kwota"] = Math.Round(stany.Sum(s => s.CenaZak * s.Stan), 2),
                ["wargas"] = Math.Round(stany.Sum(s => s.CenaGas * s.Stan), 2),
                ["bra"] = VatW('A'), ["brb"] = VatW('B'), ["brc"] = VatW('C'),
                ["brd"] = VatW('D'), ["bre"] = VatW('E'), ["brf"] = VatW('F'), ["br0"] = VatW('0'), ["brz"] = VatW('Z'),
                ["termin"] = DateTime.Today, ["spzaplaty"] = "G", ["zaplata"] = 0m
            });
            // One obrpz row per stock line, carrying its warehouse; the remainder line has an
            // empty warehouse.
            foreach (var s in stany)
                baza.Wstaw("obrpz", new Dictionary<string, object?>
                {
                    ["idd"] = id, ["ind_typ"] = s.Indeks, ["ilosc"] = s.Stan,
                    ["cena"] = s.CenaZak, ["cena1"] = s.CenaGas, ["usluga"] = s.Nazwa, ["magazyn"] = s.Magazyn
                });
            // Detail rows are deleted first, because the join needs their headers still present.
            // The new opening document is excluded by id in both deletes.
            int obr = baza.Wykonaj("DELETE o FROM obrpz o JOIN dokupz d ON d.id=o.idd WHERE d.data<@do AND d.id<>@id", new { @do, id });
            int doc = baza.Wykonaj("DELETE FROM dokupz WHERE data<@do AND id<>@id", new { @do, id });
            return new WynikZamkniecia(id, stany.Count, doc, obr, kopie);
        });

        // The opening-balance date is saved only after the transaction returns, so later stock
        // calculations start from the new opening document.
        if (ustawBilansOtwarcia) parametry.ZapiszDateBilansuOtwarcia(@do);
        return wynik;
    }

    /// <summary>
    /// Checks the current database's schema catalogue for a table with exactly this name; it is
    /// used only to choose free copy names.
    /// </summary>
    private bool TabelaJest(string nazwa) => baza.SkalarLong(
        "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name=@n", new { n = nazwa }) > 0;

    public string KopiaBazy() => AktualizacjaBazy.KopiaBazy(baza);

    /// <summary>Stany na zamknięcie (INWPRINT): stan każdej pozycji w każdym
    /// magazynie osobno oraz reszta stanu ogólnego nieujęta w magazynach
    /// (bez magazynu). Zwraca tylko pozycje o niezerowym stanie.</summary>
    public List<StanZamkniecia> StanyNaZamkniecie(DateTime @do)
    {
        // Every per-warehouse calculation below shares this start date.
        var od = parametry.DataBilansuOtwarcia();
        DataTable Stany(string mag) => raporty.StanySurowcow(new ParametryRaportu
        {
            Od = od, Do = @do, Magazyny = mag, Filie = "", TylkoNiezerowe = false
        });
        // lista magazynów = magazyny ze słownika + te z ruchu (jednoznakowe)
        var magi = parametry.Magazyny().Select(m => m.Symbol)
            .Concat(baza.Zapytanie("SELECT DISTINCT magazyn FROM obrpz").Rows.Cast<DataRow>().Select(r => r.Str("magazyn").Trim()))
            .Concat(baza.Zapytanie("SELECT DISTINCT magazyn FROM obroty").Rows.Cast<DataRow>().Select(r => r.Str("magazyn").Trim()))
            .Where(m => m.Length == 1).Distinct().OrderBy(m => m).ToList();

        // otwarto sums, per index, the stock already assigned to single warehouses. The warehouse
        // list above merges dictionary symbols with one-character values found in obrpz and
        // obroty, deduplicated and sorted.
        var otwarto = new Dictionary<string, decimal>();
        var wynik = new List<StanZamkniecia>();
        // Zero-stock rows still add to otwarto, but only nonzero ones become result lines.
        foreach (var mag in magi)
        {
            foreach (DataRow r in Stany(mag).Rows)
            {
                decimal stan = Math.Round(r.Dec("stan"), 3);
                string ind = r.Str("ind_mat").Trim();
                otwarto[ind] = otwarto.GetValueOrDefault(ind) + stan;
                if (stan != 0)
                    wynik.Add(new StanZamkniecia(ind, r.Str("nazwasur").Trim(), mag, stan,
                        r.Dec("cenazak"), r.Dec("cenagas"), r.Str("vat").Trim()));
            }
        }
        // Calculates stock with an empty warehouse filter and keeps what the warehouses did not
        // account for. For example, overall 10 with A 6 and B 3 leaves 1 under an empty warehouse.
        foreach (DataRow r in Stany("").Rows)
        {
            string ind = r.Str("ind_mat").Trim();
            decimal stan = Math.Round(r.Dec("stan") - otwarto.GetValueOrDefault(ind), 3);
            if (stan != 0)
                wynik.Add(new StanZamkniecia(ind, r.Str("nazwasur").Trim(), "", stan,
                    r.Dec("cenazak"), r.Dec("cenagas"), r.Str("vat").Trim()));
        }
        // Sorted by index, then warehouse; the empty warehouse sorts before any letter.
        return wynik.OrderBy(x => x.Indeks).ThenBy(x => x.Magazyn).ToList();
    }
}
