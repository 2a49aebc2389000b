/*
 * Keeps party plans (a header in plan, ordered dishes in planobr) and turns them into printouts, a
 * raw-material requirement and finally a bill. Items are read through Pozycje, which joins the
 * dish dictionary slpotraw, and that list feeds Kwota, Zuzycie, Wystaw and the printouts. Zuzycie
 * expands set dishes into components and then into raw materials through the consumption norms
 * that RaportyRepo supplies. Wystaw hands the items to RozliczenieRepo.WystawZPozycji and passes
 * it a callback that deletes the plan. The printing methods share Naglowek, which loads the header
 * and must succeed before any table is printed.
 */
namespace beldaLor.Core.Repozytoria;

using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;

/// <summary>
/// Plan imprezy (tabele plan i planobr).
///
/// Plan to nie dokument handlowy: zamawiający podaje potrawy, ilości i ceny oraz termin
/// imprezy. Pozycje leżą wprost w planobr. Z planu wystawia się rachunek (Wystaw);
/// po jego wystawieniu plan wraz z pozycjami jest usuwany.
///
/// Wydruki są zwracane jako linie tekstu.
/// </summary>
public sealed class PlanRepo
{
    /// <summary>
    /// Database access for every query here; the other three repositories are used only for VAT
    /// rates, consumption norms, and bill sums or issuing.
    /// </summary>
    private readonly Baza baza;
    private readonly ParametryRepo parametry;
    private readonly RaportyRepo raporty;

    private readonly RozliczenieRepo rozliczenie;

    public PlanRepo(Baza baza, ParametryRepo parametry, RaportyRepo raporty, RozliczenieRepo rozliczenie)
    {
        this.baza = baza;
        this.parametry = parametry;
        this.raporty = raporty;
        this.rozliczenie = rozliczenie;
    }

    /// <summary>Lista planów z kontrahentem, liczbą pozycji i wartością.</summary>
    public DataTable Plany() => this.baza.Zapytanie(
        "SELECT p.id, p.data, p.czas, p.datai, p.czasi, p.kod, p.opis, "
        + "(SELECT TRIM(CONCAT(IFNULL(o.kto,''),' ',IFNULL(o.kto1,''))) FROM slowodb o WHERE o.id=p.kod) AS kontrahent, "
        + "(SELECT COUNT(*) FROM planobr b WHERE b.idd=p.id) AS pozycji, "
        + "(SELECT IFNULL(SUM(b.ilosc*b.cena),0) FROM planobr b WHERE b.idd=p.id) AS wartosc "
        + "FROM plan p WHERE p.typ>0 ORDER BY p.id");

    /// <summary>Nagłówek planu (tabela PLAN).</summary>
    public NaglowekPlanu? Plan(long id)
    {
        // Reads every column; only the ones mapped below reach the header record.
        var tabela = this.baza.Zapytanie("SELECT * FROM plan WHERE id=@id", new { id });

        if (tabela.Rows.Count == 0)
        {
            return null;
        }

        DataRow r = tabela.Rows[0];

        return new NaglowekPlanu(
            id,
            r.Data("data") ?? DateTime.Today,
            r.Str("czas").Trim(),
            r.Data("datai"),
            r.Str("czasi").Trim(),
            r.Long("kod"),
            r.Str("opis").Trim());
    }

    /// <summary>Zakłada nowy pusty plan i zwraca jego id.</summary>
    public long NowyPlan(long prac) => this.baza.Wstaw(
        "plan",
        new Dictionary<string, object?>
        {
            ["typ"] = 1,
            ["data"] = DateTime.Today,
            ["czas"] = DateTime.Now.ToString("HH:mm"),
            ["prac"] = prac,
            ["kod"] = 1,
            ["termin"] = DateTime.Today,
            ["spzaplaty"] = "G",
            ["datai"] = DateTime.Today,
            ["czasi"] = string.Empty,
        });

