/*
 * Handles the housekeeping side of the hotel database: staff PINs, the daily plan of rooms to
 * clean, which room goes to which room attendant, start and stop records for cleaning, complaints
 * reported from rooms, and reports on the work done. Almost every public method first calls
 * UtworzTabele so its tables exist, then works through the shared Baza with parameterised SQL.
 * PokojeNaDzien is the core calculation. The plan, assignment, start and stop methods all call it
 * to learn a room's state for the day and whether cleaning is already open. The reports build on
 * Praca, which returns finished work rows, and Statystyki and MojDzien aggregate those rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

/// <summary>Obsługa pokojowych: przydział pokoi na dzień, start/stop sprzątania, zgłoszenia z pokoju, statystyki.
/// Wszystkie tabele tworzone leniwie (CREATE TABLE IF NOT EXISTS).</summary>
public sealed class PokojoweRepo
{
    /// <summary>
    /// Every query and write in this class goes through this database handle given to the
    /// constructor.
    /// </summary>
    private Baza _baza;

    public PokojoweRepo(Baza baza) => _baza = baza;

    #region Schemat

    /// <summary>
    /// Static, so it is shared by all instances: once one instance has created the tables, no
    /// instance runs the CREATE statements again while the process lives.
    /// </summary>
    private static bool _utworzone;

    public void UtworzTabele()
    {
        // The flag is set only after all four statements succeed, so a failed CREATE is retried on
        // the next call.
        if (_utworzone) return;
        foreach (var sql in new[]
        {
            "CREATE TABLE IF NOT EXISTS pokojowe_osoby (id INT NOT NULL PRIMARY KEY, pin VARCHAR(64) NOT NULL DEFAULT '', aktywna TINYINT NOT NULL DEFAULT 1) DEFAULT CHARSET=latin1",
            "CREATE TABLE IF NOT EXISTS pokojowe_przydzial (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, data DATE NOT NULL, pokoj_id INT NOT NULL, pokojowa_id INT NOT NULL, kolejnosc INT NOT NULL DEFAULT 0, prac INT NOT NULL DEFAULT 0, KEY ix_data (data, pokoj_id)) DEFAULT CHARSET=latin1",
            "CREATE TABLE IF NOT EXISTS pokojowe_praca (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, data DATE NOT NULL, pokoj_id INT NOT NULL, pokojowa_id INT NOT NULL, rodzaj CHAR(1) NOT NULL DEFAULT 'B', poczatek DATETIME NULL, koniec DATETIME NULL, KEY ix_data (data), KEY ix_pokojowa (pokojowa_id, data)) DEFAULT CHARSET=latin1",
            "CREATE TABLE IF NOT EXISTS pokojowe_zgloszenia (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, data DATETIME NOT NULL, pokoj_id INT NOT NULL DEFAULT 0, pokojowa_id INT NOT NULL DEFAULT 0, rodzaj CHAR(1) NOT NULL DEFAULT 'U', opis TEXT, status TINYINT NOT NULL DEFAULT 0, data_zalatwienia DATETIME NULL, zalatwil INT NOT NULL DEFAULT 0, odpowiedz VARCHAR(250) NOT NULL DEFAULT '', KEY ix_status (status)) DEFAULT CHARSET=latin1",
        })
            _baza.Wykonaj(sql, null);
        _utworzone = true;
    }

    #endregion

    #region Pokojowe

    /// <summary>Pracownicy z slowodb.plec='P' + PIN panelu pokojowych.</summary>
    public List<Pokojowa> Pokojowe(bool tylkoAktywne = false)
    {
        UtworzTabele();
        // A LEFT JOIN lists staff with no pokojowe_osoby row too; they get an empty pin (MaPin
        // false) and aktywna 1, so they count as active.
        return _baza.Zapytanie("SELECT g.id, TRIM(CONCAT(IFNULL(g.kto1,''),' ',IFNULL(g.kto,''))) AS nazwa, IFNULL(o.pin,'') AS pin, IFNULL(o.aktywna,1) AS aktywna FROM slowodb g LEFT JOIN pokojowe_osoby o ON o.id=g.id WHERE g.plec='P' ORDER BY g.kto, g.kto1", null)
            .Rows.Cast<DataRow>()
            .Select(r => new Pokojowa { Id = r.Long("id"), Nazwa = r.Str("nazwa").Trim(), MaPin = r.Str("pin").Length > 0, Aktywna = r.Int("aktywna") != 0 })
            .Where(p => !tylkoAktywne || p.Aktywna)
            .ToList();
    }

    /// <summary>
    /// Produces an uppercase hex SHA-256 of a fixed prefix plus id and PIN, so the same PIN stored
    /// for two people gives different values.
    /// </summary>
    static string Skrot(long id, string pin) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"weldaZa-pokojowe:{id}:{pin}")));

    /// <summary>Ustawia PIN (albo go czyści — dostęp bez PIN-u) i włącza/wyłącza dostęp.</summary>
    public void UstawPin(long pokojowaId, string pin, bool aktywna = true)
    {
        UtworzTabele();
        // An empty or null PIN stores an empty string rather than a hash.
        var skrot = string.IsNullOrEmpty(pin) ? "" : Skrot(pokojowaId, pin);
        // Insert when the person has no row yet, otherwise update. The row always ends up holding
        // the new hash and the active flag.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM pokojowe_osoby WHERE id=@pokojowaId", new { pokojowaId }) == 0)
            _baza.Wykonaj("INSERT INTO pokojowe_osoby (id, pin, aktywna) VALUES (@pokojowaId, @skrot, @a)", new { pokojowaId, skrot, a = aktywna ? 1 : 0 });
        else
            _baza.Wykonaj("UPDATE pokojowe_osoby SET pin=@skrot, aktywna=@a WHERE id=@pokojowaId", new { pokojowaId, skrot, a = aktywna ? 1 : 0 });
    }

    /// <summary>
    /// Returns true only for an active row whose person still has plec='P', whose stored hash is
    /// non-empty and matches the hash of the given PIN. An empty stored hash therefore always gives
    /// false.
    /// </summary>
    public bool SprawdzPin(long pokojowaId, string pin)
    {
        UtworzTabele();
        // ID musi kojarzyć się z działem personelu — inaczej logowanie każdym ID
        var dt = _baza.Zapytanie("SELECT o.pin, o.aktywna FROM pokojowe_osoby o JOIN slowodb g ON g.id=o.id AND g.plec='P' WHERE o.id=@pokojowaId", new { pokojowaId });
        if (dt.Rows.Count == 0 || dt.Rows[0].Int("aktywna") == 0) return false;
        var ukryty = dt.Rows[0].Str("pin");
        // FixedTimeEquals compares the two hex strings in time that does not depend on where they
        // first differ. A null PIN is hashed as an empty string.
        return ukryty.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ukryty), Encoding.ASCII.GetBytes(Skrot(pokojowaId, pin ?? "")));
    }

    #endregion

    #region Plan dnia

    /// <summary>Rezerwacje rodzaju G i M nie obejmują nocy — kończą się w dniu początku.</summary>
    internal static bool RodzajJednodniowy(DataRow r) => r.Str("rodzaj").Trim() is "G" or "M";

    /// <summary>Wszystkie pokoje z informacją, co na nich dziś trzeba zrobić (po rezerwacjach), przydziałem i postępem.</summary>
    public List<PokojDoSprzatania> PokojeNaDzien(DateTime dzien)
    {
        UtworzTabele();
        // Drops the time of day so that equality tests against reservation dates below compare
        // whole days.
        dzien = dzien.Date;
        var pokoje = _baza.Zapytanie("SELECT * FROM slpoko ORDER BY pokoj", null).Rows.Cast<DataRow>()
            .Select(PokojeRepo.Mapuj).Where(p => !p.Wylaczony).ToList();
        // The SQL window is loose (start ≤ day ≤ start+max(days,1)). The exact arrival, departure
        // and ongoing split is decided later in C# with Poczatek and Koniec.
        var rezerwacje = _baza.Zapytanie(
            "SELECT r.pokoj_id, r.rodzaj, r.data, r.ilosc_dni, r.godzina, r.sniadanie, r.rezinfo, r.zajety FROM rezerwacje r " +
            "WHERE r.rodzaj IN ('R','Z','G','M') AND r.data<=@dzien AND DATE_ADD(r.data, INTERVAL GREATEST(r.ilosc_dni,1) DAY)>=@dzien", new { dzien })
            .Rows.Cast<DataRow>().ToList();
        // If a room has several assignment rows for the day, only the first one returned is used.
        var przydzial = _baza.Zapytanie("SELECT p.pokoj_id, p.pokojowa_id, p.kolejnosc, TRIM(CONCAT(IFNULL(g.kto1,''),' ',IFNULL(g.kto,''))) AS nazwa FROM pokojowe_przydzial p LEFT JOIN slowodb g ON g.id=p.pokojowa_id WHERE p.data=@dzien", new { dzien })
            .Rows.Cast<DataRow>().GroupBy(r => r.Long("pokoj_id")).ToDictionary(g => g.Key, g => g.First());
        // Maps each room to the id of an open work record (koniec IS NULL) for this day. Rooms
        // without one get 0 through GetValueOrDefault.
        var wTrakcie = _baza.Zapytanie("SELECT id, pokoj_id FROM pokojowe_praca WHERE data=@dzien AND koniec IS NULL", new { dzien })
            .Rows.Cast<DataRow>().GroupBy(r => r.Long("pokoj_id")).ToDictionary(g => g.Key, g => g.First().Long("id"));
        // Counts all open complaints per room regardless of date, not just today's.
        var zgloszenia = _baza.Zapytanie("SELECT pokoj_id, COUNT(*) AS ile FROM pokojowe_zgloszenia WHERE status=0 GROUP BY pokoj_id", null)
            .Rows.Cast<DataRow>().ToDictionary(r => r.Long("pokoj_id"), r => r.Int("ile"));

        DateTime Poczatek(DataRow r) => r.Data("data") ?? dzien;
        // G and M reservations end on their start day. Others end after max(1, ilosc_dni) days: a
        // 3-day stay from the 10th ends on the 13th.
        DateTime Koniec(DataRow r) => RodzajJednodniowy(r) ? Poczatek(r) : Poczatek(r).AddDays(Math.Max(1, r.Int("ilosc_dni")));

        var wynik = new List<PokojDoSprzatania>();
        foreach (var p in pokoje)
        {
            var akt = rezerwacje.Where(r => r.Long("pokoj_id") == p.Id).ToList();
            // Ongoing means it started before today and ends after today, so for the stay above
            // that is the 11th and 12th. Rows marked zajety 'N' are excluded. Same-day G/M
            // reservations can never be ongoing.
            var trwajace = akt.Where(r => Poczatek(r) < dzien && Koniec(r) > dzien && r.Str("zajety").Trim() != "N").ToList();
            var wyjazdy = akt.Where(r => !RodzajJednodniowy(r) && Koniec(r) == dzien).ToList();
            var przyjazdy = akt.Where(r => Poczatek(r) == dzien).ToList();
            // Priority of states: arrival plus departure, then arrival, then departure only if
            // nobody stays on, then occupied, else free. A departure with another stay still
            // running counts as Zajety.
            var stan = (przyjazdy.Count > 0 && wyjazdy.Count > 0) ? StanPokojuDnia.WyjazdPrzyjazd
                     : przyjazdy.Count > 0 ? StanPokojuDnia.Przyjazd
                     : (wyjazdy.Count > 0 && trwajace.Count == 0) ? StanPokojuDnia.Wyjazd
                     : trwajace.Count > 0 ? StanPokojuDnia.Zajety
                     : StanPokojuDnia.Wolny;
            // Guest count, breakfast and notes come from today's arrivals if there are any,
            // otherwise from the ongoing stays. Osob counts reservation rows.
            var ktory = przyjazdy.Count > 0 ? przyjazdy : trwajace;
            // Only 4-character times are used; the earliest one in string order wins, and "1430"
            // is shown as "14:30".
            var godz = przyjazdy.Select(r => r.Str("godzina").Trim()).Where(g => g.Length == 4).OrderBy(g => g).FirstOrDefault() ?? "";
            var wiersz = new PokojDoSprzatania
            {
                PokojId = p.Id, Numer = p.Numer, Pietro = p.Pietro, Budynek = p.Budynek, Miejsc = p.LiczbaMiejsc,
                Posprzatany = p.Posprzatany, Wylaczony = p.Wylaczony, Stan = stan,
                GodzinaPrzyjazdu = godz.Length == 4 ? godz[..2] + ":" + godz[2..] : "",
                Osob = ktory.Count, Sniadanie = ktory.Any(r => r.Str("sniadanie").Trim() == "1"),
                Uwagi = string.Join(" | ", ktory.Select(r => r.Str("rezinfo").Trim()).Where(s => s.Length > 0).Distinct()),
                WTrakcie = wTrakcie.GetValueOrDefault(p.Id), OtwarteZgloszenia = zgloszenia.GetValueOrDefault(p.Id),
            };
            if (przydzial.TryGetValue(p.Id, out var pr))
            {
                wiersz.PokojowaId = pr.Long("pokojowa_id");
                wiersz.Pokojowa = pr.Str("nazwa").Trim();
                wiersz.Kolejnosc = pr.Int("kolejnosc");
            }
            wynik.Add(wiersz);
        }
        // Rooms without an arrival time sort as "99", which is after any "HH:MM". PadLeft(8) makes
        // numeric room numbers sort by value, so "9" comes before "10".
        return wynik.OrderBy(x => x.Priorytet).ThenBy(x => x.GodzinaPrzyjazdu.Length == 0 ? "99" : x.GodzinaPrzyjazdu).ThenBy(x => x.Numer.PadLeft(8)).ToList();
    }

    /// <summary>Pokoje na dziś przydzielone wskazanej pokojowej; gdy jeszcze nie ma żadnego przydziału — cała lista.</summary>
    public List<PokojDoSprzatania> PokojePokojowej(long pokojowaId, DateTime dzien, out bool bezPrzydzialu)
    {
        // bezPrzydzialu is true when no room of the day has an attendant, including when the plan
        // is empty; then the whole plan is returned unfiltered.
        var plan = PokojeNaDzien(dzien);
        bezPrzydzialu = plan.All(p => p.PokojowaId == 0);
        if (bezPrzydzialu) return plan;
        // Rooms with kolejnosc 0 go after all the numbered ones.
        return plan.Where(p => p.PokojowaId == pokojowaId)
            .OrderBy(p => p.Kolejnosc == 0 ? int.MaxValue : p.Kolejnosc).ThenBy(p => p.Priorytet).ThenBy(p => p.Numer.PadLeft(8)).ToList();
    }

    /// <summary>Przydziela pokój pokojowej na dany dzień (pokojowaId=0 — usuwa przydział). Pracownik = kto zrobił przydział (prac).</summary>
    public void Przydziel(DateTime dzien, long pokojId, long pokojowaId, long idPracownika, int kolejnosc = 0)
    {
        UtworzTabele();
        // Deleting before inserting leaves at most one assignment per room and day written by this
        // method. A pokojowaId of 0 or less only removes the assignment.
        _baza.Wykonaj("DELETE FROM pokojowe_przydzial WHERE data=@dzien AND pokoj_id=@pokojId", new { dzien = dzien.Date, pokojId });
        if (pokojowaId > 0)
            _baza.Wykonaj("INSERT INTO pokojowe_przydzial (data, pokoj_id, pokojowa_id, kolejnosc, prac) VALUES (@dzien, @pokojId, @pokojowaId, @kolejnosc, @idPracownika)",
                new { dzien = dzien.Date, pokojId, pokojowaId, kolejnosc, idPracownika });
    }

    /// <summary>Rozdziela pokoje dnia do sprzątania między wskazane pokojowe kolejnymi blokami (po budynku, piętrze i numerze).
    /// Zwraca liczbę przydzielonych pokoi.</summary>
    public int PrzydzielAutomatycznie(DateTime dzien, IReadOnlyList<long> pokojowe, long idPracownika, bool tylkoBezPrzydzialu = true)
    {
        // With no attendants there is nothing to split, and this also keeps the division below
        // from running with a zero divisor.
        if (pokojowe.Count == 0) return 0;
        // Skips rooms that are already clean and free today. When tylkoBezPrzydzialu is set, rooms
        // that already have an assignment are also left untouched.
        var doPrzydzialu = PokojeNaDzien(dzien).Where(p => !p.Posprzatany || p.Stan != StanPokojuDnia.Wolny)
            .Where(p => !tylkoBezPrzydzialu || p.PokojowaId == 0).OrderBy(p => p.Budynek).ThenBy(p => p.Pietro).ThenBy(p => p.Numer.PadLeft(8)).ToList();
        // Block size is rounded up: 10 rooms for 3 attendants gives 4, so indices 0–3 go to the
        // first, 4–7 to the second and 8–9 to the third, each with order 1..4 within its block.
        int blok = (int)Math.Ceiling(doPrzydzialu.Count / (double)pokojowe.Count);
        for (int i = 0; i < doPrzydzialu.Count; i++)
            Przydziel(dzien, doPrzydzialu[i].PokojId, pokojowe[Math.Min(i / Math.Max(1, blok), pokojowe.Count - 1)], idPracownika, i % Math.Max(1, blok) + 1);
        return doPrzydzialu.Count;
    }

    /// <summary>
    /// Removes every room's assignment for the given day.
    /// </summary>
    public void UsunPrzydzial(DateTime dzien)
    {
        UtworzTabele();
        _baza.Wykonaj("DELETE FROM pokojowe_przydzial WHERE data=@dzien", new { dzien = dzien.Date });
    }

    #endregion

    #region Praca (start/stop)

    /// <summary>
    /// Maps the room's state for the day to the work type letter stored in pokojowe_praca. Free
    /// rooms and any other state get "I".
    /// </summary>
    static string RodzajSprzatania(StanPokojuDnia s) => s switch
    {
        StanPokojuDnia.Wyjazd or StanPokojuDnia.WyjazdPrzyjazd => "W",
        StanPokojuDnia.Przyjazd => "P",
        StanPokojuDnia.Zajety => "B",
        _ => "I",
    };

    /// <summary>Rodzaj prac z tabeli pokojowe_praca: W — po wyjeździe, P — przygotowanie przed przyjazdem, B — bieżące, I — inne, G — generalne.</summary>
    public static string OpisRodzaju(string r) => r switch { "W" => "po wyjeździe", "P" => "przygotowanie", "B" => "bieżące", "G" => "generalne", _ => "inne" };

    /// <summary>Start: otwiera pracę na pokoju; gdy pokój jest już w trakcie sprzątania, zwraca otwartą pracę.</summary>
    public long Rozpocznij(long pokojId, long pokojowaId, DateTime teraz)
    {
        UtworzTabele();
        // Rooms the plan leaves out, such as those marked Wylaczony, yield null here; their new
        // record is then typed as if the room were free.
        var pokoj = PokojeNaDzien(teraz.Date).FirstOrDefault(p => p.PokojId == pokojId);
        // If cleaning is already open on this room today, its id is returned and no second record
        // is created, so repeated starts do nothing new.
        if (pokoj?.WTrakcie is { } otwarta and > 0) return otwarta;
        return _baza.Wstaw("pokojowe_praca", new Dictionary<string, object?>
        {
            ["data"] = teraz.Date, ["pokoj_id"] = pokojId, ["pokojowa_id"] = pokojowaId,
            ["rodzaj"] = RodzajSprzatania(pokoj?.Stan ?? StanPokojuDnia.Wolny), ["poczatek"] = teraz,
        });
    }

    /// <summary>Stop: zamyka rozpoczętą pracę (albo zapisuje od razu zamkniętą) i ustawia pokojowi xx13='1'.</summary>
    public void Zakoncz(long pokojId, long pokojowaId, DateTime teraz, string? rodzaj = null)
    {
        UtworzTabele();
        var pokoj = PokojeNaDzien(teraz.Date).FirstOrDefault(p => p.PokojId == pokojId);
        // An open record is closed by whoever stops it: pokojowa_id is overwritten, and rodzaj is
        // changed only when one is passed.
        if (pokoj?.WTrakcie is { } otwarta and > 0)
        {
            _baza.Wykonaj("UPDATE pokojowe_praca SET koniec=@teraz, pokojowa_id=@pokojowaId" + (rodzaj != null ? ", rodzaj=@rodzaj" : "") + " WHERE id=@id",
                new { teraz, pokojowaId, rodzaj, id = otwarta });
        }
        else
        {
            // pokój nie zarejestrowany jako „w trakcie" — rejestruj zamkniętą pracę od razu
            _baza.Wstaw("pokojowe_praca", new Dictionary<string, object?>
            {
                ["data"] = teraz.Date, ["pokoj_id"] = pokojId, ["pokojowa_id"] = pokojowaId,
                ["rodzaj"] = rodzaj ?? RodzajSprzatania(pokoj?.Stan ?? StanPokojuDnia.Wolny),
                ["poczatek"] = null, ["koniec"] = teraz,
            });
        }
        // The room's xx13 flag is set after either branch; DoSprzatania sets it back to '0'.
        _baza.Wykonaj("UPDATE slpoko SET xx13='1' WHERE id=@pokojId", new { pokojId });
    }

    /// <summary>„Do sprzątania": usuwa rozpoczętą pracę z danego dnia i ustawia pokojowi xx13='0'.</summary>
    public void DoSprzatania(long pokojId, DateTime dzien)
    {
        UtworzTabele();
        // Only open records of that day are deleted; finished work stays in the history.
        _baza.Wykonaj("DELETE FROM pokojowe_praca WHERE pokoj_id=@pokojId AND data=@dzien AND koniec IS NULL", new { pokojId, dzien = dzien.Date });
        _baza.Wykonaj("UPDATE slpoko SET xx13='0' WHERE id=@pokojId", new { pokojId });
    }

    #endregion

    #region Zgłoszenia

    /// <summary>
    /// opis is trimmed, so it must not be null. Any rodzaj other than U or Z is stored as I, and
    /// each new complaint starts open (status 0).
    /// </summary>
    public long DodajZgloszenie(long pokojId, long pokojowaId, string rodzaj, string opis)
    {
        UtworzTabele();
        return _baza.Wstaw("pokojowe_zgloszenia", new Dictionary<string, object?>
        {
            ["data"] = DateTime.Now, ["pokoj_id"] = pokojId, ["pokojowa_id"] = pokojowaId,
            ["rodzaj"] = rodzaj is "U" or "Z" ? rodzaj : "I", ["opis"] = opis.Trim(), ["status"] = 0,
        });
    }

    /// <summary>
    /// Filters are added only when given. od is cut to midnight, so the whole starting day counts.
    /// </summary>
    public List<Zgloszenie> Zgloszenia(bool tylkoOtwarte, DateTime? od = null, long pokojowaId = 0)
    {
        UtworzTabele();
        var warunki = new List<string>();
        if (tylkoOtwarte) warunki.Add("z.status=0");
        if (od != null) warunki.Add("z.data>=@od");
        if (pokojowaId > 0) warunki.Add("z.pokojowa_id=@pokojowaId");
        // Open complaints come first, newest first within each group, capped at 500 rows.
        return _baza.Zapytanie(
                "SELECT z.*, p.pokoj, TRIM(CONCAT(IFNULL(g.kto1,''),' ',IFNULL(g.kto,''))) AS pokojowa " +
                "FROM pokojowe_zgloszenia z LEFT JOIN slpoko p ON p.id=z.pokoj_id LEFT JOIN slowodb g ON g.id=z.pokojowa_id" +
                (warunki.Count > 0 ? " WHERE " + string.Join(" AND ", warunki) : "") +
                " ORDER BY z.status, z.data DESC LIMIT 500", new { od = od?.Date, pokojowaId })
            .Rows.Cast<DataRow>().Select(r => new Zgloszenie
            {
                Id = r.Long("id"), Data = r["data"] is DateTime d ? d : default, PokojId = r.Long("pokoj_id"), Pokoj = r.Str("pokoj").Trim(),
                PokojowaId = r.Long("pokojowa_id"), Pokojowa = r.Str("pokojowa").Trim(), Rodzaj = r.Str("rodzaj").Trim(), Opis = r.Str("opis").Trim(),
                Zalatwione = r.Int("status") != 0, DataZalatwienia = r["data_zalatwienia"] is DateTime dz ? dz : null, Odpowiedz = r.Str("odpowiedz").Trim(),
            }).ToList();
    }

    /// <summary>Oznacza zgłoszenie jako załatwione i zapisuje odpowiedź.</summary>
    public void Zalatw(long id, long idPracownika, string odpowiedz)
    {
        // Records who closed the complaint and when, using the local clock. Otworz reopens it by
        // status alone and keeps the old answer and closing fields.
        _baza.Wykonaj("UPDATE pokojowe_zgloszenia SET status=1, data_zalatwienia=@teraz, zalatwil=@idPracownika, odpowiedz=@odpowiedz WHERE id=@id",
            new { id, teraz = DateTime.Now, idPracownika, odpowiedz });
    }

    public void Otworz(long id) => _baza.Wykonaj("UPDATE pokojowe_zgloszenia SET status=0 WHERE id=@id", new { id });

    #endregion

    #region Raporty

    /// <summary>Surowa praca: każdy ukończony rekord (pokój, początek/koniec, minuty) za zakres dat.</summary>
    public DataTable Praca(DateTime od, DateTime @do, long pokojowaId = 0)
    {
        // Only finished records are returned. BETWEEN includes both end dates, and minut is null
        // when the record has no start time.
        UtworzTabele();
        var dt = _baza.Zapytanie(
            "SELECT w.id, w.data, w.poczatek, w.koniec, w.rodzaj, p.pokoj, w.pokojowa_id, " +
            "TRIM(CONCAT(IFNULL(g.kto1,''),' ',IFNULL(g.kto,''))) AS pokojowa, " +
            "IF(w.poczatek IS NULL OR w.koniec IS NULL, NULL, TIMESTAMPDIFF(MINUTE, w.poczatek, w.koniec)) AS minut " +
            "FROM pokojowe_praca w LEFT JOIN slpoko p ON p.id=w.pokoj_id LEFT JOIN slowodb g ON g.id=w.pokojowa_id " +
            "WHERE w.data BETWEEN @od AND @do AND w.koniec IS NOT NULL" + (pokojowaId > 0 ? " AND w.pokojowa_id=@pokojowaId" : "") + " ORDER BY w.data, w.koniec",
            new { od = od.Date, @do = @do.Date, pokojowaId });
        // Adds a readable work type column. AcceptChanges marks the filled rows as unchanged
        // again.
        dt.Columns.Add("rodzaj_opis", typeof(string));
        foreach (DataRow r in dt.Rows) r["rodzaj_opis"] = OpisRodzaju(r.Str("rodzaj").Trim());
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>Podsumowanie prac za okres: na pokojową i okres (dzień/miesiąc/cały zakres) — ile pokoi, ile prac po wyjeździe / przed przyjazdem, średnio pokoi na dzień i minut na pokój.</summary>
    public DataTable Statystyki(DateTime od, DateTime @do, string grupowanie)
    {
        var dt = Praca(od, @do);
        // dzien groups by day, miesiac by month, and any other value puts the whole range into one
        // period labelled with its dates.
        string Okres(DataRow r) { var d = r.Data("data") ?? od; return grupowanie switch { "dzien" => d.ToString("yyyy-MM-dd"), "miesiac" => d.ToString("yyyy-MM"), _ => $"{od:yyyy-MM-dd} – {@do:yyyy-MM-dd}" }; }
        var wynik = new DataTable();
        wynik.Columns.Add("okres", typeof(string)); wynik.Columns.Add("pokojowa", typeof(string));
        foreach (var k in new[] { "pokoi", "po_wyjezdzie", "przygotowanie", "biezace", "inne", "dni" }) wynik.Columns.Add(k, typeof(int));
        foreach (var k in new[] { "pokoi_dziennie", "godzin", "srednio_min" }) wynik.Columns.Add(k, typeof(decimal));
        // Groups are keyed by period and attendant name, so two people with the same displayed
        // name are counted together.
        foreach (var gr in dt.Rows.Cast<DataRow>().GroupBy(r => (okres: Okres(r), pokojowa: r.Str("pokojowa").Trim())).OrderBy(g => g.Key.okres).ThenBy(g => g.Key.pokojowa))
        {
            // Only durations from 0 up to under 600 minutes enter the time figures; rows without
            // minutes or outside that range still count as rooms.
            var minuty = gr.Where(r => r["minut"] is not DBNull).Select(r => Convert.ToDecimal(r["minut"])).Where(m => m >= 0 && m < 600).ToList();
            int dni = gr.Select(r => r.Data("data")).Distinct().Count();
            // Example: 12 records on 4 distinct days give pokoi_dziennie 3.0. godzin is the
            // filtered minutes divided by 60, and srednio_min is their mean or 0. "inne" counts
            // every type other than W, P and B, including G.
            wynik.Rows.Add(gr.Key.okres, gr.Key.pokojowa, gr.Count(), gr.Count(r => r.Str("rodzaj").Trim() == "W"), gr.Count(r => r.Str("rodzaj").Trim() == "P"),
                gr.Count(r => r.Str("rodzaj").Trim() == "B"), gr.Count(r => r.Str("rodzaj").Trim() is not ("W" or "P" or "B")), dni,
                Math.Round((decimal)gr.Count() / Math.Max(1, dni), 1), Math.Round(minuty.Sum() / 60, 1), minuty.Count > 0 ? Math.Round(minuty.Average(), 0) : 0);
        }
        return wynik;
    }

    /// <summary>Podsumowanie dnia pokojowej — liczba ukończonych prac, minuty sprzątania i liczba zgłoszeń.</summary>
    public (int pokoi, int minutSprzatania, int zgloszen) MojDzien(long pokojowaId, DateTime dzien)
    {
        // Uses the same finished-work query restricted to one day and one attendant, so pokoi is
        // the number of finished records.
        var dt = Praca(dzien, dzien, pokojowaId);
        // Null minutes are skipped and negative ones counted as 0.
        int minuty = dt.Rows.Cast<DataRow>().Where(r => r["minut"] is not DBNull).Sum(r => Math.Max(0, Convert.ToInt32(r["minut"])));
        // Counts complaints filed from midnight of the day up to, but not including, midnight of
        // the next day.
        int zgl = (int)_baza.SkalarLong("SELECT COUNT(*) FROM pokojowe_zgloszenia WHERE pokojowa_id=@pokojowaId AND data>=@dzien AND data<@jutro", new { pokojowaId, dzien = dzien.Date, jutro = dzien.Date.AddDays(1) });
        return (dt.Rows.Count, minuty, zgl);
    }
    #endregion
}
