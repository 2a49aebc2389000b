/*
 * Builds SQL over a shared Baza to list documents, read their lines, change type or payer, and
 * issue, list, print and delete collective invoices. Optional schema parts are probed on each call
 * and decide which filter columns appear and whether collective invoices are allowed. Issuing
 * validates through SprawdzDoFakturyZbiorczej, sums the chosen documents into a new faktury row,
 * then sets idf on them; deleting clears idf first, and printing finds the documents again through
 * idf.
 */
using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>Dostęp do tabel dokument + dokseth. Źródło: ies/ddokument.pas.</summary>
public sealed class DokumentyRepo
{
    private readonly Baza _baza;

    public DokumentyRepo(Baza baza) => _baza = baza;

    /// <summary>Kolumny używane w filtrze ekranu Dokumenty (nazwy z Pascala).</summary>
    public List<KolumnaFiltra> KolumnyFiltra()
    {
        // Each entry pairs a caption with an SQL expression over the aliases d, t and k that Lista
        // joins, so these expressions only fit inside that query.
        var kolumny = new List<KolumnaFiltra>
        {
            new("Id", "d.id"),
            new("Numer", "d.sdow"),
            new("Typ dokumentu", "t.symbol"),
            new("Data", "d.data"),
            new("Pracownik", "d.prac"),
            new("Kwota", "d.kwota"),
            new("Zapłata", "d.zaplata"),
            new("Forma płatności", "d.spzaplaty"),
            new("Termin płatności", "d.termin"),
            new("Kod płatnika", "d.kod"),
            new("Płatnik", "concat(k.kto,' ',k.kto1)"),
            new("Miasto", "k.miasto"),
            new("Ulica", "k.ulica"),
            new("Państwo", "k.panstwo"),
            new("Kod pocztowy", "k.kodpocz"),
            new("NIP", "k.nip"),
            new("Grupa", "k.grupa"),
            new("Dowód osobisty", "k.dowod"),
            new("Nr oryginału (korekta)", "d.nrorig"),
        };
        // Optional columns appear only when the database has them; Dokument goes in at index 2,
        // after Numer, and the other two go at the end.
        if (_baza.MaKolumne("dokument", "dokument")) kolumny.Insert(2, new("Dokument", "d.dokument"));
        if (_baza.MaKolumne("dokument", "dowod")) kolumny.Add(new("Dowód (dokument)", "d.dowod"));
        if (_baza.MaKolumne("dokument", "statpdf")) kolumny.Add(new("Wydruk PDF", "d.statpdf"));
        return kolumny;
    }

    /// <summary>Maksymalna liczba wierszy listy dokumentów.</summary>
    public const int LimitWierszy = 20000;

    public DataTable Lista(string warunekFiltra, DateTime od, DateTime @do, StatusZaplaty status = StatusZaplaty.Wszystkie)
    {
        var warunki = new List<string> { "d.data >= @od", "d.data <= @do" };
        // A blank filter or the literal 1=1 adds nothing; any other filter is parenthesised and
        // put first so an OR in it stays bound, e.g. a OR b gives (a OR b) AND d.data >= @od AND
        // d.data <= @do.
        if (!string.IsNullOrWhiteSpace(warunekFiltra) && warunekFiltra.Trim() != "1=1") warunki.Insert(0, $"({warunekFiltra})");
        // Paid means kwota equals zaplata exactly, so an overpaid document lands under unpaid.
        if (status == StatusZaplaty.Zaplacone) warunki.Add("d.kwota = d.zaplata");
        if (status == StatusZaplaty.Niezaplacone) warunki.Add("d.kwota <> d.zaplata");

        // Left joins keep documents whose payer or type row is missing; dozaplaty is kwota minus
        // zaplata, and at most LimitWierszy rows come back, newest first.
        var sql = "SELECT d.*, d.kwota - d.zaplata AS dozaplaty, t.symbol AS typ_symbol, t.nazwa AS typ_nazwa, "
            + "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto AS k_miasto, k.ulica AS k_ulica, "
            + "k.kodpocz AS k_kodpocz, k.panstwo AS k_panstwo, k.nip AS k_nip, k.grupa AS k_grupa, k.dowod AS k_dowod "
            + "FROM dokument d LEFT JOIN slowodb k ON k.id = d.kod LEFT JOIN dokseth t ON t.id = d.typ "
            + "WHERE " + string.Join(" AND ", warunki) + $" ORDER BY d.data DESC, d.id DESC LIMIT {LimitWierszy}";

        var tabela = _baza.Zapytanie(sql, new { od = od.Date, @do = @do.Date });
        // An int marking column, defaulting to 0, is placed first.
        var zaznacz = new DataColumn("zaznacz", typeof(int)) { DefaultValue = 0 };
        tabela.Columns.Add(zaznacz);
        zaznacz.SetOrdinal(0);
        // Query columns can arrive read-only, so all are unlocked for editing; AcceptChanges then
        // clears pending state so only later edits count as changes.
        foreach (DataColumn kol in tabela.Columns) kol.ReadOnly = false;
        tabela.AcceptChanges();
        return tabela;
    }

