using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Dane rachunków: nierozliczone meldunki, usługi oczekujące, zaliczki i przedpłaty, numeracja dokumentów (dokseth),
/// zapis dokumentu (dokument + obroty) i dokumenty kasowe (raport, stkasy).
/// </summary>
public sealed class RachunkiRepo
{
    private readonly Baza _baza;

    public RachunkiRepo(Baza baza) => _baza = baza;

    /// <summary>Niezapłacone meldunki płatnika (Z, M, a z rezerwacjami także R).</summary>
    public List<MeldunekDoRozliczenia> NiezaplaconeMeldunki(long platnikId, bool zRezerwacjami) =>
        _baza.Zapytanie(
            "SELECT r.*, p.pokoj, TRIM(CONCAT(IFNULL(g.kto,''),' ',IFNULL(g.kto1,''))) AS gosc FROM rezerwacje r "
            + "LEFT JOIN slpoko p ON p.id=r.pokoj_id LEFT JOIN slowodb g ON g.id=r.gosc_id "
            + $"WHERE r.platnik_id=@platnikId AND r.idem=0 AND r.rodzaj IN ({(zRezerwacjami ? "'Z','M','R'" : "'Z','M'")}) "
            + "ORDER BY p.pokoj, r.data, r.id",
            new { platnikId }).Rows.Cast<DataRow>()
            .Select(r => new MeldunekDoRozliczenia
            {
                Id = r.Long("id"), PokojId = r.Long("pokoj_id"), Pokoj = r.Str("pokoj").Trim(), Rodzaj = r.Str("rodzaj").Trim(),
                Data = r.Data("data") ?? DateTime.Today, IloscDni = r.Int("ilosc_dni"), Godzina = r.Str("godzina").Trim(),
                Cena = r.Dec("cena"), GoscId = r.Long("gosc_id"), Gosc = r.Str("gosc").Trim(), Rekasy = r.Long("rekasy"),
                // meldunki zaznaczone od razu, rezerwacje do wyboru
                Zaznaczony = r.Str("rodzaj").Trim() != "R",
            }).ToList();

    /// <summary>Usługa ze słownika slusl o podanym symbolu.</summary>
    public DataRow? Usluga(string symbol)
    {
        DataTable t = _baza.Zapytanie("SELECT * FROM slusl WHERE ind_typ=@symbol ORDER BY id LIMIT 1", new { symbol });
        return t.Rows.Count > 0 ? t.Rows[0] : null;
    }

    /// <summary>Pozycja rachunku z usługi słownika (wiersz slusl) w podanej ilości.</summary>
    public static PozycjaRachunku PozycjaZeSlownika(DataRow usluga, decimal ilosc) => new()
    {
        IndTyp = usluga.Str("ind_typ").Trim(),
        Nazwa = usluga.Str("nazwa").Trim(),
        Ilosc = ilosc,
        Cena = usluga.Dec("cena"),
        Vat = usluga.Str("vat").Trim().ToUpperInvariant(),
        Jm = usluga.Str("jm").Trim(),
        Pkwiu = usluga.Str("pkwiu").Trim(),
        Grupa = usluga.Str("grupa").Trim(),
        Dopisek = usluga.Str("dopisek").Trim(),
        Gastro = usluga.Flaga("gastro"),
        UslugaId = usluga.Long("id"),
    };

    /// <summary>Pozycja z usługi słownika o podanym id, w ilości 1; null gdy usługi nie ma.</summary>
    public PozycjaRachunku? PozycjaZeSlownika(long idUslugi)
    {
        DataTable t = _baza.Zapytanie("SELECT * FROM slusl WHERE id=@idUslugi", new { idUslugi });
        return t.Rows.Count > 0 ? PozycjaZeSlownika(t.Rows[0], 1) : null;
    }

    /// <summary>Meldunki (rodzaj Z) pokoju: id, rodzaj, data, ilosc_dni.</summary>
    public DataTable MeldunkiPokoju(long pokojId) =>
        _baza.Zapytanie("SELECT id, rodzaj, data, ilosc_dni FROM rezerwacje WHERE pokoj_id=@pokojId AND rodzaj='Z'", new { pokojId });

    /// <summary>Usługi oczekujące pokoju.</summary>
    public IEnumerable<PozycjaRachunku> UslugiPokoju(long pokojId) =>
        UslugiOczekujace("u.pokoj_id=@pokojId", new { pokojId });

