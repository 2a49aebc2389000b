/*
 * Issues advance invoices and their corrections, and builds, lists, re-addresses, deletes and
 * prints collective invoices that bind already issued documents through dokument.idf. Advance
 * items are read from the slpotraw dictionary, and missing ones are inserted on first read, so
 * PozycjeZaliczek also writes. A collective invoice is first projected from the selected documents
 * and checked for existing binding. It is then inserted into faktury and linked in one
 * transaction; deletion unlinks the documents before removing the row. The printout rebuilds text
 * lines from faktury, the linked documents, their obroty rows, per-rate gross sums and raport
 * payments.
 */
using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Faktury zaliczkowe (i ich korekty), faktury zbiorcze, wydruk faktury zbiorczej.
///
/// Faktura zbiorcza: tabela `faktury` i kolumna dokument.idf. Zaznacza się kilka już wystawionych
/// (jeszcze nie włączonych do żadnej faktury zbiorczej) dokumentów i łączy je w jedną fakturę
/// zbiorczą na odbiorcę; kwoty liczone są z dołączonych dokumentów.
/// </summary>
public sealed class FakturyRepo
{
    /// <summary>
    /// Fixed order of advance indexes and their VAT symbols. PozycjeZaliczek returns items in this
    /// order, and the symbol becomes the vat code of any dictionary row it has to insert.
    /// </summary>
    public static readonly (string indeks, char vat)[] IndeksyZaliczek =
    [
        ("ZALICA", 'A'), ("ZALICB", 'B'), ("ZALICC", 'C'), ("ZALIC0", '0'), ("ZALICZ", 'Z'),
    ];

    /// <summary>
    /// Shared collaborators: _par supplies VAT rates and payment forms, and _roz issues documents,
    /// resolves document kinds and hands out numbers.
    /// </summary>
    private readonly Baza _bd;
    private readonly ParametryRepo _par;
    private readonly RozliczenieRepo _roz;

    public FakturyRepo(Baza baza, ParametryRepo parametry, RozliczenieRepo rozliczenie)
    {
        _bd = baza;
        _par = parametry;
        _roz = rozliczenie;
    }

