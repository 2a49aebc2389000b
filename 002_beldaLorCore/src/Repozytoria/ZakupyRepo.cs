/*
 * Handles supplier deliveries, from a draft order to a posted receipt. A draft header in zamdokupz
 * collects lines in zamobrpz through ZapiszPozycje, which checks each line against the slsurow
 * dictionary. Plan groups those lines into parts, and Wystaw turns each non-empty part into a
 * numbered dokupz header with obrpz lines, then deletes the draft in the same transaction. Posted
 * receipts can be listed, viewed, deleted with a journal entry per line, reversed by Storno into a
 * negated copy, and printed as text. ZmianaCenyPrzyDopisaniu decides whether slsurow purchase
 * prices change when a line is saved or when the receipt is issued.
 */
using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Dostawy: zamówienia PZ (zamdokupz/zamobrpz), dopisywanie surowców, wystawianie
/// dokumentu PZ (dokupz/obrpz), lista/podgląd/usuwanie/storno dokumentów, wydruk potwierdzenia.
/// </summary>
public sealed class ZakupyRepo
{
    private readonly Baza _baza;
    private readonly ParametryRepo _parametry;
    private readonly DziennikRepo _dziennik;

    public ZakupyRepo(Baza baza, ParametryRepo parametry, DziennikRepo dziennik)
    { _baza = baza; _parametry = parametry; _dziennik = dziennik; }

    /// <summary>
    /// When true, ZapiszPozycje writes a changed price to slsurow.cenazak as each line is saved,
    /// and Wystaw leaves prices alone. When false, Wystaw writes every line's price at issue
    /// instead.
    /// </summary>
    public bool ZmianaCenyPrzyDopisaniu { get; set; }

    public DataTable RodzajeDokumentow(string filia)
    {
        var dt = _baza.Zapytanie("SELECT id, symbol, nazwa FROM dokseth WHERE zakup='1' AND filia=@f ORDER BY id", new { f = filia });
        // Falls back in three steps: the exact branch, then only its first character, then every
        // branch. For example, "12" with no rows retries with "1". The length check keeps an empty
        // branch from reaching the slice, which would throw.
        if (dt.Rows.Count == 0 && filia.Length > 0)
            dt = _baza.Zapytanie("SELECT id, symbol, nazwa FROM dokseth WHERE zakup='1' AND filia=@f ORDER BY id", new { f = filia[..1] });
        if (dt.Rows.Count == 0)
            dt = _baza.Zapytanie("SELECT id, symbol, nazwa FROM dokseth WHERE zakup='1' ORDER BY id");
        return dt;
    }

    // ---- zamówienia ------------------------------------------------------

    public DataTable Zamowienia() => _baza.Zapytanie(
        "SELECT z.id, z.data, z.czas, z.kod, " + NazwaKontrahenta("z") + " AS kontrahent, "
      + "(SELECT COUNT(*) FROM zamobrpz p WHERE p.idd=z.id) AS pozycji, "
      + "(SELECT IFNULL(SUM(p.ilosc*p.cena),0) FROM zamobrpz p WHERE p.idd=z.id) AS netto "
      + "FROM zamdokupz z WHERE z.typ>0 ORDER BY z.id");

    /// <summary>
    /// Builds a correlated subquery, so alias must name a table in the outer query that has a kod
    /// column. It takes the lowest-id slowodb row for that code and joins kto and kto1 with a
    /// space. TRIM removes the stray space when one half is missing, and the result is NULL when no
    /// row matches.
    /// </summary>
    private static string NazwaKontrahenta(string alias) =>
        "(SELECT TRIM(CONCAT(IFNULL(o.kto,''),' ',IFNULL(o.kto1,''))) FROM slowodb o WHERE o.kod=" + alias + ".kod ORDER BY o.id LIMIT 1)";

    /// <summary>
    /// New drafts get typ 1, so Zamowienia lists them (it filters typ&gt;0). Contractor code 1 and
    /// payment "G" are placeholders until UstawKontrahenta or the issue form replaces them.
    /// </summary>
    public long NoweZamowienie(long prac) => _baza.Wstaw("zamdokupz", new Dictionary<string, object?>
    {
        ["sdow"] = "PZ", ["typ"] = 1, ["data"] = DateTime.Today, ["czas"] = DateTime.Now.ToString("HH:mm"),
        ["prac"] = prac, ["kod"] = 1, ["termin"] = DateTime.Today, ["spzaplaty"] = "G",
    });

