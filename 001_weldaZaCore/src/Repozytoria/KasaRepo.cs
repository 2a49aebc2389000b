using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Kasa – dokumenty kasowe (raport), przedpłaty i dopłaty, raporty kasowe.
/// </summary>
public sealed class KasaRepo
{
    private readonly Baza _baza;

    /// <summary>Identyfikator dokumentu oznaczający dokument kasowy bez dokumentu.</summary>
    public const long BezDokumentu = 999999;

    public KasaRepo(Baza baza) => _baza = baza;

    public bool Dostepna => _baza.TabelaIstnieje("raport");

    /// <summary>Wystawia rekord w raporcie kasowym, powiązany z dokumentem / rezerwacją.</summary>
    public DokumentKasowy Wystaw(long dokumentId, long kod, string forma, decimal kwota,
        string tresc, long idPracownika, string wpisanyNumer = "")
    {
        // A zero amount is rejected before anything is written, so no empty cash record is
        // created; negative amounts pass and are used for refunds.
        if (kwota == 0)
            throw new InvalidOperationException("Nie można wystawić dokumentu kasowego – kwota jest równa 0.");
        // The record is written through RachunkiRepo and then read back, so the returned object
        // carries the number, date and report position assigned on write.
        var id = new RachunkiRepo(_baza).WystawDokumentKasowy(dokumentId, kod, forma, kwota, tresc, idPracownika, wpisanyNumer);
        return Pobierz(id) ?? throw new InvalidOperationException("Nie udało się odczytać zapisanego dokumentu kasowego.");
    }

    public DokumentKasowy? Pobierz(long id)
    {
        var dt = _baza.Zapytanie("SELECT * FROM raport WHERE id=@id", new { id });
        return dt.Rows.Count == 0 ? null : Mapuj(dt.Rows[0]);
    }

    /// <summary>Przedpłata na rezerwację – wystawia dokument kasowy bez dokumentu i zapisuje go w rezerwacji.</summary>
    public DokumentKasowy Przedplata(long rezerwacjaId, long kod, string forma, decimal kwota,
        string tresc, long idPracownika, string numer = "")
    {
        // The cash document is written first; if it throws, the reservation keeps its previous
        // rekasy link.
        var d = Wystaw(BezDokumentu, kod, forma, kwota, tresc, idPracownika, numer);
        // rekasy holds the id of only one cash record, so a second prepayment replaces the link to
        // the first.
        _baza.Wykonaj("UPDATE rezerwacje SET rekasy=@id WHERE id=@rezerwacjaId",
            new { id = d.Id, rezerwacjaId });
        return d;
    }

    public DokumentKasowy ZwrotPrzedplaty(long rezerwacjaId, long kod, string forma, decimal kwota,
        string tresc, long idPracownika, string numer = "")
    {
        // The amount is forced negative, so a refund passed as 50 or -50 is stored as -50 either
        // way.
        var d = Wystaw(BezDokumentu, kod, forma, -Math.Abs(kwota), tresc, idPracownika, numer);
        // Clearing rekasy to 0 drops the reservation from the Przedplaty list, which only joins
        // rows with rekasy other than 0.
        _baza.Wykonaj("UPDATE rezerwacje SET rekasy=0 WHERE id=@rezerwacjaId", new { rezerwacjaId });
        return d;
    }

    /// <summary>Dopłata do dokumentu – zwiększa zapłatę dokumentu.</summary>
    public DokumentKasowy Doplata(long dokumentId, string forma, decimal kwota,
        string tresc, long idPracownika, string numer = "")
    {
        var doc = _baza.Zapytanie("SELECT id, kod FROM dokument WHERE id=@dokumentId", new { dokumentId });
        if (doc.Rows.Count == 0) throw new InvalidOperationException("Dokument nie istnieje.");
        // The cash record takes its client code from the document, not from the caller.
        var d = Wystaw(dokumentId, doc.Rows[0].Long("kod"), forma, kwota, tresc, idPracownika, numer);
        // The payment is added to zaplata after the cash record exists; a negative amount lowers
        // it.
        _baza.Wykonaj("UPDATE dokument SET zaplata=zaplata+@kwota WHERE id=@dokumentId",
            new { kwota, dokumentId });
        return d;
    }

    /// <summary>Dokumenty konkretnego kontrahenta z pozostałą kwotą i liczbą dni po terminie.</summary>
    public DataTable DokumentyKontrahenta(long kod, bool tylkoNiezaplacone) => _baza.Zapytanie(
        "SELECT d.*, d.kwota-d.zaplata AS pozostalo, t.symbol AS typ_symbol," +
        " IF(d.kwota<>d.zaplata AND d.termin>'1900-01-01' AND d.termin<CURDATE(), DATEDIFF(CURDATE(), d.termin), 0) AS dni_po_terminie" +
        " FROM dokument d LEFT JOIN dokseth t ON t.id=d.typ WHERE d.kod=@kod" +
        (tylkoNiezaplacone ? " AND d.kwota<>d.zaplata" : "") + " ORDER BY d.id",
        new { kod });