    public DataTable Pozycje(long idDokumentu)
    {
        // wartosc rounds the discounted unit price to cents before multiplying: cena 19.99, upust
        // 15, ilosc 3 gives ROUND(16.9915,2)=16.99, then 50.97.
        return _baza.Zapytanie(
            "SELECT o.id, o.ind_typ, o.usluga, s.nazwa, o.ilosc, s.jm, o.cena, o.upust, "
            + "ROUND(o.ilosc * ROUND(o.cena * (100 - o.upust) / 100, 2), 2) AS wartosc, s.vat, s.pkwiu, s.grupa, o.magazyn, o.cena1, o.idt "
            + "FROM obroty o LEFT JOIN slusl s ON o.ind_typ = s.ind_typ WHERE o.idd = @id ORDER BY o.id",
            new { id = idDokumentu });
    }

    /// <summary>Symbol faktury wystawianej przy zmianie faktury na paragon: parametr 408003, domyślnie „FV” (ddokument.pas).</summary>
    public string SymbolFakturyDoParagonu() => new ParametryRepo(_baza).Tresc(408003, domyslna: "FV").Trim();

    /// <summary>
    /// Zmiana rodzaju dokumentu (paragon↔faktura) – ddokument.pas btnZmianaRodzajuClick. Nadaje nowy numer z właściwego
    /// zbioru, poprzedzony „*”, i zmienia płatnika.
    /// </summary>
    public string ZmienRodzaj(long idDokumentu, RodzajDokumentu rodzaj, long platnikId)
    {
        var rach = new RachunkiRepo(_baza);
        // The number is taken for today's date and prefixed with an asterisk; payer, type and
        // number are then written in one update.
        var numer = "*" + rach.NadajNumer(rodzaj, null, false, DateTime.Today);
        _baza.Wykonaj("UPDATE dokument SET kod=@platnikId, typ=@typ, sdow=@numer WHERE id=@idDokumentu",
            new { platnikId, typ = rodzaj.Id, numer, idDokumentu });
        return numer;
    }

    /// <summary>Zmiana płatnika dokumentu (ddokument.pas btnZmienPlatnikaClick).</summary>
    public void ZmienPlatnika(long idDokumentu, long platnikId) =>
        _baza.Wykonaj("UPDATE dokument SET kod=@platnikId WHERE id=@idDokumentu", new { platnikId, idDokumentu });

    /// <summary>Czy zainstalowana baza ma funkcję faktur zbiorczych (tabela faktury + kolumna dokument.idf).</summary>
    public bool ObslugujeFakturyZbiorcze => _baza.TabelaIstnieje("faktury") && _baza.MaKolumne("dokument", "idf");

    /// <summary>Rodzaj dokumentu z dokseth oznaczony zakup=2 (musi być dokładnie jeden).</summary>
    public RodzajDokumentu RodzajFakturyZbiorczej()
    {
        // Null covers both a missing zakup column and zero or several zakup=2 types, so callers
        // cannot tell these cases apart.
        if (!_baza.MaKolumne("dokseth", "zakup")) return null;
        var dt = _baza.Zapytanie("SELECT * FROM dokseth WHERE zakup=2");
        if (dt.Rows.Count != 1) return null;
        var r = dt.Rows[0];
        return new RodzajDokumentu { Id = r.Long("id"), Nazwa = r.Str("nazwa").Trim(), Symbol = r.Str("symbol").Trim(), Numer = r.Long("numer") };
    }