    public void UsunZamowienie(long id)
    {
        // Lines are removed before the header inside one transaction, so a failure leaves the
        // draft whole rather than a header without lines.
        _baza.Transakcja(() =>
        {
            _baza.Wykonaj("DELETE FROM zamobrpz WHERE idd=@id", new { id });
            _baza.Wykonaj("DELETE FROM zamdokupz WHERE id=@id", new { id });
        });
    }

    /// <summary>Usuwa pozycje zamówienia.</summary>
    public int Zeruj(long id) => _baza.Wykonaj("DELETE FROM zamobrpz WHERE idd=@id", new { id });

    public void UstawKontrahenta(long id, long kod) =>
        _baza.Wykonaj("UPDATE zamdokupz SET kod=@kod WHERE id=@id", new { kod, id });

    public long KontrahentZamowienia(long id) => _baza.SkalarLong("SELECT kod FROM zamdokupz WHERE id=@id", new { id });

    // ---- pozycje ----------------------------------------------------------

    public List<PozycjaPZ> Pozycje(long idZamowienia) => _baza.Zapytanie(
        "SELECT z.*, IFNULL(s.vat, s2.vat) AS s_vat, IFNULL(s.cenagas, s2.cenagas) AS s_cenagas, IFNULL(s.jm, s2.jm) AS s_jm "
      + "FROM zamobrpz z LEFT JOIN slsurow s ON s.id=z.ids LEFT JOIN slsurow s2 ON s.id IS NULL AND s2.ind_mat=z.ind_typ WHERE z.idd=@id ORDER BY z.id",
        new { id = idZamowienia }).Rows.Cast<DataRow>().Select(r => new PozycjaPZ
        {
            Id = r.Long("id"), IdSurowca = r.Long("ids"), Indeks = r.Str("ind_typ").Trim(),
            Nazwa = r.Str("usluga").Trim(), Ilosc = r.Dec("ilosc"), Cena = r.Dec("cena"),
            Magazyn = r.Str("magazyn").Trim(), Vat = r.Str("s_vat").Trim(), CenaGas = r.Dec("s_cenagas"), Jm = r.Str("s_jm").Trim(),
        }).ToList();

    /// <summary>Słownik surowców z filtrem po nazwie lub indeksie (do 500 pozycji).</summary>
    public DataTable Surowce(string filtr)
    {
        // The filter is wrapped in % for a substring match on name or index, compared in upper
        // case on both sides. An empty filter matches every row, up to the 500-row cap.
        var like = "%" + filtr.Trim() + "%";
        return _baza.Zapytanie(
            "SELECT id, ind_mat, nazwasur, jm, cenazak, vat, cenagas FROM slsurow WHERE UPPER(nazwasur) LIKE UPPER(@f) OR UPPER(ind_mat) LIKE UPPER(@f) ORDER BY nazwasur LIMIT 500",
            new { f = like });
    }

