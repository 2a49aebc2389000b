/*
 * Reads and writes the waiter's run-time screen data through one Baza instance. That data is the
 * touch areas (table klawisze) and their grid settings (poziomy), order headers (zamowie) and
 * their items (zamowie1), the dish dictionary (slpotraw) and guest records (slowodb). Read methods
 * return either mapped objects or raw DataTables; some tables get an extra "pozycje" column
 * holding up to nine "quantity × name" lines. Item changes follow a printed/unprinted split: items
 * whose wydruk is "0" or empty are edited or deleted directly. Printed items are flagged
 * doskas='T' instead, so DoWydruku returns them as corrections and PoWydruku logs and deletes them
 * after the voucher is printed. Several queries check MaKolumne or TabelaIstnieje before touching
 * optional columns or tables, so they work on schemas that lack them.
 */
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Sala;

/// <summary>Dane widoku uruchomieniowego kelnera: klawisze-obszary ekranu i zamówienia pod stolikami.</summary>
public sealed class SalaRepo
{
    /// <summary>
    /// Every query and write in this class goes through this object.
    /// </summary>
    private readonly Baza _baza;
    /// <summary>
    /// Only used to call Odswiez after NastepnyNumerBonu advances a voucher counter; Val is called
    /// statically on the class.
    /// </summary>
    private readonly ParametryRepo _parametry;

    public SalaRepo(Baza baza, ParametryRepo parametry) { _baza = baza; _parametry = parametry; }

    /// <summary>Wszystkie obszary dotykowe danego ekranu. Dla trybu zamówień wzbogacone o aktualne ceny z kartoteki.</summary>
    public List<Klawisz> Klawisze(TrybEkranu tryb, string poziom)
    {
        // Table screens load only S and T keys, with constant zero prices and an empty dish name
        // so the column set matches the other branch. Every other mode loads M, K and P keys
        // left-joined to the dish dictionary, so a key with no matching dish still appears, with
        // price 0 and an empty name.
        string sql = tryb == TrybEkranu.Stoliki
            ? "SELECT k.*, 0 AS cena_p, 0 AS cena2_p, '' AS nazwa_p FROM klawisze k WHERE k.poziomz=@poziom AND (k.typ='S' OR k.typ='T')"
            : "SELECT k.*, COALESCE(p.cena,0) AS cena_p, COALESCE(p.cena2,0) AS cena2_p, COALESCE(p.nazw_mat,'') AS nazwa_p " +
              "FROM klawisze k LEFT JOIN slpotraw p ON k.ind_typ = p.ind_typ WHERE k.poziomz=@poziom AND (k.typ='M' OR k.typ='K' OR k.typ='P')";
        var wiersze = _baza.Zapytanie(sql, new { poziom });
        // NazwaPotrawy prefers the dictionary name and falls back to the key's own nazw_mat. An
        // empty poziomgo becomes "00". X and Y are stored as text and parsed with Val. label1f
        // falls back to 9 when it is not positive, while label2f falls back only when it is
        // exactly zero.
        return wiersze.Rows.Cast<System.Data.DataRow>().Select(r => new Klawisz
        {
            Id = r.Long("id"),
            Typ = r.Str("typ").Trim().ToUpperInvariant(),
            Idt = r.Long("idt"),
            Indeks = r.Str("ind_typ").Trim(),
            Nazwa = r.Str("nazwa").Trim(),
            NazwaPotrawy = r.Str("nazwa_p").Trim().Length > 0 ? r.Str("nazwa_p").Trim() : r.Str("nazw_mat").Trim(),
            Bitmapa = r.Str("bitmapa").Trim(),
            X = (int)ParametryRepo.Val(r.Str("poziomx")),
            Y = (int)ParametryRepo.Val(r.Str("poziomy")),
            Poziom = r.Str("poziomz").Trim(),
            PoziomDocelowy = r.Str("poziomgo").Trim().Length > 0 ? r.Str("poziomgo").Trim() : "00",
            Kolor1 = r.Int("label1c"),
            Kolor2 = r.Int("label2c"),
            Czcionka1 = r.Int("label1f") > 0 ? r.Int("label1f") : 9,
            Czcionka2 = r.Int("label2f") != 0 ? r.Int("label2f") : 9,
            Tlo = r.Int("tloc"),
            Procedura = r.Str("proc").Trim(),
            Cena = r.Dec("cena_p"),
            Cena2 = r.Dec("cena2_p")
        }).ToList();
    }

    /// <summary>Rozmiar i margines kratki ekranu. Domyślnie 90×90 z marginesem 150.</summary>
    public UkladEkranu Uklad(TrybEkranu tryb, string poziom)
    {
        // Grid rows are keyed by a mode letter: "S" for table screens and "P" for every other
        // mode, so all ordering modes share one layout per level.
        string t = tryb == TrybEkranu.Stoliki ? "S" : "P";
        var wiersze = _baza.Zapytanie("SELECT rozmiar, margines FROM poziomy WHERE tryb=@t AND poziom=@poziom", new { t, poziom });
        // When no row exists, a default 90/150 row is inserted so it can later be updated. Any
        // exception from that insert is ignored, and the defaults are returned either way.
        if (wiersze.Rows.Count == 0)
        {
            try { _baza.Wstaw("poziomy", new Dictionary<string, object?> { ["poziom"] = poziom, ["tryb"] = t, ["rozmiar"] = 90, ["margines"] = 150 }); } catch { }
            return new UkladEkranu(90, 150);
        }
        int rozmiar = wiersze.Rows[0].Int("rozmiar");
        int margines = wiersze.Rows[0].Int("margines");
        // A stored size below 30 is raised to 30 (e.g. 12 → 30); the margin is returned as stored.
        return new UkladEkranu(rozmiar < 30 ? 30 : rozmiar, margines);
    }

    public void ZapiszUklad(TrybEkranu tryb, string poziom, UkladEkranu u)
    {
        string t = tryb == TrybEkranu.Stoliki ? "S" : "P";
        // Count-then-insert-or-update, using the same S/P mode key as Uklad.
        int ile = (int)_baza.SkalarLong("SELECT COUNT(*) FROM poziomy WHERE tryb=@t AND poziom=@poziom", new { t, poziom });
        if (ile == 0)
        {
            _baza.Wstaw("poziomy", new Dictionary<string, object?> { ["poziom"] = poziom, ["tryb"] = t, ["rozmiar"] = u.Rozmiar, ["margines"] = u.Margines });
            return;
        }
        _baza.Wykonaj("UPDATE poziomy SET rozmiar=@r, margines=@m WHERE tryb=@t AND poziom=@poziom", new { r = u.Rozmiar, m = u.Margines, t, poziom });
    }

