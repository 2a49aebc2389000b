/*
 * Manages the slowodb address book, which holds both guests and companies. It covers filtered
 * listing, loading and saving, duplicate checks on NIP and identity document, and delete guards.
 * The mail and typgoscia columns and the dokument and panstwa tables are probed at run time and
 * used only when present. Zapisz and Mapuj translate between Gosc properties and the short column
 * names. Usun deletes without any check, so DlaczegoNieMoznaUsunac is the place that tells whether
 * a guest is still referenced.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

/// <summary>Książka adresowa (slowodb). Goście + firmy w jednym.</summary>
public sealed class GoscieRepo
{
    private readonly Baza _baza;
    /// <summary>
    /// Sets the maximum number of rows Lista returns.
    /// </summary>
    public const int LimitListy = 2000;
    public GoscieRepo(Baza baza) { _baza = baza; }

    public DataTable Lista(string? filtr, bool tylkoPokojowki = false, bool bezPokojowek = false)
    {
        var warunki = new List<string>();
        // The trimmed text is matched as a substring across several columns and also exactly
        // against the id. Typing 152 therefore finds both names containing it and guest number
        // 152.
        if (!string.IsNullOrWhiteSpace(filtr))
            warunki.Add("(kto LIKE @f OR kto1 LIKE @f OR miasto LIKE @f OR nip LIKE @f OR telefon LIKE @f OR dowod LIKE @f OR CAST(id AS CHAR)=@dokladnie)");
        if (tylkoPokojowki) warunki.Add("plec='P'");
        // If both flags are set, the query gets plec='P' AND plec<>'P', which returns no rows.
        if (bezPokojowek) warunki.Add("plec<>'P'");

        string sql = "SELECT id, kto, kto1, miasto, ulica, kodpocz, panstwo, nip, telefon, dowod, grupa, plec, blokada" +
                     (_baza.MaKolumne("slowodb", "mail") ? ", mail" : "") +
                     (_baza.MaKolumne("slowodb", "typgoscia") ? ", typgoscia" : "") +
                     " FROM slowodb" +
                     (warunki.Count > 0 ? " WHERE " + string.Join(" AND ", warunki) : "") +
                     $" ORDER BY kto, kto1 LIMIT {LimitListy}";
        // Both parameters are passed even when there is no filter; in that case neither is used.
        return _baza.Zapytanie(sql, new { f = $"%{filtr?.Trim()}%", dokladnie = filtr?.Trim() ?? "" });
    }

    public Gosc? Pobierz(long id)
    {
        var t = _baza.Zapytanie("SELECT * FROM slowodb WHERE id=@id", new { id });
        return t.Rows.Count == 1 ? Mapuj(t.Rows[0]) : null;
    }

    public long Zapisz(Gosc g)
    {
        // A missing birth date is stored as Baza.PustaData, and blokada is written as T or N.
        var v = new Dictionary<string, object?>
        {
            ["kto"] = g.Nazwisko, ["kto1"] = g.Imie, ["kto2"] = g.Imie2,
            ["datau"] = g.DataUrodzenia ?? Baza.PustaData, ["miejsceu"] = g.MiejsceUrodzenia,
            ["panstwo"] = g.Panstwo, ["id_panstwa"] = g.PanstwoId, ["miasto"] = g.Miasto,
            ["ulica"] = g.Ulica, ["kodpocz"] = g.KodPocztowy, ["dowod"] = g.Dowod, ["nip"] = g.Nip,
            ["telefon"] = g.Telefon, ["fax"] = g.Fax, ["mail"] = g.Email, ["upust"] = g.Upust,
            ["grupa"] = g.GrupaHotelowa, ["plec"] = g.Plec, ["blokada"] = g.Blokada ? "T" : "N",
            ["opis"] = g.Opis, ["typgoscia"] = g.TypGoscia, ["kodp"] = g.NabywcaId,
        };
        if (g.Id == 0) return g.Id = _baza.Wstaw("slowodb", v);
        _baza.Aktualizuj("slowodb", g.Id, v);
        return g.Id;
    }

    /// <summary>Gdy ktoś wpisuje NIP – czy taki już jest w bazie.</summary>
    public string? GoscZTymNip(string? nip, long pomijajId)
    {
        // Stored NIPs differ in formatting, so the comparison happens in memory on normalized
        // values rather than in SQL. This means every guest with a non-empty NIP is loaded.
        string czysty = CzystyNip(nip);
        if (czysty.Length == 0) return null;
        var t = _baza.Zapytanie("SELECT id, kto, kto1, nip FROM slowodb WHERE nip<>'' AND id<>@pomijajId", new { pomijajId });
        var wiersz = t.Rows.Cast<DataRow>().FirstOrDefault(x => CzystyNip(x.Str("nip")) == czysty);
        return wiersz is null ? null : $"{wiersz.Str("kto")} {wiersz.Str("kto1")} (nr {wiersz.Long("id")})";
    }

    /// <summary>To samo dla numeru dowodu.</summary>
    public string? GoscZTymDowodem(string? dowod, long pomijajId)
    {
        if (string.IsNullOrWhiteSpace(dowod)) return null;
        // Unlike NIP, the document number is matched exactly, with only the input trimmed.
        var t = _baza.Zapytanie("SELECT id, kto, kto1 FROM slowodb WHERE dowod=@dowod AND id<>@pomijajId LIMIT 1",
            new { dowod = dowod.Trim(), pomijajId });
        return t.Rows.Count == 0 ? null : $"{t.Rows[0].Str("kto")} {t.Rows[0].Str("kto1")} (nr {t.Rows[0].Long("id")})";
    }

    public string? DlaczegoNieMoznaUsunac(long id)
    {
        // A guest blocks deletion both as the one staying and as the payer.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM rezerwacje WHERE gosc_id=@id OR platnik_id=@id", new { id }) > 0)
            return "Gość występuje w rezerwacjach / meldunkach.";
        if (_baza.TabelaIstnieje("dokument") && _baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE kod=@id", new { id }) > 0)
            return "Gość występuje w dokumentach sprzedaży.";
        return null;
    }

    public void Usun(long id) => _baza.Wykonaj("DELETE FROM slowodb WHERE id=@id", new { id });

    public List<string> TypyGosci() => _baza.MaKolumne("slowodb", "typgoscia")
        ? _baza.Zapytanie("SELECT DISTINCT typgoscia FROM slowodb WHERE typgoscia<>'' ORDER BY typgoscia").Rows.Cast<DataRow>().Select(r => r.Str("typgoscia")).ToList()
        : [];

    public DataTable Panstwa() => _baza.TabelaIstnieje("panstwa")
        ? _baza.Zapytanie("SELECT id, nazwa, nazwa_skr FROM panstwa ORDER BY nazwa")
        : new DataTable();

    /// <summary>
    /// Keeps only letters and digits, uppercases the result, then removes every PL. For example,
    /// "pl 123-456-78-90" becomes "1234567890".
    /// </summary>
    public static string CzystyNip(string? nip) => new string((nip ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant().Replace("PL", "");

    /// <summary>
    /// An empty sex value maps to M, and a postcode that is just "-" becomes empty. Blokada is read
    /// through Flaga, while Zapisz writes it as T or N.
    /// </summary>
    public static Gosc Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"), Nazwisko = r.Str("kto"), Imie = r.Str("kto1"), Imie2 = r.Str("kto2"),
        DataUrodzenia = r.Data("datau"), MiejsceUrodzenia = r.Str("miejsceu"),
        Panstwo = r.Str("panstwo"), PanstwoId = r.Long("id_panstwa"),
        Miasto = r.Str("miasto"), Ulica = r.Str("ulica"),
        KodPocztowy = r.Str("kodpocz").Trim() == "-" ? "" : r.Str("kodpocz").Trim(),
        Dowod = r.Str("dowod"), Nip = r.Str("nip"), Telefon = r.Str("telefon"), Fax = r.Str("fax"), Email = r.Str("mail"),
        Upust = r.Int("upust"), GrupaHotelowa = r.Str("grupa"), Plec = string.IsNullOrEmpty(r.Str("plec")) ? "M" : r.Str("plec"),
        Blokada = r.Flaga("blokada"), Opis = r.Str("opis"), TypGoscia = r.Str("typgoscia"), NabywcaId = r.Long("kodp"),
    };
}
