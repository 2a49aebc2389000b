using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Storno i usunięcie dokumentu wraz z korektą kasy i zwolnieniem rezerwacji.
/// </summary>
public sealed class KorektyRepo
{
    private readonly Baza _baza;
    public KorektyRepo(Baza baza) => _baza = baza;

    /// <summary>Gotówka wpłacona do rachunku: suma i liczba wpisów w raporcie.</summary>
    public (decimal Kwota, int Ilosc) GotowkaDoDokumentu(long idDokumentu)
    {
        // Without a raport table the result is no cash, so storno and deletion skip the cash
        // correction.
        if (!_baza.TabelaIstnieje("raport")) return (0, 0);    // baza bez tabeli raport
        // IFNULL turns an empty sum into 0. Only rodzaj 'G' (cash) rows count.
        DataRow r = _baza.Zapytanie(
            "SELECT IFNULL(SUM(kwota),0) AS kwota, COUNT(*) AS ilosc FROM raport WHERE dokument_id=@idDokumentu AND rodzaj='G'",
            new { idDokumentu }).Rows[0];
        return (r.Dec("kwota"), r.Int("ilosc"));
    }

    /// <summary>
    /// Storno rachunku: kopia dokumentu z ujemnymi ilościami i kwotami, numer "&lt;numer&gt; STORNO";
    /// nrorig, dataorig i idk wskazują oryginalny dokument. Przy korekcie kasy zwrot gotówki
    /// jest osobnym ujemnym wpisem kasowym.
    /// </summary>
    /// <returns>Identyfikator dokumentu korygującego, jego numer i ewentualna korekta kasy.</returns>
    public (long Id, string Numer, DokumentKasowy? Korekta) Storno(long idDokumentu, long idPracownika, bool korygujKase)
    {
        DataTable d = _baza.Zapytanie("SELECT * FROM dokument WHERE id=@idDokumentu", new { idDokumentu });
        if (d.Rows.Count == 0) throw new InvalidOperationException("Dokument nie istnieje.");
        DataRow o = d.Rows[0];
        // A document whose number contains "STORNO" is treated as a storno and cannot be reversed
        // again.
        if (o.Str("sdow").Contains("STORNO"))
            throw new InvalidOperationException("Ten dokument jest już dokumentem storno.");
        string numer = o.Str("sdow").Trim() + " STORNO";
        // A previous storno is detected only by the exact trimmed number "<numer> STORNO".
        if (_baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE TRIM(sdow)=@numer", new { numer }) > 0)
            throw new InvalidOperationException("Dokument został już wcześniej wystornowany.");
        // The storno gets today's date and time; the original number and date go into nrorig and
        // dataorig. zaplata starts at 0 and is set only by the cash correction.
        var s = new Dictionary<string, object?>
        {
            ["sdow"] = numer, ["typ"] = o.Long("typ"), ["kod"] = o.Long("kod"),
            ["data"] = DateTime.Today, ["czas"] = DateTime.Now.ToString("HH:mm"),
            ["termin"] = o.Data("termin") ?? DateTime.Today,
            ["spzaplaty"] = o.Str("spzaplaty"), ["datasp"] = o.Data("datasp") ?? DateTime.Today,
            ["zaplata"] = 0m, ["przedplata"] = 0m, ["prac"] = idPracownika,
            ["nrorig"] = o.Str("sdow").Trim(), ["dataorig"] = o.Data("data"), ["idk"] = idDokumentu,
        };
        // Every amount column is negated; for example, kwota 120.00 becomes −120.00.
        foreach (string kol in new[] { "kwota", "bra", "brb", "brc", "brd", "bre", "brf", "br0", "brz" })
            s[kol] = -o.Dec(kol);
        long idNowy = _baza.Wstaw("dokument", s);

        // pozycje kopiowane są razem z powiązaniem obroty.idt
        foreach (DataRow p in _baza.Zapytanie("SELECT * FROM obroty WHERE idd=@idDokumentu ORDER BY id", new { idDokumentu }).Rows)
            _baza.Wstaw("obroty", new Dictionary<string, object?>
            {
                ["idd"] = idNowy, ["ind_typ"] = p.Str("ind_typ"), ["ilosc"] = -p.Dec("ilosc"),
                ["cena"] = p.Dec("cena"), ["usluga"] = p.Str("usluga"), ["idt"] = p.Long("idt"),
                ["upust"] = p.Dec("upust"), ["cena1"] = p.Dec("cena1"),
            });

        DokumentKasowy? korekta = null;
        // The cash total is read from the original document, not from the new storno.
        decimal gotowka = GotowkaDoDokumentu(idDokumentu).Kwota;
        if (korygujKase && gotowka != 0)
        {
            // The refund is booked against the storno. For example, 50 paid in cash gives a −50
            // entry and sets zaplata to −50.
            korekta = new KasaRepo(_baza).Wystaw(idNowy, o.Long("kod"), "G", -gotowka, "Zwrot do " + numer, idPracownika);
            _baza.Wykonaj("UPDATE dokument SET zaplata=@z WHERE id=@id", new { z = -gotowka, id = idNowy });
        }
        return (idNowy, numer, korekta);
    }

    /// <summary>
    /// Usunięcie całego rachunku: pozycje (obroty), dokument, powiązania z rezerwacjami
    /// i opcjonalnie korekta kasy o wpłaconą gotówkę.
    /// </summary>
    /// <returns>Korekta kasy lub null, gdy nie było gotówki do zwrotu albo bez korekty kasy.</returns>
    public DokumentKasowy? Usun(long idDokumentu, long idPracownika, bool korygujKase)
    {
        DataTable d = _baza.Zapytanie("SELECT * FROM dokument WHERE id=@idDokumentu", new { idDokumentu });
        if (d.Rows.Count == 0) throw new InvalidOperationException("Dokument nie istnieje.");
        DataRow doc = d.Rows[0];

        // The cash total comes from raport, which this method never deletes, so the correction
        // still refers to the removed document id.
        decimal gotowka = GotowkaDoDokumentu(idDokumentu).Kwota;

        // Line items are removed before their document, so no obroty row is left pointing at a
        // missing dokument.
        _baza.Wykonaj("DELETE FROM obroty WHERE idd=@idDokumentu", new { idDokumentu });
        _baza.Wykonaj("DELETE FROM dokument WHERE id=@idDokumentu", new { idDokumentu });
        // rezerwacje przestają wskazywać usunięty dokument
        _baza.Wykonaj("UPDATE rezerwacje SET idem=0 WHERE idem=@idDokumentu", new { idDokumentu });
        // idemp is cleared only in databases that have that column.
        if (_baza.MaKolumne("rezerwacje", "idemp"))
            _baza.Wykonaj("UPDATE rezerwacje SET idemp=0 WHERE idemp=@idDokumentu", new { idDokumentu });

        if (korygujKase && gotowka != 0)
            return new KasaRepo(_baza).Wystaw(idDokumentu, doc.Long("kod"), "G", -gotowka,
                $"Rozliczenie do {doc.Str("sdow").Trim()} z dnia {doc.Data("data"):yyyy-MM-dd}",
                idPracownika);
        return null;
    }

    /// <summary>
    /// Pozycje rachunku jako pozycje korekty: ilości z przeciwnym znakiem, dane usługi ze słownika slusl.
    /// </summary>
    public List<PozycjaRachunku> PozycjeDoKorekty(long idDokumentu) =>
        _baza.Zapytanie(
            "SELECT o.*, s.vat, s.jm, s.pkwiu, s.grupa, s.id AS sid FROM obroty o LEFT JOIN slusl s ON s.ind_typ=o.ind_typ WHERE o.idd=@idDokumentu ORDER BY o.id",
            new { idDokumentu }).Rows.Cast<DataRow>()
            .Select(o => new PozycjaRachunku
            {
                IndTyp = o.Str("ind_typ").Trim(), Nazwa = o.Str("usluga").Trim(),
                Ilosc = -o.Dec("ilosc"), Cena = o.Dec("cena"), Upust = o.Dec("upust"),
                Vat = o.Str("vat").Trim(), Jm = o.Str("jm").Trim(), Pkwiu = o.Str("pkwiu").Trim(),
                Grupa = o.Str("grupa").Trim(),
                UslugaId = o.Long("idt") != 0 ? o.Long("idt") : o.Long("sid"),
                Korekta = 2,
            })
            .ToList();
}

/// <summary>
/// Kolumna filtra: nagłówek i fragment warunku SQL.
/// </summary>
public sealed record KolumnaFiltra(string Naglowek, string Sql);