    public long ZapiszPozycje(long idZamowienia, PozycjaPZ p)
    {
        // Only zero is rejected here; negative quantities or prices pass through.
        if (p.Ilosc == 0 || p.Cena == 0) throw new InvalidOperationException("Nie wpisano ilości lub ceny.");
        if (p.Indeks.Length == 0) throw new InvalidOperationException("Nie wybrano surowca.");
        // A known dictionary id takes precedence over the index text. Both parameters are always
        // sent, but only one is referenced in the SQL.
        var surowiec = _baza.Zapytanie("SELECT id, ind_mat, nazwasur, cenazak FROM slsurow WHERE " + (p.IdSurowca > 0 ? "id=@id" : "ind_mat=@ind"),
            new { id = p.IdSurowca, ind = p.Indeks });
        if (surowiec.Rows.Count == 0) throw new InvalidOperationException("Nie ma surowca " + p.Indeks + " w słowniku.");
        var s = surowiec.Rows[0];
        // The stored index always comes from the dictionary row, not from the caller. Quantity is
        // rounded to 3 places (1.23456 becomes 1.235) and price to 2. A blank name falls back to
        // the dictionary name, and the warehouse is cut to its first character.
        var rekord = new Dictionary<string, object?>
        {
            ["idd"] = idZamowienia, ["ids"] = s.Long("id"), ["ind_typ"] = s.Str("ind_mat").Trim(),
            ["ilosc"] = Math.Round(p.Ilosc, 3), ["cena"] = Math.Round(p.Cena, 2),
            ["usluga"] = p.Nazwa.Length > 0 ? p.Nazwa : s.Str("nazwasur").Trim(),
            ["cena1"] = 0m, ["magazyn"] = p.Magazyn.Length > 0 ? p.Magazyn[..1] : "",
        };
        long id = p.Id;
        // Id 0 means a new line, and the returned id is then the inserted one. Otherwise the
        // existing row is overwritten with the same record.
        if (id == 0) id = _baza.Wstaw("zamobrpz", rekord); else _baza.Aktualizuj("zamobrpz", id, rekord);
        // Compares against the rounded price. With cenazak 4.50 and an entered price of 4.499, the
        // rounded 4.50 matches and nothing is written.
        if (ZmianaCenyPrzyDopisaniu && s.Dec("cenazak") != Math.Round(p.Cena, 2))
            _baza.Wykonaj("UPDATE slsurow SET cenazak=@c WHERE id=@id", new { c = Math.Round(p.Cena, 2), id = s.Long("id") });
        return id;
    }

    public void UsunPozycje(long id) => _baza.Wykonaj("DELETE FROM zamobrpz WHERE id=@id", new { id });