    /// <summary>Usuwa plan razem z pozycjami, w jednej transakcji.</summary>
    public void UsunPlan(long id)
    {
        // Items go before the header so that no planobr rows are left pointing at a deleted plan.
        this.baza.Transakcja(() =>
        {
            this.baza.Wykonaj("DELETE FROM planobr WHERE idd=@id", new { id });
            this.baza.Wykonaj("DELETE FROM plan WHERE id=@id", new { id });
        });
    }

    /// <summary>Zeruje zamówienie na planie (tabela PlanObr). Zwraca liczbę usuniętych pozycji.</summary>
    public int Zeruj(long id) => this.baza.Wykonaj("DELETE FROM planobr WHERE idd=@id", new { id });

    /// <summary>Ustawia kontrahenta planu.</summary>
    public void UstawKontrahenta(long id, long idSlowodb) => this.baza.Wykonaj(
        "UPDATE plan SET kod=@k WHERE id=@id", new { k = idSlowodb, id });

    /// <summary>Termin imprezy.</summary>
    public void UstawTermin(long id, DateTime termin) => this.baza.Wykonaj(
        "UPDATE plan SET datai=@d, czasi=@c WHERE id=@id",
        new { d = termin.Date, c = termin.ToString("HH:mm"), id });

    /// <summary>Opis (nazwa) planu.</summary>
    public void UstawOpis(long id, string opis) => this.baza.Wykonaj(
        "UPDATE plan SET opis=@o WHERE id=@id", new { o = opis, id });

    /// <summary>Wiersz słownika kontrahenta.</summary>
    public DataRow? Kontrahent(long idSlowodb)
    {
        var tabela = this.baza.Zapytanie("SELECT * FROM slowodb WHERE id=@id", new { id = idSlowodb });

        return tabela.Rows.Count > 0 ? tabela.Rows[0] : null;
    }

    /// <summary>Pozycje zamówienia.</summary>
    public List<PozycjaPlanu> Pozycje(long idPlanu)
    {
        // If slpotraw has no such column, the literal 0 is selected, so the query still runs and
        // CenaGas reads as 0.
        string S(string kol) => this.baza.MaKolumne("slpotraw", kol) ? $"IFNULL(s.{kol},0)" : "0";

        // LEFT JOIN keeps items whose index is no longer in the dictionary; for those, sid, s_vat
        // and s_jm come back null or empty.
        var tabela = this.baza.Zapytanie(
            "SELECT b.*, s.id AS sid, IFNULL(s.vat,'') AS s_vat, IFNULL(s.jm,'') AS s_jm, "
            + $"{S("cenagas")} AS s_cenagas FROM planobr b "
            + "LEFT JOIN slpotraw s ON s.ind_typ=b.ind_typ WHERE b.idd=@id ORDER BY b.id",
            new { id = idPlanu });

        // IdPotrawy prefers the current dictionary id and falls back to the ids stored on the
        // item; WSlowniku records whether the join found a match.
        return tabela.Rows.Cast<DataRow>().Select(r => new PozycjaPlanu
        {
            Id = r.Long("id"),
            IdPotrawy = r["sid"] is DBNull ? r.Long("ids") : r.Long("sid"),
            Indeks = r.Str("ind_typ").Trim(),
            Nazwa = r.Str("usluga").Trim(),
            Ilosc = r.Dec("ilosc"),
            Cena = r.Dec("cena"),
            Magazyn = r.Str("magazyn").Trim(),

            Vat = r.Str("s_vat").Trim().ToUpperInvariant(),

            Jm = r.Str("s_jm").Trim(),
            CenaGas = r.Dec("s_cenagas"),
            WSlowniku = !(r["sid"] is DBNull),
        }).ToList();
    }

