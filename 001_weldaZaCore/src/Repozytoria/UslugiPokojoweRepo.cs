/*
 * Stores services awaiting settlement in uslczeka, each owned by a room or, when the gosc column
 * exists, by a guest. UslugaOczekujaca is the in-memory row; the repository re-checks table and
 * column presence on every call and falls back to room-only or empty results. Rows are listed,
 * added, edited, moved and deleted, and a room's payer comes from its latest stay.
 */
using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>Usługa oczekująca na rozliczenie, przypisana do pokoju albo do gościa (tabela uslczeka).</summary>
public sealed class UslugaOczekujaca
{
    public long Id { get; set; }
    public long PokojId { get; set; }
    public long GoscId { get; set; }
    public long UslugaId { get; set; }
    public string Symbol { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public decimal Ilosc { get; set; } = 1m;
    public decimal Cena { get; set; }
    public decimal Upust { get; set; }
    public DateTime Data { get; set; } = DateTime.Today;
    public string Godzina { get; set; } = "";
    public long Pracownik { get; set; }

    /// <summary>
    /// Same two-step rounding as the SQL wartosc, here half away from zero: Cena 19.99, Upust 15,
    /// Ilosc 3 gives 16.99, then 50.97.
    /// </summary>
    public decimal Wartosc => Math.Round(Ilosc * Math.Round(Cena * (100m - Upust) / 100m, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
}

/// <summary>Dostęp do uslczeka. Usługa jest przypisana albo do gościa, albo do pokoju; przypisanie do gościa wymaga kolumny gosc.</summary>
public sealed class UslugiOczekujaceRepo
{
    private readonly Baza _baza;
    private const string Kolumny = "u.*, s.ind_typ AS symbol";
    public UslugiOczekujaceRepo(Baza baza) => _baza = baza;

    /// <summary>uslczeka istnieje w tej bazie – bez niej lista jest pusta.</summary>
    public bool Dostepne => _baza.TabelaIstnieje("uslczeka");
    /// <summary>Baza ma kolumnę gosc (jej brak = każda usługa jest na pokoju).</summary>
    public bool NaGoscia => Dostepne && _baza.MaKolumne("uslczeka", "gosc");

    public List<UslugaOczekujaca> Lista(long pokojId, long goscId = 0)
    {
        if (!Dostepne) return [];
        // A guest id filters only when the gosc column exists; otherwise the room id is used and
        // the guest id is ignored.
        var gdzie = goscId > 0 && NaGoscia ? "u.gosc=@goscId" : "u.pokoj_id=@pokojId";
        return _baza.Zapytanie($"SELECT {Kolumny} FROM uslczeka u LEFT JOIN slusl s ON s.id=u.usluga_id "
                + $"WHERE {gdzie} ORDER BY u.data, u.id", new { pokojId, goscId }).Rows.Cast<DataRow>().Select(Mapuj).ToList();
    }

    public long Dopisz(UslugaOczekujaca u)
    {
        var naGoscia = NaGoscia;
        // A row given to a guest gets pokoj_id 0, keeping a single owner; an empty Godzina becomes
        // the current time as HH:mm.
        var w = new Dictionary<string, object>
        {
            ["pokoj_id"] = (u.GoscId > 0 && naGoscia) ? 0L : u.PokojId, ["usluga_id"] = u.UslugaId, ["nazwa"] = u.Nazwa,
            ["ilosc"] = u.Ilosc, ["cena"] = u.Cena, ["upust"] = u.Upust, ["data"] = u.Data.Date,
            ["godzina"] = string.IsNullOrEmpty(u.Godzina) ? DateTime.Now.ToString("HH:mm") : u.Godzina, ["prac"] = u.Pracownik,
        };
        // gosc is written only where that column exists.
        if (naGoscia) w["gosc"] = u.GoscId;
        return _baza.Wstaw("uslczeka", w);
    }

    /// <summary>
    /// Room, guest, date, time and staff stay as stored.
    /// </summary>
    public void Popraw(UslugaOczekujaca u) => _baza.Aktualizuj("uslczeka", u.Id, new Dictionary<string, object>
    {
        ["usluga_id"] = u.UslugaId, ["nazwa"] = u.Nazwa, ["ilosc"] = u.Ilosc, ["cena"] = u.Cena, ["upust"] = u.Upust,
    });

    /// <summary>Płatnik najnowszego zakwaterowania pokoju (rodzaj Z/M) z datą nie późniejszą niż dziś.</summary>
    public long PlatnikPokoju(long pokojId) => _baza.SkalarLong(
        "SELECT platnik_id FROM rezerwacje WHERE pokoj_id=@pokojId AND rodzaj IN ('Z','M') AND idem=0 AND data<=CURDATE() "
        + "ORDER BY data DESC, id DESC LIMIT 1", new { pokojId });

    public void Usun(long id) => _baza.Wykonaj("DELETE FROM uslczeka WHERE id=@id", new { id });

    public void Przenies(IEnumerable<long> ids, long doPokoju, long doGoscia)
    {
        foreach (var id in ids)
        {
            // Moving to a guest zeroes pokoj_id and moving to a room zeroes gosc; without the
            // column only pokoj_id changes and doGoscia is ignored. Each id gets its own update.
            if (doGoscia > 0 && NaGoscia) _baza.Wykonaj("UPDATE uslczeka SET pokoj_id=0, gosc=@doGoscia WHERE id=@id", new { id, doGoscia });
            else if (NaGoscia) _baza.Wykonaj("UPDATE uslczeka SET pokoj_id=@doPokoju, gosc=0 WHERE id=@id", new { id, doPokoju });
            else _baza.Wykonaj("UPDATE uslczeka SET pokoj_id=@doPokoju WHERE id=@id", new { id, doPokoju });
        }
    }

    /// <summary>
    /// Quantity is rounded to 3 places, price and discount to 2; a null date becomes today.
    /// </summary>
    private static UslugaOczekujaca Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"), PokojId = r.Long("pokoj_id"), GoscId = r.Long("gosc"), UslugaId = r.Long("usluga_id"), Symbol = r.Str("symbol").Trim(), Nazwa = r.Str("nazwa").Trim(),
        Ilosc = Math.Round(r.Dec("ilosc"), 3),
        Cena = Math.Round(r.Dec("cena"), 2), Upust = Math.Round(r.Dec("upust"), 2),
        Data = r.Data("data") ?? DateTime.Today, Godzina = r.Str("godzina").Trim(), Pracownik = r.Long("prac"),
    };
}