    /// <summary>
    /// Przelicza opakowania: ilość = opakowania × gramatura; cena = cena netto opakowania
    /// (lub brutto pomniejszona o VAT) / gramatura. Zwraca (ilość, cena netto za jednostkę).
    /// </summary>
    public static (decimal Ilosc, decimal Cena) ZOpakowan(decimal opakowania, decimal gramatura, decimal cenaNetto, decimal cenaBrutto, decimal stawkaVat)
    {
        // stawkaVat is a percentage, and a net package price wins when both prices are given.
        // Example: 3 packages of 0.5 with gross 12.30 at 23% give net 12.30 / 1.23 = 10.00. The
        // result is quantity 1.5 and unit price 10.00 / 0.5 = 20.00.
        if (opakowania == 0 || gramatura == 0) throw new InvalidOperationException("Podaj ilość opakowań i gramaturę opakowania.");
        decimal cenaNettoKg;
        if (cenaNetto != 0) cenaNettoKg = cenaNetto;
        else if (cenaBrutto != 0) cenaNettoKg = cenaBrutto / ((stawkaVat + 100) / 100m);
        else throw new InvalidOperationException("Podaj cenę netto albo brutto opakowania.");
        return (opakowania * gramatura, Math.Round(cenaNettoKg / gramatura, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Totals use the VAT rate table currently held in parameters, not rates stored with the lines.
    /// </summary>
    public SumyPZ Sumy(IEnumerable<PozycjaPZ> pozycje) => SumyPZ.Licz(pozycje, _parametry.StawkiVat());

    // ---- wystawienie dokumentu --------------------------------------------

    /// <summary>
    /// Plan podziału pozycji zamówienia: całość albo podział na magazyny,
    /// każda część = osobny dokument PZ.
    /// </summary>
    public List<CzescPZ> Plan(long idZamowienia, bool osobneMagazyny)
    {
        var pozycje = Pozycje(idZamowienia);
        if (pozycje.Count == 0) throw new InvalidOperationException("Zamówienie nie ma pozycji.");
        if (!osobneMagazyny)
            return [new CzescPZ("", pozycje, Sumy(pozycje))];
        var kolej = _parametry.Magazyny().Select(m => m.Symbol).ToList();
        // Parts follow the order of the configured warehouse list. Symbols missing from that list
        // get 999, so they sort after the listed ones and then by key. Example: with configured
        // order K, B and lines in B, K and X, the parts come out as K, B, X.
        return pozycje.GroupBy(p => p.Magazyn)
            .OrderBy(g => { int i = kolej.IndexOf(g.Key); return i < 0 ? 999 : i; }).ThenBy(g => g.Key)
            .Select(g => new CzescPZ(g.Key, g.ToList(), Sumy(g))).ToList();
    }

    /// <summary>Walidacja dat: różnica od bieżącej ponad 31 dni (przyjęcie) lub 30 dni (faktura) wymaga potwierdzenia; ponad 3000 dni – niemożliwe.</summary>
    public static string? SprawdzDaty(DateTime przyjecie, DateTime faktura, DateTime dzis)
    {
        // Differences are whole calendar days taken as absolute values, so past and future dates
        // are treated alike. A receipt date 32 days away returns the warning text, and 3001 days
        // throws. A null result means no confirmation is needed.
        double r1 = Math.Abs((przyjecie.Date - dzis.Date).TotalDays), r2 = Math.Abs((faktura.Date - dzis.Date).TotalDays);
        if (r1 > 3000 || r2 > 3000) throw new InvalidOperationException("Błędna data faktury lub przyjęcia, kontynuacja niemożliwa.");
        return r1 > 31 || r2 > 30 ? "Data faktury lub przyjęcia o ponad 30 dni różna od bieżącej, kontynuować?" : null;
    }

    /// <summary>
    /// Wystawia dokumenty PZ z zamówienia: jeden dokument na każdą niepustą część planu,
    /// numer wg rodzaju dokumentu (jego wzór albo symbol + kolejny numer),
    /// pozycje do obrpz, zamówienie usuwane.
    /// </summary>
    public List<long> Wystaw(DanePZ d, IReadOnlyList<CzescPZ> czesci)
    {
        if (d.IdZamowienia <= 0) throw new InvalidOperationException("Nie wybrano zamówienia, najpierw wybierz zamówienie.");
        if (d.KodKontrahenta == 0) throw new InvalidOperationException("Nie wybrano kontrahenta, najpierw wybierz kontrahenta.");
        if (czesci.Count == 0 || czesci.All(c => c.Pozycje.Count == 0)) throw new InvalidOperationException("Zamówienie nie ma pozycji.");

        // The document type is checked before the transaction opens, so an invalid type writes
        // nothing and consumes no number.
        var rodzaj = _baza.Zapytanie("SELECT id, symbol FROM dokseth WHERE id=@id", new { id = d.IdRodzaju });
        if (rodzaj.Rows.Count == 0) throw new InvalidOperationException("Nie wybrano rodzaju dokumentu.");
        var numeracja = new RozliczenieRepo(_baza, _parametry);

        // All parts, their lines and the draft deletion commit together. The returned ids follow
        // the order of the non-empty parts.
        return _baza.Transakcja(() =>
        {
            var wynik = new List<long>();
            foreach (var czesc in czesci.Where(c => c.Pozycje.Count > 0))
            {
                var sum = czesc.Sumy;
                // Each part takes its own number inside the transaction, so two parts get two
                // consecutive numbers. ZwiekszNumer already gives the full symbol (pattern of the
                // type, or symbol + number), e.g. symbol "PZ" with number 17 gives "PZ17".
                string nr = numeracja.ZwiekszNumer(d.IdRodzaju, d.Filia, DateTime.Today);
                // The receipt time is truncated to the minute. The paid amount goes only on the
                // first document (wynik is still empty then), and later parts record 0, so a split
                // receipt does not count the payment twice. Branch and payment form are cut to one
                // character, defaulting to "0" and "G".
                long idd = _baza.Wstaw("dokupz", new Dictionary<string, object?>
                {
                    ["sdow"] = nr, ["typ"] = d.IdRodzaju,
                    ["data"] = new DateTime(d.DataPrzyjecia.Year, d.DataPrzyjecia.Month, d.DataPrzyjecia.Day, d.DataPrzyjecia.Hour, d.DataPrzyjecia.Minute, 0),
                    ["czas"] = d.DataPrzyjecia.ToString("HH:mm"), ["datasp"] = d.DataFaktury.Date, ["dekret"] = d.Dekret,
                    ["dokument"] = d.NrFaktury, ["prac"] = d.Pracownik, ["kod"] = d.KodKontrahenta,
                    ["kwota"] = sum.Kwota, ["wargas"] = sum.WarGas, ["bra"] = sum.Netto['A'], ["brb"] = sum.Netto['B'],
                    ["brc"] = sum.Netto['C'], ["brd"] = sum.Netto['D'], ["bre"] = sum.Netto['E'], ["brf"] = sum.F,
                    ["va"] = sum.Vat['A'], ["vb"] = sum.Vat['B'], ["vc"] = sum.Vat['C'], ["vd"] = sum.Vat['D'], ["ve"] = sum.Vat['E'],
                    ["br0"] = sum.Zero, ["brz"] = sum.Zw,
                    ["termin"] = DateTime.Today, ["filia"] = d.Filia.Length > 0 ? d.Filia[..1] : "0",
                    ["spzaplaty"] = d.FormaPlatnosci.Length > 0 ? d.FormaPlatnosci[..1] : "G",
                    ["zaplata"] = wynik.Count == 0 ? d.Zaplata : 0m,
                });
                foreach (var p in czesc.Pozycje)
                {
                    // cena1 stores the dictionary gastronomic price rounded to 2 places. The
                    // line's other values are copied as planned, without the rounding
                    // ZapiszPozycje applies.
                    _baza.Wstaw("obrpz", new Dictionary<string, object?>
                    {
                        ["idd"] = idd, ["ids"] = p.IdSurowca, ["ind_typ"] = p.Indeks, ["ilosc"] = p.Ilosc, ["cena"] = p.Cena, ["cena1"] = Math.Round(p.CenaGas, 2), ["usluga"] = p.Nazwa, ["magazyn"] = p.Magazyn,
                    });
                    // In this mode prices are updated by index rather than by id, and a later line
                    // with the same index overwrites an earlier one.
                    if (!ZmianaCenyPrzyDopisaniu) _baza.Wykonaj("UPDATE slsurow SET cenazak=@c WHERE ind_mat=@i", new { c = p.Cena, i = p.Indeks });
                }
                wynik.Add(idd);
            }
            // The draft is removed only after every document has been inserted, within the same
            // transaction.
            _baza.Wykonaj("DELETE FROM zamobrpz WHERE idd=@id", new { id = d.IdZamowienia });
            _baza.Wykonaj("DELETE FROM zamdokupz WHERE id=@id", new { id = d.IdZamowienia });
            return wynik;
        });
    }

    // ---- lista / podgląd / usuwanie ---------------------------------------

    public DataTable Dokumenty(string filie, DateTime od, DateTime @do)
    {
        var w = new WarunekSql();
        // The upper bound is midnight after @do, so the whole last day is included whatever time
        // the rows carry.
        w.Dodaj("d.data >= " + w.Param(od.Date, "p")); w.Dodaj("d.data < " + w.Param(@do.Date.AddDays(1), "p"));
        // Non-alphanumeric characters and duplicates are stripped, and each remaining character
        // becomes one allowed branch. For example, "1, 2,2" becomes the values "1" and "2". The
        // filter is skipped when dokupz has no filia column.
        var fil = new string((filie ?? "").Where(char.IsLetterOrDigit).Distinct().ToArray());
        if (fil.Length > 0 && _baza.MaKolumne("dokupz", "filia")) w.W("d.filia", fil.Select(c => c.ToString()));
        return _baza.Zapytanie(
            "SELECT d.id, d.sdow, d.dokument, d.data, d.datasp, d.kod, " + NazwaKontrahenta("d") + " AS kontrahent, "
          + "d.kwota, d.br0+d.brz+d.bra+d.brb+d.brc+d.brd+d.bre+d.brf AS netto, d.zaplata, d.spzaplaty, d.wargas, d.dekret, d.prac, d.filia "
          + $"FROM dokupz d WHERE {w.Sql} ORDER BY d.id", w.Parametry);
    }

    public DataRow? Dokument(long id)
    {
        // The join picks the lowest-id slowodb row for the document's contractor code. Address
        // columns are null when no such row exists, and a missing document returns null.
        var dt = _baza.Zapytanie("SELECT d.*, o.kto, o.kto1, o.ulica, o.kodpocz, o.miasto, o.nip FROM dokupz d LEFT JOIN slowodb o ON o.id=(SELECT MIN(x.id) FROM slowodb x WHERE x.kod=d.kod) WHERE d.id=@id",
            new { id });
        return dt.Rows.Count > 0 ? dt.Rows[0] : null;
    }

    /// <summary>
    /// Unit and VAT rate come from slsurow by index, so they reflect the current dictionary. Line
    /// value is rounded to 2 places.
    /// </summary>
    public DataTable PozycjeDokumentu(long idd) => _baza.Zapytanie(
        "SELECT o.id, o.ind_typ, o.usluga, o.ilosc, s.jm, o.cena, ROUND(o.ilosc*o.cena,2) AS wartosc, s.vat, o.magazyn, o.cena1 "
      + "FROM obrpz o LEFT JOIN slsurow s ON s.ind_mat=o.ind_typ WHERE o.idd=@idd ORDER BY o.id", new { idd });

    public void UsunDokument(long id, long prac)
    {
        // The header is read before the transaction so its number and amount can go into the
        // journal texts.
        var d = Dokument(id) ?? throw new InvalidOperationException("Nie ma takiego dokumentu.");
        _baza.Transakcja(() =>
        {
            // One journal entry per line is written before the lines are deleted, inside the same
            // transaction, so the log and the deletion commit together.
            foreach (var p in PozycjeDokumentu(id).Rows.Cast<DataRow>())
                _dziennik.Zapisz(prac, SyslogUsunPozycje, p.Long("id"), $"Skasowany pz: {d.Str("sdow").Trim()} {p.Str("ind_typ").Trim()} {p.Dec("ilosc"):0.###} x {p.Dec("cena"):0.00}");
            _baza.Wykonaj("DELETE FROM obrpz WHERE idd=@id", new { id });
            _dziennik.Zapisz(prac, SyslogUsunDokument, id, $"Skasowany pz: {d.Str("sdow").Trim()} kwota {d.Dec("kwota"):0.00}");
            _baza.Wykonaj("DELETE FROM dokupz WHERE id=@id", new { id });
        });
    }

    /// <summary>
    /// Storno PZ: dopisuje do obrpz i dokupz dokument dokładnie odwrotny
    /// (ilości i kwoty ujemne, dokument = STORNO). Zwraca id stornującego dokumentu.
    /// </summary>
    public long Storno(long id, long prac)
    {
        var dt = _baza.Zapytanie("SELECT * FROM dokupz WHERE id=@id", new { id });
        if (dt.Rows.Count == 0) throw new InvalidOperationException("Nie ma takiego dokumentu.");
        var r = dt.Rows[0];
        // A reversal document cannot itself be reversed, so chains of reversals are not possible.
        if (r.Str("dokument").Trim().Equals("STORNO", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("To jest dokument stornujący – nie można go stornować.");
        // Negated columns are this set plus every column whose name starts with "br" (the per-rate
        // net amounts). Every other column is copied unchanged, including sdow, and Stornowany
        // relies on that shared number.
        var pola = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "kwota", "zaplata", "wargas", "va", "vb", "vc", "vd", "ve" };
        return _baza.Transakcja(() =>
        {
            _dziennik.Zapisz(prac, SyslogStorno, id, $"Storno pz: {r.Str("sdow").Trim()} kwota {r.Dec("kwota"):0.00}");
            var stornujacy = new Dictionary<string, object?>();
            foreach (DataColumn kol in dt.Columns)
            {
                if (kol.ColumnName.Equals("id", StringComparison.OrdinalIgnoreCase)) continue;
                object? wart = r[kol];
                // Only values that are actually decimal are negated, so null amounts stay null.
                if (wart is decimal dz && (pola.Contains(kol.ColumnName) || kol.ColumnName.StartsWith("br", StringComparison.OrdinalIgnoreCase)))
                    wart = -dz;
                if (kol.ColumnName.Equals("dokument", StringComparison.OrdinalIgnoreCase)) wart = "STORNO";
                // DBNull is turned into null so Wstaw receives plain nulls.
                stornujacy[kol.ColumnName] = wart == DBNull.Value ? null : wart;
            }
            long idd = _baza.Wstaw("dokupz", stornujacy);
            _dziennik.Zapisz(prac, SyslogStornoNowy, idd, $"Storno pz: {r.Str("sdow").Trim()} -> dokument id {idd}");
            var poz = _baza.Zapytanie("SELECT * FROM obrpz WHERE idd=@id ORDER BY id", new { id });
            foreach (var p in poz.Rows.Cast<DataRow>())
            {
                var s = new Dictionary<string, object?>();
                foreach (DataColumn kol in poz.Columns)
                {
                    if (kol.ColumnName.Equals("id", StringComparison.OrdinalIgnoreCase)) continue;
                    object? wart = p[kol];
                    // Each copied line is repointed to the new header. Only the quantity is
                    // negated and the price is kept, so quantity times price comes out negative.
                    if (kol.ColumnName.Equals("idd", StringComparison.OrdinalIgnoreCase)) wart = idd;
                    else if (kol.ColumnName.Equals("ilosc", StringComparison.OrdinalIgnoreCase) && wart is decimal dz) wart = -dz;
                    s[kol.ColumnName] = wart == DBNull.Value ? null : wart;
                }
                _baza.Wstaw("obrpz", s);
            }
            return idd;
        });
    }

    /// <summary>Czy dokument ma już storno? (istnieje dokument stornujący z tym samym nr).</summary>
    public bool Stornowany(long id) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM dokupz s JOIN dokupz d ON d.id=@id AND s.sdow=d.sdow AND s.id<>d.id WHERE s.dokument='STORNO'", new { id }) > 0;

    // ---- wydruk -----------------------------------------------------------

    /// <summary>Potwierdzenie PZ, opcjonalnie „DUPLIKAT” obok nazwy dokumentu.</summary>
    public List<string> Wydruk(long id, IEnumerable<string> naglowekFirmy, bool duplikat = false)
    {
        var d = Dokument(id) ?? throw new InvalidOperationException("Nie znaleziono dokumentu id=" + id);
        // The printed title falls back to a fixed name when the document type no longer exists.
        var rodzaj = _baza.Zapytanie("SELECT * FROM dokseth WHERE id=@id", new { id = d.Long("typ") });
        string nazwa = rodzaj.Rows.Count > 0 ? rodzaj.Rows[0].Str("nazwa").Trim() : "Przyjęcie surowców";
        // Grouping applies only when the type table has a wyd1grup column and its value is 1.
        bool grupuj = rodzaj.Rows.Count > 0 && rodzaj.Columns.Contains("wyd1grup") && rodzaj.Rows[0].Long("wyd1grup") == 1;
        var pozycje = PozycjeDokumentu(id).Rows.Cast<DataRow>().ToList();
        var grupy = !grupuj
            ? pozycje.Select(p => (Ind: p.Str("ind_typ").Trim(), Nazwa: p.Str("usluga").Trim(), Jm: p.Str("jm").Trim(), Ilosc: p.Dec("ilosc"), Cena: p.Dec("cena"), Vat: p.Str("vat").Trim(), Mag: p.Str("magazyn").Trim())).ToList()
            : pozycje.GroupBy(p => (Ind: p.Str("ind_typ").Trim(), Cena: p.Dec("cena")))
                .Select(g => (Ind: g.Key.Ind, Nazwa: g.First().Str("usluga").Trim(), Jm: g.First().Str("jm").Trim(), Ilosc: g.Sum(x => x.Dec("ilosc")), Cena: g.Key.Cena, Vat: g.First().Str("vat").Trim(), Mag: g.First().Str("magazyn").Trim())).ToList();

        var stawki = _parametry.StawkiVat();
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        // Amounts use the Polish format with 2 decimals, a comma as the decimal mark and grouped
        // thousands.
        string kw(decimal v) => v.ToString("N2", pl);

        // The caller's header lines are copied first and followed by a blank line.
        var linie = new List<string>(naglowekFirmy) { "" };
        linie.Add(nazwa.ToUpper(pl) + "   nr " + d.Str("sdow").Trim() + (duplikat ? "   DUPLIKAT" : ""));
        linie.Add($"Data przyjęcia: {Convert.ToDateTime(d["data"]):yyyy-MM-dd HH:mm}    data faktury: {DataLubPusta(d["datasp"])}");
        if (d.Str("dokument").Trim().Length > 0) linie.Add("Dokument dostawcy: " + d.Str("dokument").Trim() + (d.Str("dekret").Trim().Length > 0 ? "    dekret: " + d.Str("dekret").Trim() : ""));
        linie.Add("");
        linie.Add(("Dostawca: " + d.Str("kto").Trim() + " " + d.Str("kto1").Trim()).TrimEnd() + $"  (nr {d.Long("kod")})");
        if (d.Str("ulica").Trim().Length > 0 || d.Str("miasto").Trim().Length > 0) linie.Add($"          {d.Str("ulica").Trim()}, {d.Str("kodpocz").Trim()} {d.Str("miasto").Trim()}");
        if (d.Str("nip").Trim().Length > 0) linie.Add("          NIP " + d.Str("nip").Trim());
        linie.Add("");
        string linia = new('-', 92);
        linie.Add(linia);
        linie.Add($"{"Lp",3} {"Indeks",-6} {"Nazwa",-30} {"J.m.",-4} {"Ilość",10} {"Cena netto",11} {"Wartość",11} {"VAT",3} {"Mag",3}");
        linie.Add(linia);
        int lp = 0;
        foreach (var g in grupy)
        {
            // Names are cut to 30 characters to fit the fixed 92-column table.
            string nazw = g.Nazwa.Length > 30 ? g.Nazwa[..30] : g.Nazwa;
            linie.Add($"{++lp,3} {g.Ind,-6} {nazw,-30} {g.Jm,-4} {g.Ilosc.ToString("N3", pl),10} {kw(g.Cena),11} {kw(Math.Round(g.Ilosc * g.Cena, 2)),11} {(SumyPZ.Litera(g.Vat) != 'Z' ? SumyPZ.Litera(g.Vat).ToString() : "ZW"),3} {g.Mag,3}");
        }
        linie.Add(linia);
        linie.Add($"{"Stawka",-12} {"Netto",12} {"VAT",12} {"Brutto",12}");
        foreach (char litera in SumyPZ.LiteryVat)
        {
            // The per-rate net and VAT come from the br<letter> and v<lowercase letter> columns. A
            // rate row is printed only when either of them is non-zero.
            decimal netto = d.Dec("br" + litera), vat = d.Dec("v" + char.ToLower(litera));
            if (netto != 0 || vat != 0) linie.Add($"{stawki.Opis(litera),-12} {kw(netto),12} {kw(vat),12} {kw(netto + vat),12}");
        }
        if (d.Dec("brf") != 0) linie.Add($"{stawki.Opis('F'),-12} {kw(d.Dec("brf")),12} {"",12} {"",12}");
        if (d.Dec("br0") != 0) linie.Add($"{"0%",-12} {kw(d.Dec("br0")),12} {kw(0),12} {kw(d.Dec("br0")),12}");
        if (d.Dec("brz") != 0) linie.Add($"{"zw.",-12} {kw(d.Dec("brz")),12} {kw(0),12} {kw(d.Dec("brz")),12}");
        // The net total adds the F, 0% and exempt amounts to the per-rate ones. The gross figure
        // printed beside it is the stored kwota, not net plus VAT.
        decimal sumaNet = SumyPZ.LiteryVat.Sum(c => d.Dec("br" + c)) + d.Dec("br0") + d.Dec("brz") + d.Dec("brf");
        decimal sumaVat = SumyPZ.LiteryVat.Sum(c => d.Dec("v" + char.ToLower(c)));
        linie.Add($"{"Razem",-12} {kw(sumaNet),12} {kw(sumaVat),12} {kw(d.Dec("kwota")),12}");
        linie.Add("");
        linie.Add($"Wartość brutto: {kw(d.Dec("kwota"))} zł    zapłacono: {kw(d.Dec("zaplata"))} zł ({d.Str("spzaplaty").Trim()})");
        if (d.Dec("wargas") != 0) linie.Add("Wartość w cenach gastronomicznych: " + kw(d.Dec("wargas")) + " zł");
        linie.Add(""); linie.Add("");
        linie.Add("......................          ......................");
        linie.Add("   wystawił                         przyjął");
        return linie;
    }

    /// <summary>
    /// Dates in 1900 or earlier are printed as empty, so placeholder dates do not show.
    /// </summary>
    private static string DataLubPusta(object? v) => v is DateTime dt && dt.Year > 1900 ? dt.ToString("yyyy-MM-dd") : "";

    // ---- syslog -----------------------------------------------------------
    public const int SyslogUsunDokument = 6000001, SyslogUsunPozycje = 6000002, SyslogStorno = 6000003, SyslogStornoNowy = 6000004;
}