    /// <summary>Słownik potraw (wyszukiwanie po nazwie albo indeksie).</summary>
    public DataTable Potrawy(string filtr)
    {
        // A missing column is replaced by an empty-string literal with the same alias, so callers
        // always get a magazyn column.
        string K(string kol) => this.baza.MaKolumne("slpotraw", kol) ? kol : $"'' AS {kol}";

        // The filter is wrapped in % for a contains search; an empty filter gives %% and matches
        // every dish, capped at 500 rows. Any % or _ the user types also acts as a wildcard.
        string szukaj = "%" + filtr.Trim() + "%";

        return this.baza.Zapytanie(
            "SELECT id, ind_typ, nazw_mat, jm, cena, vat, " + K("magazyn")
            + " FROM slpotraw WHERE UPPER(nazw_mat) LIKE UPPER(@f) OR UPPER(ind_typ) LIKE UPPER(@f) "
            + "ORDER BY nazw_mat LIMIT 500",
            new { f = szukaj });
    }

    /// <summary>
    /// Dodaje albo poprawia pozycję zamówienia. Potrawa musi być w słowniku;
    /// cena jest zaokrąglana do groszy. Zwraca id pozycji.
    /// </summary>
    public long ZapiszPozycje(long idPlanu, PozycjaPlanu p)
    {
        // Only zero is rejected; negative quantities pass through.
        if (p.Ilosc == 0)
        {
            throw new InvalidOperationException("Nie wpisano ilości.");
        }

        // A positive IdPotrawy selects the dish by id; otherwise it is selected by index, and the
        // first row found is used.
        var pot = this.baza.Zapytanie(
            "SELECT id, ind_typ, nazw_mat FROM slpotraw WHERE " + (p.IdPotrawy > 0 ? "id=@id" : "ind_typ=@ind"),
            new { id = p.IdPotrawy, ind = p.Indeks });

        if (pot.Rows.Count == 0)
        {
            throw new InvalidOperationException($"Nie ma potrawy {p.Indeks} w słowniku.");
        }

        DataRow s = pot.Rows[0];

        // ids and ind_typ are taken from the dictionary row rather than from the item, so a lookup
        // by index also stores the dish id. Math.Round(decimal, 2) rounds halves to even: 12.345
        // becomes 12.34 and 12.355 becomes 12.36.
        var pola = new Dictionary<string, object?>
        {
            ["idd"] = idPlanu,
            ["ids"] = s.Long("id"),
            ["ind_typ"] = s.Str("ind_typ").Trim(),
            ["ilosc"] = p.Ilosc,
            ["cena"] = Math.Round(p.Cena, 2),
            ["usluga"] = p.Nazwa.Length > 0 ? p.Nazwa : s.Str("nazw_mat").Trim(),
            ["cena1"] = 0m,
            ["magazyn"] = p.Magazyn.Length > 0 ? p.Magazyn[..1] : string.Empty,
        };

        // Id 0 means a new item and returns the generated id; any other Id overwrites that row.
        if (p.Id == 0)
        {
            return this.baza.Wstaw("planobr", pola);
        }

        this.baza.Aktualizuj("planobr", p.Id, pola);

        return p.Id;
    }

    /// <summary>Usuwa pozycję zamówienia.</summary>
    public void UsunPozycje(long id) => this.baza.Wykonaj("DELETE FROM planobr WHERE id=@id", new { id });

    /// <summary>Wartość zamówienia (netto).</summary>
    public static decimal Kwota(IEnumerable<PozycjaPlanu> poz) => poz.Sum(p => p.Wartosc);