    /// <summary>Pozycje-zaliczki (ZALICA…ZALICZ w slpotraw; brakujące – zakłada najprostsze).</summary>
    public List<PozycjaZaliczki> PozycjeZaliczek()
    {
        var stawki = _par.StawkiVat();
        // Grouping by the trimmed upper-case index keeps only the first row per key, so duplicate
        // or differently padded entries collapse. Extra ZALIC* indexes outside IndeksyZaliczek are
        // loaded but never used.
        var slownik = _bd.Zapytanie(
                $"SELECT ind_typ, nazw_mat, vat FROM slpotraw WHERE ind_typ LIKE 'ZALIC%'")
            .Rows.Cast<DataRow>()
            .GroupBy(r => r.Str("ind_typ").Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        var wynik = new List<PozycjaZaliczki>();
        foreach (var (indeks, stawka) in IndeksyZaliczek)
        {
            if (slownik.TryGetValue(indeks, out var r))
                wynik.Add(new PozycjaZaliczki(indeks, r.Str("nazw_mat").Trim(), r.Str("vat").Trim().ToUpperInvariant()));
            else
            {
                // Brak w słowniku – zakładamy najprostsze dane.
                var nazwa = stawka == 'Z' ? "Zaliczka ZW" : $"Zaliczka {stawki.Stawka(stawka.ToString()):0}%";
                // The inserted row makes the next call find the index in the dictionary. The rate
                // is formatted without decimals, so if Stawka returns 8 for 'B', the name is
                // "Zaliczka 8%".
                _bd.Wstaw("slpotraw", new Dictionary<string, object?>
                {
                    ["ind_typ"] = indeks, ["nazw_mat"] = nazwa, ["sww"] = "", ["jm"] = "Szt",
                    ["vat"] = stawka.ToString(), ["magazyn"] = "K", ["zaz"] = "N",
                });
                wynik.Add(new PozycjaZaliczki(indeks, nazwa, stawka.ToString()));
            }
        }
        return wynik;
    }

    /// <summary>Rodzaj dokumentu faktury zaliczkowej ('FZ') lub jej korekty ('FK') dla filii –
    /// pierwsza definicja w dokseth; brak – null.</summary>
    public RodzajSprzedazy? RodzajZaliczki(string filia, bool korekta)
    {
        var symbol = korekta ? "FK" : "FZ";
        var id = _bd.SkalarLong(
            "SELECT id FROM dokseth WHERE symbol=@s AND filia=@f ORDER BY id LIMIT 1",
            new { s = symbol, f = filia });
        return id == 0 ? null : _roz.Rodzaj(id);
    }

    /// <summary>Wystawia fakturę zaliczkową (lub jej korektę) z kwot wpisanych na pozycjach-zaliczkach.</summary>
    public WynikRachunku WystawZaliczke(DaneZaliczki d)
    {
        // Only zero amounts are dropped; negative amounts pass through to the document lines.
        var pozycje = d.Kwoty.Where(x => x.Value != 0).ToList();
        if (pozycje.Count == 0)
            throw new InvalidOperationException("Nie wybrano pozycji dokumentu – wpisz kwotę zaliczki.");
        if (d.KodKlienta == 0)
            throw new InvalidOperationException("Nie wybrano klienta.");

        // Resolved before building lines, so a missing FZ/FK definition fails before any
        // dictionary insert done by PozycjeZaliczek.
        var rodzaj = RodzajZaliczki(d.Filia, d.Korekta)
            ?? throw new InvalidOperationException(
                $"Brak dokumentu {(d.Korekta ? "FK" : "FZ")} w spisie dokumentów (parametry dokumentów, procedura 705) – dodaj.");

        // PozycjeZaliczek runs first because it may insert missing rows, and the id query below
        // must see them. pozDef throws KeyNotFoundException for any key in Kwoty that is not
        // exactly one of the five upper-case indexes.
        var pozDef = PozycjeZaliczek().ToDictionary(p => p.Indeks);
        var ids = _bd.Zapytanie(
                $"SELECT id, ind_typ FROM slpotraw WHERE ind_typ LIKE 'ZALIC%'")
            .Rows.Cast<DataRow>()
            .GroupBy(r => r.Str("ind_typ").Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First().Long("id"));
        var lista = pozycje.Select(kv =>
        {
            var def = pozDef[kv.Key];
            // Each advance becomes one line with quantity 1 and the entered amount as list price;
            // Idt falls back to 0 if the id lookup misses.
            return new PozycjaRachunku
            {
                Idt = ids.GetValueOrDefault(kv.Key), Indeks = kv.Key, Nazwa = def.Nazwa,
                Ilosc = 1m, CenaCennikowa = kv.Value, Vat = def.Vat, Magazyn = "K",
                WSlowniku = true,
            };
        }).ToList();

        // The document is created by WystawZPozycji. The stfz update after it runs as a separate
        // statement on the returned document id.
        var wynik = _roz.WystawZPozycji(new DaneRachunku
        {
            Rodzaj = rodzaj, KodGoscia = d.KodKlienta, FormaPlatnosci = d.FormaPlatnosci,
            DataSprzedazy = d.DataSprzedazy, Termin = d.Termin, Zaplata = d.Zaplata,
            Dopisy = d.Dopis, Pracownik = d.Pracownik, Stanowisko = d.Stanowisko,
            Filia = d.Filia, FiliaNumeru = d.FiliaNumeru, Rola = "S",
            DokumentKasowy = d.DokumentKasowy,
        }, lista, () => { });
        // Kolumna stfz dokumentu (gdy istnieje) dostaje wartość '3'.
        if (_bd.MaKolumne("dokument", "stfz"))
            _bd.Wykonaj("UPDATE dokument SET stfz='3' WHERE id=@id", new { id = wynik.IdDokumentu });
        return wynik;
    }

    /// <summary>Rodzaj dokumentu „faktura zbiorcza” (dokseth.zakup = '2') filii. Brak definicji lub
    /// więcej niż jedna – InvalidOperation z podpowiedzią.</summary>
    public long RodzajFakturyZbiorczej(string filia)
    {
        // Requires exactly one matching definition. Both zero rows and several rows give the same
        // error, so a duplicate definition blocks collective invoicing for the filia.
        var dt = _bd.Zapytanie("SELECT id FROM dokseth WHERE zakup='2' AND filia=@f", new { f = filia });
        if (dt.Rows.Count != 1)
            throw new InvalidOperationException(
                "Więcej niż jeden lub brak definicji dokumentu „faktura zbiorcza” (rodzaj dokumentu " +
                "„Faktura zbiorcza”, zakup = 2, w parametrach dokumentów – procedura 705).");
        return dt.Rows[0].Long("id");
    }

    /// <summary>Zestawienie dokumentów do faktury zbiorczej: suma (brutto/zapłata), odbiorca z
    /// pierwszego dokumentu i liczba różnych odbiorców w zaznaczeniu, dokumenty już objęte
    /// fakturą zbiorczą.</summary>
    public ProjektFakturyZbiorczej Projekt(IEnumerable<long> idDokumentow)
    {
        // Duplicate ids are removed. Ids absent from dokument are silently left out, and an error
        // is raised only when none are found.
        var ids = idDokumentow.Distinct().ToList();
        if (ids.Count == 0) throw new InvalidOperationException("Nie zaznaczono dokumentów.");
        var w = new WarunekSql().W("id", ids);
        // Without the idf column, a constant 0 is selected, so JuzZafakturowane comes out empty.
        var dt = _bd.Zapytanie(
            "SELECT id, sdow, kod, kwota, zaplata, data, termin, " + (_bd.MaKolumne("dokument", "idf") ? "idf" : "0 AS idf")
            + " FROM dokument WHERE " + w.Sql,
            w.Parametry);
        if (dt.Rows.Count == 0) throw new InvalidOperationException("Nie znaleziono dokumentów.");
        var wiersze = dt.Rows.Cast<DataRow>().ToList();
        // KodPlatnika is the payer of the first row in query order, not necessarily of the first
        // id passed. Mixed payers are only counted, not rejected. For example, documents with
        // kwota 100 and 50 and zaplata 30 and 0 give Kwota 150 and Zaplacono 30. Data and Termin
        // take the latest date, with null counted as today.
        var odbiorcy = wiersze.Select(r => r.Long("kod")).Distinct().ToList();
        return new ProjektFakturyZbiorczej(
            Dokumenty: wiersze.Select(r => r.Long("id")).ToList(),
            KodPlatnika: odbiorcy[0],
            IluPlatnikow: odbiorcy.Count,
            Kwota: wiersze.Sum(r => r.Dec("kwota")),
            Zaplacono: wiersze.Sum(r => r.Dec("zaplata")),
            Data: wiersze.Max(r => r.Data("data") ?? DateTime.Today),
            Termin: wiersze.Max(r => r.Data("termin") ?? DateTime.Today),
            JuzZafakturowane: wiersze.Where(r => r.Long("idf") > 0).Select(r => r.Str("sdow").Trim()).ToList());
    }

    /// <summary>Wystawia fakturę zbiorczą (transakcja: `faktury`, dokument.idf; bez podanego numeru –
    /// kolejny numer z rodzaju dokumentu). idSlowodb: odbiorca zapisywany na fakturze.</summary>
    public long WystawFaktureZbiorcza(IEnumerable<long> idDokumentow, long idSlowodb, DateTime data,
        DateTime termin, string numer, long prac, string filia)
    {
        var p = Projekt(idDokumentow);
        if (p.JuzZafakturowane.Count > 0)
            throw new InvalidOperationException(
                "Dokumenty są już objęte fakturą zbiorczą: " + string.Join(", ", p.JuzZafakturowane));
        if (!_bd.TabelaIstnieje("faktury") || !_bd.MaKolumne("dokument", "idf"))
            throw new InvalidOperationException("Baza nie ma tabeli faktur zbiorczych (faktury, dokument.idf).");

        // Throws unless exactly one collective-invoice kind exists, before anything is written.
        var typ = RodzajFakturyZbiorczej(filia);

        // Netto z brutto dołączanych dokumentów wg stawek VAT.
        var w = new WarunekSql().W("id", p.Dokumenty);
        // Gross totals per VAT column, mapped to rate symbols: bra–brf to A–F, br0 to '0' and brz
        // to 'Z'. Each total is converted to net separately and summed. VAT is stored as Kwota
        // minus this net, so it also absorbs any gap between dokument.kwota and the rate columns.
        var wiersz = _bd.Zapytanie(
                "SELECT SUM(bra) a, SUM(brb) b, SUM(brc) c, SUM(brd) d, SUM(bre) e, SUM(brf) f, "
                + "SUM(br0) z0, SUM(brz) zz FROM dokument WHERE " + w.Sql, w.Parametry)
            .Rows[0];
        var stawki = _par.StawkiVat();

        var netto = stawki.Netto(wiersz.Dec("a"), "A") + stawki.Netto(wiersz.Dec("b"), "B")
            + stawki.Netto(wiersz.Dec("c"), "C") + stawki.Netto(wiersz.Dec("d"), "D")
            + stawki.Netto(wiersz.Dec("e"), "E") + stawki.Netto(wiersz.Dec("f"), "F")
            + stawki.Netto(wiersz.Dec("z0"), "0") + stawki.Netto(wiersz.Dec("zz"), "Z");

        // A non-blank numer is trimmed and used as given. A blank or whitespace numer takes the
        // next number of the kind for filia and the invoice date.
        return _bd.Transakcja(() =>
        {
            var numer2 = numer.Trim().Length > 0 ? numer.Trim() : _roz.ZwiekszNumer(typ, filia, data);
            var idFaktury = _bd.Wstaw("faktury", new Dictionary<string, object?>
            {
                ["nrprac"] = prac.ToString(), ["data"] = data.Date, ["termin"] = termin.Date,
                ["kod"] = idSlowodb, ["dokument"] = numer2,
                ["kwota"] = p.Kwota, ["kwotan"] = netto, ["vat"] = p.Kwota - netto,
                ["zaplata"] = p.Zaplacono, ["typ"] = typ, ["opis"] = "",
            });
            var wp = new WarunekSql().W("id", p.Dokumenty);
            // The invoice id is added to the IN-condition parameters, so one UPDATE binds every
            // document in the projection.
            wp.Parametry["__idf"] = idFaktury;
            _bd.Wykonaj("UPDATE dokument SET idf=@__idf WHERE " + wp.Sql, wp.Parametry);
            return idFaktury;
        });
    }

    /// <summary>Faktury zbiorcze za okres (wg daty wystawienia, faktury.data) z płatnikiem
    /// i liczbą dołączonych dokumentów.</summary>
    public DataTable FakturyZbiorcze(DateTime od, DateTime @do) => _bd.Zapytanie(
        "SELECT f.id, f.dokument, f.data, f.termin, f.kod, "
        + "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto, k.ulica, k.nip, "
        + "f.kwotan, f.vat, f.kwota, f.zaplata, f.kwota-f.zaplata AS pozostalo, f.nrprac, "
        + "(SELECT COUNT(*) FROM dokument d WHERE d.idf=f.id) AS dokumentow "
        + "FROM faktury f LEFT JOIN slowodb k ON k.id=f.kod "
        + "WHERE f.data BETWEEN @od AND @do ORDER BY f.data, f.id",
        new { od = od.Date, @do = @do.Date });

    /// <summary>Dokumenty dołączone do faktury zbiorczej.</summary>
    public DataTable DokumentyFaktury(long idFaktury) => _bd.Zapytanie(
        "SELECT d.id, d.sdow, d.data, d.kwota, d.zaplata, d.spzaplaty, d.prac FROM dokument d WHERE d.idf=@id ORDER BY d.data",
        new { id = idFaktury });

    /// <summary>Zmienia odbiorcę (płatnika) gotowej faktury zbiorczej. Dołączonych dokumentów
    /// nie ruszamy: trzymają swój kod płatnika.</summary>
    public void ZmienOdbiorce(long idFaktury, long idSlowodb)
        => _bd.Wykonaj("UPDATE faktury SET kod=@k WHERE id=@id", new { k = idSlowodb, id = idFaktury });

    /// <summary>Usuwa fakturę zbiorczą i odpina od niej dokumenty (dokument.idf=0).
    /// Zwraca liczbę odpiętych dokumentów.</summary>
    public int UsunFaktureZbiorcza(long idFaktury) => _bd.Transakcja(() =>
    {
        // Documents are unlinked before the invoice row is deleted, and their count is returned.
        // An unknown id changes nothing and returns 0.
        var n = _bd.Wykonaj("UPDATE dokument SET idf=0 WHERE idf=@id", new { id = idFaktury });
        _bd.Wykonaj("DELETE FROM faktury WHERE id=@id", new { id = idFaktury });
        return n;
    });

    /// <summary>Tekstowa treść wydruku faktury zbiorczej: sprzedawca, nagłówek, nabywca, dokumenty,
    /// pozycje, rozbicie VAT i wpłaty (duplikat – dopisek „DUPLIKAT”).</summary>
    public List<string> Wydruk(long idFaktury, IEnumerable<string> sprzedawca, bool duplikat)
    {
        // The LEFT JOIN keeps the invoice printable when its payer row is missing; the name and
        // address fields are then empty.
        var dt = _bd.Zapytanie("SELECT f.*, k.kto, k.kto1, k.ulica, k.kodpocz, k.miasto, k.nip FROM faktury f LEFT JOIN slowodb k ON k.id=f.kod WHERE f.id=@id", new { id = idFaktury });
        if (dt.Rows.Count == 0) throw new InvalidOperationException("Nie znaleziono faktury id=" + idFaktury);
        var f = dt.Rows[0];
        // When the kind name is null or empty, the heading falls back to "FAKTURA".
        var rodzaj = _bd.Skalar("SELECT nazwa FROM dokseth WHERE id=@id", new { id = f.Long("typ") })?.ToString()?.Trim();
        var dokumenty = DokumentyFaktury(idFaktury).Rows.Cast<DataRow>().ToList();
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        // Amounts use Polish formatting with two decimals and a group separator, for example
        // 1234.5 becomes "1 234,50".
        string K(decimal x) => x.ToString("N2", pl);

        var w = new List<string>();
        w.Add("Sprzedawca:");
        w.AddRange(sprzedawca.Select(s2 => "  " + s2));
        w.Add("");
        w.Add((string.IsNullOrEmpty(rodzaj) ? "FAKTURA" : rodzaj!.ToUpper(pl)) + " nr " + f.Str("dokument").Trim()
            + (duplikat ? "   DUPLIKAT" : ""));
        w.Add($"Data wystawienia: {f.Data("data"):yyyy-MM-dd}    termin płatności: {f.Data("termin"):yyyy-MM-dd}");
        w.Add("");
        w.Add(("Nabywca: " + f.Str("kto").Trim() + " " + f.Str("kto1").Trim()).TrimEnd());
        // The address line is printed only when street or city is present, and the NIP line only
        // when NIP is present.
        if (f.Str("ulica").Trim().Length > 0 || f.Str("miasto").Trim().Length > 0)
            w.Add($"         {f.Str("ulica").Trim()}, {f.Str("kodpocz").Trim()} {f.Str("miasto").Trim()}");
        if (f.Str("nip").Trim().Length > 0) w.Add("         NIP " + f.Str("nip").Trim());
        w.Add("");
        w.Add("Do dokumentów: " + string.Join(", ", dokumenty.Select(d => $"{d.Str("sdow").Trim()} z dnia: {d.Data("data"):yyyy-MM-dd}")));
        w.Add("");

        // obroty dokumentów faktury: pozycja od pozycji; PKWiU itd. z kartoteki towaru (slpotraw)
        var kreska = new string('-', 96);
        w.Add(kreska);
        w.Add($"{"Lp",3} {"Nazwa",-34} {"PKWiU",-10} {"J.m.",-4} {"Ilość",8} {"Cena",10} {"Wartość",11} {"VAT",4}");
        w.Add(kreska);
        if (dokumenty.Count > 0)
        {
            // Item lines come from obroty for all linked documents. Negative quantities sort after
            // positive ones because o.ilosc<0 orders false before true. S is a local function
            // declared further down.
            var wo = new WarunekSql().W("o.idd", dokumenty.Select(d => d.Long("id")));
            var obroty = _bd.Zapytanie(
                $"SELECT o.ind_typ, o.usluga, o.ilosc, o.cena, o.upust, IFNULL(s.vat,'') AS vat, {S("sww")} AS pkwiu, IFNULL(s.jm,'') AS jm "
                + $"FROM obroty o LEFT JOIN slpotraw s ON s.ind_typ=o.ind_typ WHERE {wo.Sql} ORDER BY o.ilosc<0, o.id",
                wo.Parametry);
            int lp = 0;
            foreach (DataRow o in obroty.Rows)
            {
                var nazwa = o.Str("usluga").Trim();
                // Name and PKWiU are cut to 34 and 10 characters to keep the 96-character columns
                // aligned. The value uses decimal banker's rounding: 5 × 7.405 = 37.025 prints as
                // 37,02.
                if (nazwa.Length > 34) nazwa = nazwa.Substring(0, 34);
                var pkwiu = o.Str("pkwiu").Trim();
                if (pkwiu.Length > 10) pkwiu = pkwiu.Substring(0, 10);
                w.Add($"{++lp,3} {nazwa,-34} {pkwiu,-10} {o.Str("jm").Trim(),-4} {o.Dec("ilosc").ToString("0.###", pl),8} {K(o.Dec("cena")),10} {K(Math.Round(o.Dec("ilosc") * o.Dec("cena"), 2)),11} {o.Str("vat").Trim(),4}");
            }
        }
        // Returns an empty literal when slpotraw lacks the column, so the item query never refers
        // to a column the database does not have.
        string S(string kol) => _bd.MaKolumne("slpotraw", kol) ? "IFNULL(s." + kol + ",'')" : "''";

        w.Add(kreska);
        // rozbicie VAT wg rejestrów dokumentów faktury
        var stawki = _par.StawkiVat();
        if (dokumenty.Count > 0)
        {
            var wd = new WarunekSql().W("id", dokumenty.Select(d => d.Long("id")));
            // Rates with zero gross are skipped. Net and VAT per rate are recomputed from gross
            // here, while the Razem line uses the amounts stored in faktury, so rounding can make
            // them differ from the sum of the rows.
            var rej = _bd.Zapytanie(
                "SELECT SUM(bra) A, SUM(brb) B, SUM(brc) C, SUM(brd) D, SUM(bre) E, SUM(brf) F, "
                + "SUM(br0) Z0, SUM(brz) ZZ FROM dokument WHERE " + wd.Sql, wd.Parametry).Rows[0];
            w.Add($"{"Stawka",-12} {"Netto",12} {"VAT",12} {"Brutto",12}");
            foreach (var (kol, symbol) in new[] { ("A", 'A'), ("B", 'B'), ("C", 'C'), ("D", 'D'), ("E", 'E'), ("F", 'F'), ("Z0", '0'), ("ZZ", 'Z') })
            {
                var brutto = rej.Dec(kol);
                if (brutto == 0) continue;
                w.Add($"{stawki.Opis(symbol),-12} {K(stawki.Netto(brutto, symbol.ToString())),12} {K(stawki.Vat(brutto, symbol.ToString())),12} {K(brutto),12}");
            }
        }
        w.Add($"{"Razem",-12} {K(f.Dec("kwotan")),12} {K(f.Dec("vat")),12} {K(f.Dec("kwota")),12}");
        w.Add("");

        // wpłaty (raport po dokumentach faktury, wg form płatności), saldo do zapłaty
        if (dokumenty.Count > 0 && _bd.TabelaIstnieje("raport") && _bd.MaKolumne("raport", "dokument_id"))
        {
            var wp = new WarunekSql().W("dokument_id", dokumenty.Select(d => d.Long("id")));
            var wplaty = _bd.Zapytanie(
                "SELECT nr, data, kwota, rodzaj FROM raport WHERE " + wp.Sql + " ORDER BY data",
                wp.Parametry);
            var formy = _par.FormyPlatnosci().ToDictionary(x => x.Symbol, x => x.Nazwa);
            foreach (DataRow r in wplaty.Rows)
                w.Add($"Zapłacono: {K(r.Dec("kwota"))} zł  {formy.GetValueOrDefault(r.Str("rodzaj").Trim(), r.Str("rodzaj").Trim())}  {r.Data("data"):yyyy-MM-dd}  {r.Str("nr").Trim()}");
        }
        // The balance uses the stored kwota and zaplata of the invoice, not the payments listed
        // above.
        w.Add($"Do zapłaty: {K(f.Dec("kwota") - f.Dec("zaplata"))} zł   (wartość brutto {K(f.Dec("kwota"))} zł)");
        w.Add("");
        w.Add("");
        w.Add("......................          ......................");
        w.Add("   wystawił                         odebrał");
        return w;
    }
}
