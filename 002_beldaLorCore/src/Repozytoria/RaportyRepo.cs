/*
 * Builds the gastronomy reports as DataTables. Most methods assemble SQL in the MySQL dialect
 * (IFNULL, IF, LIMIT) from fixed text plus optional columns checked with _baza.MaKolumne and
 * TabelaIstnieje, then run it with conditions collected in a WarunekSql. Computed columns such as
 * net, VAT, margin, payment-form text and group names are then added in C#, and AcceptChanges is
 * called. Recipe norms from NormyZuzycia feed CenyZKalkulacji and ZuzycieSurowcow, and through
 * them StanySurowcow and RaportObrotu, so changing the norm formula shifts all of these. Stock and
 * purchase-cost reports count from the opening-balance date read through ParametryRepo.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Zestawienia i raporty dla gastronomii - kalkulacje potraw, ceny z kalkulacji,
/// obrót gospodarczy, kartoteka surowca, porównanie cen i sprzedaż w cenie zakupu.
/// </summary>
public sealed class RaportyRepo
{
    /// <summary>
    /// Runs every query and update and answers the column and table existence checks that decide
    /// the shape of each SELECT.
    /// </summary>
    private readonly Baza _baza;
    /// <summary>
    /// Source of VAT rates, payment forms, group names and the opening-balance date used by the
    /// computed columns and stock reports.
    /// </summary>
    private readonly ParametryRepo _parametry;
    public RaportyRepo(Baza baza, ParametryRepo parametry) { _baza = baza; _parametry = parametry; }

    /// <summary>Maksymalna liczba wierszy zwracanych przez raport.</summary>
    public const int LimitWierszy = 200000;

    /// <summary>Złączenie z kontrahentem - jeden wiersz z tabeli kontrahentów na kod
    /// (najniższe id).</summary>
    private const string JoinKontrahent =
        "LEFT JOIN (SELECT kod, MIN(id) AS idk FROM slowodb GROUP BY kod) kx ON kx.kod = d.kod "
        + "LEFT JOIN slowodb k ON k.id = kx.idk ";

    /// <summary>Pole z dokumentu, jeśli kolumna jest w bazie; w przeciwnym razie wartość
    /// zastępcza - dla starszych wersji bazy.</summary>
    private string D(string kolumna, string alias, string brak = "NULL")
        => _baza.MaKolumne("dokument", kolumna) ? "d." + kolumna + " AS " + alias : brak + " AS " + alias;

    /// <summary>Kolumny do filtra dokumentów sprzedaży - etykieta i wyrażenie SQL;
    /// kolumny opcjonalne tylko wtedy, gdy są w bazie.</summary>
    public List<KolumnaFiltra> KolumnyFiltraDokumentow()
    {
        // These columns are always offered. Each expression uses the aliases d, t, a and k, so it
        // is valid only inside queries that join dokument, dokseth, alsah and the contractor table
        // under those aliases, as DokumentySprzedazy and PozycjeSprzedazy do.
        List<KolumnaFiltra> kk = new()
        {
            new KolumnaFiltra("Numer dokumentu", "d.sdow"),
            new KolumnaFiltra("Id dokumentu", "d.id"),
            new KolumnaFiltra("Typ dokumentu (symbol)", "t.symbol"),
            new KolumnaFiltra("Kwota", "d.kwota"),
            new KolumnaFiltra("Zapłata", "d.zaplata"),
            new KolumnaFiltra("Forma płatności", "d.spzaplaty"),
            new KolumnaFiltra("Pracownik (nr)", "d.prac"),
            new KolumnaFiltra("Pracownik (nazwisko)", "a.nazwisko"),
            new KolumnaFiltra("Kod płatnika", "d.kod"),
            new KolumnaFiltra("Płatnik", "concat(k.kto,' ',k.kto1)"),
            new KolumnaFiltra("Miasto", "k.miasto"),
            new KolumnaFiltra("Ulica", "k.ulica"),
            new KolumnaFiltra("NIP", "k.nip"),
            new KolumnaFiltra("Grupa kontrahenta", "k.grupa"),
            new KolumnaFiltra("Nr oryginału (korekta)", "d.nrorig"),
        };
        // Optional columns are offered only when they exist, so a filter built from this list
        // never names a column missing from an older schema.
        if (_baza.MaKolumne("dokument", "osob"))
            kk.Add(new KolumnaFiltra("Liczba osób", "d.osob"));
        if (_baza.MaKolumne("dokument", "stanowisko"))
            kk.Add(new KolumnaFiltra("Stanowisko", "d.stanowisko"));
        if (_baza.MaKolumne("dokument", "dopisy1"))
            kk.Add(new KolumnaFiltra("Dopisy", "d.dopisy1"));
        if (_baza.MaKolumne("dokument", "zafiskalizowany"))
            kk.Add(new KolumnaFiltra("Zafiskalizowany (1/0)", "d.zafiskalizowany"));
        return kk;
    }

    /// <summary>Kolumny do filtra pozycji dokumentów - dokumenty + pozycja + potrawa.</summary>
    public List<KolumnaFiltra> KolumnyFiltraPozycji()
    {
        // Starts from a fresh document list and puts the item columns in front of it. The o and p
        // aliases match obroty and slpotraw in PozycjeSprzedazy.
        List<KolumnaFiltra> kk = KolumnyFiltraDokumentow();
        kk.InsertRange(0, new[]
        {
            new KolumnaFiltra("Indeks potrawy", "o.ind_typ"),
            new KolumnaFiltra("Nazwa potrawy", "p.nazw_mat"),
            new KolumnaFiltra("Opis pozycji", "o.usluga"),
            new KolumnaFiltra("Grupa potrawy", "p.grupa"),
            new KolumnaFiltra("Stawka VAT (litera)", "p.vat"),
            new KolumnaFiltra("Magazyn / punkt", "o.magazyn"),
            new KolumnaFiltra("Ilość", "o.ilosc"),
            new KolumnaFiltra("Cena sprzedaży", "o.cena"),
            new KolumnaFiltra("Upust %", "o.upust"),
        });
        return kk;
    }

    // =============================================================
    // --- Sprzedaż i dokumenty ------------------------------------------
    // =============================================================

    /// <summary>Dokumenty sprzedaży z płatnikiem, pracownikiem i rozbiciem VAT.</summary>
    public DataTable DokumentySprzedazy(ParametryRaportu p)
    {
        // Base document condition with both the forms and kinds flags on. The contractor-group
        // filter is added below only when not all groups are selected.
        WarunekSql zap = WarunekSql.Dokumenty(_baza, p, formy: true, rodzaje: true);
        if (!p.CaleGrupy) zap.Grupa(p, "k.grupa");
        // D keeps the result shape the same whatever the schema: a missing column comes back as
        // its default under the same alias, for example '' AS rola or 0 AS osob. The br* gross
        // columns must stay in this list because DodajVat reads them.
        string sql = "SELECT d.id, d.sdow, d.typ, t.symbol AS typ_symbol, t.nazwa AS typ_nazwa, d.data, "
                   + D("datasp", "datasp", "NULL") + ", d.kod, "
                   + "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto AS k_miasto, "
                   + "k.ulica AS k_ulica, k.nip AS k_nip, k.grupa AS k_grupa, d.spzaplaty, "
                   + "d.kwota, d.zaplata, d.kwota - d.zaplata AS pozostalo, d.termin, d.prac, "
                   + "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik, "
                   + "d.bra, d.brb, d.brc, d.brd, d.bre, d.brf, d.br0, d.brz, d.wargas, d.nrorig, "
                   + string.Join(", ",
                       D("rola", "rola", "''"), D("osob", "osob", "0"), D("impreza", "impreza", "0"),
                       D("zafiskalizowany", "zafiskalizowany", "0"), D("filia", "filia", "''"),
                       D("stanowisko", "stanowisko", "0"), D("karta", "karta", "0"),
                       D("przelew", "przelew", "0"), D("kaucja", "kaucja", "0"))
                   + " FROM dokument d "
                   + JoinKontrahent
                   + "LEFT JOIN dokseth t ON t.id = d.typ "
                   + "LEFT JOIN alsah a ON a.id = d.prac "
                   + "WHERE " + zap.Sql
                   + $" ORDER BY d.data, d.id LIMIT {LimitWierszy}";
        // At most LimitWierszy rows, ordered by date and then id.
        DataTable dt = _baza.Zapytanie(sql, zap.Parametry);
        // Adds the per-rate and total net and VAT columns computed from the gross br* columns.
        DodajVat(dt);
        // Adds a readable "forma" column next to the raw spzaplaty symbol.
        DodajOpisFormy(dt, "spzaplaty", "forma");
        if (dt.Columns.Contains("rola"))
        {
            // Translates the rola code into a description through RodzajWydania.Opis.
            dt.Columns.Add("wydanie", typeof(string));
            foreach (DataRow r in dt.Rows) r["wydanie"] = RodzajWydania.Opis(r.Str("rola"));
        }
        // Marks the values filled in by code as unchanged, so the table looks like a plain query
        // result to its consumers.
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>
    /// For each rate letter in StawkiVat.Litery it adds netto_X and vat_X columns and reads gross
    /// from "br" plus the lowercase letter. Letter A reads bra, for example. Every letter therefore
    /// needs a matching br column in the SELECT. The row totals netto and vat are the sums over all
    /// letters.
    /// </summary>
    private void DodajVat(DataTable dt)
    {
        StawkiVat v = _parametry.StawkiVat();
        const string litery = StawkiVat.Litery;
        for (int kol = 0; kol < litery.Length; kol++)
        {
            char l = litery[kol];
            dt.Columns.Add("netto_" + l, typeof(decimal));
            dt.Columns.Add("vat_" + l, typeof(decimal));
        }
        dt.Columns.Add("netto", typeof(decimal));
        dt.Columns.Add("vat", typeof(decimal));
        foreach (DataRow r in dt.Rows)
        {
            decimal netto = 0, vat = 0;
            for (int i = 0; i < litery.Length; i++)
            {
                char l = litery[i];
                // Gross amount for this rate, taken from column "br" plus the lowercase letter.
                decimal brutto = r.Dec("br" + char.ToLowerInvariant(l));
                // Net is worked out from gross by the rate table for this letter.
                decimal nt = v.Netto(brutto, l.ToString());
                r["netto_" + l] = nt;
                // VAT is taken as gross minus net, not rounded separately, so netto_X + vat_X
                // always equals the gross amount.
                r["vat_" + l] = brutto - nt;
                netto += nt;
                vat += brutto - nt;
            }
            r["netto"] = netto;
            r["vat"] = vat;
        }
    }

    /// <summary>
    /// Replaces nothing. It adds column nowa holding "symbol - name" when the trimmed symbol is a
    /// known payment form, and the bare trimmed symbol otherwise.
    /// </summary>
    private void DodajOpisFormy(DataTable dt, string kolumna, string nowa)
    {
        // ToDictionary throws if FormyPlatnosci returns two entries with the same symbol.
        var formy = _parametry.FormyPlatnosci().ToDictionary(f => f.Symbol, f => f.Nazwa);
        dt.Columns.Add(nowa, typeof(string));
        foreach (DataRow r in dt.Rows)
        {
            // Trimmed so that padded symbols still match the dictionary keys.
            string s = r.Str(kolumna).Trim();
            r[nowa] = formy.TryGetValue(s, out string n) ? s + " - " + n : s;
        }
    }

    /// <summary>Pozycje dokumentu sprzedaży z danymi potrawy z cennika.</summary>
    public DataTable PozycjeDokumentu(long idDokumentu) => _baza.Zapytanie(
        "SELECT o.id, o.ind_typ, o.usluga, p.nazw_mat AS nazwa, o.ilosc, p.jm, o.cena, o.upust, "
      + "ROUND(o.ilosc * o.cena, 2) AS wartosc, p.cena AS cena_cennik, o.cena1, p.vat, p.grupa, o.magazyn, o.idt "
      + "FROM obroty o LEFT JOIN slpotraw p ON p.ind_typ = o.ind_typ WHERE o.idd = @id ORDER BY o.id",
        new { id = idDokumentu });

    /// <summary>Pozycje sprzedaży do raportu - z dokumentem, płatnikiem, netto, VAT i marżą.</summary>
    public DataTable PozycjeSprzedazy(ParametryRaportu p, string dodatkowyWarunek = null)
    {
        // Document condition plus a magazine filter on o.magazyn and a group filter on the dish
        // group p.grupa. Here p is passed to Grupa directly, instead of being guarded by CaleGrupy
        // as in DokumentySprzedazy.
        WarunekSql zap = WarunekSql.Dokumenty(_baza, p, formy: true,
                                              rodzaje: true)
            .Magazyny(p.Magazyny, "o.magazyn").Grupa(p, "p.grupa");
        // Raw SQL text ANDed into the WHERE. It may use the aliases of this query (o, p, d, k, t,
        // a), as Upusty does with p.id and o.cena.
        if (dodatkowyWarunek != null) zap.Dodaj(dodatkowyWarunek);
        // The inner JOIN with obroty drops documents that have no items. wartosc is quantity times
        // sale price. warza is quantity times the price-list purchase price, with 0 when the dish
        // is missing. nazwa falls back to the item description.
        string sql = "SELECT o.id, o.idd, d.sdow, t.symbol AS typ_symbol, d.data, " + D("datasp", "datasp", "NULL") + ", d.kod, "
                   + "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, d.spzaplaty, d.prac, "
                   + "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik, "
                   + "d.kwota AS kwota_dok, d.zaplata AS zaplata_dok, d.termin, "
                   + "o.ind_typ, o.usluga, IFNULL(p.nazw_mat, o.usluga) AS nazwa, p.grupa, p.vat, p.jm, o.magazyn, "
                   + "o.ilosc, o.cena, o.upust, o.cena1, p.cena AS cena_cennik, IFNULL(p.cenaza,0) AS cenaza, "
                   + "ROUND(o.ilosc * o.cena, 2) AS wartosc, ROUND(o.ilosc * o.cena1, 2) AS wargas, "
                   + "ROUND(o.ilosc * IFNULL(p.cenaza,0), 2) AS warza, "
                   + D("rola", "rola", "''") + ", " + D("impreza", "impreza", "0")
                   + " FROM dokument d JOIN obroty o ON o.idd = d.id"
                   + " LEFT JOIN slpotraw p ON p.ind_typ = o.ind_typ "
                   + JoinKontrahent
                   + "LEFT JOIN dokseth t ON t.id = d.typ "
                   + "LEFT JOIN alsah a ON a.id = d.prac WHERE " + zap.Sql
                   + $" ORDER BY d.data, d.id, o.id LIMIT {LimitWierszy}";
        // One row per item, at most LimitWierszy, ordered by document date, document id and item
        // id.
        DataTable dt = _baza.Zapytanie(sql, zap.Parametry);
        StawkiVat v = _parametry.StawkiVat();
        dt.Columns.Add("netto", typeof(decimal));
        dt.Columns.Add("vat_kwota", typeof(decimal));
        dt.Columns.Add("marza", typeof(decimal));
        dt.Columns.Add("grupa_nazwa", typeof(string));
        // Group code to name lookup. An unknown code is shown as the code itself.
        var grupy = _parametry.NazwyGrup();
        foreach (DataRow r in dt.Rows)
        {
            string grupa = r.Str("grupa").Trim();
            r["grupa_nazwa"] = grupy.TryGetValue(grupa, out string n) ? n : grupa;
            // Example: 2 portions at 15.00 give wartosc 30.00. With cenaza 6.00, warza is 12.00
            // and marza is 30.00 - 12.00 = 18.00.
            decimal brutto = r.Dec("wartosc");
            // Net uses the VAT letter of the dish from the price list, so an item without a
            // price-list dish depends on how Netto treats an empty letter.
            decimal netto = v.Netto(brutto, r.Str("vat"));
            r["netto"] = netto;
            // VAT is gross minus net, which keeps netto + vat_kwota equal to wartosc.
            r["vat_kwota"] = brutto - netto;
            // The margin is measured against the purchase price, not against cena1/wargas.
            r["marza"] = brutto - r.Dec("warza");
        }
        DodajOpisFormy(dt, "spzaplaty", "forma");
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>Pozycje z upustem lub odmienną ceną od ceny cennikowej - dokumenty sprzedaży.</summary>
    public DataTable Upusty(ParametryRaportu p)
    {
        // Picks the extra condition. With both flags the SQL is an OR of both tests. With neither
        // flag it is null, and only the price-list presence test below remains, so every item
        // whose dish exists is returned.
        bool proc = p.UpustyProcentowe, zmiany = p.ZmianyCen;
        string warunek = proc && zmiany ? "(o.upust <> 0 OR o.cena <> p.cena)"
                       : proc ? "o.upust <> 0"
                       : zmiany ? "o.cena <> p.cena" : null;
        // p.id IS NOT NULL keeps only items whose dish is in slpotraw. Otherwise cena_cennik would
        // be NULL and the rabat below meaningless.
        DataTable wynik = PozycjeSprzedazy(p, warunek == null ? "p.id IS NOT NULL" : "p.id IS NOT NULL AND " + warunek);
        wynik.Columns.Add("rabat", typeof(decimal));
        foreach (DataRow r in wynik.Rows)
            r["rabat"] = Math.Round(r.Dec("ilosc") * (r.Dec("cena_cennik") - r.Dec("cena")), 2);
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>Faktury zbiorcze w okresie, opcjonalnie dla zakresu płatników.</summary>
    public DataTable FakturyZbiorcze(ParametryRaportu p)
    {
        // Without the faktury table the result is an empty table with no columns at all, so
        // callers must not assume its columns.
        if (!_baza.TabelaIstnieje("faktury")) return new DataTable();
        WarunekSql zap = new WarunekSql().Filtr(p.WarunekFiltra);
        // Both bounds are cut to whole days, so the time part of p.Od and p.Do is ignored.
        zap.Dodaj("f.data BETWEEN " + zap.Param(p.Od.Date, "p") + " AND " + zap.Param(p.Do.Date, "p"));
        // Inclusive payer-code range, applied only when not all payers are selected.
        if (!p.CaliPlatnicy) zap.Dodaj("f.kod BETWEEN " + zap.Param(p.PlatnikOd, "p") + " AND " + zap.Param(p.PlatnikDo, "p"));
        // Here the contractor is matched by k.id = f.kod directly, not through JoinKontrahent.
        return _baza.Zapytanie(
            "SELECT f.id, f.dokument, f.data, f.termin, f.kod, "
          + "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto AS k_miasto, "
          + "k.nip AS k_nip, f.kwotan, f.vat, f.kwota, f.zaplata, f.kwota - f.zaplata AS pozostalo, "
          + "f.nrprac, f.status, f.opis FROM faktury f LEFT JOIN slowodb k ON k.id = f.kod WHERE " + zap.Sql
          + $" ORDER BY f.data, f.id LIMIT {LimitWierszy}", zap.Parametry);
    }

    /// <summary>Dokumenty ujęte na fakturze - bez kolumny idf pusta tabela.</summary>
    public DataTable DokumentyFaktury(long idFaktury)
    {
        // Returns a column-less empty table on schemas without dokument.idf.
        if (!_baza.MaKolumne("dokument", "idf")) return new DataTable();
        return _baza.Zapytanie(
            "SELECT d.id, d.sdow, d.data, d.kwota, d.zaplata, d.spzaplaty, d.prac "
          + "FROM dokument d WHERE d.idf=@id ORDER BY d.data", new { id = idFaktury });
    }

    // =============================================================
    // --- Raport kasowy -------------------------------------------
    // =============================================================

    /// <summary>Numer aktualnego raportu kasowego - zmienia się po zamknięciu raportu.</summary>
    public long NumerRaportuKasowego()
    {
        // 0 means the stkasy table does not exist.
        if (!_baza.TabelaIstnieje("stkasy")) return 0;
        // Takes whichever row LIMIT 1 returns, with no ORDER BY, so the value is only well defined
        // when stkasy holds a single row.
        return _baza.SkalarLong("SELECT nrrap FROM stkasy LIMIT 1");
    }

    /// <summary>Wpisy raportu kasowego o podanym numerze, w kolejności wpisów.</summary>
    public DataTable RaportKasowy(long numer)
    {
        // Only rodzaj 'G' entries. The signed amount is split into income and outgo, so kwota -25
        // gives przychod 0 and rozchod 25, and kwota 0 lands in przychod as 0.
        return _baza.Zapytanie(
            "SELECT r.id, r.nrpoz, r.nr, r.data, r.cynk AS tresc, r.kod, r.dokument_id, "
          + "CASE WHEN r.kwota >= 0 THEN r.kwota ELSE 0 END AS przychod, "
          + "CASE WHEN r.kwota < 0 THEN -r.kwota ELSE 0 END AS rozchod, r.kwota, r.prac "
            + "FROM raport r WHERE r.rodzaj='G' AND r.nrrap=@numer ORDER BY r.nrpoz, r.id",
            new { numer });
    }

    /// <summary>Stan kasy przed raportem - suma wpisów z raportów o numerze niższym
    /// od podanego oraz o numerach powyżej 20000.</summary>
    public decimal StanPoprzedniKasy(long numer)
    {
        // Sums rodzaj 'G' entries of all reports numbered below the given one and of reports
        // numbered above 20000. The given report itself is excluded.
        object wynik = _baza.Skalar(
            "SELECT SUM(kwota) FROM raport WHERE rodzaj='G' AND (nrrap > 20000 OR nrrap < @numer)",
            new { numer });
        // A null scalar is read as 0.
        return wynik == null ? 0 : Convert.ToDecimal(wynik);
    }

    /// <summary>Zamknięcie raportu kasowego - zwiększa numer bieżącego raportu.</summary>
    public void ZamknijRaportKasowy()
        => _baza.Wykonaj("UPDATE stkasy SET nrrap = nrrap + 1");

    // =============================================================
    // --- Kalkulacje potraw ------------------------------------------
    //
    // Normy zużycia surowca na potrawę (zesurow):
    //   zuzjedn = zuzycie * gram / wydaj
    // =============================================================

    /// <summary>Składniki kalkulacji potraw z surowcem i potrawą, z opisem błędów kalkulacji.</summary>
    public DataTable Kalkulacje()
    {
        // LEFT JOINs keep recipe rows whose dish or raw material is missing, so those rows can be
        // reported with an error text. Rows are ordered by material and then dish.
        DataTable dt = _baza.Zapytanie(
            "SELECT zs.id, zs.ind_typ, zs.ind_mat, ss.nazwasur, ss.jm AS jm_sur, zs.zuzycie, sp.nazw_mat, sp.jm, "
          + "sp.wydaj, sp.gram, sp.grupa FROM zesurow zs LEFT JOIN slsurow ss ON ss.ind_mat = zs.ind_mat "
          + "LEFT JOIN slpotraw sp ON zs.ind_typ = sp.ind_typ ORDER BY zs.ind_mat, zs.ind_typ");
        dt.Columns.Add("blad", typeof(string));
        foreach (DataRow r in dt.Rows)
        {
            var bledy = new List<string>();
            // Missing dish is detected from nazw_mat being DBNull, i.e. an unmatched LEFT JOIN.
            bool jestPotrawa = !(r["nazw_mat"] is DBNull);
            if (!jestPotrawa) bledy.Add("brak potrawy");
            if (r["nazwasur"] is DBNull) bledy.Add("brak surowca");
            // Yield and weight are checked only when the dish exists, since without it these
            // fields are empty. Zero matters because the norm formula divides by wydaj and
            // multiplies by gram.
            if (jestPotrawa && r.Dec("wydaj") == 0) bledy.Add("wydajność 0");
            if (jestPotrawa && r.Dec("gram") == 0) bledy.Add("gramatura 0");
            // Errors are joined with ", ", for example "brak surowca, wydajność 0". The text is
            // empty when the row has no errors.
            r["blad"] = string.Join(", ", bledy);
        }
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>Normy zużycia surowca na jednostkę potrawy (zuzjedn); receptury zagnieżdżone
    /// rozwijane do dwóch poziomów.</summary>
    public DataTable NormyZuzycia()
    {
        // Schemas without zesurow.receptura get one level only. The inner JOIN drops rows without
        // a dish. Example: zuzycie 0.2, gram 1, wydaj 4 gives zuzjedn 0.05.
        if (!_baza.MaKolumne("zesurow", "receptura"))
            return _baza.Zapytanie(
                "SELECT z.ind_typ, z.ind_mat, zs.nazwasur, "
              + "z.zuzycie*p.gram/p.wydaj AS zuzjedn, zs.cenazak, zs.cenagas, zs.jm, zs.vat "
              + "FROM zesurow z JOIN slpotraw p ON z.ind_typ = p.ind_typ "
              + "LEFT JOIN slsurow zs ON z.ind_mat = zs.ind_mat");
        // z1 joins only when the ingredient row has receptura = 1, treating its ind_mat as a dish
        // with its own recipe, and z2 does the same one level lower. The deepest row found
        // supplies ind_mat, prices, jm and vat. The name gets the parent dish names appended in
        // parentheses. zuzjedn multiplies the zuzycie of each level and scales each sub-recipe
        // gram by 1 for 'szt', otherwise by 0.001. Example: 2 × 0.5 × 300 × 0.001 × 1 / 1 / 1 =
        // 0.3. A third-level recipe is not expanded further.
        return _baza.Zapytanie(
            "SELECT z.ind_typ, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_mat IS NULL, z.ind_mat, z1.ind_mat), z2.ind_mat) AS ind_mat, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_mat IS NULL, zs.nazwasur, CONCAT(z1s.nazwasur,'(',z.nazw_mat,')')), "
          + "CONCAT(z2s.nazwasur,'(',z1.nazw_mat,')','(',z.nazw_mat,')')) AS nazwasur, "
          + "IF(z2.ind_mat IS NULL, "
          + "IF(z1.ind_mat IS NULL, z.zuzycie*p.gram/p.wydaj, "
          +    "z.zuzycie*z1.zuzycie*s.gram*IF(s.jm='szt',1,0.001)*p.gram/s.wydaj/p.wydaj), "
          + "z.zuzycie*z1.zuzycie*z2.zuzycie*t.gram*IF(t.jm='szt',1,0.001)*s.gram*IF(s.jm='szt',1,0.001)*p.gram/t.wydaj/s.wydaj/p.wydaj) AS zuzjedn, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_mat IS NULL, zs.cenazak, z1s.cenazak), z2s.cenazak) AS cenazak, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_mat IS NULL, zs.cenagas, z1s.cenagas), z2s.cenagas) AS cenagas, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_typ IS NULL, zs.jm, z1s.jm), z2s.jm) AS jm, "
          + "IF(z2.ind_mat IS NULL, IF(z1.ind_typ IS NULL, zs.vat, z1s.vat), z2s.vat) AS vat "
          + "FROM zesurow z LEFT JOIN slpotraw p ON z.ind_typ = p.ind_typ "
          + "LEFT JOIN slsurow zs ON z.ind_mat = zs.ind_mat "
          + "LEFT JOIN zesurow z1 ON z.ind_mat = z1.ind_typ AND z.receptura = 1 "
          + "LEFT JOIN slpotraw s ON z1.ind_typ = s.ind_typ "
          + "LEFT JOIN slsurow z1s ON z1.ind_mat = z1s.ind_mat "
          + "LEFT JOIN zesurow z2 ON z1.ind_mat = z2.ind_typ AND z1.receptura = 1 "
          + "LEFT JOIN slpotraw t ON z2.ind_typ = t.ind_typ "
          + "LEFT JOIN slsurow z2s ON z2.ind_mat = z2s.ind_mat");
    }

    /// <summary>Porównanie cen - suma wartości zak/gast surowców w danej kalkulacji.</summary>
    public DataTable CenyZKalkulacji()
    {
        // Per dish, it sums price times zuzjedn over all norm rows, once with purchase prices and
        // once with gastronomic prices. Example: 0.05 × 20.00 + 0.1 × 3.00 = 1.30.
        Dictionary<string, (decimal zakupu, decimal gastronomiczna)> ceny = NormyZuzycia()
            .Rows.Cast<DataRow>().GroupBy(r => r.Str("ind_typ").Trim())
            .ToDictionary(g => g.Key, g => (g.Sum(r => r.Dec("cenazak") * r.Dec("zuzjedn")),
                                            g.Sum(r => r.Dec("cenagas") * r.Dec("zuzjedn"))));
        // Every dish from the price list. Dishes without norms keep the four added columns DBNull.
        DataTable dt = _baza.Zapytanie(
            "SELECT id, ind_typ, nazw_mat, jm, wydaj, gram, cenaza, cenagas FROM slpotraw ORDER BY ind_typ");
        dt.Columns.Add("wzak", typeof(decimal));
        dt.Columns.Add("wgas", typeof(decimal));
        dt.Columns.Add("roznica_zak", typeof(decimal));
        dt.Columns.Add("roznica_gas", typeof(decimal));
        foreach (DataRow r in dt.Rows)
        {
            // A dish without norms is left with DBNull wzak, which is what ZmienCenyZKalkulacji
            // uses to skip it.
            if (!ceny.TryGetValue(r.Str("ind_typ").Trim(), out var wart)) continue;
            // The purchase value is rounded to 2 places and the gastronomic value to 4. Each
            // difference is taken between the rounded value and the current price-list price.
            r["wzak"] = Math.Round(wart.zakupu, 2);
            r["wgas"] = Math.Round(wart.gastronomiczna, 4);
            r["roznica_zak"] = Math.Round(wart.zakupu, 2) - r.Dec("cenaza");
            r["roznica_gas"] = Math.Round(wart.gastronomiczna, 4) - r.Dec("cenagas");
        }
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>Zmiana ceny zakupu i/lub gastronomicznej w cennikach wg wyliczenia.
    /// Zwraca ile potraw zmieniono.</summary>
    public int ZmienCenyZKalkulacji(bool cenaGastronomiczna, bool cenaZakupu, long prac,
                                    DziennikRepo dziennik)
    {
        // Nothing is read or written when neither price is requested.
        if (!(cenaGastronomiczna || cenaZakupu)) return 0;
        int liczba = 0;
        foreach (DataRow r in CenyZKalkulacji().Rows)
        {
            // Dishes without a recipe have no computed value and are never touched.
            if (r["wzak"] is DBNull) continue;
            decimal zakupu = r.Dec("wzak"), gast = r.Dec("wgas");
            // A price is written only when it was requested and differs from the current one, so
            // unchanged dishes produce no update and no log entry.
            bool popCenaZak = cenaZakupu && zakupu != r.Dec("cenaza");
            bool popCenaGas = cenaGastronomiczna && gast != r.Dec("cenagas");
            if (!(popCenaZak || popCenaGas)) continue;
            var sets = new Dictionary<string, object>();
            if (popCenaZak) sets["cenaza"] = zakupu;
            if (popCenaGas) sets["cenagas"] = gast;
            // Updates only the changed columns of this slpotraw row by id.
            _baza.Aktualizuj("slpotraw", r.Long("id"), sets);
            // The old prices come from the table read before any update, so the entry lists old
            // and new gastronomic, then old and new purchase price. "0.00" formatting follows the
            // current culture's decimal separator.
            dziennik.Zapisz(prac, 100500, 0, "Aut. zmiana cen (c.g.s./c.g.n./c.z.s./c.z.n.):"
                          + r.Str("ind_typ").Trim() + "-" + r.Dec("cenagas").ToString("0.00") + ","
                          + gast.ToString("0.00") + "," + r.Dec("cenaza").ToString("0.00") + ","
                          + zakupu.ToString("0.00"));
            // One per dish, even when both prices changed.
            liczba++;
        }
        return liczba;
    }

    // =============================================================
    // --- Obrót gospodarczy ---------------------------------------
    // =============================================================

    /// <summary>Pozycje obrotu gospodarczego - stan początkowy, zakupy, zużycie, stan końcowy i różnica.</summary>
    public DataTable RaportObrotu(ParametryRaportu p)
    {
        // Stock value at a moment. It copies the parameters so p is not changed, sets the end date
        // and disables TylkoNiezerowe, then sums stan × cenagas rounded to 2 places per material.
        // The value is therefore at gastronomic prices.
        decimal Stan(DateTime na)
        {
            ParametryRaportu k = p.Kopia();
            k.Do = na;
            k.TylkoNiezerowe = false;
            return StanySurowcow(k).Rows.Cast<DataRow>().Sum(r => Math.Round(r.Dec("stan") * r.Dec("cenagas"), 2));
        }

        // One second before Od, so that movements at Od itself fall into the period and not into
        // the opening stock.
        decimal poczatek = Stan(p.Od.AddSeconds(-1));
        decimal koniec = Stan(p.Do);
        // Consumption in the period, valued at gastronomic prices.
        decimal zuzycie = ZuzycieSurowcow(p).Rows.Cast<DataRow>().Sum(r => r.Dec("wartosc_gas"));
        var zakupy = new List<(string nazwa, decimal wartosc)>();
        // Purchases are reported only when both purchase tables exist. Otherwise the purchase
        // total is 0.
        if (_baza.TabelaIstnieje("obrpz") && _baza.TabelaIstnieje("dokupz"))
        {
            WarunekSql zap = new();
            zap.Dodaj("z.data BETWEEN " + zap.Param(p.Od, "p") + " AND " + zap.Param(p.Do, "p"));
            // Each character of Filie is taken as one branch code, with duplicates removed.
            if (_baza.MaKolumne("dokupz", "filia") && p.Filie.Trim().Length > 0)
                zap.W("z.filia", p.Filie.Trim().Select(c => c.ToString()).Distinct());
            zap.Magazyny(p.Magazyny, "o.magazyn");
            // Purchase value per magazine and per first two characters of the purchase document
            // number, using o.cena1.
            foreach (DataRow r in _baza.Zapytanie(
                "SELECT o.magazyn, LEFT(z.sdow,2) AS typ, SUM(o.ilosc*o.cena1) AS wartosc "
              + "FROM obrpz o JOIN dokupz z ON z.id=o.idd WHERE " + zap.Sql + " GROUP BY o.magazyn, LEFT(z.sdow,2) ORDER BY o.magazyn, typ",
                zap.Parametry).Rows)
                zakupy.Add(("   zakupy " + r.Str("magazyn").Trim() + " / " + r.Str("typ").Trim(),
                            Math.Round(r.Dec("wartosc"), 2)));
        }

        DataTable dt = new();
        dt.Columns.Add("lp", typeof(int));
        dt.Columns.Add("pozycja", typeof(string));
        dt.Columns.Add("wartosc", typeof(decimal));
        int lp = 0;
        // Appends a row with a 1-based running number.
        void Dodaj(string nazwa, decimal wartosc) => dt.Rows.Add(++lp, nazwa, wartosc);
        decimal sumaZakupu = zakupy.Sum(z => z.wartosc);
        Dodaj("Stan początkowy", poczatek);
        Dodaj("Zakupy", sumaZakupu);
        // Detail rows follow the "Zakupy" total and are indented with three spaces.
        foreach (var z in zakupy) Dodaj(z.nazwa, z.wartosc);
        Dodaj("Zużycie surowca (sprzedaż)", Math.Round(zuzycie, 2));
        Dodaj("Stan końcowy", koniec);
        // Example: 1000 + 500 - 300 - 1150 = 50. A non-zero result shows that the stock counts and
        // the movements do not agree. Consumption enters rounded to 2 places, as in its own row.
        Dodaj("Różnica podliczeń (pocz. + zakupy − zużycie − końc.)",
              poczatek + sumaZakupu - Math.Round(zuzycie, 2) - koniec);
        return dt;
    }

    // =============================================================
    // --- Kartoteka surowca --------------------------------------------
    // =============================================================

    /// <summary>Przyjęcie i wydanie surowca z dokumentów zakupu i sprzedaży.</summary>
    public DataTable KartotekaSurowca(string indMat, string filie = "", string magazyny = "")
    {
        DateTime bilansOtwarcia = _parametry.DataBilansuOtwarcia();
        var dt = new DataTable();
        // The columns are defined before the empty-index check so that even an empty result has
        // the full shape.
        foreach (var kol in new[] { ("data", typeof(DateTime)), ("dokument", typeof(string)),
                                     ("potrawa", typeof(string)), ("zestaw", typeof(string)),
                                     ("magazyn", typeof(string)), ("ilosc_potraw", typeof(decimal)),
                                     ("przych", typeof(decimal)), ("rozch", typeof(decimal)),
                                     ("stan", typeof(decimal)), ("cena", typeof(decimal)) })
            dt.Columns.Add(kol.Item1, kol.Item2);
        // A null or blank material index returns the empty table without querying.
        indMat = (indMat ?? "").Trim();
        if (indMat.Length == 0) return dt;

        WarunekSql zap = new();
        // Only documents strictly after the opening-balance date.
        zap.Dodaj("d.data > " + zap.Param(bilansOtwarcia, "p"));
        if (_baza.MaKolumne("dokument", "filia") && filie.Trim().Length > 0)
            zap.W("d.filia", filie.Trim().Select(c => c.ToString()).Distinct());
        zap.Magazyny(magazyny, "o.magazyn");
        // The same condition text and this parameter appear in both halves of the UNION ALL, so
        // both halves use the one parameter list. The first half covers dishes sold directly. The
        // second covers dishes inside sets, with quantity o.ilosc × s.ilosc. Consumption is
        // quantity × zuzycie / wydaj × gram, for example 4 × 0.5 / 2 × 1 = 1.0. Recipes are taken
        // one level deep, and zero-yield dishes are skipped.
        string sur = zap.Param(indMat, "p");
        // pozycje potrawy + pozycje zestawu rozkładane na składniki z receptury
        foreach (DataRow r in _baza.Zapytanie(
            "SELECT d.data, d.sdow, o.ind_typ, '' AS zestaw, o.magazyn, o.ilosc, "
          + "o.ilosc*z.zuzycie/p.wydaj*p.gram AS zs "
          + "FROM obroty o JOIN dokument d ON d.id=o.idd JOIN zesurow z ON z.ind_typ=o.ind_typ "
          + "JOIN slpotraw p ON p.ind_typ=z.ind_typ WHERE " + zap.Sql + " AND z.ind_mat=" + sur + " AND p.wydaj<>0 "
          + "UNION ALL "
          + "SELECT d.data, d.sdow, p.ind_typ, o.ind_typ AS zestaw, o.magazyn, o.ilosc*s.ilosc, "
          + "o.ilosc*s.ilosc*z.zuzycie/p.wydaj*p.gram FROM obroty o JOIN dokument d ON d.id=o.idd "
          + "JOIN slzestaw s ON s.ind_typ=o.ind_typ JOIN slpotraw p ON p.ind_typ=s.ind_typ1 "
          + "JOIN zesurow z ON z.ind_typ=p.ind_typ WHERE " + zap.Sql + " AND z.ind_mat=" + sur + " AND p.wydaj<>0",
            zap.Parametry).Rows)
            dt.Rows.Add(r["data"], r.Str("sdow").Trim(), r.Str("ind_typ").Trim(), r.Str("zestaw").Trim(),
                        r.Str("magazyn").Trim(), r.Dec("ilosc"), 0m, Math.Round(r.Dec("zs"), 4), 0m, 0m);
        // Purchases add receipt rows. In obrpz the raw-material index is held in ind_typ, and the
        // row carries the purchase price.
        if (_baza.TabelaIstnieje("obrpz") && _baza.TabelaIstnieje("dokupz"))
        {
            WarunekSql z2 = new();
            z2.Dodaj("z.data > " + z2.Param(bilansOtwarcia, "p"));
            if (_baza.MaKolumne("dokupz", "filia") && filie.Trim().Length > 0)
                z2.W("z.filia", filie.Trim().Select(c => c.ToString()).Distinct());
            z2.Magazyny(magazyny, "o.magazyn");
            foreach (DataRow r in _baza.Zapytanie(
                "SELECT z.data, z.sdow, o.magazyn, o.ilosc, o.cena FROM obrpz o JOIN dokupz z ON z.id=o.idd "
              + "WHERE " + z2.Sql + " AND o.ind_typ=" + z2.Param(indMat, "p"),
                z2.Parametry).Rows)
                dt.Rows.Add(r["data"], r.Str("sdow").Trim(), "", "", r.Str("magazyn").Trim(),
                            0m, r.Dec("ilosc"), 0m, 0m, r.Dec("cena"));
        }

        // Clone copies only the schema. Rows are imported below in sorted order.
        DataTable wynik = dt.Clone();
        decimal stan = 0;
        // Sorted by date with receipts before issues on the same date, since issue rows have
        // przych 0. A missing date sorts first. OrderBy is stable, so other ties keep insertion
        // order.
        foreach (DataRow r in dt.Rows.Cast<DataRow>().OrderBy(r => r["data"] as DateTime? ?? DateTime.MinValue)
                                  .ThenByDescending(r => r.Dec("przych")))
        {
            // Running balance. Example: a receipt of 10 then an issue of 2.5 give stan 10 and then
            // 7.5.
            stan += r.Dec("przych") - r.Dec("rozch");
            r["stan"] = Math.Round(stan, 4);
            wynik.ImportRow(r);
        }
        return wynik;
    }

    // =============================================================
    // --- Sprzedaż w cenie zakupu ----------------------------------
    //
    // Powiązanie pozycji sprzedaży z partiami z dostaw - surowiec
    // zdejmowany z dostaw w kolejności ich przyjęcia, zestaw przeliczany
    // na składniki.
    // =============================================================

    /// <summary>Powiązuje pozycje sprzedaży z partiami dostaw.</summary>
    public DataTable SprzedazWCenieZakupu(ParametryRaportu p)
    {
        // Sales and deliveries are both read from the opening-balance date, so earlier sales use
        // up deliveries before the reported period is reached.
        DateTime bilansOtwarcia = _parametry.DataBilansuOtwarcia();
        var dt = new DataTable();
        foreach (var kol in new[] { ("idp", typeof(long)), ("data", typeof(DateTime)), ("dokument", typeof(string)),
                                     ("ind_typ", typeof(string)), ("usluga", typeof(string)),
                                     ("ilosc_potraw", typeof(decimal)), ("wartosc_sprzedazy", typeof(decimal)),
                                     ("ind_mat", typeof(string)), ("nazwasur", typeof(string)),
                                     ("ilosc", typeof(decimal)), ("dostawa", typeof(string)),
                                     ("cena_zakupu", typeof(decimal)), ("wartosc_zakupu", typeof(decimal)) })
            dt.Columns.Add(kol.Item1, kol.Item2);

        WarunekSql zap = new();
        // The lower bound is the opening balance, not p.Od. Rows before p.Od are dropped later,
        // after they have consumed deliveries.
        zap.Dodaj("d.data BETWEEN " + zap.Param(bilansOtwarcia, "p") + " AND " + zap.Param(p.Do, "p"));
        if (_baza.MaKolumne("dokument", "filia") && p.Filie.Trim().Length > 0)
            zap.W("d.filia", p.Filie.Trim().Select(c => c.ToString()).Distinct());
        zap.Magazyny(p.Magazyny, "o.magazyn");
        // Only items attached to a document (idd > 0). The order by date and item id is the order
        // in which deliveries are consumed.
        DataTable sprzedaz = _baza.Zapytanie(
            "SELECT o.id AS idp, d.data, d.sdow, o.ind_typ, o.ilosc, o.cena, o.usluga, p.zestaw "
          + "FROM obroty o JOIN dokument d ON d.id=o.idd JOIN slpotraw p ON p.ind_typ=o.ind_typ "
          + "WHERE o.idd>0 AND " + zap.Sql + " ORDER BY d.data, o.id", zap.Parametry);

        // Set composition by set code: component code and quantity per set. The dictionary is
        // empty without slzestaw.
        var skladyZestawu = _baza.TabelaIstnieje("slzestaw")
            ? _baza.Zapytanie("SELECT ind_typ, ind_typ1, ilosc FROM slzestaw").Rows.Cast<DataRow>()
                .GroupBy(r => r.Str("ind_typ").Trim()).ToDictionary(g => g.Key, g => g.Select(r => (skl: r.Str("ind_typ1").Trim(), il: r.Dec("ilosc"))).ToList())
            : new Dictionary<string, List<(string skl, decimal il)>>();
        // One-level norms per dish. SUM merges repeated rows of the same material, and zero-yield
        // dishes are excluded.
        Dictionary<string, List<(string mat, decimal zuzjedn)>> normy = _baza.Zapytanie(
            "SELECT z.ind_typ, z.ind_mat, SUM(z.zuzycie/p.wydaj*p.gram) AS zuzjedn "
          + "FROM zesurow z JOIN slpotraw p ON p.ind_typ=z.ind_typ WHERE p.wydaj<>0 GROUP BY z.ind_typ, z.ind_mat")
            .Rows.Cast<DataRow>().GroupBy(r => r.Str("ind_typ").Trim())
            .ToDictionary(g => g.Key, g => g.Select(r => (r.Str("ind_mat").Trim(), r.Dec("zuzjedn"))).ToList());
        // Name of the first row per trimmed code, so duplicate codes do not throw.
        Dictionary<string, string> nazwySurow = _baza.Zapytanie(
            "SELECT ind_mat, nazwasur FROM slsurow").Rows.Cast<DataRow>().GroupBy(r => r.Str("ind_mat").Trim())
            .ToDictionary(g => g.Key, g => g.First().Str("nazwasur").Trim());

        // kolejne dostawy na indeks surowca: sdow, cena zakupu, ilość pozostała
        var dostawy = new Dictionary<string, List<(string sdow, decimal cena, decimal pozostalo)>>();
        // Deliveries per material, ordered by date and item id. Each entry keeps its number, price
        // and remaining quantity, and the remainder is reduced as sales consume it.
        if (_baza.TabelaIstnieje("obrpz") && _baza.TabelaIstnieje("dokupz"))
        {
            WarunekSql zd = new();
            zd.Dodaj("z.data BETWEEN " + zd.Param(bilansOtwarcia, "p") + " AND " + zd.Param(p.Do, "p"));
            zd.Magazyny(p.Magazyny, "o.magazyn");
            foreach (DataRow r in _baza.Zapytanie(
                "SELECT o.ind_typ, z.sdow, o.cena, o.ilosc FROM obrpz o JOIN dokupz z ON z.id=o.idd "
              + "WHERE " + zd.Sql + " ORDER BY z.data, o.id", zd.Parametry).Rows)
            {
                string mat = r.Str("ind_typ").Trim();
                if (!dostawy.TryGetValue(mat, out var kolejka)) dostawy[mat] = kolejka = new();
                kolejka.Add((r.Str("sdow").Trim(), r.Dec("cena"), r.Dec("ilosc")));
            }
        }

        foreach (DataRow r in sprzedaz.Rows)
        {
            DateTime data = r["data"] as DateTime? ?? DateTime.MinValue;
            string indPozycji = r.Str("ind_typ").Trim();
            // A row counts as a set when zestaw is "T", ignoring case and spaces, and a
            // composition exists. Example: a set with 2 of component X sold 3 times gives X 6.
            // Anything else is treated as itself.
            var skladniki = r.Str("zestaw").Trim().ToUpperInvariant() == "T" && skladyZestawu.TryGetValue(indPozycji, out var skl)
                ? skl.Select(z => (mat: z.skl, il: z.il * r.Dec("ilosc"))).ToList()
                : new List<(string mat, decimal il)> { (indPozycji, r.Dec("ilosc")) };
            foreach (var (matPozycji, iloscPozycji) in skladniki)
            {
                // Components without a recipe produce no rows.
                if (!normy.TryGetValue(matPozycji, out var surowce)) continue;
                foreach (var (matSurowca, zuzjedn) in surowce)
                {
                    decimal zapotrzebowanie = iloscPozycji * zuzjedn;
                    // Zero demand and blank material codes are skipped before touching the queue.
                    if (zapotrzebowanie == 0 || matSurowca.Length == 0) continue;
                    var przychody = new List<(string sdow, decimal cena, decimal il)>();
                    // First-in first-out: takes from the earliest deliveries with stock left.
                    // Tuples are values, so the reduced remainder is written back into the list.
                    // Example: demand 5 with remainders [3, 4] takes 3 and 2, leaving [0, 2].
                    if (dostawy.TryGetValue(matSurowca, out var kolejka))
                        for (int i = 0; i < kolejka.Count && zapotrzebowanie > 0; i++)
                        {
                            if (kolejka[i].pozostalo <= 0) continue;
                            decimal pobrano = Math.Min(zapotrzebowanie, kolejka[i].pozostalo);
                            kolejka[i] = (kolejka[i].sdow, kolejka[i].cena, kolejka[i].pozostalo - pobrano);
                            przychody.Add((kolejka[i].sdow, kolejka[i].cena, pobrano));
                            zapotrzebowanie -= pobrano;
                        }
                    // Demand left over is charged at the last delivery's number and price, or as
                    // "brak dostawy" at price 0 when there is no delivery. It is not subtracted
                    // from any delivery.
                    if (zapotrzebowanie > 0) // pobranie spoza dostaw w zakresie
                    {
                        var ostatnia = kolejka != null && kolejka.Count > 0 ? kolejka[^1] : default;
                        przychody.Add((ostatnia.sdow ?? "brak dostawy", ostatnia.cena, zapotrzebowanie));
                    }
                    // The check comes after the queue update, so pre-period sales still use up
                    // stock.
                    if (data < p.Od) continue; // sprzedaż sprzed okresu zdejmuje dostawy, ale nie trafia do raportu
                    // One row per delivery slice. The sale quantity and value are repeated on
                    // every slice and material row, so summing wartosc_sprzedazy over rows counts
                    // one sale several times.
                    foreach (var (nr, cena, il) in przychody)
                        dt.Rows.Add(r.Long("idp"), data, r.Str("sdow").Trim(), indPozycji,
                                    r.Str("usluga").Trim(),
                                    r.Dec("ilosc"), Math.Round(r.Dec("ilosc") * r.Dec("cena"), 2),
                                    matSurowca, nazwySurow.GetValueOrDefault(matSurowca, ""),
                                    Math.Round(il, 4), nr, cena, Math.Round(il * cena, 2));
                }
            }
        }
        return dt;
    }

    // =============================================================
    // --- Zużycie surowca --------------------------------------------
    //
    // Surowce zużyte w sprzedaży w cenie zakupu i w cenie gastronomicznej.
    // =============================================================

    /// <summary>Ilości sprzedanych potraw w okresie, zestawy rozłożone na składniki.</summary>
    public Dictionary<string, decimal> SprzedanePotrawy(ParametryRaportu p)
    {
        // The forms flag is on only when document kinds were chosen, and the kinds flag is off.
        // Only the magazine filter is added.
        WarunekSql zap = WarunekSql.Dokumenty(_baza, p,
                                              formy: p.RodzajeDokumentow.Count > 0, rodzaje: false)
            .Magazyny(p.Magazyny, "o.magazyn");
        // Total quantity per dish. MAX(zestaw) gives a single set flag per dish.
        DataTable potrawy = _baza.Zapytanie(
            "SELECT o.ind_typ, SUM(o.ilosc) AS ilosc, MAX(p.zestaw) AS zestaw "
          + "FROM dokument d JOIN obroty o ON o.idd = d.id JOIN slpotraw p ON p.ind_typ = o.ind_typ "
          + "WHERE o.idd > 0 AND " + zap.Sql + " GROUP BY o.ind_typ", zap.Parametry);
        var skladyZestawu = _baza.TabelaIstnieje("slzestaw")
            ? _baza.Zapytanie("SELECT ind_typ, ind_typ1, ilosc FROM slzestaw").Rows.Cast<DataRow>()
                .GroupBy(r => r.Str("ind_typ").Trim())
                .ToDictionary(g => g.Key, g => g.Select(r => (skl: r.Str("ind_typ1").Trim(), il: r.Dec("ilosc"))).ToList())
            : new Dictionary<string, List<(string skl, decimal il)>>();
        var wynik = new Dictionary<string, decimal>();
        // Accumulates, so a dish sold both directly and inside sets gets one summed quantity.
        void Dodaj(string typ, decimal il) => wynik[typ] = wynik.GetValueOrDefault(typ) + il;
        foreach (DataRow r in potrawy.Rows)
        {
            string typ = r.Str("ind_typ").Trim();
            decimal il = r.Dec("ilosc");
            // Example: a set holding 2 of X sold 3 times adds 6 to X. A set without a composition
            // is counted as itself.
            if (r.Str("zestaw").Trim().ToUpperInvariant() == "T" && skladyZestawu.TryGetValue(typ, out var skl))
                foreach (var z in skl) Dodaj(z.skl, z.il * il);
            else Dodaj(typ, il);
        }
        return wynik;
    }

    /// <summary>Rozchód surowców na sprzedanych potrawach w okresie wraz z wartością
    /// w cenie zakupu i gastronomicznej.</summary>
    public DataTable ZuzycieSurowcow(ParametryRaportu p)
    {
        Dictionary<string, decimal> sprzedaz = SprzedanePotrawy(p);
        // Norms include the two-level recipe expansion when the schema has receptura.
        DataTable normy = NormyZuzycia();
        var dt = new DataTable();
        dt.Columns.Add("ind_mat", typeof(string));
        dt.Columns.Add("nazwasur", typeof(string));
        dt.Columns.Add("jm", typeof(string));
        dt.Columns.Add("vat", typeof(string));
        dt.Columns.Add("cenazak", typeof(decimal));
        dt.Columns.Add("cenagas", typeof(decimal));
        dt.Columns.Add("rozch", typeof(decimal));
        dt.Columns.Add("wartosc_zak", typeof(decimal));
        dt.Columns.Add("wartosc_gas", typeof(decimal));
        // One output row per trimmed material code. The first norm row for a material sets its
        // name, unit, VAT and prices.
        var wiersze = new Dictionary<string, DataRow>();
        foreach (DataRow r in normy.Rows)
        {
            string typ = r.Str("ind_typ").Trim();
            // Dishes not sold in the period add nothing.
            if (!sprzedaz.TryGetValue(typ, out decimal ilosc)) continue;
            string mat = r.Str("ind_mat").Trim();
            if (mat.Length == 0) continue;
            if (!wiersze.TryGetValue(mat, out DataRow wiersz))
            {
                wiersz = dt.NewRow();
                wiersz["ind_mat"] = mat;
                wiersz["nazwasur"] = r.Str("nazwasur");
                wiersz["jm"] = r.Str("jm");
                wiersz["vat"] = r.Str("vat");
                wiersz["cenazak"] = r.Dec("cenazak");
                wiersz["cenagas"] = r.Dec("cenagas");
                wiersz["rozch"] = 0m;
                dt.Rows.Add(wiersz);
                wiersze[mat] = wiersz;
            }
            // Example: 10 portions × zuzjedn 0.05 add 0.5 to rozch.
            wiersz["rozch"] = wiersz.Dec("rozch") + ilosc * r.Dec("zuzjedn");
        }
        foreach (DataRow r in dt.Rows)
        {
            // rozch is rounded to 4 places first, and both values are computed from the rounded
            // figure.
            r["rozch"] = Math.Round(r.Dec("rozch"), 4);
            r["wartosc_zak"] = Math.Round(r.Dec("rozch") * r.Dec("cenazak"), 2);
            r["wartosc_gas"] = Math.Round(r.Dec("rozch") * r.Dec("cenagas"), 2);
        }
        dt.AcceptChanges();
        return dt;
    }

    // =============================================================
    // --- Stan surowca ------------------------------------------
    // =============================================================

    /// <summary>Stan surowców na dzień końcowy - przyjęcia z dokumentów zakupu od bilansu
    /// otwarcia minus zużycie w sprzedaży.</summary>
    public DataTable StanySurowcow(ParametryRaportu p)
    {
        DateTime bilansOtwarcia = _parametry.DataBilansuOtwarcia();
        // Works on a copy so the caller's Od is unchanged. Consumption is counted from the opening
        // balance up to p.Do.
        ParametryRaportu kopia = p.Kopia();
        kopia.Od = bilansOtwarcia;
        Dictionary<string, decimal> zuzycie = ZuzycieSurowcow(kopia).Rows.Cast<DataRow>()
            .ToDictionary(r => r.Str("ind_mat").Trim(), r => r.Dec("rozch"));
        // Missing minstan or maxstan columns are read as 0.
        string S(string kol) => _baza.MaKolumne("slsurow", kol) ? kol : "0 AS " + kol;
        var przyjecia = new Dictionary<string, decimal>();
        if (_baza.TabelaIstnieje("obrpz") && _baza.TabelaIstnieje("dokupz"))
        {
            WarunekSql w = new();
            w.Dodaj("z.data BETWEEN " + w.Param(bilansOtwarcia, "p") + " AND " + w.Param(p.Do, "p"));
            if (_baza.MaKolumne("dokupz", "filia") && p.Filie.Trim().Length > 0)
                w.W("z.filia", p.Filie.Trim().Select(c => c.ToString()).Distinct());
            w.Magazyny(p.Magazyny, "o.magazyn");
            // Total received quantity per material, from the opening balance to p.Do.
            foreach (DataRow r in _baza.Zapytanie(
                "SELECT o.ind_typ AS ind_mat, SUM(o.ilosc) AS przych FROM obrpz o JOIN dokupz z ON z.id = o.idd "
              + "WHERE " + w.Sql + " GROUP BY o.ind_typ", w.Parametry).Rows)
                przyjecia[r.Str("ind_mat").Trim()] = r.Dec("przych");
        }
        DataTable dt = _baza.Zapytanie(
            "SELECT id, ind_mat, nazwasur, jm, grupa, vat, cenazak, cenagas, "
          + S("minstan") + ", " + S("maxstan") + " FROM slsurow ORDER BY ind_mat");
        dt.Columns.Add("przych", typeof(decimal));
        dt.Columns.Add("rozch", typeof(decimal));
        dt.Columns.Add("stan", typeof(decimal));
        dt.Columns.Add("wartosc_zak", typeof(decimal));
        dt.Columns.Add("ponizej_min", typeof(int));
        foreach (DataRow r in dt.Rows)
        {
            string mat = r.Str("ind_mat").Trim();
            // A material with no receipts or no consumption gets 0 for that side.
            decimal przych = przyjecia.GetValueOrDefault(mat);
            decimal rozch = Math.Round(zuzycie.GetValueOrDefault(mat), 4);
            r["przych"] = przych;
            r["rozch"] = rozch;
            r["stan"] = przych - rozch;
            r["wartosc_zak"] = Math.Round((przych - rozch) * r.Dec("cenazak"), 2);
            // Flagged only when a positive minimum is set. Example: minstan 5 with stan 3 gives 1.
            r["ponizej_min"] = r.Dec("minstan") > 0 && przych - rozch < r.Dec("minstan") ? 1 : 0;
        }
        // ToList takes a snapshot so rows can be removed while iterating.
        if (p.TylkoNiezerowe)
            foreach (DataRow r in dt.Rows.Cast<DataRow>().Where(r => r.Dec("stan") == 0).ToList())
                dt.Rows.Remove(r);
        dt.AcceptChanges();
        return dt;
    }

    // =============================================================
    // --- Zamówienia ----------------------------------------------
    // =============================================================

    /// <summary>Bieżące zamówienia stolikowe wraz z sumowaną wartością.</summary>
    public DataTable ZamowieniaOtwarte() => Zamowienia("zamowie", "zamowie1", null);

    /// <summary>Zamówienia przeniesione do archiwum za okres.</summary>
    public DataTable ZamowieniaArchiwalne(ParametryRaportu p) => Zamowienia("zamarch", "zamarch1", p);

    /// <summary>
    /// Open and archived orders share one query. tabela holds the order headers and pozycje holds
    /// their items, linked by idz. p is null for open orders.
    /// </summary>
    private DataTable Zamowienia(string tabela, string pozycje, ParametryRaportu p)
    {
        // A missing optional column is returned as its default under the same alias, so the result
        // shape stays fixed.
        string Z(string kol, string alias, string brak)
            => _baza.MaKolumne(tabela, kol) ? "z." + kol + " AS " + alias : brak + " AS " + alias;
        // An absent order table gives a column-less empty table.
        if (!_baza.TabelaIstnieje(tabela)) return new DataTable();
        // With p null the filter argument is null too.
        WarunekSql zap = new WarunekSql().Filtr(p?.WarunekFiltra);
        // Date and waiter filters apply only to archived orders. Open orders are all returned.
        if (p != null)
        {
            zap.Dodaj("z.data BETWEEN " + zap.Param(p.Od, "p") + " AND " + zap.Param(p.Do, "p"));
            if (!p.CaliPracownicy) zap.Dodaj("z.kelner BETWEEN " + zap.Param(p.PracownikOd, "p") + " AND " + zap.Param(p.PracownikDo, "p"));
        }
        // Item count and value come from correlated subqueries per order. An order with no items
        // gets COUNT 0 and a NULL sum.
        DataTable dt = _baza.Zapytanie(
            "SELECT z.id, z.numer, z.stolik, z.data, z.datao, z.kelner, "
          + "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS kelner_nazwa, "
          + Z("osob", "osob", "0") + ", z.rodzaj, z.opis, " + Z("formapl", "formapl", "''")
          + ", " + Z("rola", "rola", "''") + ", " + Z("datareal", "datareal", "NULL") + ", "
          + "(SELECT COUNT(*) FROM " + pozycje + " x WHERE x.idz = z.id) AS pozycji, "
          + "(SELECT ROUND(SUM(x.ilosc * x.cena), 2) FROM " + pozycje + " x WHERE x.idz = z.id) AS wartosc "
          + "FROM " + tabela + " z LEFT JOIN alsah a ON a.id = z.kelner WHERE " + zap.Sql + " "
          + $"ORDER BY z.stolik, z.data LIMIT {LimitWierszy}", zap.Parametry);
        // The NULL sum of an order without items becomes 0.
        foreach (DataRow r in dt.Rows)
            if (r["wartosc"] is DBNull) r["wartosc"] = 0m;
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>Pozycje zamówienia otwartego / archiwalnego.</summary>
    public DataTable PozycjeZamowienia(long idZamowienia, bool archiwum = false)
    {
        // Chooses the archive or open items table.
        string t = archiwum ? "zamarch1" : "zamowie1";
        // The column keeps its own name whether it is real or a default, so callers see the same
        // columns either way.
        string Ksztalt(string kol, string brak = "''")
            => _baza.MaKolumne(t, kol) ? "x." + kol : brak + " AS " + kol;
        // A missing table gives a column-less empty table.
        if (!_baza.TabelaIstnieje(t)) return new DataTable();
        return _baza.Zapytanie(
            "SELECT x.id, x.poz, x.ind_typ, x.usluga, x.ilosc, x.cena, ROUND(x.ilosc * x.cena, 2) AS wartosc, "
          + "x.upust, x.magazyn, x.godz, x.opsi, x.wydruk, " + Ksztalt("stan", "''") + ", " + Ksztalt("datagotowe", "NULL")
          + " FROM " + t + " x WHERE x.idz = @id ORDER BY x.poz, x.id", new { id = idZamowienia });
    }
}