    /// <summary>
    /// Zużycie surowców pod plan.
    ///
    /// Potrawa oznaczona jako zestaw (SLPOTRAW.ZESTAW = 'T') z wpisem w SLZESTAW rozkłada się
    /// na składniki z ilościami; pozostałe potrawy liczą się same. Ilości przelicza się przez
    /// normy zużycia na surowce, ten sam surowiec z różnych potraw jest sumowany.
    /// Wynik posortowany po indeksie surowca.
    /// </summary>
    public DataTable Zuzycie(long idPlanu)
    {
        var poz = this.Pozycje(idPlanu);

        // Maps each set index to its component list, with the quantity of each component per one
        // set; without a slzestaw table no dish is ever expanded.
        var zestawy = this.baza.TabelaIstnieje("slzestaw")
            ? this.baza.Zapytanie("SELECT ind_typ, ind_typ1, ilosc FROM slzestaw").Rows.Cast<DataRow>()
                .GroupBy(r => r.Str("ind_typ").Trim())
                .ToDictionary(g => g.Key, g => g.Select(r => (surowiec: r.Str("ind_typ1").Trim(), ilosc: r.Dec("ilosc"))).ToList())
            : new Dictionary<string, List<(string surowiec, decimal ilosc)>>();

        var wZestawie = this.baza.Zapytanie("SELECT ind_typ FROM slpotraw WHERE zestaw='T'")
            .Rows.Cast<DataRow>().Select(r => r.Str("ind_typ").Trim()).ToHashSet();

        var ilosci = new Dictionary<string, decimal>();

        void Dodaj(string indPotrawy, decimal il) => ilosci[indPotrawy] = ilosci.GetValueOrDefault(indPotrawy) + il;

        foreach (PozycjaPlanu p in poz)
        {
            // A dish is expanded only when it is flagged zestaw='T' and also has component rows.
            // For example, set Z with components A×2 and B×0.5, ordered 10 times, adds A 20 and B
            // 5; otherwise the dish counts itself under its own index.
            if (wZestawie.Contains(p.Indeks) && zestawy.TryGetValue(p.Indeks, out var normy))
            {
                foreach ((string surowiec, decimal ilosc) n in normy)
                {
                    Dodaj(n.surowiec, n.ilosc * p.Ilosc);
                }
            }
            else
            {
                Dodaj(p.Indeks, p.Ilosc);
            }
        }

        var wyniki = new DataTable();

        foreach (string nazwa in new[] { "ind_mat", "nazwasur", "jm" })
        {
            wyniki.Columns.Add(nazwa, typeof(string));
        }

        foreach (string nazwa in new[] { "rozch", "cenazak", "cenagas", "wartosc_zak", "wartosc_gas" })
        {
            wyniki.Columns.Add(nazwa, typeof(decimal));
        }

        var wZuzyciu = new Dictionary<string, DataRow>();

        // Norm rows whose dish is absent from the quantities, or that have an empty raw-material
        // index, are skipped; dishes with no norm at all do not reach the result.
        foreach (DataRow n in this.raporty.NormyZuzycia().Rows)
        {
            string indPotrawy = n.Str("ind_typ").Trim();
            string indSurowca = n.Str("ind_mat").Trim();

            if (indSurowca.Length == 0 || !ilosci.TryGetValue(indPotrawy, out decimal il))
            {
                continue;
            }

            // The first norm row that mentions a raw material creates its result row and fixes its
            // name, unit and prices; later rows only add quantity.
            if (!wZuzyciu.TryGetValue(indSurowca, out DataRow? w))
            {
                w = wyniki.NewRow();
                w["ind_mat"] = indSurowca;
                w["nazwasur"] = n.Str("nazwasur").Trim();
                w["jm"] = n.Str("jm").Trim();
                w["cenazak"] = n.Dec("cenazak");
                w["cenagas"] = n.Dec("cenagas");
                w["rozch"] = 0m;
                wyniki.Rows.Add(w);
                wZuzyciu[indSurowca] = w;
            }

            // Usage adds quantity times unit norm, for example A 20 × zuzjedn 0.15 = 3, summed
            // across every dish that uses the same raw material.
            w["rozch"] = w.Dec("rozch") + (il * n.Dec("zuzjedn"));
        }

        foreach (DataRow w in wyniki.Rows)
        {
            // Usage is rounded to three places first, and both values are computed from the
            // rounded figure, for example 3.000 × 12.50 = 37.50.
            w["rozch"] = Math.Round(w.Dec("rozch"), 3);
            w["wartosc_zak"] = Math.Round(w.Dec("rozch") * w.Dec("cenazak"), 2);
            w["wartosc_gas"] = Math.Round(w.Dec("rozch") * w.Dec("cenagas"), 2);
        }

        wyniki.DefaultView.Sort = "ind_mat";

        // ToTable on the sorted view returns a new table in ind_mat order; the unsorted working
        // table is discarded.
        return wyniki.DefaultView.ToTable();
    }

