/*
 * Reads and writes table reservations in two tables: one holds reservations, the other holds a
 * change log per reservation. Each public method that touches those tables first calls Przygotuj,
 * which creates them once per host and database per process, using a shared static set. A save
 * runs Sprawdz to normalise and validate, checks for collisions with other active reservations on
 * the same table, then inserts or updates. ZapiszDziennik then appends a log row and sends a
 * shortened line to the shared journal repository. Reservation reads go through one query builder
 * that joins the employee name and maps each row with Mapuj.
 */
using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Sala;

/// <summary>
/// Rezerwacje stolików (tabele `rezstol` i `rezstollog`).
/// </summary>
public sealed class RezerwacjeRepo
{
    /// <summary>
    /// Holds "host|database" keys whose tables were already created. Being static, it is shared by
    /// all instances in the process, and it also serves as the lock object.
    /// </summary>
    static readonly HashSet<string> Przygotowane = new();
    /// <summary>
    /// Used only in Roznice, to format day and month when an edit moves a reservation to another
    /// date.
    /// </summary>
    static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    readonly Baza _baza;
    readonly DziennikRepo _dziennik;

    /// <summary>
    /// Event codes passed to the journal repository, one for each kind of logged action.
    /// </summary>
    public const int SyslogDodanie = 630, SyslogZmiana = 631, SyslogOdwolanie = 632, SyslogPrzyszli = 633,
                     SyslogNiePrzyszli = 634, SyslogPrzywrocenie = 635;

    public RezerwacjeRepo(Baza baza, DziennikRepo dziennik)
    {
        _baza = baza;
        _dziennik = dziennik;
    }

    /// <summary>Tabele rezstol/rezstollog; idempotentne (CREATE TABLE IF NOT EXISTS).</summary>
    public const string SqlTabel =
        "CREATE TABLE IF NOT EXISTS `rezstol` (`id` int(11) NOT NULL AUTO_INCREMENT, `stolik` varchar(10) NOT NULL DEFAULT '', `dataod` datetime NOT NULL DEFAULT '2000-01-01 00:00:00', `datado` datetime NOT NULL DEFAULT '2000-01-01 00:00:00', `osob` int(11) NOT NULL DEFAULT '1', `nazwisko` varchar(60) NOT NULL DEFAULT '', `telefon` varchar(30) NOT NULL DEFAULT '', `uwagi` varchar(200) NOT NULL DEFAULT '', `stan` char(1) NOT NULL DEFAULT 'R', `kto` int(11) NOT NULL DEFAULT '0', `utworzono` datetime NOT NULL DEFAULT '2000-01-01 00:00:00', `zmieniono` datetime NOT NULL DEFAULT '2000-01-01 00:00:00', `idz` int(11) NOT NULL DEFAULT '0', `filia` char(1) NOT NULL DEFAULT '0', PRIMARY KEY (`id`), KEY `dataod` (`dataod`), KEY `stolik` (`stolik`)) ENGINE=MyISAM DEFAULT CHARSET=latin1;\n" +
        "CREATE TABLE IF NOT EXISTS `rezstollog` (`id` int(11) NOT NULL AUTO_INCREMENT, `idrez` int(11) NOT NULL DEFAULT '0', `data` datetime NOT NULL DEFAULT '2000-01-01 00:00:00', `kto` int(11) NOT NULL DEFAULT '0', `skad` varchar(40) NOT NULL DEFAULT '', `akcja` varchar(20) NOT NULL DEFAULT '', `opis` varchar(400) NOT NULL DEFAULT '', PRIMARY KEY (`id`), KEY `idrez` (`idrez`), KEY `data` (`data`)) ENGINE=MyISAM DEFAULT CHARSET=latin1;";

    /// <summary>Dopisuje tabele rezstol/rezstollog do bazy (raz na proces, per host|baza). Idempotentne
    /// (CREATE ... IF NOT EXISTS).</summary>
    public void Przygotuj()
    {
        string klucz = _baza.Ustawienia.Host + "|" + _baza.Ustawienia.Baza;
        // The lock covers the CREATE statements too, so two threads cannot run them for the same
        // key at once. The key is added only after both statements succeed, so a failure leaves it
        // absent and the next call tries again.
        lock (Przygotowane)
        {
            if (Przygotowane.Contains(klucz)) return;
            // SqlTabel separates its statements with ";\n". Splitting gives two parts, and the
            // last one still ends with ';', which TrimEnd removes, so each statement runs
            // separately without its terminator.
            foreach (string czesc in SqlTabel.Split(";\n", StringSplitOptions.RemoveEmptyEntries))
                _baza.Wykonaj(czesc.TrimEnd(';'));
            Przygotowane.Add(klucz);
        }
    }