    /// <summary>Usługi oczekujące przypisane do gości (wymaga kolumny uslczeka.gosc).</summary>
    public IEnumerable<PozycjaRachunku> UslugiGosci(IEnumerable<long> goscIds)
    {
        List<long> ids = goscIds.Where(id => id != 0).Distinct().ToList();
        if (ids.Count == 0 || !_baza.TabelaIstnieje("uslczeka") || !_baza.MaKolumne("uslczeka", "gosc"))
            return [];
        return UslugiOczekujace("u.gosc IN (" + string.Join(",", ids) + ")", null);
    }

    /// <summary>Usługi oczekujące pokoi, w których płatnik ma nierozliczone meldunki.</summary>
    public IEnumerable<PozycjaRachunku> UslugiPlatnika(long platnikId) =>
        UslugiOczekujace("u.pokoj_id IN (SELECT pokoj_id FROM rezerwacje WHERE platnik_id=@platnikId AND idem=0 AND rodzaj IN ('Z','M'))",
            new { platnikId });

    /// <summary>Pozycje z wpisów uslczeka spełniających warunek; dane usługi ze słownika.</summary>
    private List<PozycjaRachunku> UslugiOczekujace(string warunek, object? parametry)
    {
        if (!_baza.TabelaIstnieje("uslczeka"))
            return [];
        return _baza.Zapytanie(
            "SELECT u.id, u.usluga_id, u.nazwa, u.ilosc, u.cena, u.upust, s.ind_typ, s.vat, s.jm, s.pkwiu, s.grupa, s.dopisek, s.gastro "
            + "FROM uslczeka u LEFT JOIN slusl s ON s.id=u.usluga_id WHERE " + warunek + " ORDER BY u.data, u.id",
            parametry).Rows.Cast<DataRow>()
            .Select(u =>
            {
                PozycjaRachunku poz = PozycjaZeSlownika(u, u.Dec("ilosc"));
                poz.UslugaId = u.Long("usluga_id");
                poz.Upust = u.Dec("upust");
                poz.Oczekujace = [u.Long("id")];
                return poz;
            }).ToList();
    }

    /// <summary>Suma przedpłat (raport.kwota) o podanych id; zera pomijane.</summary>
    public decimal Przedplaty(IEnumerable<long> rekasy)
    {
        List<long> ids = rekasy.Where(id => id != 0).Distinct().ToList();
        if (ids.Count == 0)
            return 0;
        return Convert.ToDecimal(_baza.Skalar("SELECT IFNULL(SUM(kwota),0) FROM raport WHERE id IN (" + string.Join(",", ids) + ")") ?? 0m);
    }

    /// <summary>Faktury zaliczkowe (rezerwacje.idemp) nierozliczonych meldunków płatnika: id, sdow, data, bra, brb, brc.</summary>
    public DataTable Zaliczki(long platnikId)
    {
        if (!_baza.MaKolumne("rezerwacje", "idemp"))
            return new DataTable();
        return _baza.Zapytanie(
            "SELECT d.id, d.sdow, d.data, d.bra, d.brb, d.brc FROM dokument d WHERE d.id IN "
            + "(SELECT idemp FROM rezerwacje WHERE platnik_id=@platnikId AND idem=0 AND idemp<>0) ORDER BY d.id",
            new { platnikId });
    }

    /// <summary>Id dokumentu o podanym numerze; 0 gdy brak.</summary>
    public long IdDokumentu(string numer) =>
        _baza.SkalarLong("SELECT id FROM dokument WHERE TRIM(sdow)=@numer ORDER BY id LIMIT 1", new { numer = numer.Trim() });

    /// <summary>Czy istnieje dokument o podanym numerze.</summary>
    public bool NumerZajety(string numer) => IdDokumentu(numer) != 0;

    /// <summary>Rodzaje dokumentów sprzedaży z dokseth (bez zakupu i faktur zbiorczych).</summary>
    public List<RodzajDokumentu> RodzajeDokumentow()
    {
        string warunek = _baza.MaKolumne("dokseth", "zakup") ? " WHERE (zakup='0' OR zakup='' OR zakup IS NULL)" : "";
        return _baza.Zapytanie("SELECT * FROM dokseth" + warunek + " ORDER BY id").Rows.Cast<DataRow>()
            .Select(r => new RodzajDokumentu
            {
                Id = r.Long("id"), Nazwa = r.Str("nazwa").Trim(), Symbol = r.Str("symbol").Trim(), Numer = r.Long("numer"),
                Korekta = r.Flaga("korekta"), WymagaNip = r.Flaga("wymaganip"), Fiskal = r.Str("fiskal").Trim(),
                Wzor = r.Str("wzor").Trim(), WspolneId = r.Long("wspolne_id"),
            }).ToList();
    }