    /// <summary>
    /// Wystawia z planu rachunek. Gościem jest kontrahent planu, pozostałe dane rachunku
    /// przychodzą z <paramref name="d"/>. Po wystawieniu plan wraz z pozycjami jest usuwany.
    /// </summary>
    public WynikRachunku Wystaw(long idPlanu, DaneRachunku d)
    {
        // An empty plan is rejected before the header is read, so a plan without items reports the
        // missing items first.
        var poz = this.Pozycje(idPlanu);

        if (poz.Count == 0)
        {
            throw new InvalidOperationException("Plan nie ma pozycji.");
        }

        NaglowekPlanu plan = this.Plan(idPlanu) ?? throw new InvalidOperationException("Nie ma takiego planu.");
        // The guest code is the kod column of the contractor's slowodb row, not the row id stored
        // on the plan.
        long gosc = this.baza.SkalarLong("SELECT kod FROM slowodb WHERE id=@id", new { id = plan.IdKontrahenta });

        // IdZamowienia 0 means the bill is not tied to an order; every other field is copied from
        // the caller's data except the guest.
        var dane = new DaneRachunku
        {
            IdZamowienia = 0,
            Rodzaj = d.Rodzaj,
            KodGoscia = gosc,
            FormaPlatnosci = d.FormaPlatnosci,
            DataSprzedazy = d.DataSprzedazy,
            Termin = d.Termin,
            Zaplata = d.Zaplata,
            Dopisy = d.Dopisy,
            Pracownik = d.Pracownik,
            Stanowisko = d.Stanowisko,
            Filia = d.Filia,
            FiliaNumeru = d.FiliaNumeru,
            Osob = d.Osob,
            Rola = d.Rola,
            DokumentKasowy = d.DokumentKasowy,
        };

        // Each plan item becomes a bill item at its plan price with no discount, keeping its VAT
        // symbol, gastronomic price and dictionary flag.
        List<PozycjaRachunku> pozRach = poz.Select(p => new PozycjaRachunku
        {
            Id = p.Id,
            Idt = p.IdPotrawy,
            Indeks = p.Indeks,
            Nazwa = p.Nazwa,
            Ilosc = p.Ilosc,
            CenaCennikowa = p.Cena,
            Upust = 0,
            Vat = p.Vat,
            Magazyn = p.Magazyn,
            CenaGastronomiczna = p.CenaGas,
            WSlowniku = p.WSlowniku,
        }).ToList();

        // Po wystawieniu rachunku plan znika razem z pozycjami.
        return this.rozliczenie.WystawZPozycji(dane, pozRach, () =>
        {
            // The deletion is passed to WystawZPozycji as a callback and is not run here, so the
            // plan disappears only if that method invokes it.
            this.baza.Wykonaj("DELETE FROM planobr WHERE idd=@id", new { id = idPlanu });
            this.baza.Wykonaj("DELETE FROM plan WHERE id=@id", new { id = idPlanu });
        });
    }

    // =========================================================================
    // DRUK
    // Wydruki jako linie tekstu o stałej szerokości, z wyrównanymi kolumnami.
    // =========================================================================

