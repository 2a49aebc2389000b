using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using weldaZa.Core.Konfiguracja;

namespace weldaZa.Core.Dane
{
    /// <summary>
    /// Fasada dostępu do bazy danych.
    /// <para>Zapytania przyjmują NAZWANE PARAMETRY w SQL-u ("@nazwa"), jak w ADO.NET,
    /// a przy sterowniku ODBC są one zamieniane na pozycyjne "?". Przy ustawieniu
    /// <see cref="UstawieniaPolaczenia.PrzekodujLatin1NaCp1250"/> tekst w obie strony
    /// przechodzi przez latin1&lt;-&gt;cp1250.</para>
    /// </summary>
    public sealed class Baza
    {
        private readonly UstawieniaPolaczenia _u;
        /// <summary>
        /// Cached table names from SHOW TABLES; null until first needed and reset by
        /// WyczyscStrukture.
        /// </summary>
        private HashSet<string>? _tabele;
        /// <summary>
        /// Per-table column map, filled lazily by Struktura; table names match case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, int>> _kolumny =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Data umowna odpowiadająca pustemu polu typu DATE.</summary>
        public static readonly DateTime PustaData = new(1900, 1, 1);

        /// <summary>Wyrażenie "(var)char(n)" ze struktury tabeli MySQL (długość kolumny).</summary>
        private static readonly Regex DlugoscTypu =
            new(@"^(var)?char\((\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Parametr nazwany "@nazwa" w tekście SQL (bez zmiennych "@@").</summary>
        private static readonly Regex ParamRegex =
            new(@"(?<![@\w])@([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);

        public Baza(UstawieniaPolaczenia ustawienia) => _u = ustawienia;

        public UstawieniaPolaczenia Ustawienia => _u;

        /// <summary>
        /// Every call opens a new connection that the caller must dispose.
        /// </summary>
        public DbConnection Otworz()
        {
            DbConnection c = _u.Sterownik == RodzajSterownika.Odbc
                ? new OdbcConnection(_u.ConnectionString())
                : new MySqlConnection(_u.ConnectionString());
            c.Open();

            // On ODBC with recoding, the session is switched to latin1 so that bytes pass through
            // unchanged and Kodowanie does the latin1/cp1250 conversion on the client side.
            if (_u.Sterownik == RodzajSterownika.Odbc && _u.PrzekodujLatin1NaCp1250)
            {
                using DbCommand cmd = c.CreateCommand();
                cmd.CommandText = "SET NAMES latin1";
                // Failure is ignored, so the connection is still returned even when the server
                // rejects the statement.
                try { cmd.ExecuteNonQuery(); } catch { }
            }
            using (DbCommand cmd = c.CreateCommand())
            {
                // An empty sql_mode turns off strict mode for this session; other statements in
                // this class may rely on the server accepting values that strict mode would
                // reject. Errors are ignored here as well.
                cmd.CommandText = "SET SESSION sql_mode=''";
                try { cmd.ExecuteNonQuery(); } catch { }
            }
            return c;
        }

        /// <summary>Próbuje nawiązać połączenie i zwraca komunikat błędu (null = sukces).</summary>
        public string? Testuj()
        {
            // Only the message is kept; on success the test connection is closed at once.
            try
            {
                using DbConnection c = Otworz();
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public DataTable Zapytanie(string sql, object? parametry = null)
        {
            using DbConnection c = Otworz();
            return Zapytanie(c, sql, parametry);
        }

        /// <summary>Wersja na już otwartym połączeniu.</summary>
        public DataTable Zapytanie(DbConnection c, string sql, object? parametry = null)
        {
            using DbCommand cmd = Polecenie(c, sql, parametry);
            // Constraints are turned off before Load, so result rows that break the schema's keys
            // or NOT NULL rules do not make Load throw.
            DataSet ds = new(){ EnforceConstraints = false };
            DataTable dt = ds.Tables.Add();
            using (DbDataReader r = cmd.ExecuteReader()) dt.Load(r);

            // Klucze i ograniczenia odziedziczone ze schematu MySQL nie pasują do wyników złączeń,
            // a zwracana tabela służy jako robocza, więc wszystkie są zdejmowane.
            dt.PrimaryKey = [];
            dt.Constraints.Clear();

            foreach (DataColumn kol in dt.Columns)
            {
                kol.AllowDBNull   = true;
                kol.ReadOnly      = false;
                kol.AutoIncrement = false;
                // MaxLength -1 removes the length limit, so recoded or edited text longer than the
                // source column can still be stored in the table.
                if (kol.DataType == typeof(string)) kol.MaxLength = -1;
            }

            // The table is detached from its temporary DataSet so that callers can add it to
            // another DataSet.
            ds.Tables.Remove(dt);

            // Recoding runs after ReadOnly has been cleared, because it writes into the columns.
            if (_u.PrzekodujLatin1NaCp1250) PrzekodujTabele(dt);
            return dt;
        }

        /// <summary>Wykonuje polecenie modyfikacji (INSERT/UPDATE/DELETE). Zwraca liczbę zmienionych wierszy.</summary>
        public int Wykonaj(string sql, object? parametry = null)
        {
            using DbConnection c = Otworz();
            using DbCommand cmd = Polecenie(c, sql, parametry);
            return cmd.ExecuteNonQuery();
        }

        public int Wykonaj(DbConnection c, string sql, object? parametry = null)
        {
            using DbCommand cmd = Polecenie(c, sql, parametry);
            return cmd.ExecuteNonQuery();
        }

        public long SkalarLong(DbConnection c, string sql, object? parametry = null)
        {
            using DbCommand cmd = Polecenie(c, sql, parametry);
            object? wynik = cmd.ExecuteScalar();
            // A NULL or empty result gives 0, so "no row" and a real 0 look the same to the
            // caller.
            return wynik == null || wynik is DBNull ? 0 : Convert.ToInt64(wynik);
        }

        /// <summary>
        /// Pierwsza wartość pierwszego wiersza wyniku lub null, gdy wynik pusty.
        /// Tekst jest zwracany po przekodowaniu latin1->cp1250, gdy jest ono włączone.
        /// </summary>
        public object? Skalar(string sql, object? parametry = null)
        {
            using DbConnection c = Otworz();
            using DbCommand cmd = Polecenie(c, sql, parametry);
            object? wynik = cmd.ExecuteScalar();
            // Only string results are recoded; numbers and dates are returned unchanged.
            if (wynik is string s && _u.PrzekodujLatin1NaCp1250) wynik = Kodowanie.ZLatin1(s);
            return wynik is DBNull ? null : wynik;
        }

        public long SkalarLong(string sql, object? parametry = null)
        {
            var v = Skalar(sql, parametry);
            return v is null ? 0 : Convert.ToInt64(v);
        }

        /// <summary>
        /// Wstawia wiersz (tylko kolumny, które zna struktura tabeli) i zwraca uzyskane AUTO_INCREMENT.
        /// </summary>
        public long Wstaw(string tabela, IDictionary<string, object?> wartosci)
        {
            var wol = Filtruj(tabela, wartosci);
            // Throws when no key matches a column of the table, for example when every name is
            // misspelled.
            if (wol.Count == 0) throw new InvalidOperationException("Brak kolumn do zapisu w tabeli " + tabela);
            string sql = $"INSERT INTO `{tabela}` ({string.Join(",", wol.Keys.Select(k => "`" + k + "`"))}) " +
                         $"VALUES ({string.Join(",", wol.Keys.Select(k => "@" + k))})";
            using DbConnection c = Otworz();
            using (DbCommand ins = Polecenie(c, sql, wol)) ins.ExecuteNonQuery();
            using DbCommand lid = Polecenie(c, "SELECT LAST_INSERT_ID()", null);
            return Convert.ToInt64(lid.ExecuteScalar());
        }

        public int Aktualizuj(string tabela, long id, IDictionary<string, object?> wartosci)
        {
            var wol = Filtruj(tabela, wartosci);
            // The id cannot be changed through the values; it comes only from the id argument.
            wol.Remove("id");
            if (wol.Count == 0) return 0;
            // The "__id" name avoids a clash with a column parameter. Column names come from SHOW
            // COLUMNS, so they are not user text.
            string sql = $"UPDATE `{tabela}` SET {string.Join(",", wol.Keys.Select(k => "`" + k + "`=@" + k))} WHERE id=@__id";
            // __id is added after the SET list has been built, so it appears only in WHERE.
            wol["__id"] = id;
            using DbConnection c = Otworz();
            using DbCommand cmd = Polecenie(c, sql, wol);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Nazwy kolumn tabeli (porównywane bez względu na wielkość liter).</summary>
        public IReadOnlyCollection<string> Kolumny(string tabela) => Struktura(tabela).Keys;

        /// <summary>
        /// Mapa kolumn tabeli: nazwa kolumny -> długość typu char(n) (0 = typ nie jest char),
        /// odczytana przez SHOW COLUMNS i zapamiętana.
        /// </summary>
        private Dictionary<string, int> Struktura(string tabela) => _kolumny.GetOrAdd(tabela, t =>
        {
            // Backticks in the name are doubled so that it stays a single quoted identifier.
            DataTable dt = Zapytanie("SHOW COLUMNS FROM `" + t.Replace("`", "``") + "`");
            Dictionary<string, int> wynik = new(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in dt.Rows)
            {
                // Column 1 of SHOW COLUMNS holds the type text, for example "varchar(40)" gives 40
                // and "int(11)" gives 0.
                var dlugosc = DlugoscTypu.Match((r[1]?.ToString() ?? ""));
                wynik[r[0].ToString()!] = dlugosc.Success ? int.Parse(dlugosc.Groups[2].Value) : 0;
            }
            return wynik;
        });

        public bool MaKolumne(string tabela, string kolumna) => Struktura(tabela).ContainsKey(kolumna);

        /// <summary>
        /// Długość kolumny typu char(n); 0, gdy kolumna nie jest typu char lub jej nie ma.
        /// </summary>
        public int DlugoscKolumny(string tabela, string kolumna) =>
            Struktura(tabela).TryGetValue(kolumna, out int d) ? d : 0;

        /// <summary>
        /// Call this after changing the schema; otherwise the cached column and table lists go
        /// stale.
        /// </summary>
        public void WyczyscStrukture()
        {
            _kolumny.Clear();
            _tabele = null;
        }

        public bool TabelaIstnieje(string tabela)
        {
            // The table list is read once and reused until WyczyscStrukture runs, so tables
            // created later are not seen.
            _tabele ??= new HashSet<string>(
                Zapytanie("SHOW TABLES").Rows.Cast<DataRow>().Select(r => r[0].ToString()!),
                StringComparer.OrdinalIgnoreCase);
            return _tabele.Contains(tabela);
        }

        /// <summary>
        /// Zostawia tylko kolumny znane w strukturze tabeli; teksty dłuższe niż char(n) są przycinane.
        /// </summary>
        private Dictionary<string, object?> Filtruj(string tabela, IDictionary<string, object?> wartosci)
        {
            var struktura = Struktura(tabela);
            var wyl = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (klucz, wartosc) in wartosci)
            {
                if (!struktura.TryGetValue(klucz, out int dlugosc)) continue;
                // Text is cut to n characters; for example, "Kowalska-Nowak" into char(8) gives
                // "Kowalska". Other types are passed through unchanged.
                wyl[klucz] = wartosc is string s && dlugosc > 0 && s.Length > dlugosc ? s[..dlugosc] : wartosc;
            }
            return wyl;
        }

        private DbCommand Polecenie(DbConnection c, string sql, object? parametry)
        {
            DbCommand cmd = c.CreateCommand();
            cmd.CommandTimeout = _u.TimeoutPolecen;
            var wol = NaSlownik(parametry);

            // The whole SQL text is recoded, including literals and identifiers written into it.
            if (_u.PrzekodujLatin1NaCp1250) sql = Kodowanie.DoLatin1(sql);

            if (c is OdbcConnection)
            {
                // ODBC nie ma nazwanych parametrów: przepisujemy "@nazwa" na "?" i dodajemy w kolejności wystąpień.
                var kolejne = new List<object?>();
                cmd.CommandText = ParamRegex.Replace(sql, m =>
                {
                    // A name with no value is left as "@name", so MySQL may read it as a user
                    // variable. Repeated names give one "?" and one value for each occurrence, in
                    // text order.
                    if (!wol.TryGetValue(m.Groups[1].Value, out object? wartosc)) return m.Value;
                    kolejne.Add(wartosc);
                    return "?";
                });
                foreach (object? wartosc in kolejne)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.Value = Wartosc(wartosc);
                    cmd.Parameters.Add(p);
                }
            }
            else
            {
                cmd.CommandText = sql;
                // Every supplied value becomes a parameter, even when the SQL does not use it.
                foreach (var (nazwa, wartosc) in wol)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@" + nazwa;
                    p.Value = Wartosc(wartosc);
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        /// <summary>
        /// Turns values into forms the driver accepts. For example, DateTime.MinValue becomes the
        /// 1900-01-01 sentinel and bools become 1 or 0.
        /// </summary>
        private object Wartosc(object? v) => v switch
        {
            null           => DBNull.Value,
            string s       => _u.PrzekodujLatin1NaCp1250 ? Kodowanie.DoLatin1(s) : s,
            bool b         => b ? 1 : 0,
            DateTime d     when d == DateTime.MinValue => PustaData,
#if NET6_0_OR_GREATER
            DateOnly d     => d.ToDateTime(TimeOnly.MinValue),
#endif
            _              => v
        };

        /// <summary>
        /// Accepts either a dictionary or an object whose public properties become parameters;
        /// lookup ignores case, so names that differ only in case overwrite each other.
        /// </summary>
        private static Dictionary<string, object?> NaSlownik(object? parametry)
        {
            var wyl = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (parametry is null) return wyl;
            if (parametry is IDictionary<string, object?> jakoSlownik)
            {
                foreach (var (k, v) in jakoSlownik) wyl[k] = v;
                return wyl;
            }
            foreach (PropertyInfo p in parametry.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                wyl[p.Name] = p.GetValue(parametry);
            return wyl;
        }

        /// <summary>
        /// Przepisuje pola tekstowe zwróconej tabeli z latin1 na cp1250.
        /// </summary>
        private static void PrzekodujTabele(DataTable dt)
        {
            var kol = dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string)).ToList();
            if (kol.Count == 0) return;
            foreach (var c in kol) c.ReadOnly = false;
            foreach (DataRow r in dt.Rows)
                foreach (var c in kol)
                    if (r[c] is string s && s.Length > 0) r[c] = Kodowanie.ZLatin1(s);
            // AcceptChanges keeps the recoded rows in the Unchanged state, so they are not
            // reported as edits.
            dt.AcceptChanges();
        }

        /// <summary>Usuwa z nazwy znaki inne niż litery, cyfry, spacja, przecinek, kropka i podkreślenie.</summary>
        public static string BezpiecznaNazwa(string s)
        {
            StringBuilder sb = new();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c) || c is ' ' or ',' or '.' or '_') sb.Append(c);
            return sb.ToString();
        }
    }

    /// <summary>Pomocnicze odczyty pól wiersza <see cref="DataRow"/>.</summary>
    public static class DataRowExt
    {
        /// <summary>Wartość pola lub null, gdy DBNull albo brak kolumny.</summary>
        private static object? Pole(DataRow r, string kol) =>
            !r.Table.Columns.Contains(kol) || r[kol] is DBNull ? null : r[kol];

        /// <summary>Tekst z przyciętymi końcowymi spacjami.</summary>
        public static string Str(this DataRow r, string kol) => (Pole(r, kol)?.ToString() ?? "").TrimEnd();

        public static int Int(this DataRow r, string kol)
        {
            object? v = Pole(r, kol);
            if (v is null) return 0;
            // Text that cannot be parsed gives 0 instead of throwing; failed conversions in the
            // lines below give 0 as well.
            if (v is string s) return int.TryParse(s.Trim(), out int wynik) ? wynik : 0;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static long Long(this DataRow r, string kol)
        {
            object? v = Pole(r, kol);
            if (v is null) return 0;
            // Strings go through Convert here; non-numeric text is caught and gives 0.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static decimal Dec(this DataRow r, string kol)
        {
            object? v = Pole(r, kol);
            if (v is null) return 0m;
            if (v is string s)
                return decimal.TryParse(s.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out decimal wynik) ? wynik : 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }

        /// <summary>
        /// Data z pola DATE lub null dla pustej (daty do roku 1900 włącznie są traktowane jak puste).
        /// </summary>
        public static DateTime? Data(this DataRow r, string kol)
        {
            object? v = Pole(r, kol);
            DateTime wynik;
            if (v is DateTime d) wynik = d;
            else if (v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime sdt)) wynik = sdt;
            else return null;
            // Years up to 1900 count as empty, which covers the PustaData sentinel written by
            // Wartosc.
            return wynik.Year > 1900 ? wynik.Date : null;
        }

        /// <summary>Wartość logiczna: "1"/"T"/"Y"/"TAK" bez względu na wielkość liter (puste = false).</summary>
        public static bool Flaga(this DataRow r, string kol)
        {
            // Missing or NULL fields give "" and so read as false.
            string tekst = r.Str(kol).Trim().ToUpperInvariant();
            return tekst is "1" or "T" or "Y" or "TAK";
        }
    }
}