    /// <summary>Zwraca numer dokumentu wytworzony według wzorca. We wzorze mogą występować kody: #N-numer,
    /// #D-dzień miesiąca, #M-miesiąc, #R-rok, #r-rok dwucyfrowy. Pusty wzór = #N/symbol.</summary>
    public static string FormatujNumer(string wzor, long nr, string symbol, DateTime data)
    {
        if (wzor.Trim().Length == 0 || wzor == "\"\"") wzor = "#N/" + symbol;
        var wynik = new System.Text.StringBuilder();
        bool kody = false;
        foreach (char c in wzor)
        {
            // '#' obejmuje tylko jeden następny znak
            if (c == '#') { kody = true; continue; }
            if (kody && c == 'N') wynik.Append(nr);
            else if (kody && c == 'D') wynik.Append(data.ToString("dd"));
            else if (kody && c == 'M') wynik.Append(data.ToString("MM"));
            else if (kody && c == 'r') wynik.Append(data.ToString("yy"));
            else if (kody && c == 'R') wynik.Append(data.ToString("yyyy"));
            else wynik.Append(c);
            kody = false;
        }
        return wynik.ToString();
    }

    /// <summary>Nadaje numer dokumentu rodzaju: kolejny z licznika dokseth (wspólnego, gdy wspolne_id) albo numer ręczny,
    /// zapisywany w liczniku, gdy <paramref name="zapamietaj"/>.</summary>
    public string NadajNumer(RodzajDokumentu r, long? numerReczny, bool zapamietaj, DateTime data)
    {
        // Rodzaje ze wspólną numeracją zwiększają i czytają licznik wskazanego rodzaju – z jego symbolem i wzorem.
        long id = r.Id;
        if (_baza.MaKolumne("dokseth", "wspolne_id"))
        {
            long wspolne = _baza.SkalarLong("SELECT wspolne_id FROM dokseth WHERE id=@id", new { id });
            if (wspolne > 0) id = wspolne;
        }
        if (numerReczny is null)
            _baza.Wykonaj("UPDATE dokseth SET numer=numer+1 WHERE id=@id", new { id });
        else if (zapamietaj)
            _baza.Wykonaj("UPDATE dokseth SET numer=@numer WHERE id=@id", new { numer = numerReczny.Value, id });
        DataTable t = _baza.Zapytanie("SELECT * FROM dokseth WHERE id=@id", new { id });
        if (t.Rows.Count == 0) throw new InvalidOperationException($"Brak rodzaju dokumentu id={r.Id} w dokseth.");
        DataRow d = t.Rows[0];
        return FormatujNumer(d.Str("wzor").Trim(), numerReczny ?? d.Long("numer"), d.Str("symbol").Trim(), data);
    }