    /// <summary>Wspólna część dokumentu: firma, tytuł, dane planu, kontrahent.</summary>
    private List<string> Naglowek(long idPlanu, IEnumerable<string> firma, string tytul, out NaglowekPlanu plan)
    {
        // A missing plan throws here, before any line is built, and the loaded header is returned
        // through the out parameter for the caller.
        plan = this.Plan(idPlanu) ?? throw new InvalidOperationException("Nie ma takiego planu.");

        // Company lines come first, then a blank line, then the title.
        var linie = new List<string>(firma) { string.Empty, tytul };

        linie.Add($"Termin imprezy: {plan.Termin:yyyy-MM-dd} {plan.CzasTerminu}    plan nr {plan.Id} z dnia {plan.Data:yyyy-MM-dd} {plan.Czas}");

        DataRow? k = this.Kontrahent(plan.IdKontrahenta);

        if (k is not null)
        {
            // TrimEnd removes the trailing space when the second name part is empty.
            linie.Add(("Zamawiający: " + k.Str("kto").Trim() + " " + k.Str("kto1").Trim()).TrimEnd());

            // Trimming spaces and commas drops the separator around empty parts: an empty street
            // with 00-000 and a city becomes "00-000 city", and all-empty parts give an empty
            // string that is then skipped.
            string adres = $"{k.Str("ulica").Trim()}, {k.Str("kodpocz").Trim()} {k.Str("miasto").Trim()}".Trim(' ', ',');

            if (adres.Length > 0)
            {
                // Thirteen spaces match the width of the "Zamawiający: " prefix, so follow-up
                // lines align under the name.
                linie.Add("             " + adres);
            }

            if (k.Str("nip").Trim().Length > 0)
            {
                linie.Add("             NIP " + k.Str("nip").Trim());
            }

            // telefon is printed only when the slowodb row has that column.
            if (k.Table.Columns.Contains("telefon") && k.Str("telefon").Trim().Length > 0)
            {
                linie.Add("             tel. " + k.Str("telefon").Trim());
            }
        }

        if (plan.Opis.Length > 0)
        {
            linie.Add(string.Empty);
            linie.Add("Opis: " + plan.Opis);
        }

        linie.Add(string.Empty);

        return linie;
    }