    // ---------------------------------------------------------------- CRUD + kolizje

    /// <summary>Stoliki z klawiatur; posortowane wg sali i numeru.</summary>
    public List<StolikRezerwacji> Stoliki()
    {
        // nazwa sali = nazwa klawisza typu T, który przechodzi na jej ekran
        var sale = new Dictionary<string, string>();
        // Room names come from keys of type T. Because rows are ordered by screen, row and column,
        // TryAdd keeps the first key that leads to a given screen.
        foreach (DataRow t in _baza.Zapytanie("SELECT poziomgo, nazwa, proc FROM klawisze WHERE typ='T' ORDER BY poziomz, poziomy, poziomx").Rows)
        {
            string proc = t.Str("proc").Trim().Trim('\'');
            string ekran = t.Str("poziomgo").Trim();
            // Pads a single-character screen number to two characters, e.g. "3" becomes "03",
            // before the checks and the dictionary key.
            if (ekran.Length == 1) ekran = "0" + ekran;
            // Skips keys with no target screen or with target "00", and keeps only keys whose proc
            // is empty or "1003".
            if (!(ekran.Length == 0 || ekran == "00") && (proc == "" || proc == "1003"))
            {
                string nazwa = t.Str("nazwa").Trim();
                if (nazwa.Length > 0) sale.TryAdd(ekran, nazwa);
            }
        }
        // Tables are keys of type S with a non-blank index. Duplicate indexes, compared
        // case-insensitively, keep the first row in screen/row/column order. The room is looked up
        // by the table's own screen, falling back to "Sala " plus the screen. The list is sorted
        // by room, then by the index padded to six characters.
        return _baza.Zapytanie("SELECT ind_typ, nazwa, poziomz FROM klawisze WHERE typ='S' AND TRIM(ind_typ)<>'' ORDER BY poziomz, poziomy, poziomx")
            .Rows.Cast<DataRow>()
            .Select(r => new
            {
                Indeks = r.Str("ind_typ").Trim(),
                Nazwa = r.Str("nazwa").Trim(),
                Ekran = r.Str("poziomz").Trim()
            })
            .GroupBy(s => s.Indeks, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(s => new StolikRezerwacji(s.Indeks, s.Nazwa, s.Ekran, sale.TryGetValue(s.Ekran, out string? sala) ? sala : "Sala " + s.Ekran))
            .OrderBy(s => s.Sala).ThenBy(s => s.Indeks.PadLeft(6))
            .ToList();
    }

    /// <summary>Rezerwacje dnia (kalendarza). Sortowane po godzinie od i stoliku.</summary>
    public List<Rezerwacja> Dzien(DateTime dzien, string filia, bool zOdwolanymi = true)
    {
        Przygotuj();
        // The window runs from midnight to the next midnight, and the strict overlap test includes
        // any reservation crossing it. A reservation from 23:00 to 01:00 therefore appears on both
        // days.
        DateTime od = dzien.Date;
        // With zOdwolanymi false, only rows in states R and P are kept.
        return Lista("r.dataod < @do AND r.datado > @od AND r.filia=@f" + (zOdwolanymi ? "" : " AND r.stan IN ('R','P')"),
            new { od, @do = od.AddDays(1), f = filia });
    }

    public Rezerwacja? Pobierz(long id)
    {
        Przygotuj();
        // id is the primary key, so at most one row matches; returns null when none does.
        return Lista("r.id=@id", new { id }).FirstOrDefault();
    }

    /// <summary>Rezerwacje innego gościa na ten stolik nachodzące na przedział (odwołane/nie-przyszli nie kolidują).</summary>
    public List<Rezerwacja> Kolizje(Rezerwacja r)
    {
        Przygotuj();
        // Only states R and P can collide. Excluding the reservation's own id stops an edit from
        // colliding with its stored version, and a new reservation has Id 0, which no
        // AUTO_INCREMENT row has. The comparisons are strict, so 18:00–20:00 and 20:00–22:00 do
        // not collide.
        return Lista("r.stolik=@s AND r.id<>@id AND r.stan IN ('R','P') AND r.dataod < @do AND r.datado > @od AND r.filia=@f",
            new { s = r.Stolik, id = r.Id, od = r.Od, @do = r.Do, f = r.Filia });
    }

    /// <summary>Najbliższa aktywna (stan R) rezerwacja na każdym stoliku, której początek jest najwyżej za
    /// <paramref name="ostrzezenieMinut"/>, a koniec jeszcze nie minął — do ostrzeżenia na ekranach sali. Klucz = Stolik.</summary>
    public Dictionary<string, Rezerwacja> Najblizsze(DateTime teraz, int ostrzezenieMinut, string filia)
    {
        Przygotuj();
        // Selects rows that start by now plus the warning and end after now. With a 30-minute
        // warning at 18:00, this includes one starting at 18:30 and one running 17:00–19:00. For
        // each table the earliest start is kept.
        return Lista("r.stan='R' AND r.dataod <= @doo AND r.datado > @teraz AND r.filia=@f",
            new { doo = teraz.AddMinutes(ostrzezenieMinut), teraz, f = filia })
            .GroupBy(r => r.Stolik, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Od).First(), StringComparer.OrdinalIgnoreCase);
    }