    /// <summary>
    /// Zapisuje dokument: nagłówek (dokument, sumy wg stawek VAT), pozycje (obroty); usuwa rozliczone usługi oczekujące,
    /// oznacza meldunki jako rozliczone (idem) i wystawia dokumenty kasowe wpłat. Zwraca id i numer dokumentu.
    /// </summary>
    public (long id, string numer) Zapisz(Rachunek r, long idPracownika, long idDokumentuPoczatkowego)
    {
        string numer = NadajNumer(r.Rodzaj, r.NumerReczny, r.ZapamietajNumer, DateTime.Today);
        // pozycje bez stawki liczone w stawce A
        decimal Br(string litera) => r.Pozycje
            .Where(p => (string.IsNullOrWhiteSpace(p.Vat) ? "A" : p.Vat.Trim().ToUpperInvariant()) == litera).Sum(p => p.Wartosc);
        var d = new Dictionary<string, object?>
        {
            ["sdow"] = numer, ["typ"] = r.Rodzaj.Id, ["kod"] = r.PlatnikId,
            ["data"] = DateTime.Today, ["czas"] = DateTime.Now.ToString("HH:mm"),
            ["termin"] = r.Termin.Date, ["datasp"] = r.DataSprzedazy.Date, ["spzaplaty"] = r.FormaPlatnosci,
            // przedpłata meldunków jest już zapłacona
            ["kwota"] = r.Kwota, ["zaplata"] = r.Zaplacono + r.Przedplata, ["przedplata"] = r.Przedplata, ["prac"] = idPracownika,
            ["nrorig"] = r.NrOryginalu, ["dataorig"] = r.DataOryginalu ?? DateTime.MinValue, ["idk"] = idDokumentuPoczatkowego,
            ["dopisy1"] = r.Dopisy1, ["dopisy2"] = r.Dopisy2,
        };
        foreach ((string kol, string litera) in new[] { ("bra", "A"), ("brb", "B"), ("brc", "C"), ("brd", "D"), ("bre", "E"), ("brf", "F"), ("br0", "0"), ("brz", "Z") })
            d[kol] = Br(litera);
        long id = _baza.Wstaw("dokument", d);

        foreach (PozycjaRachunku p in r.Pozycje)
            _baza.Wstaw("obroty", new Dictionary<string, object?>
            {
                ["idd"] = id, ["ind_typ"] = p.IndTyp, ["usluga"] = p.Nazwa, ["ilosc"] = p.Ilosc,
                ["cena"] = p.Cena, ["upust"] = p.Upust, ["idt"] = p.UslugaId,
            });

        List<long> oczekujace = r.Pozycje.SelectMany(p => p.Oczekujace).Distinct().ToList();
        if (oczekujace.Count > 0)
            _baza.Wykonaj("DELETE FROM uslczeka WHERE id IN (" + string.Join(",", oczekujace) + ")");
        List<long> meldunki = r.Meldunki.Select(m => m.Id).Distinct().ToList();
        if (meldunki.Count > 0)
            _baza.Wykonaj("UPDATE rezerwacje SET idem=@id WHERE id IN (" + string.Join(",", meldunki) + ")", new { id });

        foreach (Platnosc p in r.Platnosci.Where(p => p.Kwota != 0))
            WystawDokumentKasowy(id, r.PlatnikId, p.Forma, p.Kwota, $"{(p.Kwota < 0 ? "Zwrot" : "Wpłata")} do {numer} z dnia {DateTime.Today:yyyy-MM-dd}", idPracownika, p.Numer);
        return (id, numer);
    }

    /// <summary>
    /// Wystawia dokument kasowy (raport). Gotówka (G) dostaje numer KP (wpłata) albo KW (wypłata) z liczników stkasy,
    /// pozycję w bieżącym raporcie kasowym i zmienia stan kasy; inne formy – wpisany numer. Zwraca id wpisu.
    /// </summary>
    public long WystawDokumentKasowy(long dokumentId, long kod, string forma, decimal kwota, string tresc, long idPracownika, string wpisanyNumer)
    {
        forma = (forma ?? "G").Trim().ToUpperInvariant();
        if (forma.Length == 0) forma = "G";
        string nr = (wpisanyNumer ?? "").Trim();
        if (forma == "G" && kwota != 0)
        {
            // znak kwoty wybiera licznik: ujemna – KW (nkw), dodatnia – KP (nkp)
            string licznik = kwota < 0 ? "nkw" : "nkp";
            _baza.Wykonaj($"UPDATE stkasy SET {licznik}={licznik}+1");
            nr = (kwota < 0 ? "KW" : "KP") + _baza.SkalarLong($"SELECT {licznik} FROM stkasy LIMIT 1").ToString().PadLeft(6);
        }
        long nrrap = _baza.SkalarLong("SELECT nrrap FROM stkasy LIMIT 1");
        long id = _baza.Wstaw("raport", new Dictionary<string, object?>
        {
            ["dokument_id"] = dokumentId, ["kod"] = kod, ["nr"] = nr, ["data"] = DateTime.Today, ["kwota"] = kwota,
            ["rodzaj"] = forma, ["cynk"] = tresc, ["nrrap"] = nrrap, ["prac"] = idPracownika,
        });
        if (forma == "G")
        {
            // pozycja = liczba wpisów gotówkowych raportu do tego włącznie
            long pozycja = _baza.SkalarLong("SELECT COUNT(*) FROM raport WHERE nrrap=@nrrap AND rodzaj='G' AND id<=@id", new { nrrap, id });
            _baza.Wykonaj("UPDATE raport SET nrpoz=@pozycja WHERE id=@id", new { pozycja, id });
            _baza.Wykonaj("UPDATE stkasy SET stkasy=stkasy+@kwota", new { kwota });
        }
        return id;
    }
}