    /// <summary>
    /// Plan imprezy albo faktura pro-forma. Pro-forma ma dodatkowo kolumnę VAT,
    /// zestawienie według stawek i dopisek, że nie jest fakturą VAT.
    /// </summary>
    public List<string> WydrukPlanu(long idPlanu, IEnumerable<string> firma, bool proforma)
    {
        // Polish culture sets the decimal comma and digit grouping for N2 and the quantity format.
        var pl = CultureInfo.GetCultureInfo("pl-PL");

        // The pro-forma number is built from the plan id and the current year, and it is dated
        // today.
        List<string> linie = this.Naglowek(
            idPlanu,
            firma,
            proforma ? $"FAKTURA PRO-FORMA nr {idPlanu}/{DateTime.Today:yyyy}   z dnia {DateTime.Today:yyyy-MM-dd}" : "PLAN IMPREZY",
            out NaglowekPlanu? plan);

        var poz = this.Pozycje(idPlanu);
        var kreska = new string('-', 84);

        linie.Add(kreska);
        // Column widths add up to 80 characters, and the pro-forma VAT column adds 4 more, which
        // gives the 84-character rule.
        linie.Add($"{"Lp",3} {"Nazwa",-36} {"J.m.",-5} {"Ilość",8} {"Cena",11} {"Wartość",12}" + (proforma ? " VAT" : string.Empty));
        linie.Add(kreska);

        int lp = 0;

        foreach (PozycjaPlanu p in poz)
        {
            // Names longer than 36 characters are cut so that the columns stay aligned.
            string nazwa = p.Nazwa.Length > 36 ? p.Nazwa[..36] : p.Nazwa;

            linie.Add($"{++lp,3} {nazwa,-36} {p.Jm,-5} {p.Ilosc.ToString("0.###", pl),8} {p.Cena.ToString("N2", pl),11} {p.Wartosc.ToString("N2", pl),12}"
                + (proforma ? $" {p.Vat,3}" : string.Empty));
        }

        linie.Add(kreska);

        decimal kwota = Kwota(poz);

        if (proforma)
        {
            // The rate breakdown is computed by RozliczenieRepo from the items at plan prices,
            // each one marked as in the dictionary.
            SumyRachunku rozbicie = this.rozliczenie.Sumy(poz.Select(p => new PozycjaRachunku
            {
                Indeks = p.Indeks,
                Ilosc = p.Ilosc,
                CenaCennikowa = p.Cena,
                Vat = p.Vat,
                WSlowniku = true,
            }));

            StawkiVat stawki = this.parametry.StawkiVat();

            linie.Add($"{"Stawka",-12} {"Netto",12} {"VAT",12} {"Brutto",12}");

            // Only rates with a non-zero gross are printed, in character order of the rate symbol;
            // net and VAT for each rate are derived from its gross.
            foreach ((char stawka, decimal brutto) in rozbicie.WgVat.Where(x => x.Value != 0).OrderBy(x => x.Key))
            {
                linie.Add($"{stawki.Opis(stawka),-12} {stawki.Netto(brutto, stawka.ToString()).ToString("N2", pl),12} {stawki.Vat(brutto, stawka.ToString()).ToString("N2", pl),12} {brutto.ToString("N2", pl),12}");
            }

            linie.Add($"{"Razem",-12} {rozbicie.Netto.ToString("N2", pl),12} {rozbicie.Vat.ToString("N2", pl),12} {rozbicie.Brutto.ToString("N2", pl),12}");
            linie.Add(string.Empty);
        }

        // The amount due is Kwota of the plan items, independent of the pro-forma breakdown above.
        linie.Add("Razem do zapłaty: " + kwota.ToString("N2", pl) + " zł");

        if (proforma)
        {
            linie.Add(string.Empty);
            linie.Add("Dokument pro-forma nie jest fakturą VAT.");
        }

        return linie;
    }

    /// <summary>
    /// Planowanie zużycia surowców: surowce potrzebne pod plan z ilością,
    /// ceną zakupu i wartością, na końcu suma wartości.
    /// </summary>
    public List<string> WydrukZapotrzebowania(long idPlanu, IEnumerable<string> firma)
    {
        var pl = CultureInfo.GetCultureInfo("pl-PL");

        // The header is needed only for its lines, so the plan record is discarded.
        List<string> linie = this.Naglowek(idPlanu, firma, "PLANOWANIE ZUŻYCIA SUROWCÓW", out _);

        var kreska = new string('-', 84);

        linie.Add(kreska);
        linie.Add($"{"Indeks",-6} {"Surowiec",-30} {"J.m.",-5} {"Ilość",12} {"Cena zak.",10} {"Wart. zak.",11}");
        linie.Add(kreska);

        decimal razem = 0;

        foreach (DataRow r in this.Zuzycie(idPlanu).Rows)
        {
            string nazwa = r.Str("nazwasur");

            // Raw-material names are cut to 30 characters to fit the column.
            nazwa = nazwa.Length > 30 ? nazwa[..30] : nazwa;

            linie.Add($"{r.Str("ind_mat"),-6} {nazwa,-30} {r.Str("jm"),-5} {r.Dec("rozch").ToString("N3", pl),12} {r.Dec("cenazak").ToString("N2", pl),10} {r.Dec("wartosc_zak").ToString("N2", pl),11}");

            // The total adds the values already rounded to two places for each raw material, so it
            // matches the printed column.
            razem += r.Dec("wartosc_zak");
        }

        linie.Add(kreska);
        linie.Add($"{"Razem",-66} {razem.ToString("N2", pl),11}");

        return linie;
    }
}