    /// <summary>Null gdy zaznaczenie nadaje się na fakturę zbiorczą – inaczej komunikat.</summary>
    public string SprawdzDoFakturyZbiorczej(IReadOnlyCollection<long> ids)
    {
        // Checks stop at the first failure and return its message; null means every check passed.
        if (ids.Count == 0) return "Nie zaznaczono dokumentów.";
        if (!ObslugujeFakturyZbiorcze) return "Baza nie obsługuje faktur zbiorczych (brak tabeli faktury lub kolumny dokument.idf).";
        if (RodzajFakturyZbiorczej() == null) return "Brak (albo więcej niż jedna) definicji dokumentu „faktura zbiorcza” – w rodzajach dokumentów musi być jeden z zakup = 2.";

        // Ids with no matching document yield no row and so pass the tests below.
        var dt = _baza.Zapytanie("SELECT id, sdow, kod, idf FROM dokument WHERE id IN (" + string.Join(",", ids) + ")");
        var zajete = dt.Rows.Cast<DataRow>().Where(r => r.Long("idf") != 0).Select(r => r.Str("sdow").Trim()).ToList();
        if (zajete.Count > 0) return "Dokumenty mają już fakturę: " + string.Join(", ", zajete);
        // Codes 5, 5, 7 count as two payers, so that selection is rejected.
        var platnicy = dt.Rows.Cast<DataRow>().Select(r => r.Long("kod")).Distinct().Count();
        if (platnicy > 1) return "Wszystkie dokumenty muszą mieć tego samego płatnika.";
        return null;
    }

    /// <summary>
    /// Wystawia fakturę zbiorczą z zaznaczonych dokumentów: nagłówek w faktury, numer z dokseth (rozliczenie), idf użytych
    /// dokumentów wskazuje na nową fakturę. Zwraca (id faktury, numer).
    /// </summary>
    /// <remarks>numerReczny: niepusty = numer faktury wpisany przez użytkownika; puste = numer nadany automatycznie z dokseth.</remarks>
    public (long IdFaktury, string Numer) WystawFaktureZbiorcza(IReadOnlyCollection<long> ids, DateTime data, DateTime termin,
        string opis, long idPracownika, string numerReczny = "")
    {
        // Validation reruns here so direct calls meet the same rules, with the message thrown as
        // an exception.
        var blad = SprawdzDoFakturyZbiorczej(ids);
        if (blad != null) throw new InvalidOperationException(blad);
        var rodzaj = RodzajFakturyZbiorczej();
        var lista = string.Join(",", ids);
        // After validation all rows share one payer, so MAX(kod) yields that code.
        var sumy = _baza.Zapytanie("SELECT MAX(kod) AS kod, SUM(kwota) AS kwota, SUM(bra) bra, SUM(brb) brb, SUM(brc) brc, SUM(brd) brd, "
            + "SUM(bre) bre, SUM(brf) brf, SUM(br0) br0, SUM(brz) brz FROM dokument WHERE id IN (" + lista + ")").Rows[0];

        // Netto wg stawek: brutto - ROUND(brutto * k / (100 + k), 2).
        var stawki = new ParametryRepo(_baza).StawkiVat();
        var netto = 0m;
        // Z is forced to 0 percent and a letter missing from the rate map also counts as 0,
        // leaving its gross as net. Example: gross 123.00 at 23 percent gives VAT 23.00 and net
        // 100.00.
        foreach (var (litera, kol) in new[] { ("A", "bra"), ("B", "brb"), ("C", "brc"), ("D", "brd"), ("E", "bre"), ("F", "brf"), ("0", "br0"), ("Z", "brz") })
        {
            var brutto = sumy.Dec(kol);
            decimal procent = litera == "Z" ? 0m : stawki.GetValueOrDefault(litera);
            netto += brutto - Math.Round(brutto * procent / (100m + procent), 2, MidpointRounding.AwayFromZero);
        }

        var numer = string.IsNullOrWhiteSpace(numerReczny) ? new RachunkiRepo(_baza).NadajNumer(rodzaj, null, false, data) : numerReczny.Trim();
        // vat is stored as kwota minus the computed net, so kwota = kwotan + vat holds by
        // construction.
        var id = _baza.Wstaw("faktury", new Dictionary<string, object>
        {
            ["nrprac"] = idPracownika, ["data"] = data.Date, ["termin"] = termin.Date, ["kod"] = sumy.Long("kod"),
            ["dokument"] = numer, ["kwota"] = sumy.Dec("kwota"), ["kwotan"] = netto, ["vat"] = sumy.Dec("kwota") - netto,
            ["opis"] = opis, ["typ"] = rodzaj.Id,
        });
        // Linking needs the id from the insert, so it runs after it.
        _baza.Wykonaj("UPDATE dokument SET idf=@id WHERE id IN (" + lista + ")", new { id });
        return (id, numer);
    }