    /// <summary>Dokumenty kasowe powiązane z konkretnym dokumentem.</summary>
    public DataTable DokumentyKasoweDoDokumentu(long dokumentId) => _baza.Zapytanie(
        "SELECT * FROM raport WHERE dokument_id=@dokumentId ORDER BY id", new { dokumentId });

    /// <summary>Aktualny numer raportu kasowego (stkasy.nrrap); 0, gdy tabeli nie ma.</summary>
    public long NumerRaportu()
    {
        if (!_baza.TabelaIstnieje("stkasy")) return 0;
        return _baza.SkalarLong("SELECT nrrap FROM stkasy LIMIT 1");
    }

    public decimal StanKasy()
    {
        if (!_baza.TabelaIstnieje("stkasy")) return 0;
        // A null result from an empty stkasy table becomes 0.
        return Convert.ToDecimal(_baza.Skalar("SELECT stkasy FROM stkasy LIMIT 1") ?? 0m);
    }

    /// <summary>Wiersze raportu kasowego o podanym numerze (rodzaj G) z podziałem na przychód i rozchód.</summary>
    public DataTable RaportKasowy(long nrrap) => _baza.Zapytanie(
        "SELECT r.*, IF(r.kwota>=0, r.kwota, 0) AS przychod, IF(r.kwota<0, -r.kwota, 0) AS rozchod," +
        " TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS kontrahent, d.sdow AS dokument" +
        " FROM raport r LEFT JOIN slowodb k ON k.id=r.kod LEFT JOIN dokument d ON d.id=r.dokument_id" +
        " WHERE r.rodzaj='G' AND r.nrrap=@nrrap ORDER BY r.nrpoz, r.id",
        new { nrrap });

    /// <summary>Saldo kasy z poprzednich raportów – suma kwot rodzaju G z raportów o numerze mniejszym od podanego lub większym niż 20000.</summary>
    public decimal StanPoprzedni(long nrrap) => Convert.ToDecimal(
        _baza.Skalar("SELECT IFNULL(SUM(kwota),0) FROM raport WHERE rodzaj='G' AND (nrrap>20000 OR nrrap<@nrrap)",
            new { nrrap }) ?? 0m);

    /// <summary>Zamyka raport: numer raportu +1, stan poprzedni := stan kasy.</summary>
    public void ZamknijRaport() => _baza.Wykonaj("UPDATE stkasy SET nrrap=nrrap+1, stkasyp=stkasy");

    /// <summary>Rezerwacje z przedpłatą, której data wpłaty mieści się w podanym zakresie.</summary>
    /// <param name="rodzaje">2 – rodzaj rezerwacji R lub G, 3 – Z lub M, inne – wszystkie.</param>
    /// <param name="tylkoRozliczone">true – tylko rezerwacje z idem różnym od 0.</param>
    public DataTable Przedplaty(DateTime od, DateTime @do, int rodzaje = 0, bool tylkoRozliczone = false)
    {
        var warunkiRodzaj = rodzaje switch
        {
            2 => " AND r.rodzaj IN ('R','G')",
            3 => " AND r.rodzaj IN ('Z','M')",
            _ => "",
        };
        // Added after the type filter so both conditions can combine.
        if (tylkoRozliczone) warunkiRodzaj += " AND r.idem<>0";
        return _baza.Zapytanie(
            "SELECT r.id, p.pokoj, r.rodzaj, r.data AS przyjazd, r.ilosc_dni AS doby, r.idem," +
            " TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto," +
            " ra.nr, ra.data AS data_wplaty, ra.kwota, ra.rodzaj AS forma" +
            " FROM rezerwacje r JOIN raport ra ON ra.id=r.rekasy LEFT JOIN slpoko p ON p.id=r.pokoj_id" +
            " LEFT JOIN slowodb k ON k.id=r.platnik_id" +
            " WHERE r.rekasy<>0 AND ra.data BETWEEN @od AND @do" + warunkiRodzaj +
            " ORDER BY ra.data, r.id",
            new { od = od.Date, @do = @do.Date });
    }

    private static DokumentKasowy Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"),
        DokumentId = r.Long("dokument_id"),
        Kod = r.Long("kod"),
        Nr = r.Str("nr").Trim(),
        Data = r.Data("data") ?? DateTime.Today,
        Kwota = r.Dec("kwota"),
        Rodzaj = r.Str("rodzaj").Trim(),
        Tresc = r.Str("cynk").Trim(),
        NrRaportu = r.Long("nrrap"),
        NrPozycji = r.Long("nrpoz"),
    };
}