    List<Rezerwacja> Lista(string warunek, object parametry)
    {
        // The condition text is placed after WHERE while its values go as parameters. Every caller
        // gets rows ordered by start time, then table. The name is trimmed, so an unmatched
        // employee gives an empty string.
        return _baza.Zapytanie("SELECT r.*, TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS kto_nazwa FROM rezstol r LEFT JOIN alsah a ON a.id=r.kto WHERE " + warunek + " ORDER BY r.dataod, r.stolik", parametry)
            .Rows.Cast<DataRow>().Select(Mapuj).ToList();
    }

    /// <summary>Czyta znacznik czasu wprost, a gdy kolumna jest napisem — parsuje go.</summary>
    static DateTime Czas(DataRow r, string kol)
    {
        // Accepts both a DateTime value and text. A missing column or unparsable text gives
        // DateTime.MinValue.
        if (r.Table.Columns.Contains(kol) && r[kol] is DateTime wprost) return wprost;
        return r.Table.Columns.Contains(kol) && DateTime.TryParse(r[kol]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime wyliczone)
            ? wyliczone : DateTime.MinValue;
    }

    /// <summary>
    /// kto_nazwa exists only in Lista's query, which is this method's only caller.
    /// </summary>
    static Rezerwacja Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"),
        Stolik = r.Str("stolik").Trim(),
        Od = Czas(r, "dataod"),
        Do = Czas(r, "datado"),
        Osob = r.Int("osob"),
        Nazwisko = r.Str("nazwisko").Trim(),
        Telefon = r.Str("telefon").Trim(),
        Uwagi = r.Str("uwagi").Trim(),
        Stan = r.Str("stan").Trim(),
        Kto = r.Long("kto"),
        KtoNazwa = r.Str("kto_nazwa").Trim(),
        Utworzono = Czas(r, "utworzono"),
        Zmieniono = Czas(r, "zmieniono"),
        IdZamowienia = r.Long("idz"),
        Filia = r.Str("filia").Trim()
    };

    public List<WpisRezerwacji> Historia(long idRezerwacji)
    {
        Przygotuj();
        // All log entries for one reservation, oldest first by log id.
        return Wpisy("l.idrez=@id ORDER BY l.id", new { id = idRezerwacji });
    }

    public List<WpisRezerwacji> Dziennik(DateTime od, DateTime @do)
    {
        Przygotuj();
        // Wpisy appends the condition verbatim after WHERE, so ORDER BY and LIMIT ride along.
        // BETWEEN includes both ends; newest entries come first, capped at 20000 rows.
        return Wpisy("l.data BETWEEN @od AND @do ORDER BY l.id DESC LIMIT 20000", new { od, @do });
    }

    public DataTable DziennikTabela(DateTime od, DateTime @do)
    {
        Przygotuj();
        // Same range and cap as Dziennik, returned as a raw table with the reservation's table,
        // start and name added. The left join keeps log rows whose reservation row is gone, with
        // nulls in those columns.
        return _baza.Zapytanie("SELECT l.id, l.data, l.idrez, l.kto, TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik, l.skad, l.akcja, l.opis, r.stolik, r.dataod, r.nazwisko FROM rezstollog l LEFT JOIN alsah a ON a.id=l.kto LEFT JOIN rezstol r ON r.id=l.idrez WHERE l.data BETWEEN @od AND @do ORDER BY l.id DESC LIMIT 20000",
            new { od, @do });
    }

    /// <summary>Lista rezerwacji w przedziale dat, z nazwą stanu.</summary>
    public DataTable ListaTabela(DateTime od, DateTime @do)
    {
        Przygotuj();
        // Filters on start time only, with both ends inclusive, unlike the overlap test in Dzien.
        var t = _baza.Zapytanie("SELECT r.id, r.dataod, r.datado, r.stolik, r.osob, r.nazwisko, r.telefon, r.uwagi, r.stan, r.idz, r.utworzono, TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik FROM rezstol r LEFT JOIN alsah a ON a.id=r.kto WHERE r.dataod BETWEEN @od AND @do ORDER BY r.dataod, r.stolik",
            new { od, @do });
        // Adds a column of readable state names, filled row by row from the stored code.
        t.Columns.Add("stan_nazwa", typeof(string));
        foreach (DataRow r in t.Rows) r["stan_nazwa"] = StanRezerwacji.Nazwa(r.Str("stan").Trim());
        return t;
    }

    List<WpisRezerwacji> Wpisy(string warunek, object parametry)
    {
        return _baza.Zapytanie("SELECT l.*, TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik FROM rezstollog l LEFT JOIN alsah a ON a.id=l.kto WHERE " + warunek, parametry)
            .Rows.Cast<DataRow>().Select(r => new WpisRezerwacji(r.Long("id"), r.Long("idrez"), Czas(r, "data"), r.Long("kto"),
                r.Str("pracownik").Trim(), r.Str("skad").Trim(), r.Str("akcja").Trim(), r.Str("opis").Trim())).ToList();
    }

    public void Sprawdz(Rezerwacja r)
    {
        // Normalises before validating: null becomes empty, fields are trimmed, and line breaks in
        // the notes become spaces. Checks run in order, and the first failure throws an
        // InvalidOperationException with a message for the user.
        r.Stolik = (r.Stolik ?? "").Trim();
        r.Nazwisko = (r.Nazwisko ?? "").Trim();
        r.Telefon = (r.Telefon ?? "").Trim();
        r.Uwagi = (r.Uwagi ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
        if (r.Stolik.Length == 0) throw new InvalidOperationException("Wybierz stolik.");
        // The table must exist as a key of type S with this index.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM klawisze WHERE typ='S' AND ind_typ=@s", new { s = r.Stolik }) == 0)
            throw new InvalidOperationException("Nie ma stolika „" + r.Stolik + "”.");
        if (r.Nazwisko.Length == 0) throw new InvalidOperationException("Podaj nazwisko (na kogo rezerwacja).");
        if (r.Do <= r.Od) throw new InvalidOperationException("Godzina końca musi być późniejsza niż godzina początku.");
        // 20:00 to 20:00 the next day is exactly 24 hours and allowed; one minute more is
        // rejected.
        if (r.Do - r.Od > TimeSpan.FromHours(24)) throw new InvalidOperationException("Rezerwacja nie może trwać dłużej niż dobę.");
        if (r.Osob < 1 || r.Osob > 1000) throw new InvalidOperationException("Niepoprawna liczba osób.");
        // Over-long texts are cut to the column widths in SqlTabel (60, 30 and 200) instead of
        // being rejected.
        if (r.Nazwisko.Length > 60) r.Nazwisko = r.Nazwisko[..60];
        if (r.Telefon.Length > 30) r.Telefon = r.Telefon[..30];
        if (r.Uwagi.Length > 200) r.Uwagi = r.Uwagi[..200];
        // Drops seconds and fractions, so 18:30:45 becomes 18:30. The new values have
        // DateTimeKind.Unspecified.
        r.Od = new DateTime(r.Od.Year, r.Od.Month, r.Od.Day, r.Od.Hour, r.Od.Minute, 0);
        r.Do = new DateTime(r.Do.Year, r.Do.Month, r.Do.Day, r.Do.Hour, r.Do.Minute, 0);
    }

    /// <summary>Dodaje albo edytuje rezerwację. Zwraca id rezerwacji.
    /// <paramref name="mimoKolizji"/> = zapis mimo kolizji z inną rezerwacją tego stolika (ostrzeżony operator).</summary>
    public long Zapisz(Rezerwacja r, long kto, string skad, bool mimoKolizji = false)
    {
        Przygotuj();
        Sprawdz(r);
        // Stays null for a new reservation; this decides between insert and update below.
        Rezerwacja? poprzednia = null;
        if (r.Id != 0)
        {
            // Editing an id that no longer exists throws instead of inserting.
            poprzednia = Pobierz(r.Id) ?? throw new InvalidOperationException("Rezerwacja została usunięta.");
            r.Stan = poprzednia.Stan;       // stan zmienia się przyciskami (Przyszli/Odwołaj…), nie polami
            r.IdZamowienia = poprzednia.IdZamowienia;
            r.Filia = poprzednia.Filia;     // nie przepinamy rezerwacji między filiami przy edycji
        }
        else r.Filia = r.Filia.Length > 0 ? r.Filia[..1] : "0";   // kolumna ma jeden znak, pusta filia to "0"
        if (r.Aktywna && !mimoKolizji)
        {
            // On a conflict this throws KolizjaRezerwacjiException carrying the conflicting rows;
            // saving with mimoKolizji true skips this check.
            List<Rezerwacja>? kol = Kolizje(r);
            if (kol != null && kol.Count > 0) throw new KolizjaRezerwacjiException(kol);
        }

        var teraz = DateTime.Now;
        // These fields are written on both insert and update. State, creator, creation time, order
        // id and branch are set only on insert, so an edit never overwrites them.
        var dane = new Dictionary<string, object?> {
            ["stolik"] = r.Stolik, ["dataod"] = r.Od, ["datado"] = r.Do, ["osob"] = r.Osob,
            ["nazwisko"] = r.Nazwisko, ["telefon"] = r.Telefon, ["uwagi"] = r.Uwagi, ["zmieniono"] = teraz };
        if (poprzednia == null)
        {
            dane["stan"] = "R";
            dane["kto"] = kto;
            dane["utworzono"] = teraz;
            dane["idz"] = 0;
            dane["filia"] = r.Filia;
            // Wstaw returns the new id, which is stored in r before logging so the log entry
            // refers to it.
            r.Id = _baza.Wstaw("rezstol", dane);
            r.Stan = "R";
            ZapiszDziennik(r.Id, kto, skad, "dodanie", r.Opis + (mimoKolizji ? " (mimo innej rezerwacji stolika)" : ""), SyslogDodanie, r);
            return r.Id;
        }
        // Yields text such as "osób 2 -> 4; telefon „” -> „123”". State, branch and order id are
        // not compared.
        string zmiany = Roznice(poprzednia, r);
        if (zmiany.Length == 0) return r.Id;            // nic się nie zmieniło — bez zapisu i wpisu w dzienniku
        _baza.Aktualizuj("rezstol", r.Id, dane);
        ZapiszDziennik(r.Id, kto, skad, "zmiana", zmiany + (mimoKolizji ? " (mimo innej rezerwacji stolika)" : ""), SyslogZmiana, r);
        return r.Id;
    }

    /// <summary>Stany (przyszli/nie przyszli/odwołaj/cofnij). <paramref name="idZamowienia"/> — numer wystawionego
    /// zamówienia z POS-a (stan P).</summary>
    public Rezerwacja ZmienStan(long id, string stan, long kto, string skad, long idZamowienia = 0)
    {
        Przygotuj();
        // An unknown state code is rejected before anything is read.
        if (!StanRezerwacji.Poprawny(stan)) throw new InvalidOperationException("Nieznany stan rezerwacji „" + stan + "”.");
        Rezerwacja r = Pobierz(id) ?? throw new InvalidOperationException("Rezerwacja została usunięta.");
        // Setting the current state again returns the stored row unchanged. The exception is P
        // with a non-zero order number different from the stored one: stored idz 5 with 7
        // proceeds, but 0 or 5 returns.
        if (r.Stan == stan && (stan != "P" || idZamowienia == 0 || idZamowienia == r.IdZamowienia)) return r;
        if (stan == "R")
        {
            // Kolizje counts only R and P rows, so while this row was in another state its time
            // slot could have been booked; restoring to R checks that again.
            List<Rezerwacja>? kol = Kolizje(r);
            if (kol != null && kol.Count > 0) throw new KolizjaRezerwacjiException(kol);
        }
        var dane = new Dictionary<string, object?> { ["stan"] = stan, ["zmieniono"] = DateTime.Now };
        if (stan == "P" && idZamowienia != 0) dane["idz"] = idZamowienia;
        // Returning to R clears the order link.
        if (stan == "R") dane["idz"] = 0;
        _baza.Aktualizuj("rezstol", id, dane);
        // Any state other than P, N and O, including R, is logged as "przywrócenie".
        var (st, syslog) = stan switch { "P" => ("przyszli", SyslogPrzyszli), "N" => ("nie przyszli", SyslogNiePrzyszli), "O" => ("odwołanie", SyslogOdwolanie), _ => ("przywrócenie", SyslogPrzywrocenie) };
        // The old state is kept for the log text, then r is brought in line with the updated row.
        string powZ = r.Stan;
        r.Stan = stan;
        if (stan == "P" && idZamowienia != 0) r.IdZamowienia = idZamowienia;
        ZapiszDziennik(id, kto, skad, st, StanRezerwacji.Nazwa(powZ) + " -> " + StanRezerwacji.Nazwa(stan) + (stan == "P" && idZamowienia != 0 ? $", zamówienie nr {idZamowienia}" : "") + "; " + r.Opis, syslog, r);
        return r;
    }

    void ZapiszDziennik(long id, long kto, string skad, string akcja, string opis, int co, Rezerwacja r)
    {
        // The log description column holds 400 characters; longer text becomes its first 397
        // characters plus an ellipsis.
        if (opis.Length > 400) opis = opis[..397] + "…";
        _baza.Wstaw("rezstollog", new Dictionary<string, object?> {
            ["idrez"] = id, ["data"] = DateTime.Now, ["kto"] = kto,
            ["skad"] = skad.Length > 40 ? skad[..40] : skad, ["akcja"] = akcja, ["opis"] = opis });
        // The journal line holds id, table, start day.month and time, name and action. Only
        // "zmiana" appends the difference text, and the line is capped at 99 characters plus an
        // ellipsis.
        string wDzienniku = $"Rez.{id} st.{r.Stolik} {r.Od:dd.MM HH:mm} {r.Nazwisko}: {akcja}";
        if (akcja == "zmiana") wDzienniku += " – " + opis;
        _dziennik.Zapisz(kto, co, id, wDzienniku.Length > 100 ? wDzienniku[..99] + "…" : wDzienniku);
    }

    public static string Roznice(Rezerwacja a, Rezerwacja b)
    {
        var z = new List<string>();
        if (!string.Equals(a.Stolik, b.Stolik, StringComparison.OrdinalIgnoreCase)) z.Add("stolik " + a.Stolik + " -> " + b.Stolik);
        if (a.Od != b.Od || a.Do != b.Do)
            z.Add(a.Od.Date == b.Od.Date
                ? $"{a.Od:HH:mm}–{a.Do:HH:mm} -> {b.Od:HH:mm}–{b.Do:HH:mm}"
                : $"{a.Od.ToString("dd.MM HH:mm", Pl)}–{a.Do:HH:mm} -> {b.Od.ToString("dd.MM HH:mm", Pl)}–{b.Do:HH:mm}");
        if (a.Osob != b.Osob) z.Add($"osób {a.Osob} -> {b.Osob}");
        if (a.Nazwisko != b.Nazwisko) z.Add($"nazwisko „{a.Nazwisko}” -> „{b.Nazwisko}”");
        if (a.Telefon != b.Telefon) z.Add($"telefon „{a.Telefon}” -> „{b.Telefon}”");
        if (a.Uwagi != b.Uwagi) z.Add($"uwagi „{a.Uwagi}” -> „{b.Uwagi}”");
        return string.Join("; ", z);
    }
}

/// <summary>Zapis rezerwacji nie udał się z powodu rezerwacji innego gościa na ten stolik.</summary>
public sealed class KolizjaRezerwacjiException : InvalidOperationException
{
    public KolizjaRezerwacjiException(List<Rezerwacja> kolizje)
        : base("Stolik jest już zarezerwowany: " + string.Join("; ", kolizje.Select(k => k.Opis)) + ".") => Kolizje = kolizje;

    public List<Rezerwacja> Kolizje { get; }
}
