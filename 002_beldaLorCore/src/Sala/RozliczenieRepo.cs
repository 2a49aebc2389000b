/*
 * Keeps the table of sales document types (dokseth), issues sales documents and cash documents,
 * and reverses, deletes or converts issued documents. Every database call goes through the Baza
 * wrapper, and ParametryRepo supplies VAT rates and payment forms. Issuing a document runs inside
 * one Baza transaction: the order lines are loaded and checked (Pozycje), totalled (Sumy) and
 * numbered (ZwiekszNumer then FormatujNumer). The header and its lines are then inserted, the
 * caller's action runs, and a cash document may follow (WystawDokumentKasowy). Many statements
 * first check MaKolumne or TabelaIstnieje, so the same code runs on schemas that lack optional
 * columns or tables.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Sala;

public sealed class RozliczenieRepo
{
    /// <summary>
    /// Set only in the constructor. The class keeps no other state between calls.
    /// </summary>
    private Baza _baza;
    private ParametryRepo _parametry;

    public RozliczenieRepo(Baza baza, ParametryRepo parametry)
    {
        _baza = baza;
        _parametry = parametry;
    }

    /// <summary>
    /// Whitelist of dokseth columns. It limits which fields are copied when a branch's types are
    /// seeded from filia "0", and which caller keys ZapiszRodzajDokumentu accepts. Neither id nor
    /// filia is on it, so filia is always set separately.
    /// </summary>
    private static readonly string[] PolaRodzaju = { "symbol", "nazwa", "numer", "fiskal", "koryg", "zakup", "drukarka1", "drukarka2", "drukarka3",
        "wyd1", "wyd2", "wyd3", "wyd1grup", "wyd2grup", "wyd3grup", "wzor", "prior", "ksef" };

    // ---------- Rodzaje dokumentów ----------

    /// <summary>Wszystkie rodzaje sprzedażowe dostępne na filii (bez kartotek zakupów). <paramref name="blokada"/> — symbole
    /// rodzajów zablokowanych dla tej edycji programu (np. tylko gastronomiczne na edycji handlowej).</summary>
    public List<RodzajSprzedazy> RodzajeDokumentow(string filia, string blokada = "")
    {
        // Collects the conditions and their parameters. The branch value goes in through w.Param
        // rather than being spliced into the SQL text.
        var w = new WarunekSql();
        // An empty or NULL zakup counts as a sales type, the same as '0'.
        w.Dodaj("(zakup='0' OR zakup='' OR zakup IS NULL)");
        // Without a filia column the list covers every row in dokseth.
        if (_baza.MaKolumne("dokseth", "filia")) w.Dodaj("filia=" + w.Param(filia, "p"));
        bool ma_prior = _baza.MaKolumne("dokseth", "prior");
        // A prior of -1 hides the type from this list. The other types are ordered by prior, then
        // by id.
        if (ma_prior) w.Dodaj("prior<>-1");
        // The blokada check is a case-insensitive substring test. With blokada "FV,PA", the
        // symbols "FV", "PA" and also "V" are dropped, and so is an empty symbol whenever blokada
        // is not blank. A blank or whitespace-only blokada keeps every type.
        return _baza.Zapytanie("SELECT * FROM dokseth WHERE " + w.Sql + (ma_prior ? " ORDER BY prior, id" : " ORDER BY id"), w.Parametry)
            .Rows.Cast<DataRow>().Select(Mapuj)
            .Where(r => blokada.Trim().Length == 0 || !blokada.Contains(r.Symbol, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public RodzajSprzedazy? Rodzaj(long id)
    {
        // Looks up by id alone, with no branch or purchase filter.
        var t = _baza.Zapytanie("SELECT * FROM dokseth WHERE id=@id", new { id });
        return t.Rows.Count == 0 ? null : Mapuj(t.Rows[0]);
    }

    /// <summary>Rodzaje dokumentów (pełne pola dokseth) do ekranu edycji. Jeżeli danej filii nie ma jeszcze rodzajów – skopiuj je z filii "0".</summary>
    public DataTable RodzajeDokumentowEdycja(string filia)
    {
        bool ma_filia = _baza.MaKolumne("dokseth", "filia");
        // Seeding happens only once per branch: when filia is not "0" and the branch has no rows
        // yet. If filia "0" itself has no rows, nothing is inserted.
        if (ma_filia && filia != "0" && _baza.SkalarLong("SELECT COUNT(*) FROM dokseth WHERE filia=@f", new { f = filia }) == 0)
        {
            foreach (DataRow r in _baza.Zapytanie("SELECT * FROM dokseth WHERE filia='0' ORDER BY id").Rows)
            {
                // Copies only the whitelisted columns the table actually has and turns DBNull into
                // null. The id is not copied, so each copy gets a new one.
                var pola = PolaRodzaju.Where(r.Table.Columns.Contains).ToDictionary(k => k, k => (object?)(r[k] == DBNull.Value ? null : r[k]));
                // The counters and printer fields start at 0 in the new branch, so its first
                // ZwiekszNumer call yields number 1.
                foreach (var k in new[] { "numer", "drukarka1", "drukarka2", "drukarka3", "wyd1", "wyd2", "wyd3", "wyd1grup", "wyd2grup", "wyd3grup" })
                    if (pola.ContainsKey(k)) pola[k] = 0;
                pola["filia"] = filia;
                _baza.Wstaw("dokseth", pola);
            }
        }
        // When the table has no filia column, @f is passed but unused and every row is returned.
        return _baza.Zapytanie("SELECT * FROM dokseth" + (ma_filia ? " WHERE filia=@f" : "") + " ORDER BY "
            + (_baza.MaKolumne("dokseth", "prior") ? "prior, id" : "id"), new { f = filia });
    }

    /// <summary>Dodaje (id=0) albo aktualizuje rodzaj dokumentu w dokseth; zwraca jego id. Liczniki (numer, drukarki) zachowuje, gdy ich nie podano.</summary>
    public long ZapiszRodzajDokumentu(long id, string filia, IDictionary<string, object?> pola)
    {
        // Keys are matched case-insensitively and stored in lower case, and keys outside
        // PolaRodzaju are dropped. Two keys that differ only in case make ToDictionary throw.
        var p = pola.Where(p => PolaRodzaju.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);
        // Symbols are stored trimmed and upper-cased, so " fv " is saved and checked as "FV".
        string symbol = (p.GetValueOrDefault("symbol")?.ToString() ?? "").Trim().ToUpperInvariant();
        string nazwa = (p.GetValueOrDefault("nazwa")?.ToString() ?? "").Trim();
        if (symbol.Length == 0) throw new InvalidOperationException("Symbol dokumentu nie może być pusty.");
        if (nazwa.Length == 0) throw new InvalidOperationException("Nazwa dokumentu nie może być pusta.");
        p["symbol"] = symbol;
        p["nazwa"] = nazwa;
        bool ma_filia = _baza.MaKolumne("dokseth", "filia");
        // Uniqueness is checked per branch when the column exists, skipping the row's own id. With
        // id 0, any existing row with that symbol is a conflict.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM dokseth WHERE symbol=@s AND id<>@id" + (ma_filia ? " AND filia=@f" : ""), new { s = symbol, id, f = filia }) > 0)
            throw new InvalidOperationException("Dokument o takim symbolu już istnieje.");
        // The filia argument overrides any filia the caller put in pola.
        if (ma_filia) p["filia"] = filia;
        if (id == 0)
            return _baza.Wstaw("dokseth", p);
        _baza.Aktualizuj("dokseth", id, p);
        return id;
    }

    /// <summary>Usuwa rodzaj dokumentu – o ile nie istnieją wystawione dokumenty tego typu.</summary>
    public void UsunRodzajDokumentu(long id)
    {
        // A type counts as used if it appears in dokument, or in dokupz when that table exists.
        long uzyte = _baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE typ=@id", new { id })
            + (_baza.TabelaIstnieje("dokupz") ? _baza.SkalarLong("SELECT COUNT(*) FROM dokupz WHERE typ=@id", new { id }) : 0);
        if (uzyte > 0) throw new InvalidOperationException("Nie można usunąć tego dokumentu, gdyż istnieją wystawione dokumenty tego typu.");
        _baza.Wykonaj("DELETE FROM dokseth WHERE id=@id", new { id });
    }

    // ---------- Płatności z wystawionych dokumentów (F5 z rozliczenia) ----------

    /// <summary>Wystawione dokumenty kontrahenta: nr, data, kwota, zapłata, do zapłaty, termin, forma, po terminie (dni).</summary>
    public DataTable DokumentyKontrahenta(long kod, bool tylkoNiezaplacone)
    {
        // The remainder is computed in SQL. The unpaid filter is kwota<>zaplata, so overpaid
        // documents are listed too.
        var t = _baza.Zapytanie("SELECT id, sdow, data, kwota, zaplata, kwota-zaplata AS pozostalo, termin, spzaplaty FROM dokument WHERE kod=@k"
            + (tylkoNiezaplacone ? " AND kwota<>zaplata" : "") + " ORDER BY id", new { k = kod });
        // Stays DBNull unless the document is overdue and still has a remainder.
        t.Columns.Add("po_terminie", typeof(int));
        foreach (DataRow row in t.Rows)
        {
            var termin = row.Data("termin");
            // Example: termin ten days ago with 25.00 left gives 10. A termin of today gives 0 and
            // leaves DBNull, and a fully paid document is skipped.
            if (termin is { } te && row.Dec("pozostalo") != 0)
            {
                int dni = (DateTime.Today - te).Days;
                if (dni > 0) row["po_terminie"] = dni;
            }
        }
        // Marks the added values as unchanged, so the table is returned with no pending row edits.
        t.AcceptChanges();
        return t;
    }

    /// <summary>Dotychczasowe wpłaty/wypłaty do dokumentu.</summary>
    public DataTable WplatyDoDokumentu(long idDokumentu)
        => _baza.Zapytanie("SELECT id, nr, data, IF(rodzaj='G', ABS(kwota), kwota) AS kwota, rodzaj, nrrap, nrpoz, cynk AS tresc FROM raport"
            + " WHERE dokument_id=@id ORDER BY id", new { id = idDokumentu });

    /// <summary>Dopłata do istniejącego dokumentu: wystawia dokument kasowy KP(+) albo KW(−) i uzupełnia „zaplata” dokumentu.
    /// Zwraca id dokumentu kasowego.</summary>
    public long Doplata(long idDokumentu, decimal kwota, string forma, long prac)
    {
        // A zero amount is rejected because the sign decides KP or KW in WystawDokumentKasowy.
        if (kwota == 0) throw new InvalidOperationException("Nie można wystawić dokumentu – kwota jest równa 0.");
        // The document is read before the transaction starts, and only its id, contractor, symbol
        // and date are used.
        var dok = _baza.Zapytanie("SELECT id, kod, sdow, data, kwota, zaplata FROM dokument WHERE id=@id", new { id = idDokumentu });
        if (dok.Rows.Count == 0) throw new InvalidOperationException("Nie ma takiego dokumentu.");
        var d = dok.Rows[0];
        // The cash document and the zaplata update run in the same Baza transaction.
        return _baza.Transakcja(() =>
        {
            // The signed amount is passed through unchanged: a negative dopłata yields KW, and the
            // cash document is dated today.
            long id_kasowego = WystawDokumentKasowy(idDokumentu, d.Long("kod"), forma, kwota,
                $"Dopłata do {d.Str("sdow").Trim()} z dnia {d.Data("data"):yyyy-MM-dd}", DateTime.Today, prac);
            // Adds the signed amount, so a negative dopłata lowers zaplata.
            _baza.Wykonaj("UPDATE dokument SET zaplata=zaplata+@k WHERE id=@id", new { k = kwota, id = idDokumentu });
            return id_kasowego;
        });
    }

    /// <summary>Wpłata zaliczki / wypłata zwrotu za zaliczkę: dokument kasowy bez powiązania z dokumentem sprzedaży.
    /// Zwraca id dokumentu kasowego (raport).</summary>
    public long Wplata(long kod, decimal wplacono, decimal pobrano, string forma, string tresc, long prac)
    {
        // Exactly one of the two amounts must be non-zero. For example, wplacono 0 with pobrano 50
        // becomes -50 and yields KW.
        if (wplacono == 0 && pobrano == 0) throw new InvalidOperationException("Nie można wystawić dokumentu – kwota jest równa 0.");
        if (wplacono != 0 && pobrano != 0) throw new InvalidOperationException("Podaj albo kwotę wpłaconą, albo pobraną.");
        // Also rejects a null tresc before the Trim below.
        if ((tresc ?? "").Trim().Length == 0) throw new InvalidOperationException("Nie podano treści dokumentu (pole „Dotyczy”).");
        // Passes the fixed value 999_999 as the dokument id instead of a sales document id. The
        // amount withdrawn is negated.
        return _baza.Transakcja(() => WystawDokumentKasowy(999_999, kod, forma, wplacono != 0 ? wplacono : -pobrano,
            tresc.Trim(), DateTime.Today, prac));
    }

    /// <summary>Dokument kasowy (raport) wraz z danymi kontrahenta – do wydruku KP/KW.</summary>
    public DataRow? DokumentKasowy(long id)
    {
        // The LEFT JOIN still returns a cash document whose contractor row is missing, with null
        // contractor fields.
        var t = _baza.Zapytanie("SELECT r.*, k.kto, k.kto1, k.ulica, k.kodpocz, k.miasto, k.nip FROM raport r"
            + " LEFT JOIN slowodb k ON k.kod=r.kod WHERE r.id=@id", new { id });
        return t.Rows.Count > 0 ? t.Rows[0] : null;
    }

    /// <summary>Rodzaj dokumentu „Paragon” (symbol PA, sprzedażowy).
    /// Jeżeli paragonu nie ma na liście rodzajów, wybierany jest ten z id=2.</summary>
    public RodzajSprzedazy Paragon()
    {
        // Takes the first sales PA type by id across all branches. The fallback to id 2 does not
        // check the symbol.
        var t = _baza.Zapytanie("SELECT * FROM dokseth WHERE symbol='PA' AND (zakup='0' OR zakup='' OR zakup IS NULL) ORDER BY id LIMIT 1");
        if (t.Rows.Count == 0) t = _baza.Zapytanie("SELECT * FROM dokseth WHERE id=2");
        if (t.Rows.Count == 0) throw new InvalidOperationException("Brak rodzaju dokumentu „Paragon” (dokseth: symbol PA albo id 2).");
        return Mapuj(t.Rows[0]);
    }

    /// <summary>
    /// Turns fiskal from text into a number with ParametryRepo.Val and casts it to int. The
    /// optional ksef and wyd1 columns default to 0.
    /// </summary>
    private static RodzajSprzedazy Mapuj(DataRow r) => new(
        r.Long("id"),
        r.Str("symbol").Trim(),
        r.Str("nazwa").Trim(),
        (int)ParametryRepo.Val(r.Str("fiskal")),
        r.Str("koryg").Trim(),
        r.Table.Columns.Contains("ksef") ? r.Int("ksef") : 0,
        r.Table.Columns.Contains("wyd1") ? r.Int("wyd1") : 0);

    // ---------- Pozycje rachunków ----------

    /// <summary>Pozycje zamówienia (tabela <c>zamowie1</c>) dołączone do słownika potraw: stawka VAT,
    /// cena gastronomiczna, punkty i kaucja ze słownika.</summary>
    public List<PozycjaRachunku> Pozycje(long idZamowienia)
    {
        var pola = string.Join(", ", new[] { "z.id", "z.idt", "z.ind_typ", "z.usluga", "z.ilosc", "z.cena", "z.upust", "z.magazyn" });
        // The LEFT JOIN keeps lines whose ind_typ is missing from slpotraw; sid is then null, so
        // WSlowniku is false and vat is ''. KolumnaPotrawy replaces missing slpotraw columns with
        // a literal 0. A line repeats once for each slpotraw row with the same ind_typ.
        return _baza.Zapytanie($"SELECT {pola}, s.id AS sid, IFNULL(s.vat,'') AS vat, "
            + $"{KolumnaPotrawy("cenagas", "0")} AS cenagas, {KolumnaPotrawy("punkty", "0")} AS punkty, {KolumnaPotrawy("kaucja", "0")} AS kaucja "
            + "FROM zamowie1 z LEFT JOIN slpotraw s ON s.ind_typ=z.ind_typ WHERE z.idz=@id ORDER BY z.id", new { id = idZamowienia })
            .Rows.Cast<DataRow>().Select(r => new PozycjaRachunku
            {
                Id = r.Long("id"),
                Idt = r.Long("idt"),
                Indeks = r.Str("ind_typ").Trim(),
                Nazwa = r.Str("usluga").Trim(),
                Ilosc = r.Dec("ilosc"),
                CenaCennikowa = r.Dec("cena"),
                Upust = r.Dec("upust"),
                Vat = r.Str("vat").Trim().ToUpperInvariant(),
                Magazyn = r.Str("magazyn").Trim(),
                CenaGastronomiczna = r.Dec("cenagas"),
                PunktyNaSztuke = (int)r.Dec("punkty"),
                KaucjaNaSztuke = r.Dec("kaucja"),
                WSlowniku = r["sid"] is not DBNull,
            }).ToList();
    }

    /// <summary>Sumy dokumentu (do podglądu na ekranie przed wystawieniem).</summary>
    public SumyRachunku Sumy(IEnumerable<PozycjaRachunku> pozycje)
    {
        // Only lines found in the dish dictionary are counted; the rest add nothing to any total.
        var poz = pozycje.Where(p => p.WSlowniku).ToList();
        var stawki = _parametry.StawkiVat();
        var vat = new Dictionary<char, decimal>();
        foreach (var p in poz)
        {
            // Only the first character of the VAT code is used, and an empty code is counted under
            // 'A'.
            char x = p.Vat.Length > 0 ? p.Vat[0] : 'A';
            vat[x] = vat.GetValueOrDefault(x) + p.Wartosc;
        }
        // Each VAT group is rounded before Netto and Vat are derived from it. Brutto is rounded
        // from the unrounded total, so groups of 10.005 and 0.005 give WgVat 10.01 + 0.01 = 10.02
        // but Brutto 10.01.
        foreach (var x in vat.Keys.ToList()) vat[x] = Math.Round(vat[x], 2, MidpointRounding.AwayFromZero);

        // WartoscGastronomiczna uses the default to-even rounding (2.345 becomes 2.34), while
        // Brutto and Kaucja round away from zero (2.345 becomes 2.35).
        return new SumyRachunku
        {
            Brutto = Math.Round(poz.Sum(p => p.Wartosc), 2, MidpointRounding.AwayFromZero),
            Kaucja = Math.Round(poz.Sum(p => p.Kaucja), 2, MidpointRounding.AwayFromZero),
            WartoscGastronomiczna = Math.Round(poz.Sum(p => p.Ilosc * p.CenaGastronomiczna), 2),
            Punkty = poz.Sum(p => p.Punkty),
            WgVat = vat,
            Netto = vat.Sum(x => stawki.Netto(x.Value, x.Key.ToString())),
            Vat = vat.Sum(x => stawki.Vat(x.Value, x.Key.ToString())),
        };
    }

    /// <summary>Upust gościa na wszystkie pozycje zamówienia (oprócz pozycji zaliczek).</summary>
    public void UstawUpustGoscia(long idZamowienia, decimal upust)
        => _baza.Wykonaj("UPDATE zamowie1 SET upust=@u WHERE ind_typ NOT LIKE 'ZAL%' AND idz=@id", new { u = upust, id = idZamowienia });

    /// <summary>Zastępuje ceny pozycji zamówienia (oprócz zaliczek) cenami ze słownika potraw i zeruje upust: kolumna wg
    /// <paramref name="autocena"/> (2 – cenagas, 3 – cenahh, 4 – cenad, 5 – cena2, 6 – cenaza, inaczej cena). Zwraca liczbę zmienionych pozycji.</summary>
    public int CenySpecjalne(long idZamowienia, int autocena)
    {
        // Any autocena value without a mapping, such as 0 or 1, uses the plain cena column.
        string kolumna = autocena switch { 2 => "cenagas", 3 => "cenahh", 4 => "cenad", 5 => "cena2", 6 => "cenaza", _ => "cena" };
        // Falls back to cena when this schema's slpotraw lacks the chosen column.
        if (!_baza.MaKolumne("slpotraw", kolumna)) kolumna = "cena";
        // The inner JOIN leaves lines without a dictionary entry untouched. wartosc is recomputed
        // from the new price and rounded to 2 places.
        return _baza.Wykonaj($"UPDATE zamowie1 z JOIN slpotraw s ON s.ind_typ=z.ind_typ SET z.upust=0, z.cena=s.{kolumna}, z.wartosc=ROUND(s.{kolumna}*z.ilosc,2) "
            + "WHERE z.ind_typ NOT LIKE 'ZAL%' AND z.idz=@id", new { id = idZamowienia });
    }

    // ---------- Numeracja i wystawienie dokumentu ----------

    /// <summary>Zwiększa licznik numeracji o jeden i zwraca gotowy symbol dokumentu (<c>dokseth.wzor</c>).</summary>
    public string ZwiekszNumer(long idRodzaju, string filia, DateTime? data = null)
    {
        long id = idRodzaju;
        // A type with wspolne_id > 0 shares another type's counter. For example, type 5 with
        // wspolne_id 3 increments row 3, and row 3's wzor and symbol shape the result.
        if (_baza.MaKolumne("dokseth", "wspolne_id"))
        {
            long wspolne = _baza.SkalarLong("SELECT wspolne_id FROM dokseth WHERE id=@id", new { id });
            if (wspolne > 0) id = wspolne;
        }
        // Increments before reading, so the returned number is the one just reserved. If the row
        // is missing, nothing is updated and the check below throws.
        _baza.Wykonaj("UPDATE dokseth SET numer=numer+1 WHERE id=@id", new { id });
        var t = _baza.Zapytanie("SELECT * FROM dokseth WHERE id=@id", new { id });
        if (t.Rows.Count == 0) throw new InvalidOperationException($"Brak rodzaju dokumentu id={idRodzaju} w dokseth.");
        var r = t.Rows[0];
        // Without a wzor column the default pattern in FormatujNumer applies.
        string wzor = r.Table.Columns.Contains("wzor") ? r.Str("wzor").Trim() : "";
        return FormatujNumer(wzor, r.Str("symbol").Trim(), r.Long("numer"), filia, data ?? DateTime.Today);
    }

    /// <summary>Zwraca symbol dokumentu wytworzony według wzorca. W symbolu mogą występować kody: #N-numer,
    /// #D-dzień miesiąca, #M-miesiąc, #R-rok, #r-rok dwucyfrowy, #F-filia.</summary>
    public static string FormatujNumer(string wzor, string symbol, long numer, string filia, DateTime d)
    {
        // A pattern made of two quote characters is treated like an empty one, giving symbol +
        // "#N" (for example "PA17").
        if (wzor.Length == 0 || wzor == "\"\"") wzor = symbol + "#N";
        var wynik = new System.Text.StringBuilder();
        // Only the character straight after a '#' is read as a code. "FV#N/#F" with numer 17 and
        // filia "2" gives "FV17/2". An unknown code such as "#X" gives "X", and "##N" gives the
        // number, so '#' itself is never output. Numbers are not padded.
        bool kody = false;
        foreach (char c in wzor)
        {
            if (c == '#') { kody = true; continue; }
            if (kody && c == 'N') wynik.Append(numer);
            else if (kody && c == 'D') wynik.Append(d.ToString("dd"));
            else if (kody && c == 'M') wynik.Append(d.ToString("MM"));
            else if (kody && c == 'r') wynik.Append(d.ToString("yy"));
            else if (kody && c == 'R') wynik.Append(d.ToString("yyyy"));
            else if (kody && c == 'F') wynik.Append(filia);
            else wynik.Append(c);
            // Resets after every character that is not '#', so codes never span two characters.
            kody = false;
        }
        return wynik.ToString();
    }

    /// <summary>Wystawia dokument (sprzedaż) z pozycji zamówienia: zapisuje <c>dokument</c> i jego pozycje w <c>obroty</c>,
    /// po czym archiwizuje i usuwa zamówienie.</summary>
    public WynikRachunku Wystaw(DaneRachunku d)
    {
        return _baza.Transakcja(() =>
        {
            // Lines are read again inside the transaction, so the document reflects the order as
            // it stands now.
            var poz = Pozycje(d.IdZamowienia);
            if (poz.Count == 0) throw new InvalidOperationException("Zamówienie nie ma pozycji – zostało już rozliczone albo usunięte na innym stanowisku.");
            var nieznane = poz.Where(p => !p.WSlowniku).Select(p => p.Indeks + " " + p.Nazwa).ToList();
            if (nieznane.Count > 0) throw new InvalidOperationException("Pozycji nie ma w słowniku potraw – popraw zamówienie:\n" + string.Join("\n", nieznane));
            // Archiving and deleting the order run inside Zapisz, in the same transaction as the
            // inserts.
            return Zapisz(d, poz, () => ArchiwizujIUsun(d.IdZamowienia));
        });
    }

    /// <summary>Wystawia dokument na podstawie gotowej listy pozycji. <paramref name="poZapisie"/> –
    /// co zrobić z zamówieniem po zapisaniu; wywoływane w tej samej transakcji.</summary>
    public WynikRachunku WystawZPozycji(DaneRachunku d, List<PozycjaRachunku> poz, Action poZapisie)
    {
        // Both checks run before the transaction opens, so a rejected list writes nothing.
        if (poz.Count == 0) throw new InvalidOperationException("Brak pozycji do wystawienia dokumentu.");
        var nieznane = poz.Where(p => !p.WSlowniku).Select(p => p.Indeks + " " + p.Nazwa).ToList();
        if (nieznane.Count > 0) throw new InvalidOperationException("Pozycji nie ma w słowniku potraw:\n" + string.Join("\n", nieznane));
        return _baza.Transakcja(() => Zapisz(d, poz, poZapisie));
    }

    private WynikRachunku Zapisz(DaneRachunku d, List<PozycjaRachunku> poz, Action poZapisie)
    {
        // Totals come from Sumy, so only lines in the dictionary affect the header amounts.
        var sumy = Sumy(poz);
        // Returns 0 for a VAT group with no lines.
        decimal V(char x) => sumy.WgVat.GetValueOrDefault(x);
        // One timestamp is shared by the header and its syslog entries.
        var teraz = DateTime.Now;
        // The number is drawn before any insert, using FiliaNumeru for #F; the header's filia
        // comes from d.Filia instead.
        string symbol = ZwiekszNumer(d.Rodzaj.Id, d.FiliaNumeru, d.DataSprzedazy);
        // A null Zaplata means the document is paid in the amount of sumy.DoZaplaty.
        decimal zaplata = d.Zaplata ?? sumy.DoZaplaty;

        // Adds the document's total points to the guest once, not line by line. A negative total
        // lowers the balance.
        if (sumy.Punkty != 0)
            _baza.Wykonaj("UPDATE slowodb SET punkty=punkty+@p WHERE kod=@k", new { p = sumy.Punkty, k = d.KodGoscia });

        // Only groups A–F, 0 and Z have br columns. Amounts under any other code are in kwota but
        // in no br column.
        long id_dok = _baza.Wstaw("dokument", new Dictionary<string, object?>
        {
            ["sdow"] = symbol,
            ["filia"] = d.Filia,
            ["nrorig"] = d.NumerOryginalu.Length > 0 ? d.NumerOryginalu : "0",
            ["dataorig"] = d.DataOryginalu.Date,
            ["typ"] = d.Rodzaj.Id,
            ["data"] = teraz,
            ["datasp"] = d.DataSprzedazy,
            ["prac"] = d.Pracownik,
            ["kod"] = d.KodGoscia,
            ["kwota"] = sumy.Brutto,
            ["kaucja"] = sumy.Kaucja,
            ["wargas"] = sumy.WartoscGastronomiczna,
            ["bra"] = V('A'),
            ["brb"] = V('B'),
            ["brc"] = V('C'),
            ["brd"] = V('D'),
            ["bre"] = V('E'),
            ["brf"] = V('F'),
            ["br0"] = V('0'),
            ["brz"] = V('Z'),
            ["osob"] = d.Osob,
            ["termin"] = d.Termin.Date,
            ["rola"] = d.Rola,
            ["dopisy1"] = d.Dopisy,
            ["stanowisko"] = d.Stanowisko,
            ["spzaplaty"] = d.FormaPlatnosci,
            ["zaplata"] = zaplata,
        });

        foreach (var p in poz)
        {
            // When a replacement map is given, a line's magazyn is swapped for its mapped value;
            // unmapped values stay.
            string magazyn = d.PodmianaMagazynow != null && d.PodmianaMagazynow.TryGetValue(p.Magazyn, out var podm) ? podm : p.Magazyn;
            _baza.Wstaw("obroty", new Dictionary<string, object?>
            {
                ["idd"] = id_dok,
                ["idt"] = p.Idt,
                ["ind_typ"] = p.Indeks,
                ["ilosc"] = p.Ilosc,
                ["cena"] = p.Cena,
                ["kaucja"] = p.Kaucja,
                ["usluga"] = p.Nazwa,
                ["cena1"] = p.CenaGastronomiczna,
                ["punkty"] = p.Punkty,
                ["magazyn"] = magazyn,
                ["upust"] = p.Upust,
            });

            // Only lines with positive points are logged; 1_230_000 is written to co as given.
            // Points are right-aligned to 10 characters, and the quantity always has 3 decimals
            // with a dot.
            if (p.Punkty > 0)
                _baza.Wstaw("syslog", new Dictionary<string, object?>
                {
                    ["idx"] = id_dok,
                    ["data"] = teraz,
                    ["kto"] = d.KodGoscia,
                    ["co"] = 1_230_000,
                    ["objaw"] = $"{p.Punkty,10} pkt., {p.Indeks}, {p.Nazwa}, ilość: {p.Ilosc.ToString("0.000",
                        System.Globalization.CultureInfo.InvariantCulture)}",
                });
        }

        // Runs after the header and lines are inserted but before any cash document. For Wystaw
        // this archives and deletes the order.
        poZapisie();

        // Cash is recorded only when asked for and the payment is non-zero. The cash entry is
        // dated with the sale date, while its text shows today's date.
        if (d.DokumentKasowy && zaplata != 0)
            WystawDokumentKasowy(id_dok, d.KodGoscia, d.FormaPlatnosci, zaplata,
                $"Wpłata do: {symbol} z dnia: {DateTime.Today:dd.MM.yyyy}", d.DataSprzedazy.Date, d.Pracownik);

        // The returned zaplata is the value stored in the header, whether given or derived.
        return new WynikRachunku(id_dok, symbol, sumy, zaplata);
    }

    private void ArchiwizujIUsun(long idZamowienia)
    {
        // zamówienie nieoznaczone jako zrealizowane idzie do zamarch
        bool zmien_status = _baza.MaKolumne("zamowie", "zrealizowane") && _baza.SkalarLong("SELECT zrealizowane FROM zamowie WHERE id=@id", new { id = idZamowienia }) != 0;
        if (!zmien_status)
        {
            // Copies must happen before the deletes below, or there is nothing left to archive.
            Kopiuj("zamowie", "zamarch", "id=@id", idZamowienia);
            Kopiuj("zamowie1", "zamarch1", "idz=@id", idZamowienia);
        }
        // Both the header and its lines are deleted whether or not they were archived.
        _baza.Wykonaj("DELETE FROM zamowie WHERE id=@id", new { id = idZamowienia });
        _baza.Wykonaj("DELETE FROM zamowie1 WHERE idz=@id", new { id = idZamowienia });
    }

    /// <summary>Kopiuje wiersze po kolumnach wspólnych obu tabel (końcówka archiwizacji).</summary>
    private void Kopiuj(string z, string doTabeli, string warunek, long id)
    {
        // Without the archive table, archiving is skipped silently and the caller still deletes
        // the order.
        if (!_baza.TabelaIstnieje(doTabeli)) return;
        // Copies only the columns both tables share, quoted with backticks.
        var kol = _baza.Kolumny(z).Where(k => _baza.MaKolumne(doTabeli, k)).Select(k => "`" + k + "`").ToList();
        if (kol.Count == 0) return;
        string lista = string.Join(",", kol);
        // REPLACE INTO overwrites an archive row with the same key instead of failing on a
        // duplicate. The condition is spliced in as text and only @id is bound.
        _baza.Wykonaj($"REPLACE INTO `{doTabeli}` ({lista}) SELECT {lista} FROM `{z}` WHERE {warunek}", new { id });
    }

    /// <summary>Wystawia dokument kasowy (<c>raport</c>) związany z dokumentem sprzedaży – gotówkowy KP/KW wraz z licznikiem i pozycją w raporcie zmiany.</summary>
    public long WystawDokumentKasowy(long idDokumentu, long kod, string forma, decimal kwota, string tresc, DateTime data, long prac)
    {
        // A null or blank form means cash ("G"), and forms are compared in upper case.
        forma = (forma ?? "G").Trim().ToUpperInvariant();
        if (forma.Length == 0) forma = "G";
        string nr = "";
        // Only non-zero cash entries get a KP/KW number; other forms keep an empty nr.
        if (forma == "G" && kwota != 0)
        {
            // Negative amounts use the nkw counter and yield KW; zero or positive amounts use nkp
            // and yield KP.
            string licznik = kwota < 0 ? "nkw" : "nkp";
            // The update hits every stkasy row, while the read below takes only the first.
            _baza.Wykonaj($"UPDATE stkasy SET {licznik}={licznik}+1");
            // Left-padded with spaces to six characters: counter 42 gives "KP    42".
            nr = (kwota < 0 ? "KW" : "KP") + _baza.SkalarLong($"SELECT {licznik} FROM stkasy LIMIT 1").ToString().PadLeft(6);
        }
        // Every entry is tagged with the current report number from stkasy, whatever its form.
        long nrrap = _baza.SkalarLong("SELECT nrrap FROM stkasy LIMIT 1");
        long id_r = _baza.Wstaw("raport", new Dictionary<string, object?>
        {
            ["dokument_id"] = idDokumentu,
            ["kod"] = kod,
            ["nr"] = nr,
            ["data"] = data.Date,
            ["kwota"] = kwota,
            ["rodzaj"] = forma,
            ["cynk"] = tresc,
            ["nrrap"] = nrrap,
            ["prac"] = prac,
        });
        if (forma == "G")
        {
            // The position is this entry's rank among cash entries of the same report: with three
            // earlier ones, nrpoz is 4.
            long pozycja = _baza.SkalarLong("SELECT COUNT(*) FROM raport WHERE nrrap=@n AND rodzaj='G' AND id<=@id", new { n = nrrap, id = id_r });
            _baza.Wykonaj("UPDATE raport SET nrpoz=@p WHERE id=@id", new { p = pozycja, id = id_r });
            // Cash on hand changes by the signed amount: KP adds it, KW subtracts its absolute
            // value.
            _baza.Wykonaj(kwota >= 0 ? "UPDATE stkasy SET stkasy=stkasy+@k" : "UPDATE stkasy SET stkasy=stkasy-@k", new { k = Math.Abs(kwota) });
        }
        return id_r;
    }

    /// <summary>Storno sprzedaży: wystawia dokument-odwrócenie (<c>-STORNO</c>) z ujemnymi kwotami, kopiując pozycje ujemnymi ilościami i zapisuje wpisy do <c>syslog</c>.</summary>
    public long Storno(long idDokumentu, long kto)
    {
        return _baza.Transakcja(() =>
        {
            var d = Dokument(idDokumentu) ?? throw new InvalidOperationException("Dokument został usunięty.");
            string symbol = d.Str("sdow").Trim();
            // A storno cannot itself be reversed.
            if (symbol.EndsWith("-STORNO", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("To jest już dokument storna.");
            // The check is by symbol only: a document counts as reversed if a document named
            // symbol + "-STORNO" already exists.
            if (_baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE sdow=@s", new { s = symbol + "-STORNO" }) > 0)
                throw new InvalidOperationException("Ten dokument został już wystornowany.");
            // The original is logged before the new row exists, and the storno is logged after its
            // insert.
            Dziennik(kto, 6_000_103, "Storno sprzedaży:", d);
            // Case-insensitive keys let the copied column names below match however the DataRow
            // spells them.
            var poz = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["sdow"] = symbol + "-STORNO",
                ["data"] = DateTime.Now,
                ["zaplata"] = 0m,
            };
            // Header fields are copied as they are, with DBNull as null; columns missing from the
            // table are skipped.
            foreach (var k in new[] { "ids", "typ", "prac", "kod", "termin", "spzaplaty", "datasp", "ipos", "spos", "dataorig", "nrorig", "bylafak", "filia", "rola", "osob" })
                if (d.Table.Columns.Contains(k)) poz[k] = d[k] == DBNull.Value ? null : d[k];
            // Money columns are negated and zaplata is set to 0, so the storno carries no payment.
            foreach (var k in new[] { "bra", "brb", "brc", "brd", "bre", "brf", "br0", "brz", "kwota", "wargas", "kaucja" })
                if (d.Table.Columns.Contains(k)) poz[k] = -d.Dec(k);
            long nowy = _baza.Wstaw("dokument", poz);
            Dziennik(kto, 6_000_104, "Storno sprzedaży:", Dokument(nowy));
            // Takes back exactly the points the original lines granted; IFNULL makes the change 0
            // when there are no lines.
            _baza.Wykonaj("UPDATE slowodb SET punkty=punkty-(SELECT IFNULL(SUM(punkty),0) FROM obroty WHERE idd=@id) WHERE kod=@k",
                new { id = idDokumentu, k = d.Long("kod") });
            // Lines are copied with ilosc, kaucja and punkty negated, while cena and upust keep
            // the original values.
            foreach (DataRow o in _baza.Zapytanie("SELECT * FROM obroty WHERE idd=@id ORDER BY id", new { id = idDokumentu }).Rows)
                _baza.Wstaw("obroty", new Dictionary<string, object?>
                {
                    ["idd"] = nowy,
                    ["idt"] = o["idt"],
                    ["ind_typ"] = o.Str("ind_typ"),
                    ["ilosc"] = -o.Dec("ilosc"),
                    ["upust"] = o.Dec("upust"),
                    ["cena"] = o.Dec("cena"),
                    ["usluga"] = o.Str("usluga"),
                    ["cena1"] = o.Dec("cena1"),
                    ["magazyn"] = o.Str("magazyn"),
                    ["kaucja"] = o.Table.Columns.Contains("kaucja") ? -o.Dec("kaucja") : 0m,
                    ["punkty"] = o.Table.Columns.Contains("punkty") ? -o.Dec("punkty") : 0m,
                });
            return nowy;
        });
    }

    /// <summary>Usuwanie wystawionego dokumentu: zapisuje jego pozycje do syslog i usuwa dokument wraz z pozycjami obrotu.</summary>
    public void Usun(long idDokumentu, long kto)
    {
        _baza.Transakcja(() =>
        {
            var d = Dokument(idDokumentu) ?? throw new InvalidOperationException("Dokument został już usunięty.");
            // Each line is logged, then the header, all before any delete.
            foreach (DataRow o in _baza.Zapytanie("SELECT * FROM obroty WHERE idd=@id ORDER BY id", new { id = idDokumentu }).Rows)
                Dziennik(kto, 6_000_102, "Skasowano sprzedaż:", o);
            Dziennik(kto, 6_000_101, "Skasowano sprzedaż:", d);
            // Lines are deleted before their header. Only obroty and dokument rows are removed.
            _baza.Wykonaj("DELETE FROM obroty WHERE idd=@id", new { id = idDokumentu });
            _baza.Wykonaj("DELETE FROM dokument WHERE id=@id", new { id = idDokumentu });
        });
    }

    /// <summary>Zamiana paragonu/RW w fakturę (rodzaj FP) na wskazanego kontrahenta: nowy numer z gwiazdką, bieżąca data.
    /// Zwraca nowy numer dokumentu.</summary>
    public string ZmienNaFakture(long idDokumentu, long kodKontrahenta, string filia, string filiaNumeru)
    {
        var d = Dokument(idDokumentu) ?? throw new InvalidOperationException("Dokument został usunięty.");
        string symbol = d.Str("sdow").Trim();
        // The prefix check covers only "PA" and "RW" and ignores case.
        if (!symbol.StartsWith("PA", StringComparison.OrdinalIgnoreCase) && !symbol.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Zmienić na fakturę można tylko RW lub paragon!");
        var w = new WarunekSql();
        w.Dodaj("symbol='FP'");
        if (_baza.MaKolumne("dokseth", "filia")) w.Dodaj("filia=" + w.Param(filia, "p"));
        var r = _baza.Zapytanie("SELECT id FROM dokseth WHERE " + w.Sql + " ORDER BY id LIMIT 1", w.Parametry);
        // When no FP type exists for the branch, type id 1 is used.
        long typ = r.Rows.Count > 0 ? r.Rows[0].Long("id") : 1;
        return _baza.Transakcja(() =>
        {
            // The new number uses today's date, and the trailing '*' marks the converted document.
            string nowy_numer = ZwiekszNumer(typ, filiaNumeru) + "*";
            // Only the header changes; the lines, amounts and zaplata stay as they were.
            _baza.Wykonaj("UPDATE dokument SET data=@t, sdow=@n, typ=@typ, kod=@kod WHERE id=@id",
                new { t = DateTime.Now, n = nowy_numer, typ, kod = kodKontrahenta, id = idDokumentu });
            return nowy_numer;
        });
    }

    /// <summary>
    /// Writes one syslog row for each non-null column of the row, all with the same timestamp and
    /// code.
    /// </summary>
    private void Dziennik(long kto, int co, string tekst, DataRow r)
    {
        int idx = 0;
        DateTime cz = DateTime.Now;
        foreach (DataColumn c in r.Table.Columns)
        {
            // idx is the 1-based column position and also counts the null columns that are
            // skipped.
            idx++;
            // Numbers always get 3 decimals with a dot (for example 12.500). Other types use their
            // trimmed text, so empty strings are still logged.
            string? wartosc = r[c] switch
            {
                DBNull => null,
                DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
                decimal or double or float or int or long or uint or ulong or short => Convert.ToDecimal(r[c]).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                _ => r[c].ToString()?.Trim(),
            };
            if (wartosc is null) continue;
            _baza.Wstaw("syslog", new Dictionary<string, object?>
            {
                ["idx"] = idx,
                ["kto"] = kto,
                ["data"] = cz,
                ["co"] = co,
                ["objaw"] = Utnij(tekst + c.ColumnName + ": " + wartosc, 100),
            });
        }
    }

    /// <summary>
    /// Returns s unchanged when it is already short enough.
    /// </summary>
    private static string Utnij(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

    public DataRow? Dokument(long id)
    {
        var t = _baza.Zapytanie("SELECT * FROM dokument WHERE id=@id", new { id });
        return t.Rows.Count > 0 ? t.Rows[0] : null;
    }

    public DataRow? Kontrahent(long kod)
    {
        // When several contractors share a kod, the one with the lowest id is taken.
        var t = _baza.Zapytanie("SELECT * FROM slowodb WHERE kod=@kod ORDER BY id LIMIT 1", new { kod });
        return t.Rows.Count > 0 ? t.Rows[0] : null;
    }

    // ---------- Dokument kasowofiskalny: dane źródłowe ----------

    private string KolumnaPotrawy(string kol, string brak = "0") => _baza.MaKolumne("slpotraw", kol) ? $"IFNULL(s.{kol},{brak})" : brak;

    /// <summary>Pozycje wystawionego dokumentu (tabela <c>obroty</c>) dołączone do słownika potraw – nazwa, stawka VAT,
    /// sztuki na opakowaniu zbiorczym (<c>opak</c>) i kaucja.</summary>
    public List<beldaLor.Core.Fiskalne.PozycjaFiskalna> PozycjeFiskalne(long idDokumentu)
    {
        // Works like KolumnaPotrawy but for the sl alias, with 0 as the default.
        string S(string kol) => _baza.MaKolumne("slpotraw", kol) ? "IFNULL(sl." + kol + ",0)" : "0";
        // Unlike Pozycje, the inner JOIN leaves out lines that have no slpotraw entry.
        return _baza.Zapytanie("SELECT obr.ind_typ, sl.nazw_mat AS nazwa, sl.vat, obr.cena, obr.ilosc, "
            + $"{S("opak")} AS opak, {S("kaucja")} AS kaucja "
            + "FROM obroty obr JOIN slpotraw sl ON sl.ind_typ=obr.ind_typ WHERE obr.idd=@id ORDER BY obr.id", new { id = idDokumentu })
            .Rows.Cast<DataRow>().Select(r => new beldaLor.Core.Fiskalne.PozycjaFiskalna(
                r.Str("ind_typ").Trim(), r.Str("nazwa").Trim(), r.Str("vat").Trim(), r.Dec("ilosc"), r.Dec("cena"), (int)r.Dec("opak"), r.Dec("kaucja"))).ToList();
    }

    /// <summary>Dane paragonu wystawionego na dokumencie o podanym id.</summary>
    public beldaLor.Core.Fiskalne.DaneParagonu DaneParagonu(long idDokumentu)
    {
        var d = Dokument(idDokumentu) ?? throw new InvalidOperationException($"Nie znaleziono dokumentu o id={idDokumentu}.");
        var k = Kontrahent(d.Long("kod"));
        // A missing contractor gives an empty NIP instead of failing.
        string nip = k?.Str("nip").Trim() ?? "";
        return new beldaLor.Core.Fiskalne.DaneParagonu(d.Str("sdow").Trim(), d.Str("spzaplaty").Trim(), nip, PozycjeFiskalne(idDokumentu), NazwaFormy(d.Str("spzaplaty")));
    }

    /// <summary>Dane faktury (wraz z nazwą i adresem nabywcy) wystawionej na dokumencie o podanym id.</summary>
    public beldaLor.Core.Fiskalne.DaneFakturyFiskalnej DaneFaktury(long idDokumentu)
    {
        var d = Dokument(idDokumentu) ?? throw new InvalidOperationException($"Nie znaleziono dokumentu o id={idDokumentu}.");
        // An invoice needs a buyer, so a missing contractor throws.
        var k = Kontrahent(d.Long("kod")) ?? throw new InvalidOperationException($"Nie znaleziono kontrahenta o kodzie={d.Long("kod")}.");
        // The postal code and city are joined and trimmed, so a blank part leaves no stray space.
        return new beldaLor.Core.Fiskalne.DaneFakturyFiskalnej(d.Str("sdow").Trim(), k.Str("kto").Trim(), k.Str("kto1").Trim(),
            (k.Str("kodpocz").Trim() + " " + k.Str("miasto").Trim()).Trim(), k.Str("ulica").Trim(), k.Str("nip").Trim(),
            d.Str("spzaplaty").Trim(), PozycjeFiskalne(idDokumentu), NazwaFormy(d.Str("spzaplaty")));
    }

    private string NazwaFormy(string symbol)
    {
        string s = symbol.Trim();
        // Returns "" for a blank symbol or one with no matching payment form.
        return s.Length == 0 ? "" : _parametry.FormyPlatnosci().FirstOrDefault(f => f.Symbol.Equals(s, StringComparison.OrdinalIgnoreCase))?.Nazwa.Trim() ?? "";
    }

    /// <summary>Zapisuje stan fiskalizacji dokumentu (kolumna <c>zafiskalizowany</c>) i stanowisko, na którym go fiskalizowano.
    /// Bez kolumny <c>zafiskalizowany</c> nic nie robi.</summary>
    public void OznaczFiskalizacje(long idDokumentu, int stan, int stanowisko)
    {
        if (!_baza.MaKolumne("dokument", "zafiskalizowany")) return;
        // stanowisko is written only when the column exists.
        _baza.Wykonaj("UPDATE dokument SET zafiskalizowany=@z" + (_baza.MaKolumne("dokument", "stanowisko") ? ", stanowisko=@s" : "") + " WHERE id=@id",
            new { z = stan, s = stanowisko, id = idDokumentu });
    }

    /// <summary>Ostatni wystawiony dokument fiskalny (z rodzajem dokseth o fiskal>0) na danym stanowisku; gdy go brak – ostatni w ogóle.</summary>
    public DataRow? OstatniDokumentFiskalny(int stanowisko)
    {
        // Prefers this workstation when the column exists, otherwise falls back to any
        // workstation.
        if (_baza.MaKolumne("dokument", "stanowisko"))
        {
            // Only types with fiskal > 0 qualify, and the row also carries the type's symbol and
            // fiskal.
            var t = _baza.Zapytanie("SELECT d.*, t.symbol, t.fiskal FROM dokument d JOIN dokseth t ON t.id=d.typ WHERE t.fiskal>0 AND d.stanowisko=@s ORDER BY d.id DESC LIMIT 1", new { s = stanowisko });
            if (t.Rows.Count > 0) return t.Rows[0];
        }
        var t2 = _baza.Zapytanie("SELECT d.*, t.symbol, t.fiskal FROM dokument d JOIN dokseth t ON t.id=d.typ WHERE t.fiskal>0 ORDER BY d.id DESC LIMIT 1");
        return t2.Rows.Count > 0 ? t2.Rows[0] : null;
    }
}