    public long ZapiszKlawisz(Klawisz k)
    {
        // Coordinates are saved as text. Non-negative values are padded to two digits (5 → "05",
        // 123 → "123"); negatives are written plainly (-3 → "-3").
        static string Poz(int v) => v >= 0 ? v.ToString("00", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
        // nazw_mat gets the dish name only when JestPotrawa is true, otherwise the key label. An
        // empty target level is saved as "00", matching the default that Klawisze applies on read.
        var p = new Dictionary<string, object?>
        {
            ["nazwa"] = k.Nazwa, ["typ"] = k.Typ, ["nazw_mat"] = k.JestPotrawa ? k.NazwaPotrawy : k.Nazwa, ["idt"] = k.Idt,
            ["poziomx"] = Poz(k.X), ["poziomy"] = Poz(k.Y), ["poziomz"] = k.Poziom, ["poziomgo"] = k.PoziomDocelowy.Length > 0 ? k.PoziomDocelowy : "00",
            ["tloc"] = k.Tlo, ["label1c"] = k.Kolor1, ["label2c"] = k.Kolor2, ["label1f"] = k.Czcionka1, ["label2f"] = k.Czcionka2,
            ["bitmapa"] = k.Bitmapa, ["ind_typ"] = k.Indeks, ["proc"] = k.Procedura
        };
        // Id 0 marks a new key. The inserted id is written back into k, so a second save of the
        // same object updates it instead of inserting again.
        if (k.Id == 0) return k.Id = _baza.Wstaw("klawisze", p);
        _baza.Aktualizuj("klawisze", k.Id, p);
        return k.Id;
    }

    public void ZapiszPolozenie(long id, int x, int y)
    {
        // Uses the same text format as ZapiszKlawisz, so positions saved here read back
        // identically in Klawisze.
        static string Poz(int v) => v >= 0 ? v.ToString("00", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
        _baza.Wykonaj("UPDATE klawisze SET poziomx=@x, poziomy=@y WHERE id=@id", new { x = Poz(x), y = Poz(y), id });
    }

    public void UsunKlawisz(long id) => _baza.Wykonaj("DELETE FROM klawisze WHERE id=@id", new { id });

    /// <summary>Kopiuje obszar na ekrany z zakresu od–do (1..99).</summary>
    public int PowielKlawisz(Klawisz k, int odEkranu, int doEkranu)
    {
        int ile = 0;
        // The range is clamped to 1..99, so 0..150 writes 99 copies, and a reversed range such as
        // 10..5 writes none and returns 0.
        for (int e = Math.Max(1, odEkranu); e <= Math.Min(99, doEkranu); e++)
        {
            // Each copy gets Id 0 so ZapiszKlawisz inserts it rather than overwriting the source.
            // Its level is formatted as two digits (7 → "07").
            var kopia = k.Kopia(); kopia.Id = 0; kopia.Poziom = e.ToString("00", CultureInfo.InvariantCulture);
            ZapiszKlawisz(kopia);
            ile++;
        }
        return ile;
    }

    /// <summary>Kolejny wolny numer klawisza danego typu (tabela klawisze).</summary>
    public string NastepnyIndeks(string typ)
    {
        // Indexes that are not numbers count as 0. With no keys of the type, DefaultIfEmpty makes
        // the maximum 0, so the first index is 1.
        long max = _baza.Zapytanie("SELECT ind_typ FROM klawisze WHERE typ=@typ", new { typ })
            .Rows.Cast<System.Data.DataRow>().Select(r => r.Str("ind_typ").Trim())
            .Select(s => long.TryParse(s, out long v) ? v : 0).DefaultIfEmpty(0).Max();
        // Table keys get a plain number (max 41 → "42"); every other type gets six digits (max 41
        // → "000042").
        return typ == "S" ? (max + 1).ToString(CultureInfo.InvariantCulture) : (max + 1).ToString("000000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts other table keys with the same number; passing the edited key's id stops the key from
    /// matching itself.
    /// </summary>
    public bool StolikIstnieje(string numer, long pomijajId) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM klawisze WHERE typ='S' AND ind_typ=@n AND id<>@id", new { n = numer, id = pomijajId }) > 0;

    /// <summary>Liczba zamówień (i gości) oraz opisy przy stolikach o ile istnieją.</summary>
    public Dictionary<string, StanStolika> StanStolikow(IEnumerable<string> stoliki, string filia)
    {
        // Empty names and duplicates are dropped; if nothing is left, an empty dictionary is
        // returned without querying.
        var lista = stoliki.Where(s => s.Length > 0).Distinct().ToList();
        // Case-insensitive keys match the case-insensitive grouping below, so "a1" and "A1" land
        // in one entry.
        var wynik = new Dictionary<string, StanStolika>(StringComparer.OrdinalIgnoreCase);
        if (lista.Count == 0) return wynik;
        var w = new WarunekSql();
        w.W("stolik", lista);
        // The branch condition is added only when zamowie has a filia column.
        if (_baza.MaKolumne("zamowie", "filia")) w.Dodaj("filia=" + w.Param(filia, "p"));
        // Rows are grouped by trimmed table name. Tables without orders get no entry in the
        // result.
        var dane = _baza.Zapytanie("SELECT stolik, osob, opis FROM zamowie WHERE " + w.Sql + " ORDER BY id", w.Parametry).Rows
            .Cast<System.Data.DataRow>().GroupBy(r => r.Str("stolik").Trim(), StringComparer.OrdinalIgnoreCase);
        foreach (var g in dane)
            wynik[g.Key] = new StanStolika(
                Zamowien: g.Count(),
                Osob: g.Sum(r => r.Int("osob")),
                Opisy: g.Select(r => r.Str("opis").Trim()).Where(o => o.Length > 0).Select(o => o.Length > 20 ? o[..20] : o).ToList());
        return wynik;
    }

    /// <summary>Filtr zamówień wg grupy pracownika.</summary>
    private string FiltrGrupy(WarunekSql w, int grupa, string kolumna)
    {
        // A negative group disables the filter ("1=1"). A group with no staff returns "0=1", so
        // the query matches nothing instead of producing an empty IN list.
        if (grupa < 0) return "1=1";
        var idKelnerow = _baza.Zapytanie("SELECT id FROM alsah WHERE grupa=@grupa", new { grupa }).Rows.Cast<System.Data.DataRow>().Select(r => r.Long("id")).ToList();
        if (idKelnerow.Count == 0) return "0=1";
        // Each id becomes a parameter registered on w, so the returned fragment is only valid
        // inside that same WarunekSql.
        return kolumna + " IN (" + string.Join(",", idKelnerow.Select(i => w.Param(i, "p"))) + ")";
    }

    /// <summary>Otwarte zamówienia pod stolikiem (z wartością i pierwszymi 9 pozycjami).</summary>
    public System.Data.DataTable ZamowieniaStolika(string stolik, string filie, Pracownik p)
    {
        // filie is treated as a string of one-character branch codes: "12" filters branches "1"
        // and "2", and an empty string skips the branch filter.
        var w = new WarunekSql(); w.Dodaj("z.stolik=" + w.Param(stolik, "p"));
        if (_baza.MaKolumne("zamowie", "filia") && filie.Length > 0) w.W("z.filia", filie.Select(c => c.ToString()).Distinct());
        // Staff with WidziZamowieniaGrupy see the orders of everyone in their group; everyone else
        // sees only orders where they are the waiter.
        w.Dodaj(p.WidziZamowieniaGrupy ? FiltrGrupy(w, p.Grupa, "z.kelner") : "z.kelner=" + w.Param(p.Id, "p"));
        // The guest is joined through the smallest slowodb id per kod, so duplicate codes do not
        // multiply rows. wartosc is the sum of quantity × price without item discounts, and is
        // NULL for an order without items.
        var wynik = _baza.Zapytanie(
            "SELECT z.id, z.numer, z.stolik, z.data, z.kelner, z.opis, z.osob, " +
            "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS kelner_nazwa, " +
            "IFNULL(k.kto,'') AS gosc, " +
            "(SELECT ROUND(SUM(x.ilosc*x.cena),2) FROM zamowie1 x WHERE x.idz=z.id) AS wartosc " +
            "FROM zamowie z LEFT JOIN alsah a ON a.id=z.kelner " +
            "LEFT JOIN (SELECT kod, MIN(id) AS idk FROM slowodb GROUP BY kod) kx ON kx.kod = z.kto LEFT JOIN slowodb k ON k.id = kx.idk " +
            "WHERE " + w.Sql + " ORDER BY z.id", w.Parametry);
        // Filled per row by a separate query below.
        wynik.Columns.Add("pozycje", typeof(string));
        foreach (System.Data.DataRow r in wynik.Rows)
        {
            // A NULL value from the subquery becomes 0, so callers can read it as a decimal.
            if (r["wartosc"] is DBNull) r["wartosc"] = 0m;
            // Only the first nine items by id. Quantities use "0.##", so 1.50 prints as "1.5" and
            // 2.00 as "2".
            var poz = _baza.Zapytanie("SELECT ind_typ, usluga, ilosc FROM zamowie1 WHERE idz=@id ORDER BY id LIMIT 9", new { id = r.Long("id") });
            r["pozycje"] = string.Join("\n", poz.Rows.Cast<System.Data.DataRow>().Select(x => $"{x.Dec("ilosc"):0.##} × {x.Str("usluga").Trim()}"));
        }
        // Marks the filled cells as unchanged, so the table does not report pending edits.
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>Zamówienia filii do dopasowania przy złączaniu (z pozycjami i wartością).</summary>
    public System.Data.DataTable ZamowieniaDoZlaczenia(string filia) => ZamowieniaZPozycjami(filia, null);

    /// <summary>Wszystkie otwarte zamówienia filii z pozycjami.</summary>
    public System.Data.DataTable ZamowieniaFilii(string filia) => ZamowieniaZPozycjami(filia, null);

    /// <summary>Zamówienia przy stolikach danego ekranu.</summary>
    public System.Data.DataTable ZamowieniaEkranu(string poziom, string filia) => ZamowieniaZPozycjami(filia, poziom);

    /// <summary>
    /// Shared by the three public wrappers. A null ekran means all orders of the branch; otherwise
    /// only tables that have an S key on that screen level.
    /// </summary>
    private System.Data.DataTable ZamowieniaZPozycjami(string filia, string? ekran)
    {
        var w = new WarunekSql();
        if (_baza.MaKolumne("zamowie", "filia")) w.Dodaj("z.filia=" + w.Param(filia, "p"));
        // Order table names are matched against the indexes of S keys placed on that level.
        if (ekran != null) w.Dodaj("z.stolik IN (SELECT k.ind_typ FROM klawisze k WHERE k.typ='S' AND k.poziomz=" + w.Param(ekran, "p") + ")");
        // No staff filter is applied here. Orders without any items are excluded by the EXISTS
        // condition, unlike in ZamowieniaStolika.
        var wynik = _baza.Zapytanie(
            "SELECT z.id, z.numer, z.stolik, z.data, z.kelner, z.opis, " +
            "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS kelner_nazwa, " +
            "(SELECT ROUND(SUM(x.ilosc*x.cena),2) FROM zamowie1 x WHERE x.idz=z.id) AS wartosc " +
            "FROM zamowie z LEFT JOIN alsah a ON a.id=z.kelner WHERE " + w.Sql + " AND EXISTS (SELECT 1 FROM zamowie1 x WHERE x.idz=z.id) ORDER BY z.id", w.Parametry);
        wynik.Columns.Add("pozycje", typeof(string));
        foreach (System.Data.DataRow r in wynik.Rows)
        {
            var poz = _baza.Zapytanie("SELECT usluga, ilosc FROM zamowie1 WHERE idz=@id ORDER BY id LIMIT 9", new { id = r.Long("id") });
            r["pozycje"] = string.Join("\n", poz.Rows.Cast<System.Data.DataRow>().Select(x => $"{x.Dec("ilosc"):0.##} × {x.Str("usluga").Trim()}"));
        }
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>Przenosi wszystkie pozycje ze zamówienia źródłowego do docelowego i usuwa źródłowe.</summary>
    public void ZlaczZamowienia(long doZamowienia, long zZamowienia)
    {
        // Merging an order into itself is rejected. Both orders must still exist, since another
        // terminal may have removed one.
        if (doZamowienia == zZamowienia) throw new InvalidOperationException("Nie można złączyć zamówienia z samym sobą.");
        if (Pobierz(doZamowienia) == null || Pobierz(zZamowienia) == null) throw new InvalidOperationException("Zamówienie zostało usunięte na innym stanowisku.");
        // Items are counted before the move, because afterwards the source has none.
        int ilePozycji = IlePozycji(zZamowienia);
        // Items change parent, the target's counter grows by the moved count (e.g. poz 3 + 2 moved
        // → 5), and then the emptied source header is deleted.
        _baza.Wykonaj("UPDATE zamowie1 SET idz=@do WHERE idz=@z", new { @do = doZamowienia, z = zZamowienia });
        _baza.Wykonaj("UPDATE zamowie SET poz=poz+@ile, datao=@t WHERE id=@do", new { ile = ilePozycji, t = DateTime.Now, @do = doZamowienia });
        _baza.Wykonaj("DELETE FROM zamowie WHERE id=@z", new { z = zZamowienia });
    }

    /// <summary>Przenosi zaznaczone ilości do nowego zamówienia z tym samym stolikiem i rolą.
    /// Rodzaj = "0", numer = „{id} - podział"; pozycje kopiowane ze wszystkimi polami źródłowej pozycji.</summary>
    public long PodzielZamowienie(long idZamowienia, IReadOnlyDictionary<long, decimal> doNowego, long kelner, string filia)
    {
        // The source must exist; its table and role are copied into the new order.
        var zam = Pobierz(idZamowienia) ?? throw new InvalidOperationException("Zamówienie zostało usunięte na innym stanowisku.");
        // Items are keyed by id so each requested quantity can be checked against the current row.
        var pozWiersze = _baza.Zapytanie("SELECT * FROM zamowie1 WHERE idz=@id", new { id = idZamowienia }).Rows
            .Cast<System.Data.DataRow>().ToDictionary(r => r.Long("id"));
        // Every entry is validated before any write. An unknown item id, or a quantity ≤ 0 or
        // above the current quantity, throws with nothing changed yet.
        foreach (var (idPozycji, ilosc) in doNowego)
            if (!pozWiersze.TryGetValue(idPozycji, out var wiersz))
                throw new InvalidOperationException("Pozycja zamówienia została zmieniona na innym stanowisku – otwórz zamówienie ponownie.");
            else if (ilosc <= 0 || ilosc > wiersz.Dec("ilosc"))
                throw new InvalidOperationException($"Nieprawidłowa ilość do przeniesienia: {wiersz.Str("usluga").Trim()}.");
        var teraz = DateTime.Now;
        // The new header takes numer "{source id} - podział", rodzaj "0" and kto 1, and is stamped
        // with one shared timestamp.
        long idNowego = _baza.Wstaw("zamowie", new Dictionary<string, object?>
        {
            ["poz"] = 0, ["numer"] = $"{idZamowienia} - podział", ["stolik"] = zam.Stolik, ["data"] = teraz,
            ["datareal"] = teraz, ["kelner"] = kelner, ["grupakel"] = " ", ["kto"] = 1, ["datao"] = teraz,
            ["rodzaj"] = "0", ["opis"] = " ", ["rola"] = zam.Rola, ["filia"] = filia
        });
        // lp numbers the new items 1, 2, … and becomes the new header's poz count.
        int lp = 0;
        foreach (var (idPozycji, ilosc) in doNowego)
        {
            var wiersz = pozWiersze[idPozycji];
            // The source keeps the remainder: 3 with 1 moved leaves 2, with its value recomputed.
            // Moving the whole quantity deletes the source row.
            decimal zostaje = wiersz.Dec("ilosc") - ilosc;
            if (zostaje == 0)
                _baza.Wykonaj("DELETE FROM zamowie1 WHERE id=@id", new { id = idPozycji });
            else
                _baza.Wykonaj("UPDATE zamowie1 SET ilosc=@il, wartosc=ROUND(@il*cena,2) WHERE id=@id", new { il = zostaje, id = idPozycji });
            // All source columns except id are copied from the row as read before the update,
            // including wydruk. Parent, quantity, value, item number, time and doskas are then
            // overridden.
            var kol = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataColumn c in wiersz.Table.Columns)
                if (!c.ColumnName.Equals("id", StringComparison.OrdinalIgnoreCase)) kol[c.ColumnName] = wiersz[c] is DBNull ? null : wiersz[c];
            kol["idz"] = idNowego;
            kol["ilosc"] = ilosc;
            // Value recomputed for the moved quantity, e.g. 2 × 12.50 → 25.00.
            kol["wartosc"] = Math.Round(ilosc * wiersz.Dec("cena"), 2);
            kol["poz"] = ++lp;
            kol["godz"] = teraz.ToString("HH:mm:ss");
            kol["doskas"] = "N";
            _baza.Wstaw("zamowie1", kol);
        }
        // Sets the new header's counter. The source header only gets datao refreshed; its poz is
        // not changed.
        _baza.Wykonaj("UPDATE zamowie SET poz=@lp WHERE id=@id", new { lp, id = idNowego });
        _baza.Wykonaj("UPDATE zamowie SET datao=@t WHERE id=@id", new { t = teraz, id = idZamowienia });
        return idNowego;
    }

    /// <summary>Otwarte zamówienia wybranych filii (popup wyboru zamówienia) z danymi gościa do tooltipa.</summary>
    public System.Data.DataTable ZamowieniaPracownika(Pracownik p, string filie)
    {
        // filie uses the same one-character branch codes as in ZamowieniaStolika.
        var w = new WarunekSql();
        if (_baza.MaKolumne("zamowie", "filia") && filie.Length > 0) w.W("z.filia", filie.Select(c => c.ToString()).Distinct());
        // The group filter is always added (a negative group means no filter), and non-group
        // viewers are further limited to their own id.
        w.Dodaj(FiltrGrupy(w, p.Grupa, "z.kelner"));
        if (!p.WidziZamowieniaGrupy) w.Dodaj("z.kelner=" + w.Param(p.Id, "p"));
        // Unlike the other lists, wartosc here applies item discounts: 2 × 10.00 at 10% gives
        // 18.00. Newest orders come first.
        return _baza.Zapytanie(
            "SELECT z.id, z.stolik, z.numer, z.data, z.opis, z.rola, z.kelner, IFNULL(k.kto,'') AS gosc, " +
            "IFNULL(k.telefon,'') AS telefon, IFNULL(k.ulica,'') AS ulica, " +
            "(SELECT ROUND(SUM(x.ilosc*x.cena*(100-x.upust)/100),2) FROM zamowie1 x WHERE x.idz=z.id) AS wartosc " +
            "FROM zamowie z LEFT JOIN (SELECT kod, MIN(id) AS idk FROM slowodb GROUP BY kod) kx ON kx.kod = z.kto LEFT JOIN slowodb k ON k.id = kx.idk WHERE " + w.Sql + " ORDER BY z.data DESC", w.Parametry);
    }

    /// <summary>Zakłada puste zamówienie pod stolikiem. Rola wynika z nazwy stolika (WYW → W, ODB → O, inaczej S), numer = id.</summary>
    public long NoweZamowienie(string stolik, long kelner, string filia, int osob)
    {
        // Role comes from a case-insensitive prefix of the table name: "wyw3" → W, "ODB1" → O,
        // anything else → S.
        string up = stolik.ToUpperInvariant();
        string rola = up.StartsWith("WYW") ? "W" : up.StartsWith("ODB") ? "O" : "S";
        var data = DateTime.Now;
        // Inserted with the placeholder numer "Nowe", which is replaced right after by the new id,
        // so numer equals id.
        long id = _baza.Wstaw("zamowie", new Dictionary<string, object?>
        {
            ["poz"] = 0, ["numer"] = "Nowe", ["stolik"] = stolik, ["data"] = data, ["datareal"] = data,
            ["kelner"] = kelner, ["grupakel"] = " ", ["kto"] = 1, ["datao"] = data, ["rodzaj"] = "N", ["opis"] = " ",
            ["rola"] = rola, ["filia"] = filia, ["osob"] = osob
        });
        _baza.Wykonaj("UPDATE zamowie SET numer=@n WHERE id=@id", new { n = id.ToString(), id });
        return id;
    }

    /// <summary>Nagłówek zamówienia z danymi gościa (klubu), kelnera i podsumowaniem wartości.</summary>
    public Zamowienie? Pobierz(long id)
    {
        // Returns null when the header no longer exists; the merge and split methods rely on this.
        var wiersze = _baza.Zapytanie("SELECT * FROM zamowie WHERE id=@id", new { id });
        if (wiersze.Rows.Count == 0) return null;
        var r = wiersze.Rows[0];
        // Defaults applied: missing date → now, role "S", payment "G", rodzaj "N". datareal is
        // kept only when the column exists and the year is after 2000.
        var z = new Zamowienie { Id = r.Long("id"), Numer = r.Str("numer").Trim(), Stolik = r.Str("stolik").Trim(),
            Data = r["data"] is DateTime d ? d : DateTime.Now, DataOperacji = r["datao"] is DateTime o ? o : null,
            Kelner = r.Long("kelner"), KodGoscia = r.Long("kto"), Opis = r.Str("opis").Trim(),
            Rola = r.Str("rola").Trim() is { Length: > 0 } rr ? rr : "S",
            FormaPlatnosci = r.Str("formapl").Trim() is { Length: > 0 } ff ? ff : "G", Osob = r.Int("osob"),
            Rodzaj = r.Str("rodzaj").Trim() is { Length: > 0 } rd ? rd : "N",
            DataRealizacji = r.Table.Columns.Contains("datareal") && r["datareal"] is DateTime dr && dr.Year > 2000 ? dr : null };
        // Takes the first guest record with this code by id, the same choice the list queries make
        // through MIN(id).
        var gosc = _baza.Zapytanie("SELECT * FROM slowodb WHERE kod=@kod ORDER BY id LIMIT 1", new { kod = z.KodGoscia });
        if (gosc.Rows.Count > 0)
        {
            var g = gosc.Rows[0];
            // Only trailing commas and spaces are trimmed: "12 - X, City, " becomes "12 - X,
            // City".
            z.Gosc = $"{g.Long("kod")} - {g.Str("kto").Trim()}, {g.Str("miasto").Trim()}, {g.Str("ulica").Trim()}".TrimEnd(',', ' ');
            z.UpustGoscia = g.Dec("upust");
            z.AutoCena = g.Int("autocena");
            z.Punkty = g.Int("punkty");
        }
        var kel = _baza.Zapytanie("SELECT nazwisko, imie FROM alsah WHERE id=@id", new { id = z.Kelner });
        // Falls back to the bare waiter id when no staff record matches.
        z.KelnerNazwa = kel.Rows.Count > 0 ? $"{z.Kelner} - {kel.Rows[0].Str("nazwisko").Trim()} {kel.Rows[0].Str("imie").Trim()}" : z.Kelner.ToString();
        // True when the summed item discounts are not zero.
        z.UpustSpecjalny = Convert.ToDecimal(_baza.Skalar("SELECT IFNULL(SUM(upust),0) FROM zamowie1 WHERE idz=@id", new { id }) ?? 0m) != 0;
        return z;
    }

    /// <summary>Pozycje zamówienia do tabelki listy – z wartością, kaucją i maksymalnym upustem potrawy.</summary>
    public System.Data.DataTable Pozycje(long idZamowienia)
    {
        // Missing optional columns are replaced by constants, so the result always has the same
        // column set; Qt supplies czeka = '4' and stan = '' when those columns are absent.
        string kaucja = _baza.MaKolumne("slpotraw", "kaucja") ? "IFNULL(s.kaucja,0)" : "0";
        return _baza.Zapytanie(
            $"SELECT z.id, z.poz, z.ind_typ, z.usluga, z.ilosc, z.cena, ROUND(z.ilosc*z.cena,2) AS wartosc, z.upust, z.magazyn, z.godz, z.opsi, " +
            $"z.doskas, z.wydruk, z.kolwyd, {Qt("czeka", "'4'")}, {Qt("stan", "''")}, {kaucja} AS kaucja, IFNULL(s.maxupust,0) AS maxupust " +
            $"FROM zamowie1 z LEFT JOIN slpotraw s ON s.ind_typ = z.ind_typ WHERE z.idz=@id ORDER BY z.id", new { id = idZamowienia });
    }

    /// <summary>Szukanie potrawy w słowniku (wyszukiwarka przy dodawaniu do zamówienia).</summary>
    public System.Data.DataTable SzukajPotraw(string tekst, int limit = 100)
    {
        // The inactive filter is added only if nieakt exists, and cena2 is aliased from cena when
        // that column is missing.
        string filtr = _baza.MaKolumne("slpotraw", "nieakt") ? " AND (nieakt IS NULL OR nieakt<>'T')" : "";
        string cena2 = _baza.MaKolumne("slpotraw", "cena2") ? "cena2" : "cena AS cena2";
        // The text is matched as a substring of the name or index. The limit is clamped to 1..500
        // before being written into the SQL, e.g. 0 → 1 and 1000 → 500.
        return _baza.Zapytanie(
            $"SELECT id, ind_typ, nazw_mat, cena, {cena2}, grupa, bitmapa FROM slpotraw " +
            $"WHERE (nazw_mat LIKE @t OR ind_typ LIKE @t){filtr} ORDER BY nazw_mat LIMIT {Math.Clamp(limit, 1, 500)}",
            new { t = "%" + tekst.Trim() + "%" });
    }

    /// <summary>Ekrany potraw z nazwami wziętymi z klawiszy przejścia (K/M) na dany ekran; bez nazwy – „Ekran nn".</summary>
    public List<(string Ekran, string Nazwa)> EkranyPotraw()
    {
        // Screen levels that hold at least one P key, sorted and with blanks dropped.
        var ekrany = _baza.Zapytanie("SELECT DISTINCT poziomz FROM klawisze WHERE typ='P' ORDER BY poziomz", null).Rows
            .Cast<System.Data.DataRow>().Select(r => r.Str("poziomz").Trim()).Where(x => x.Length > 0).ToList();
        var nazwy = new Dictionary<string, string>();
        // Rows are read in screen, row and column order, so the first suitable key pointing at a
        // level names it.
        foreach (var r in _baza.Zapytanie("SELECT poziomgo, nazwa, proc FROM klawisze WHERE typ IN ('K','M') ORDER BY poziomz, poziomy, poziomx", null).Rows.Cast<System.Data.DataRow>())
        {
            string to = r.Str("poziomgo").Trim();
            // Skips keys with no target or target "0"/"00", and keys whose quote-stripped proc is
            // neither empty nor "1003" ("idź do poziomu" in Procedury).
            if (to.Length == 0 || (to is "00" or "0") || r.Str("proc").Trim().Trim('\'') is not ("" or "1003")) continue;
            // Pads single-digit targets ("5" → "05") to match two-digit level names.
            if (to.Length == 1) to = "0" + to;
            string n = r.Str("nazwa").Trim();
            if (n.Length > 0) nazwy.TryAdd(to, n);
        }
        // Levels without a named key get "Ekran " plus the level, e.g. "Ekran 07".
        return ekrany.Select(e => (e, nazwy.TryGetValue(e, out var n) ? n : "Ekran " + e)).ToList();
    }

    /// <summary>Szuka potrawy po indeksie.</summary>
    public System.Data.DataRow? Potrawa(string indeks)
    {
        // Only the first match is returned when several dishes share an index.
        var w = _baza.Zapytanie("SELECT * FROM slpotraw WHERE ind_typ=@t LIMIT 1", new { t = indeks });
        return w.Rows.Count > 0 ? w.Rows[0] : null;
    }

    public System.Data.DataRow? PotrawaPoId(long id)
    {
        var w = _baza.Zapytanie("SELECT * FROM slpotraw WHERE id=@id", new { id });
        return w.Rows.Count > 0 ? w.Rows[0] : null;
    }

    /// <summary>Suma punktów bonusowych (ujemnych, czyli wykorzystanych) z pozycji wszystkich zamówień gościa.</summary>
    public decimal PunktyBonusoweGoscia(long kodGoscia) =>
        Convert.ToDecimal(_baza.Skalar(
            "SELECT IFNULL(SUM(z.ilosc*s.punkty),0) FROM zamowie a, zamowie1 z, slpotraw s WHERE a.id=z.idz AND z.ind_typ=s.ind_typ AND s.punkty<0 AND a.kto=@k",
            new { k = kodGoscia }) ?? 0m);

    /// <summary>Dodaje pozycję do zamówienia i zwiększa licznik pozycji w nagłówku.</summary>
    public long DodajPozycje(long idZamowienia, string indeks, long idt, string nazwa, decimal ilosc, decimal cena,
        string magazyn, string opis, int kolejnosc, string czeka = "4")
    {
        // The counter is bumped first and then read back, so the new item number is the updated
        // poz: 4 → 5, and the item gets 5.
        _baza.Wykonaj("UPDATE zamowie SET poz=poz+1, datao=@teraz WHERE id=@id", new { teraz = DateTime.Now, id = idZamowienia });
        long lp = _baza.SkalarLong("SELECT poz FROM zamowie WHERE id=@id", new { id = idZamowienia });
        // A new item starts unprinted (wydruk "0") with doskas "N", and its value is rounded to
        // two decimals.
        return _baza.Wstaw("zamowie1", new Dictionary<string, object?>
        {
            ["idz"] = idZamowienia, ["ind_typ"] = indeks, ["idt"] = idt, ["usluga"] = nazwa,
            ["ilosc"] = ilosc, ["cena"] = cena, ["wartosc"] = Math.Round(cena * ilosc, 2),
            ["magazyn"] = magazyn, ["godz"] = DateTime.Now.ToString("HH:mm:ss"),
            ["doskas"] = "N", ["opsi"] = opis, ["wydruk"] = "0", ["zmiana"] = "N", ["zaznacz"] = "N",
            ["poz"] = lp, ["kolwyd"] = kolejnosc, ["czeka"] = czeka
        });
    }

    /// <summary>Usunięcie pozycji: nie wydrukowana jest kasowana (zwraca true),
    /// wydrukowana ma przełączany znacznik korekty doskas (zwraca false).</summary>
    public bool UsunLubKoryguj(long idPozycji)
    {
        // A missing item is treated as already removed, so true is returned.
        var w = _baza.Zapytanie("SELECT wydruk, doskas FROM zamowie1 WHERE id=@id", new { id = idPozycji });
        if (w.Rows.Count == 0) return true;
        // Unprinted items are deleted. Printed ones toggle doskas between "T" and " ", so a second
        // call withdraws a pending correction.
        if (w.Rows[0].Str("wydruk").Trim() is "0" or "")
        {
            _baza.Wykonaj("DELETE FROM zamowie1 WHERE id=@id", new { id = idPozycji });
            return true;
        }
        string nowaFlaga = w.Rows[0].Str("doskas").Trim() == "T" ? " " : "T";
        _baza.Wykonaj("UPDATE zamowie1 SET doskas=@d WHERE id=@id", new { d = nowaFlaga, id = idPozycji });
        return false;
    }

    /// <summary>
    /// The value is recomputed from the new price and the item's current quantity.
    /// </summary>
    public void UstawCene(long idPozycji, decimal cena) => _baza.Wykonaj(
        "UPDATE zamowie1 SET cena=@c, wartosc=ROUND(@c*ilosc,2) WHERE id=@id", new { c = cena, id = idPozycji });

    public void UstawOpisPozycji(long idPozycji, string opis) => _baza.Wykonaj("UPDATE zamowie1 SET opsi=@o WHERE id=@id", new { o = opis, id = idPozycji });

    /// <summary>Kolejność wydawania pozycji (kolwyd).</summary>
    public void UstawKolejnoscPozycji(long idPozycji, int kolejnosc) => _baza.Wykonaj("UPDATE zamowie1 SET kolwyd=@k WHERE id=@id", new { k = kolejnosc, id = idPozycji });

    /// <summary>Zmiana ilości pozycji.
    /// Nie wydrukowana – wprost w polu (0 = usunięcie).
    /// Wydrukowana – 0 oznacza korektę całej pozycji, więcej = dodatkowa kopia na różnicę,
    /// mniej = pozycja zmniejszona, a kopia na różnicę trafia na bon korekty.
    /// Kopia zachowuje czekanie (zamowie1.czeka), cenę i upust pozycji.</summary>
    public void ZmienIloscPozycji(long idPozycji, decimal ilosc)
    {
        // Missing item: nothing to do.
        var wiersze = _baza.Zapytanie("SELECT * FROM zamowie1 WHERE id=@id", new { id = idPozycji });
        if (wiersze.Rows.Count == 0) return;
        var r = wiersze.Rows[0];
        // An item already waiting for a correction voucher cannot change quantity.
        if (r.Str("doskas").Trim() == "T") throw new InvalidOperationException("Pozycja czeka na bon korekty – nie można zmienić ilości.");
        // Accepted range is 0..100000; the same quantity returns without writing.
        if (ilosc < 0 || ilosc > 100000) throw new InvalidOperationException("Niepoprawna ilość.");
        decimal stara = r.Dec("ilosc");
        if (ilosc == stara) return;
        // Unprinted items are edited in place, or deleted at 0.
        if (r.Str("wydruk").Trim() is "0" or "")
        {
            if (ilosc == 0) _baza.Wykonaj("DELETE FROM zamowie1 WHERE id=@id", new { id = idPozycji });
            else _baza.Wykonaj("UPDATE zamowie1 SET ilosc=@il, wartosc=ROUND(@il*cena,2) WHERE id=@id", new { il = ilosc, id = idPozycji });
            return;
        }
        // A printed item set to 0 goes through UsunLubKoryguj, which toggles its correction flag.
        if (ilosc == 0)
        {
            UsunLubKoryguj(idPozycji);
            return;
        }
        // The copy keeps the source's czeka, or "4" if the column is missing or blank.
        string czeka = r.Table.Columns.Contains("czeka") && r.Str("czeka").Trim().Length > 0 ? r.Str("czeka").Trim() : "4";
        // Kopia zachowuje upust pozycji źródłowej.
        long Kopia(decimal il)
        {
            // Goes through DodajPozycje so the header counter advances; the discount is copied
            // afterwards because DodajPozycje does not set it.
            long n = DodajPozycje(r.Long("idz"), r.Str("ind_typ").Trim(), r.Long("idt"), r.Str("usluga").Trim(),
                il, r.Dec("cena"), r.Str("magazyn").Trim(), r.Str("opsi").Trim(), r.Int("kolwyd"), czeka);
            _baza.Wykonaj("UPDATE zamowie1 SET upust=@u WHERE id=@id", new { u = r.Dec("upust"), id = n });
            return n;
        }
        // Increase on a printed item: 2 → 5 adds an unprinted copy of 3 and leaves the original
        // untouched.
        if (ilosc > stara) { Kopia(ilosc - stara); return; }
        // mniej – pozycja zmniejsza się do nowej ilości, a kopia różnicy
        // idzie na bon korekty (wydruk='1', doskas='T').
        _baza.Wykonaj("UPDATE zamowie1 SET ilosc=@il, wartosc=ROUND(@il*cena,2) WHERE id=@id", new { il = ilosc, id = idPozycji });
        // Decrease on a printed item: 5 → 2 sets the original to 2, and a copy of 3 is created
        // here.
        long korekta = Kopia(stara - ilosc);
        // The copy is marked printed and pending correction, so DoWydruku prints it as a
        // correction and PoWydruku then deletes it.
        _baza.Wykonaj("UPDATE zamowie1 SET wydruk='1', doskas='T' WHERE id=@id", new { id = korekta });
    }

    /// <summary>
    /// Overwrites every item's discount except for indexes starting with "ZAL". When maxupust
    /// exists the value is capped: 15% against a maximum of 10 gives 10, and items without a
    /// matching dish get the full percent.
    /// </summary>
    public void UstawRabat(long idZamowienia, decimal procent)
    {
        // maxupust potraw trzyma górną granicę rabatu jednej potrawy: rabat z paska nie może go przekroczyć.
        if (_baza.MaKolumne("slpotraw", "maxupust"))
            _baza.Wykonaj("UPDATE zamowie1 z LEFT JOIN slpotraw s ON z.ind_typ=s.ind_typ SET z.upust = IF(s.maxupust IS NULL OR @p < s.maxupust, @p, s.maxupust) WHERE z.ind_typ NOT LIKE 'ZAL%' AND z.idz=@id", new { p = procent, id = idZamowienia });
        else
            _baza.Wykonaj("UPDATE zamowie1 SET upust=@p WHERE ind_typ NOT LIKE 'ZAL%' AND idz=@id", new { p = procent, id = idZamowienia });
    }

    /// <summary>Zamknięcie na kwotę: kwota całego zamówienia rozłożona proporcjonalnie na ceny pozycji.
    /// Kwota to wartość po upustach pozycji (tyle wychodzi na rachunku). Różnica po zaokrągleniach trafia do pierwszej pozycji.</summary>
    public void UstawKwoteZamowienia(long idZamowienia, decimal kwota)
    {
        // Example: items 2 × 10.00 and 1 × 5.00 with no discounts sum to 25. For kwota 20 the
        // factor is 0.8, giving prices 8.00 and 4.00 (16 + 4 = 20).
        var pozycje = Pozycje(idZamowienia).Rows.Cast<System.Data.DataRow>().ToList();
        decimal suma = pozycje.Sum(r => r.Dec("cena") * r.Dec("ilosc") * (100 - r.Dec("upust")) / 100);
        // A zero sum, for example when every item has a 100% discount, or an empty order leaves
        // prices unchanged.
        if (suma == 0 || pozycje.Count == 0) return;
        // Equivalent to kwota / suma.
        decimal wsp = 1 - (suma - kwota) / suma;
        var ceny = pozycje.Select(r => Math.Round(r.Dec("cena") * wsp, 2)).ToList();
        decimal roznica = kwota - pozycje.Select((r, i) => ceny[i] * r.Dec("ilosc") * (100 - r.Dec("upust")) / 100).Sum();
        // The rounding remainder is divided by the first item's quantity and added to its price.
        // That price is rounded again, so the total can still be a cent off: for 3 × 1.00 to 2.00,
        // 0.67 stays 0.67 and the total is 2.01.
        if (roznica != 0 && pozycje[0].Dec("ilosc") != 0) ceny[0] = Math.Round(ceny[0] + roznica / pozycje[0].Dec("ilosc"), 2);
        // Written through UstawCene, so each item's stored value is recomputed too.
        for (int i = 0; i < pozycje.Count; i++) UstawCene(pozycje[i].Long("id"), ceny[i]);
    }

    public void PrzejmijZamowienie(long idZamowienia, long prac)
    {
        // Reassigns the order to the new waiter, then records the takeover in syslog under that
        // waiter's id.
        _baza.Wykonaj("UPDATE zamowie SET kelner=@p WHERE id=@id", new { p = prac, id = idZamowienia });
        _baza.Wstaw("syslog", new Dictionary<string, object?> { ["idx"] = idZamowienia, ["kto"] = prac, ["data"] = DateTime.Now, ["co"] = Logika.Kontekst.Zdarzenia.PrzejecieZamowienia, ["objaw"] = $"Przejęcie zamówienia nr:{idZamowienia}" });
    }

    /// <summary>Zapisuje dane nagłówka zamówienia – opis, rodzaj i opcjonalnie datę realizacji.</summary>
    public void UstawNaglowek(long idZamowienia, string opis, string rodzaj, DateTime? dataRealizacji)
    {
        // rodzaj is cut to its first character, with empty becoming "N"; datareal is written only
        // when given, so null keeps the stored date.
        var p = new Dictionary<string, object?> { ["opis"] = opis, ["rodzaj"] = rodzaj.Length > 0 ? rodzaj.Substring(0, 1) : "N" };
        if (dataRealizacji != null) p["datareal"] = dataRealizacji.Value;
        _baza.Aktualizuj("zamowie", idZamowienia, p);
    }

    /// <summary>Pozycje zamówienia wg czekania i kolejności wydawania kolwyd.</summary>
    public System.Data.DataTable PozycjeWgStanu(long idZamowienia, string? czeka, int kolwyd)
    {
        // A null czeka, or a database without that column, skips the czeka filter; a kolwyd ≤ 0
        // skips the kolwyd filter.
        var w = new WarunekSql();
        w.Dodaj("idz=" + w.Param(idZamowienia, "p"));
        if (czeka != null && _baza.MaKolumne("zamowie1", "czeka")) w.Dodaj("czeka=" + w.Param(czeka, "p"));
        if (kolwyd > 0) w.Dodaj("kolwyd=" + w.Param(kolwyd, "p"));
        return _baza.Zapytanie("SELECT * FROM zamowie1 WHERE " + w.Sql + " ORDER BY kolwyd, id", w.Parametry);
    }

    public void UstawOsoby(long idZamowienia, int osob) => _baza.Wykonaj("UPDATE zamowie SET osob=@o WHERE id=@id", new { o = osob, id = idZamowienia });

    public void UstawGoscia(long idZamowienia, long kod) => _baza.Wykonaj("UPDATE zamowie SET kto=@k WHERE id=@id", new { k = kod, id = idZamowienia });

    /// <summary>
    /// Also refreshes datao, like the other writes that change the order.
    /// </summary>
    public void PrzeniesNaStolik(long idZamowienia, string stolik) => _baza.Wykonaj("UPDATE zamowie SET stolik=@s, datao=@t WHERE id=@id", new { s = stolik, t = DateTime.Now, id = idZamowienia });

    /// <summary>
    /// Used by ZlaczZamowienia for the counter and by UsunJesliPuste.
    /// </summary>
    public int IlePozycji(long idZamowienia) => (int)_baza.SkalarLong("SELECT COUNT(*) FROM zamowie1 WHERE idz=@id", new { id = idZamowienia });

    public void UsunJesliPuste(long idZamowienia)
    {
        // The header is deleted only when it has no items.
        if (IlePozycji(idZamowienia) == 0) _baza.Wykonaj("DELETE FROM zamowie WHERE id=@id", new { id = idZamowienia });
    }

    /// <summary>Kasowanie zamówienia jak <see cref="UsunLubKoryguj"/>: pozycje niewydrukowane są kasowane od razu,
    /// wydrukowane dostają znacznik korekty – bon kasowania idzie tylko na to, co kuchnia dostała.</summary>
    public void OznaczKasowanie(long idZamowienia)
    {
        // Unprinted items are deleted first, so the flag set next lands only on printed ones.
        // Unlike UsunLubKoryguj, the flag is set to "T" rather than toggled.
        _baza.Wykonaj("DELETE FROM zamowie1 WHERE idz=@id AND (wydruk='0' OR wydruk='')", new { id = idZamowienia });
        _baza.Wykonaj("UPDATE zamowie1 SET doskas='T' WHERE idz=@id", new { id = idZamowienia });
    }

    /// <summary>Usuwa zamówienie do końca – nagłówek i pozycje.</summary>
    public void UsunZamowienie(long idZamowienia)
    {
        // Header and items are removed whatever their print state, so no correction voucher
        // follows.
        _baza.Wykonaj("DELETE FROM zamowie WHERE id=@id", new { id = idZamowienia });
        _baza.Wykonaj("DELETE FROM zamowie1 WHERE idz=@id", new { id = idZamowienia });
    }

    /// <summary>Pozycje do wydruku na bon – nowe (bez bonu) plus korekty do skasowania. Pozycje czekające (czeka ≤ '3') nie trafiają na bon.</summary>
    public List<PozycjaBonu> DoWydruku(long idZamowienia)
    {
        // czeka is compared as text: '4' passes, while '3' and lower are held back. The filter
        // applies only when the column exists.
        string warunek = _baza.MaKolumne("zamowie1", "czeka") ? " AND czeka > '3'" : "";
        // Unprinted items or pending corrections, ordered by warehouse and then serving order, so
        // a voucher can be split per warehouse.
        return _baza.Zapytanie("SELECT * FROM zamowie1 WHERE idz=@id AND (wydruk=0 OR doskas='T')" + warunek + " ORDER BY magazyn, kolwyd, id", new { id = idZamowienia })
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => new PozycjaBonu(r.Long("id"), r.Str("ind_typ").Trim(), r.Str("usluga").Trim(), r.Dec("ilosc"), r.Dec("cena"),
                r.Str("magazyn").Trim(), r.Int("kolwyd"), r.Str("opsi").Trim(), r.Str("doskas").Trim() == "T"))
            .ToList();
    }

    /// <summary>Kolejny numer bonu dla magazynu (startmag.jaka jest tekstem).</summary>
    public long NastepnyNumerBonu(string nazwaMagazynu)
    {
        // The stored text is parsed with Val, incremented, and written back as text to every
        // startmag row with that tresc.
        long jaka = (long)ParametryRepo.Val(_baza.Skalar("SELECT jaka FROM startmag WHERE tresc=@t LIMIT 1", new { t = nazwaMagazynu })?.ToString() ?? "") + 1;
        _baza.Wykonaj("UPDATE startmag SET jaka=@j WHERE tresc=@t", new { j = jaka.ToString(), t = nazwaMagazynu });
        // Reloads parameters after the counter changes.
        _parametry.Odswiez();
        return jaka;
    }

    /// <summary>Po wydruku bonu: każda pozycja trafia do bonykeln2 (o ile tabela istnieje; korekty z ilością ujemną),
    /// korekty są zapisywane w syslog i kasowane, pozostałe pozycje dostają wydruk='1'.</summary>
    public void PoWydruku(long idZamowienia, long prac, IEnumerable<PozycjaBonu> pozycje)
    {
        // One timestamp is shared by all log rows of this voucher.
        var teraz = DateTime.Now;
        foreach (var p in pozycje)
        {
            // Written only if bonykeln2 exists; corrections are stored negative, so 2 becomes -2.
            if (_baza.TabelaIstnieje("bonykeln2")) _baza.Wstaw("bonykeln2", new Dictionary<string, object?>
            {
                ["idz"] = idZamowienia, ["prac"] = prac, ["data"] = teraz,
                ["ilosc"] = (p.Korekta ? -1 : 1m) * p.Ilosc, ["cena"] = p.Cena, ["ind_typ"] = p.Indeks, ["nazwa"] = p.Nazwa, ["magazyn"] = p.Magazyn
            });
            // Corrections are logged with their negated quantity and deleted. Other items get
            // wydruk '1', so DoWydruku will not return them again.
            if (p.Korekta)
            {
                _baza.Wstaw("syslog", new Dictionary<string, object?> { ["idx"] = idZamowienia, ["kto"] = prac, ["data"] = teraz, ["co"] = Logika.Kontekst.Zdarzenia.Korekta, ["objaw"] = $"Zam.:{idZamowienia}, korekta {p.Nazwa} {-p.Ilosc:0.##}" });
                _baza.Wykonaj("DELETE FROM zamowie1 WHERE id=@id", new { id = p.Id });
            }
            else _baza.Wykonaj("UPDATE zamowie1 SET wydruk='1' WHERE id=@id", new { id = p.Id });
        }
    }

    /// <summary>Treść wydrukowanego bonu w historii pracownika „bonykeln".</summary>
    public void ZapiszTrescBonu(long prac, IEnumerable<string> linie)
    {
        // Nothing is written when the history table is missing; all lines share one timestamp.
        if (!_baza.TabelaIstnieje("bonykeln")) return;
        var teraz = DateTime.Now;
        foreach (var l in linie) _baza.Wstaw("bonykeln", new Dictionary<string, object?> { ["kto"] = prac, ["data"] = teraz, ["objaw"] = l });
    }

    /// <summary>Procedury przypisywane klawiszom: kod i opis.</summary>
    public static readonly (string, string)[] Procedury =
    {
        ("1001", "poziom w górę"), ("1002", "poziom w dół"), ("1003", "idź do poziomu"), ("1006", "zakończ"),
        ("1007", "powrót do wyboru stolików"), ("1008", "zamówienia"), ("1009", "zmiana ilości"), ("1010", "słownik magazynów"),
        ("1011", "strona w górę - tabela zamówienia"), ("1012", "strona w dół - tabela zamówienia"),
        ("1013", "pozycja w górę - tabela zamówienia"), ("1014", "pozycja w dół - tabela zamówienia"),
        ("1015", "rachunek"), ("1016", "podziel rachunek"), ("1017", "ukryj narzędzia"), ("1018", "kasuj pozycję - tabela zamówienia"),
        ("1019", "kasuj zamówienie"), ("1020", "zmiana pracownika"), ("1021", "zmiana ceny"), ("1022", "kolejność wydawania"),
        ("1023", "powtórz ostatni paragon fiskalny"), ("1024", "rachunek próbny"), ("1025", "raport kelnera"), ("1026", "złącz zamówienia"),
        ("1027", "dodaj potrawę ze słownika"), ("1028", "przejmij zamówienie"), ("1029", "szybki paragon - gotówka"), ("1030", "otwórz szufladę"),
        ("1031", "szybki paragon - karta"), ("1032", "zamówienia tej sali"), ("1033", "liczba osób przy stoliku"), ("1034", "ilość potraw 1,2,3"),
        ("1035", "przenieś zamówienie na stolik"), ("1036", "wybierz dowolne zamówienie"), ("1037", "wczytaj kartę klienta"), ("1038", "rabat"),
        ("1039", "szybki paragon"), ("1040", "lista zamówień"), ("1041", "upust złotówkowy"), ("1042", "raport kelnerów"),
        ("1043", "zamknięcie zmiany"), ("1044", "dodatkowy opis"), ("1045", "zamknij na kwotę"), ("1046", "szybki paragon - przelew"),
        ("1047", "szybki paragon - Pyszne"), ("1048", "serwis")
    };

    /// <summary>
    /// Returns "z.kol" when zamowie1 has the column, otherwise a constant under the same name, e.g.
    /// Qt("czeka", "'4'") → "'4' AS czeka".
    /// </summary>
    private string Qt(string kol, string brak = "''") => _baza.MaKolumne("zamowie1", kol) ? "z." + kol : brak + " AS " + kol;
}