    /// <summary>Lista zbiorczych z okresu – do podglądu/wydruku.</summary>
    public DataTable FakturyZbiorcze(DateTime od, DateTime @do) =>
        _baza.Zapytanie("SELECT f.*, TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto, k.nip, "
            + "(SELECT COUNT(*) FROM dokument d WHERE d.idf=f.id) AS dokumentow, "
            + "(SELECT IFNULL(SUM(d.zaplata),0) FROM dokument d WHERE d.idf=f.id) AS zaplacono "
            + "FROM faktury f LEFT JOIN slowodb k ON k.id=f.kod WHERE f.data BETWEEN @od AND @do ORDER BY f.data DESC, f.id DESC",
            new { od = od.Date, @do = @do.Date });

    /// <summary>Usuwa fakturę zbiorczą i odwiązuje dokumenty (idf=0).</summary>
    public void UsunFaktureZbiorcza(long idFaktury)
    {
        // Links are cleared before the header row goes, after which those documents can be
        // invoiced again.
        _baza.Wykonaj("UPDATE dokument SET idf=0 WHERE idf=@idFaktury", new { idFaktury });
        _baza.Wykonaj("DELETE FROM faktury WHERE id=@idFaktury", new { idFaktury });
    }

    /// <summary>Dane fakturzbiorcza.fr3: nagłówek (=fakturavat.fr3+zbiór) + wszystkie pozycje z dokumentów + lista nr dokumentów.</summary>
    public (DataRow Naglowek, DataTable Pozycje, List<long> IdDokumentow, string OpisDokumentow) FakturaZbiorczaDoWydruku(long idFaktury)
    {
        var dok = _baza.Zapytanie("SELECT id, sdow, data, zaplata FROM dokument WHERE idf=@idFaktury ORDER BY id", new { idFaktury });
        var ids = dok.Rows.Cast<DataRow>().Select(r => r.Long("id")).ToList();
        var opisDok = string.Join(", ", dok.Rows.Cast<DataRow>().Select(r => $"{r.Str("sdow").Trim()} z dnia {r.Data("data"):yyyy-MM-dd}"));
        // With no linked documents the list is 0, keeping each IN (...) clause valid SQL.
        var lista = ids.Count > 0 ? string.Join(",", ids) : "0";

        // Column aliases follow a single-document header (sdow, datasp, dopisy1, dozaplaty); the
        // paid and per-rate gross sums come from the linked documents, not from faktury, and
        // spzaplaty takes their highest value.
        var naglowek = _baza.Zapytanie(
            "SELECT f.id, f.dokument AS sdow, f.dokument, t.symbol AS typ_symbol, t.nazwa AS typ_nazwa, f.data, f.termin, f.data AS datasp, f.kod, f.kwota, "
            + $"(SELECT IFNULL(SUM(zaplata),0) FROM dokument WHERE id IN ({lista})) AS zaplata, "
            + $"f.kwota - (SELECT IFNULL(SUM(zaplata),0) FROM dokument WHERE id IN ({lista})) AS dozaplaty, "
            + $"(SELECT MAX(spzaplaty) FROM dokument WHERE id IN ({lista})) AS spzaplaty, "
            + string.Join(", ", new[] { "bra", "brb", "brc", "brd", "bre", "brf", "br0", "brz" }
                .Select(b => $"(SELECT IFNULL(SUM({b}),0) FROM dokument WHERE id IN ({lista})) AS {b}"))
            + $", f.opis AS dopisy1, '' AS dopisy2, TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik "
            + "FROM faktury f LEFT JOIN dokseth t ON t.id=f.typ LEFT JOIN slowodb k ON k.id=f.kod WHERE f.id=@idFaktury",
            new { idFaktury });

        var poz = _baza.Zapytanie(
            "SELECT o.id, o.ind_typ, o.usluga, s.nazwa, o.ilosc, s.jm, o.cena, o.upust, "
            + "ROUND(o.ilosc * ROUND(o.cena * (100 - o.upust) / 100, 2), 2) AS wartosc, s.vat, s.pkwiu, s.grupa "
            + $"FROM obroty o LEFT JOIN slusl s ON o.ind_typ = s.ind_typ WHERE o.idd IN ({lista}) ORDER BY o.idd, o.id");
        // A missing faktury row gives a null header; the other parts are still returned.
        return (naglowek.Rows.Count > 0 ? naglowek.Rows[0] : null, poz, ids, opisDok);
    }

    /// <summary>Wszystkie rodzaje dokumentów z dokseth.</summary>
    public DataTable Rodzaje() => _baza.Zapytanie("SELECT id, nazwa, symbol FROM dokseth ORDER BY id");
}
