/*
 * Reads and writes reservations and reservation groups through the shared Baza object, and builds
 * date-range reports over the same tables. RezerwacjeRepo joins rezerwacje with rooms (slpoko) and
 * contractor rows (slowodb), and turns each row into a Rezerwacja through the static Mapuj. Before
 * it uses optional tables or columns such as rezgrup, uslczeka, typrezerwacji, zajety or idr, it
 * checks for them with TabelaIstnieje or MaKolumne. A reservation joins a group when the id of a
 * rezgrup row is written into its idr column, and zero there means no group. RaportyRepo glues two
 * shared SQL fragments onto each report query, and FiltrSprzedazy only holds filter values.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

/// <summary>Rezerwacje i grupy rezerwacji.</summary>
public sealed class RezerwacjeRepo
{
    private readonly Baza _baza;
    public RezerwacjeRepo(Baza baza) { _baza = baza; }

    /// <summary>Rezerwacje przecinające zakres dat — do grafiku.</summary>
    public List<PozycjaGrafiku> DoGrafiku(DateTime od, DateTime @do)
    {
        // Dates are compared as whole days through TO_DAYS, and both ends are inclusive, so the
        // departure day still counts. For example, a stay starting on the 10th for 3 days gives
        // 10+3=13, which is at least 13, so it is listed when od is the 13th. The room join is
        // inner, so a reservation whose pokoj_id matches no room is dropped. Guest and payer are
        // left joins, so missing contractors only leave those fields empty.
        var lista = _baza.Zapytanie(
            @"SELECT r.*, p.pokoj, g.kto, g.kto1, g.miasto, g.ulica, g.grupa, g.opis AS opisk,
                     TRIM(CONCAT(IFNULL(pl.kto,''),' ',IFNULL(pl.kto1,''))) AS platnikkto, pl.miasto AS platnikmiasto
              FROM rezerwacje r
              JOIN slpoko p ON r.pokoj_id=p.id
              LEFT JOIN slowodb g ON r.gosc_id=g.id
              LEFT JOIN slowodb pl ON r.platnik_id=pl.id
              WHERE (TO_DAYS(r.data) + r.ilosc_dni) >= TO_DAYS(@od) AND TO_DAYS(r.data) <= TO_DAYS(@do)
              ORDER BY r.pokoj_id, r.data",
            new { od = od.Date, @do = @do.Date })
            .Rows.Cast<System.Data.DataRow>().Select(r => new PozycjaGrafiku
            {
                Rezerwacja = Mapuj(r),
                NrPokoju = r.Str("pokoj").Trim(),
                Gosc = (r.Str("kto") + " " + r.Str("kto1")).Trim(),
                Miasto = r.Str("miasto"), Ulica = r.Str("ulica"),
                Platnik = r.Str("platnikkto"), PlatnikMiasto = r.Str("platnikmiasto"),
                Grupa = r.Str("grupa"), Opis = r.Str("opisk"),
            }).ToList();

        // opis grupy — osobnym zapytaniem, gdy tabela grup istnieje
        var idGrup = lista.Select(p => p.Rezerwacja.GrupaId).Where(i => i > 0).Distinct().ToList();
        // Only positive group ids are collected, and Distinct removes repeats. The second query
        // runs only when at least one such id exists and the rezgrup table is present, so
        // databases without groups still get the grid.
        if (idGrup.Count > 0 && _baza.TabelaIstnieje("rezgrup"))
        {
            // The IN list is built by joining long values, so it holds only digits and commas.
            // There is one entry per distinct group id.
            var opisy = _baza.Zapytanie($"SELECT id, opis FROM rezgrup WHERE id IN ({string.Join(",", idGrup)})")
                .Rows.Cast<System.Data.DataRow>().ToDictionary(r => r.Long("id"), r => r.Str("opis"));
            // Rows whose group id has no rezgrup entry keep their OpisGrupy unchanged.
            foreach (var p in lista)
                if (opisy.TryGetValue(p.Rezerwacja.GrupaId, out var o)) p.OpisGrupy = o;
        }
        return lista;
    }

    public Rezerwacja? Pobierz(long id)
    {
        // Only whole rezerwacje columns are selected, with no joins, so the result suits Mapuj
        // directly.
        var t = _baza.Zapytanie("SELECT * FROM rezerwacje WHERE id=@id", new { id });
        // Zero rows gives null. Any count other than exactly one also gives null.
        return t.Rows.Count == 1 ? Mapuj(t.Rows[0]) : null;
    }

    /// <summary>Wstawia lub uaktualnia rezerwację; daty puste trafiają jako data graniczna.</summary>
    public long Zapisz(Rezerwacja r)
    {
        // Empty dates are stored as Baza.PustaData. An empty valid-until time becomes "0000" and
        // an empty confirmation time becomes "9999", the same default Mapuj uses when it reads the
        // row back. Breakfast is stored as the string "1" or "0", and Mapuj reads only "1" as
        // true. Data is cut to its date part.
        var d = new Dictionary<string, object?>
        {
            ["pokoj_id"] = r.PokojId, ["rodzaj"] = r.Rodzaj, ["gosc_id"] = r.GoscId,
            ["platnik_id"] = r.PlatnikId, ["cena"] = r.Cena,
            ["data"] = r.Data.Date, ["godzina"] = r.Godzina, ["ilosc_dni"] = r.IloscDni,
            ["rezdodnia"] = r.WaznaDoDnia ?? Baza.PustaData,
            ["rezdogodz"] = string.IsNullOrEmpty(r.WaznaDoGodz) ? "0000" : r.WaznaDoGodz,
            ["potwierdzdata"] = r.PotwierdzonaDnia ?? Baza.PustaData,
            ["potwierdzgodz"] = string.IsNullOrEmpty(r.PotwierdzonaGodz) ? "9999" : r.PotwierdzonaGodz,
            ["typrezerwacji"] = r.TypRezerwacji, ["sniadanie"] = r.Sniadanie ? "1" : "0",
            ["rezinfo"] = r.Info,
        };
        // Id 0 means a new record. The id returned by Wstaw is written back into the caller's
        // object, so later saves of the same object update that row instead of inserting again.
        if (r.Id == 0) r.Id = _baza.Wstaw("rezerwacje", d);
        else _baza.Aktualizuj("rezerwacje", r.Id, d);
        return r.Id;
    }

    /// <summary>
    /// Deletes only the reservation row; any rezgrup row it pointed to through idr stays.
    /// </summary>
    public void Usun(long id) => _baza.Wykonaj("DELETE FROM rezerwacje WHERE id=@id", new { id });

    /// <summary>Zmiana terminu (przeciągnięcie na grafiku).</summary>
    public void ZmienTermin(long id, long pokojId, DateTime data, int iloscDni, string godzina)
        => _baza.Wykonaj("UPDATE rezerwacje SET pokoj_id=@pokojId, data=@data, ilosc_dni=@iloscDni, godzina=@godzina WHERE id=@id",
            new { id, pokojId, data = data.Date, iloscDni, godzina });

    /// <summary>Zmiana samej liczby dób.</summary>
    public void ZmienIloscDni(long id, int iloscDni)
        => _baza.Wykonaj("UPDATE rezerwacje SET ilosc_dni=@iloscDni WHERE id=@id", new { id, iloscDni });

    /// <summary>Duplikat rezerwacji; zwraca identyfikator nowego rekordu.</summary>
    public long Kopiuj(long id)
    {
        // kolumny jawnie bez id
        var kolumny = _baza.Kolumny("rezerwacje").Where(k => !k.Equals("id", StringComparison.OrdinalIgnoreCase))
            .Select(k => $"`{k}`").ToList();
        // The column list comes from the live schema with id left out, and each name is wrapped in
        // backquotes. The copy therefore gets a new id from the table while all other columns are
        // duplicated.
        var lista = string.Join(",", kolumny);
        // One connection serves both commands because MySQL keeps LAST_INSERT_ID per connection.
        // Reading it on another connection would not return this insert's id.
        using var c = _baza.Otworz();
        using (var skopiuj = c.CreateCommand())
        {
            // The id is a long, so the interpolated WHERE holds only a number. When no row has
            // that id, nothing is inserted.
            skopiuj.CommandText = $"INSERT INTO rezerwacje ({lista}) SELECT {lista} FROM rezerwacje WHERE id={id}";
            skopiuj.ExecuteNonQuery();
        }
        using var lid = c.CreateCommand();
        lid.CommandText = "SELECT LAST_INSERT_ID()";
        // ExecuteScalar returns an object, so it is converted to long for the caller.
        return Convert.ToInt64(lid.ExecuteScalar());
    }

    /// <summary>Liczba zameldowań na pokoju w zakresie dat, z pominięciem podanej rezerwacji.</summary>
    public int IloscZameldowanych(long pokojId, DateTime od, DateTime @do, long pomijajId)
        => (int)_baza.SkalarLong(
            @"SELECT COUNT(*) FROM rezerwacje WHERE pokoj_id=@pokojId AND rodzaj='Z'
              AND (TO_DAYS(data) + ilosc_dni - 1) >= TO_DAYS(@od) AND data <= @do AND id<>@pomijajId",
            new { pokojId, od = od.Date, @do = @do.Date, pomijajId });

    /// <summary>Rezerwacje zajmujące podany pokój w zadanym okresie — do wykrywania kolizji</summary>
    public List<PozycjaGrafiku> Kolizje(long pokojId, DateTime od, int dni, long pomijajId)
        => _baza.Zapytanie(
            @"SELECT r.*, g.kto, g.kto1 FROM rezerwacje r LEFT JOIN slowodb g ON r.gosc_id=g.id
              WHERE r.pokoj_id=@pokojId AND r.id<>@pomijajId AND r.rodzaj IN ('R','Z')
                AND TO_DAYS(r.data) < TO_DAYS(@od) + @dni
                AND (TO_DAYS(r.data) + r.ilosc_dni) > TO_DAYS(@od)",
            new { pokojId, pomijajId, od = od.Date, dni })
            .Rows.Cast<System.Data.DataRow>().Select(r => new PozycjaGrafiku
            {
                Rezerwacja = Mapuj(r), Gosc = (r.Str("kto") + " " + r.Str("kto1")).Trim(),
            }).ToList();

    /// <summary>Liczba usług oczekujących na pokoju (uslczeka)</summary>
    public int IloscUslugOczekujacych(long pokojId)
    {
        // When the uslczeka table does not exist the method returns 0 instead of running a query
        // that would fail.
        if (!_baza.TabelaIstnieje("uslczeka")) return 0;
        return (int)_baza.SkalarLong("SELECT COUNT(*) FROM uslczeka WHERE pokoj_id=@pokojId", new { pokojId });
    }

    /// <summary>Używane typy rezerwacji</summary>
    public List<string> TypyRezerwacji()
    {
        // Databases without the typrezerwacji column get an empty list.
        if (!_baza.MaKolumne("rezerwacje", "typrezerwacji")) return [];
        // Empty types are filtered out; the values come back distinct and sorted.
        return _baza.Zapytanie("SELECT DISTINCT typrezerwacji FROM rezerwacje WHERE typrezerwacji<>'' ORDER BY typrezerwacji")
            .Rows.Cast<System.Data.DataRow>().Select(r => r.Str("typrezerwacji")).ToList();
    }

    /// <summary>Rezerwacje z tym samym przyjazdem (data, godzina) i płatnikiem</summary>
    public List<Rezerwacja> TegoSamegoPlatnika(Rezerwacja r)
        => _baza.Zapytanie("SELECT * FROM rezerwacje WHERE data=@data AND godzina=@godzina AND platnik_id=@platnik ORDER BY pokoj_id",
            new { data = r.Data.Date, godzina = r.Godzina, platnik = r.PlatnikId }).Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>Rezerwacje danego pokoju rozpoczynające się w podanej dobie</summary>
    public List<Rezerwacja> PokojuOdDnia(long pokojId, DateTime data)
        => _baza.Zapytanie("SELECT * FROM rezerwacje WHERE pokoj_id=@pokojId AND data=@data",
            new { pokojId, data = data.Date }).Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>Zapisuje datę i godzinę potwierdzenia rezerwacji</summary>
    public void UstawPotwierdzenie(long id, DateTime kiedy)
        => _baza.Wykonaj("UPDATE rezerwacje SET potwierdzdata=@d, potwierdzgodz=@g WHERE id=@id",
            new { id, d = kiedy.Date, g = kiedy.ToString("HHmm") });

    /// <summary>Zmiana stanu (rodzaju) rezerwacji; opcjonalnie także znacznika zajętości</summary>
    public void UstawRodzaj(long id, string rodzaj, string? zajety = null)
    {
        // When zajety is null, or the column is missing, only rodzaj is updated. A zajety value
        // passed in is then ignored.
        if (zajety == null || !_baza.MaKolumne("rezerwacje", "zajety"))
        {
            _baza.Wykonaj("UPDATE rezerwacje SET rodzaj=@rodzaj WHERE id=@id", new { id, rodzaj });
            return;
        }
        _baza.Wykonaj("UPDATE rezerwacje SET rodzaj=@rodzaj, zajety=@zajety WHERE id=@id", new { id, rodzaj, zajety });
    }

    /// <summary>
    /// Changes only the zajety marker and leaves rodzaj as it is.
    /// </summary>
    public void UstawZajety(long id, string zajety)
        => _baza.Wykonaj("UPDATE rezerwacje SET zajety=@zajety WHERE id=@id", new { id, zajety });

    /// <summary>Czy baza ma kolumnę gwarancji rezerwacji</summary>
    public bool ObslugujeGwarancje => _baza.MaKolumne("rezerwacje", "gwarantowana");

    /// <summary>
    /// Flips the flag: 1 becomes 0, and any other stored value, including NULL, becomes 1.
    /// </summary>
    public void PrzelaczGwarancje(long id)
        => _baza.Wykonaj("UPDATE rezerwacje SET gwarantowana=IF(gwarantowana=1,0,1) WHERE id=@id", new { id });

    /// <summary>Podpięcie dokumentu do rezerwacji</summary>
    public void PrzypiszDokument(long id, long idDokumentu)
        => _baza.Wykonaj("UPDATE rezerwacje SET idem=@idDokumentu WHERE id=@id", new { id, idDokumentu });

    /// <summary>Pokoje wolne w całym okresie; G i M zajmują jedną dobę, pozostałe rodzaje — ilosc_dni</summary>
    public HashSet<long> PokojeWolneWOkresie(DateTime od, int dni)
        => _baza.Zapytanie(
            @"SELECT p.id FROM slpoko p
              WHERE p.xx19<>'1' AND NOT EXISTS
              (SELECT 1 FROM rezerwacje r WHERE r.pokoj_id=p.id
                   AND TO_DAYS(r.data) <= TO_DAYS(@od) + @dni - 1
                   AND TO_DAYS(r.data) + IF(r.rodzaj IN ('G','M'), 1, GREATEST(r.ilosc_dni,1)) - 1 >= TO_DAYS(@od))",
            new { od = od.Date, dni })
           .Rows.Cast<System.Data.DataRow>().Select(r => r.Long("id")).ToHashSet();

    /// <summary>Czy grupa o podanym numerze istnieje</summary>
    public bool GrupaIstnieje(long idr) => ObslugujeGrupy && _baza.SkalarLong("SELECT COUNT(*) FROM rezgrup WHERE id=@idr", new { idr }) > 0;

    /// <summary>Czy baza obsługuje grupy (tabela rezgrup i kolumna idr)</summary>
    public bool ObslugujeGrupy => _baza.TabelaIstnieje("rezgrup") && _baza.MaKolumne("rezerwacje", "idr");

    /// <summary>Zakłada nową grupę i zwraca jej numer</summary>
    public long NowaGrupa(long platnikId, string opis, long idPracownika)
        => _baza.Wstaw("rezgrup", new Dictionary<string, object?>
        {
            ["idk"] = platnikId, ["opis"] = opis, ["data_zaloz"] = DateTime.Now, ["prac"] = idPracownika
        });

    /// <summary>
    /// Writes idr as given. Checking that the group exists is left to GrupaIstnieje.
    /// </summary>
    public void UstawGrupe(long id, long idr)
        => _baza.Wykonaj("UPDATE rezerwacje SET idr=@idr WHERE id=@id", new { id, idr });

    /// <summary>Zwraca grupę rezerwacji; gdy jej nie ma, zakłada nową i przypisuje ją rezerwacji</summary>
    public long ZapewnijGrupe(Rezerwacja r, long idPracownika)
    {
        // A reservation that already has a group gets that group back without any database access.
        if (r.GrupaId > 0) return r.GrupaId;
        // The new group takes the reservation's payer, an empty description and the current local
        // time. This is the same insert that NowaGrupa performs.
        var grupa = _baza.Wstaw("rezgrup", new Dictionary<string, object?>
        {
            ["idk"] = r.PlatnikId, ["opis"] = "", ["data_zaloz"] = DateTime.Now, ["prac"] = idPracownika
        });
        // The reservation must already be saved. With Id 0 this UPDATE matches no row, and the new
        // group stays unattached in the database.
        _baza.Wykonaj("UPDATE rezerwacje SET idr=@idr WHERE id=@id", new { idr = grupa, r.Id });
        // The in-memory object is updated too, so a second call returns this group instead of
        // creating another.
        r.GrupaId = grupa;
        return grupa;
    }

    /// <summary>Podsumowanie grupy: opis, płatnik, pracownik i data założenia</summary>
    public (string opis, DateTime? zalozona, long prac, string platnik) Grupa(long idr)
    {
        // The payer join is a left join, so a group with no matching contractor is still found,
        // just with an empty payer.
        var t = _baza.Zapytanie(
            @"SELECT g.*, TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, k.miasto
              FROM rezgrup g LEFT JOIN slowodb k ON k.id=g.idk WHERE g.id=@idr", new { idr });
        // A missing group gives empty strings, a null date and 0 for the employee.
        if (t.Rows.Count == 0) return ("", null, 0, "");
        var w = t.Rows[0];
        // data_zaloz becomes null when the stored value is not a DateTime. Payer name and city are
        // joined and trimmed, so a missing city leaves no trailing space.
        return (w.Str("opis"),
            w["data_zaloz"] is DateTime dt ? dt : null, w.Long("prac"), (w.Str("platnik") + " " + w.Str("miasto")).Trim());
    }

    /// <summary>Rezerwacje należące do grupy, wg numeru pokoju</summary>
    public System.Data.DataTable RezerwacjeGrupy(long idr)
        => _baza.Zapytanie(
            @"SELECT r.id, p.pokoj, r.rodzaj, r.data, r.ilosc_dni, r.idem,
                     TRIM(CONCAT(IFNULL(g.kto,''),' ',IFNULL(g.kto1,''))) AS gosc
              FROM rezerwacje r LEFT JOIN slpoko p ON p.id=r.pokoj_id
                   LEFT JOIN slowodb g ON g.id=r.gosc_id
              WHERE r.idr=@idr ORDER BY p.pokoj", new { idr });

    /// <summary>
    /// Replaces the description of the group with the given number and does not touch its
    /// reservations.
    /// </summary>
    public void ZapiszOpisGrupy(long idr, string opis)
        => _baza.Wykonaj("UPDATE rezgrup SET opis=@opis WHERE id=@idr", new { idr, opis });

    /// <summary>Odłącza podane rezerwacje od ich grup</summary>
    public void UsunZGrupy(IEnumerable<long> idRezerwacji)
    {
        // Runs one UPDATE per id, in the order given. Setting idr to 0 detaches the reservation
        // but leaves the rezgrup row in place.
        foreach (var id in idRezerwacji) _baza.Wykonaj("UPDATE rezerwacje SET idr=0 WHERE id=@id", new { id });
    }

    /// <summary>Płytka kopia rezerwacji (MemberwiseClone)</summary>
    public static Rezerwacja Klon(Rezerwacja r)
        => (Rezerwacja)typeof(Rezerwacja).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(r, null)!;

    /// <summary>
    /// Fills in defaults for empty values. An empty rodzaj becomes "R" and rodzaj is always
    /// upper-cased. A missing date becomes today, an empty godzina becomes "1600", and an empty
    /// potwierdzgodz becomes "9999". ilosc_dni is raised to at least 1, so a stored 0 or a negative
    /// count reads as a single day.
    /// </summary>
    public static Rezerwacja Mapuj(System.Data.DataRow r) => new()
    {
        Id = r.Long("id"),
        PokojId = r.Long("pokoj_id"),
        Rodzaj = (r.Str("rodzaj").Trim().ToUpperInvariant() is { Length: > 0 } x ? x : "R"),
        GoscId = r.Long("gosc_id"),
        PlatnikId = r.Long("platnik_id"),
        Cena = r.Dec("cena"),
        Data = r.Data("data") ?? DateTime.Today,
        Godzina = (r.Str("godzina").Trim() is { Length: > 0 } g ? g : "1600"),
        IloscDni = Math.Max(1, r.Int("ilosc_dni")),
        WaznaDoDnia = r.Data("rezdodnia"),
        WaznaDoGodz = r.Str("rezdogodz").Trim(),
        PotwierdzonaDnia = r.Data("potwierdzdata"),
        PotwierdzonaGodz = (r.Str("potwierdzgodz").Trim() is { Length: > 0 } pg ? pg : "9999"),
        Rekasy = r.Long("rekasy"),
        Idem = r.Long("idem"),
        Idemp = r.Long("idemp"),
        TypRezerwacji = r.Str("typrezerwacji").Trim(),
        Sniadanie = r.Str("sniadanie").Trim() == "1",
        Info = r.Str("rezinfo"),
        Zajety = r.Str("zajety").Trim(),
        GrupaId = r.Long("idr"),
        Gwarantowana = r.Int("gwarantowana") == 1,
    };
}

/// <summary>Raporty — zestawienia rezerwacji dla zadanego dnia lub zakresu dat.</summary>
public sealed class RaportyRepo
{
    private readonly Baza _baza;
    public RaportyRepo(Baza baza) { _baza = baza; }

    /// <summary>
    /// Shared select list. wyjazd is data plus ilosc_dni days, so a stay starting on the 10th for 3
    /// days shows wyjazd on the 13th. CONCAT is used without IFNULL here, so gosc is NULL whenever
    /// either name part is NULL. The trailing space lets the fragment be joined straight to Zrodlo.
    /// </summary>
    private const string Kolumny =
        @"r.id, p.pokoj, p.typpok, r.rodzaj, TRIM(CONCAT(g.kto,' ',g.kto1)) AS gosc, g.miasto, g.grupa,
          pl.kto AS platnik, r.data AS przyjazd, DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AS wyjazd,
          r.ilosc_dni AS doby, r.cena, r.idem ";
    /// <summary>
    /// Every join is a left join, so reports keep reservations that have no guest, payer or room.
    /// The trailing space separates it from the WHERE that follows.
    /// </summary>
    private const string Zrodlo =
        @"FROM rezerwacje r LEFT JOIN slowodb g ON r.gosc_id=g.id LEFT JOIN slowodb pl ON r.platnik_id=pl.id
          LEFT JOIN slpoko p ON r.pokoj_id=p.id ";

    /// <summary>Przyjazdy w zakresie dat</summary>
    public DataTable Przyjazdy(DateTime od, DateTime @do)
        => _baza.Zapytanie("SELECT " + Kolumny + Zrodlo + "WHERE r.data BETWEEN @od AND @do ORDER BY r.data, p.pokoj",
            new { od = od.Date, @do = @do.Date });

    /// <summary>Wyjazdy w zakresie dat (rezerwacje R i Z)</summary>
    public DataTable Wyjazdy(DateTime od, DateTime @do)
        => _baza.Zapytanie("SELECT " + Kolumny + Zrodlo +
            "WHERE r.rodzaj IN ('R','Z') AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) BETWEEN @od AND @do " +
            "ORDER BY wyjazd, p.pokoj", new { od = od.Date, @do = @do.Date });

    /// <summary>W hotelu danego dnia — rezerwacje Z i M, bez wyjeżdżających tego dnia
    /// z przypisanym dokumentem</summary>
    public DataTable WHotelu(DateTime dzien)
        => _baza.Zapytanie("SELECT " + Kolumny + Zrodlo +
            "WHERE r.rodzaj IN ('Z','M') AND @d BETWEEN r.data AND DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) " +
            "AND NOT (@d = DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY) AND r.idem<>0) ORDER BY p.pokoj",
            new { d = dzien.Date });

    /// <summary>Pokoje wolne danego dnia.</summary>
    /// <param name="takzeZarezerwowane">gdy true, pokoje z rezerwacjami R i G też uznawane za wolne</param>
    public DataTable PokojeWolne(DateTime dzien, bool takzeZarezerwowane = false)
    {
        // These codes make a room occupied on the day; with takzeZarezerwowane set, only Z and M
        // block a room. A day counts when it is at or after data and before data plus ilosc_dni. A
        // stay starting on the 10th for 3 days therefore occupies the 10th to the 12th, and the
        // room is free again on the 13th.
        var zajete = takzeZarezerwowane ? "('Z','M')" : "('Z','M','R','G')";
        // Rooms with xx19 equal to '1' are left out. The rezerwacje column counts R reservations
        // covering the day, so a room listed as free because takzeZarezerwowane is set can still
        // show a count above zero.
        return _baza.Zapytanie(
            @"SELECT p.id, p.pokoj, p.typpok, p.grupap, p.cena,
                     (SELECT COUNT(*) FROM rezerwacje r WHERE r.pokoj_id=p.id AND r.rodzaj='R'
                      AND @d >= r.data AND @d < DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY)) AS rezerwacje
              FROM slpoko p WHERE p.xx19<>'1' AND NOT EXISTS
                 (SELECT 1 FROM rezerwacje r WHERE r.pokoj_id=p.id AND r.rodzaj IN " + zajete +
            " AND @d >= r.data AND @d < DATE_ADD(r.data, INTERVAL r.ilosc_dni DAY))" +
            " ORDER BY p.pokoj", new { d = dzien.Date });
    }

}

/// <summary>Filtry wspólne sprzedaży szczegółowej i podliczonej</summary>
public sealed class FiltrSprzedazy
{
    public long Pracownik { get; set; }
    /// <summary>
    /// Both Od and Do start at DateTime.Today, including its midnight time part.
    /// </summary>
    public DateTime Od { get; set; } = DateTime.Today;
    public DateTime Do { get; set; } = DateTime.Today;
    /// <summary>
    /// The lists start empty rather than null, so callers can add to them directly.
    /// </summary>
    public List<long> Rodzaje { get; set; } = [];
    public List<string> Formy { get; set; } = [];
    public long PlatnikOd { get; set; }
    public long PlatnikDo { get; set; }
    /// <summary>
    /// The times are nullable strings, so null can be told apart from an empty value.
    /// </summary>
    public string? GodzinaOd { get; set; }
    public string? GodzinaDo { get; set; }
    public int FakturaZbiorcza { get; set; }
}
