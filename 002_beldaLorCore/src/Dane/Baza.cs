using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
using System.Text.RegularExpressions;
using beldaLor.Core.Konfiguracja;
using MySql.Data.MySqlClient;

namespace beldaLor.Core.Dane;

/// <summary>
/// Cienka warstwa ponad MySql.Data.MySqlClient.
/// Wszystkie zapytania idą przez parametry - żadnego sklejania SQL-a z tekstu
/// użytkownika.
/// </summary>
public sealed class Baza
{
    /// <summary>
    /// Settings are held by reference and read on every call, so the driver and encoding flags are
    /// checked per connection and per command.
    /// </summary>
    private readonly UstawieniaPolaczenia _u;
    private HashSet<string>? _tabele;
    private readonly ConcurrentDictionary<string, Dictionary<string, int>> _kolumny = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// AsyncLocal keeps the shared connection and transaction per async flow, so parallel callers
    /// on one instance never see each other's transaction.
    /// </summary>
    private readonly AsyncLocal<(DbConnection c, DbTransaction t)?> _sesja = new();

    public Baza(UstawieniaPolaczenia ustawienia) => _u = ustawienia;

    /// <summary>Wspólne połączenie z transakcją dla działającego kodu. Zagnieżdżenia dzielą tę samą.</summary>
    public T Transakcja<T>(Func<T> praca)
    {
        // A nested call inside an open transaction reuses it; only the outermost call commits or
        // rolls back.
        if (_sesja.Value != null) return praca();
        using var c = Otworz();
        using var t = c.BeginTransaction();
        _sesja.Value = (c, t);
        try
        {
            var wynik = praca();
            t.Commit();
            return wynik;
        }
        catch
        {
            // A failing rollback is swallowed so the original exception is the one rethrown.
            try { t.Rollback(); } catch { }
            throw;
        }
        finally { _sesja.Value = null; }
    }
    /// <summary>
    /// Void overload wraps the work so the generic path owns commit and rollback.
    /// </summary>
    public void Transakcja(Action praca) => Transakcja(() => { praca(); return 0; });

    /// <summary>Połączenie do zapytania - bieżące z sesji albo jednorazowe.</summary>
    private Polaczenie Uzyj() => _sesja.Value is (var c, _) ? new Polaczenie(c, false) : new Polaczenie(Otworz(), true);

    /// <summary>Udostępnia ustawienia połączenia (m.in. kodowanie) do warstwy wyżej.</summary>
    public UstawieniaPolaczenia Ustawienia => _u;

    public DbConnection Otworz()
    {
        DbConnection c = _u.Sterownik == RodzajSterownika.Odbc
            ? new OdbcConnection(_u.ConnectionString())
            : new MySqlConnection(_u.ConnectionString());
        c.Open();
        // Only for ODBC with re-encoding on; MySqlData connections keep their own charset
        // settings.
        if (_u.Sterownik == RodzajSterownika.Odbc && _u.PrzekodujLatin1NaCp1250)
        {
            // Serwer zostaje w latin1: bajty CP1250 muszą przejść przez bazę bez rekodowania.
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SET NAMES latin1";
            // Errors are ignored so a server that refuses this still yields an open connection.
            try { cmd.ExecuteNonQuery(); } catch { }
        }
        // Advantage nie znał pustej daty i wstawiał 0000-00-00; w MySQL-u w trybie
        // STRICT takie wartości powodowałyby błędy.
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SET SESSION sql_mode=''";
            // Clearing sql_mode lets zero dates and over-long text through instead of failing the
            // statement.
            try { cmd.ExecuteNonQuery(); } catch { }
        }
        return c;
    }

    /// <summary>Sprawdza połączenie i zwraca komunikat o błędzie (null gdy OK).</summary>
    public string? Testuj()
    {
        // The connection is opened and disposed at once; only the exception message matters.
        try { using var c = Otworz(); return null; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Wykonuje zapytanie i zwraca tabelę bez żadnych ograniczeń.</summary>
    public DataTable Zapytanie(string sql, object? parametry = null)
    {
        using var p = Uzyj();
        return Zapytanie(p.C, sql, parametry);
    }

    /// <summary>
    /// Wykonuje zapytanie na jawnie podanym połączeniu (np. w kursorze
    /// przesuwanym pojedynczo - jedno połączenie na kursor, a nie na wiersz).
    /// </summary>
    public DataTable Zapytanie(DbConnection c, string sql, object? parametry = null)
    {
        using var cmd = Polecenie(c, sql, parametry);
        var ds = new DataSet { EnforceConstraints = false };
        var dt = ds.Tables.Add();
        // Constraints are off on the DataSet so loading rows that would break an inferred key or
        // NOT NULL does not throw.
        using (var dr = cmd.ExecuteReader()) dt.Load(dr);

        // Tabela oddzielona od DataSetu i pozbawiona ograniczeń.
        dt.PrimaryKey = Array.Empty<DataColumn>();
        dt.Constraints.Clear();
        foreach (DataColumn kol in dt.Columns)
        {
            kol.AllowDBNull = true; kol.ReadOnly = false; kol.AutoIncrement = false;
            // MaxLength -1 lets callers write strings longer than the source column into the
            // returned table.
            if (kol.DataType == typeof(string)) kol.MaxLength = -1;
        }
        // The table is detached so it can be returned on its own and added to another DataSet.
        ds.Tables.Remove(dt);
        if (_u.PrzekodujLatin1NaCp1250) PrzekodujTabele(dt);
        return dt;
    }

    /// <summary>Zwraca liczbę zmienionych wierszy.</summary>
    public int Wykonaj(string sql, object? parametry = null)
    {
        using var p = Uzyj();
        using var cmd = Polecenie(p.C, sql, parametry);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>COUNT(*) i inne pojedyncze odczyty.</summary>
    public object? Skalar(string sql, object? parametry = null)
    {
        using var p = Uzyj();
        using var cmd = Polecenie(p.C, sql, parametry);
        var v = cmd.ExecuteScalar();
        // Only string scalars are re-encoded; numbers and dates pass through unchanged.
        if (v is string s && _u.PrzekodujLatin1NaCp1250) v = Kodowanie.ZLatin1(s);
        return v is DBNull ? null : v;
    }

    public long SkalarLong(string sql, object? parametry = null)
        => Skalar(sql, parametry) is { } v ? Convert.ToInt64(v) : 0;

    /// <summary>
    /// Wstawienie wiersza.
    /// SELECT LAST_INSERT_ID() idzie na tym samym połączeniu, bo funkcja działa
    /// per-connection.
    /// </summary>
    public long Wstaw(string tabela, IDictionary<string, object?> wartosci)
    {
        var m = Filtruj(tabela, wartosci);
        // Throws when nothing is left after filtering, because an INSERT with an empty column list
        // is not valid.
        if (m.Count == 0) throw new InvalidOperationException("Brak kolumn do zapisu w tabeli " + tabela);
        var cols = string.Join(",", m.Keys.Select(k => "`" + k + "`"));
        var pars = string.Join(",", m.Keys.Select(k => "@" + k));
        var sql = $"INSERT INTO `{tabela}` ({cols}) VALUES ({pars})";
        using var p = Uzyj();
        using (var cmd = Polecenie(p.C, sql, m)) cmd.ExecuteNonQuery();
        // This must run on the same connection as the INSERT, since LAST_INSERT_ID is per
        // connection.
        using var idCmd = Polecenie(p.C, "SELECT LAST_INSERT_ID()", null);
        return Convert.ToInt64(idCmd.ExecuteScalar());
    }

    public int Aktualizuj(string tabela, long id, IDictionary<string, object?> wartosci)
    {
        var m = Filtruj(tabela, wartosci);
        // The key column is never updated; it only appears in the WHERE clause.
        m.Remove("id");
        // Returns 0 without a query when no known column is left to update.
        if (m.Count == 0) return 0;
        var set = string.Join(",", m.Keys.Select(k => "`" + k + "`=@" + k));
        var sql = $"UPDATE `{tabela}` SET {set} WHERE id=@__id";
        // The name "__id" keeps the key parameter from clashing with a column called "id".
        m["__id"] = id;
        using var p = Uzyj();
        using var cmd = Polecenie(p.C, sql, m);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Nazwy kolumn tabeli.</summary>
    public IReadOnlyCollection<string> Kolumny(string tabela) => Struktura(tabela).Keys;

    /// <summary>Czy tabela ma kolumnę o podanej nazwie (bez względu na wielkość liter).</summary>
    public bool MaKolumne(string tabela, string kolumna) => Struktura(tabela).ContainsKey(kolumna);

    /// <summary>Zostawia w nazwie tylko litery, cyfry, spację, przecinek, kropkę i podkreślenie.</summary>
    public static string BezpiecznaNazwa(string s)
    {
        var b = new StringBuilder();
        foreach (var z in s)
            if (char.IsLetterOrDigit(z) || z == ' ' || z == ',' || z == '.' || z == '_')
                b.Append(z);
        return b.ToString();
    }

    /// <summary>Zapomina zapamiętaną strukturę tabel - wywołaj po zmianie kolumn
    /// już istniejącej tabeli.</summary>
    public void WyczyscStrukture() { _kolumny.Clear(); _tabele = null; }

    /// <summary>Wyciąga długość zwykłego CHAR/VARCHAR.</summary>
    private static readonly Regex DlugoscTypu = new(@"^(var)?char\((\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind skips "@@" system variables and names glued to a preceding word character.
    /// </summary>
    private static readonly Regex ParamRegex = new(@"(?<![@\w])@([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);

    /// <summary>Raz na tabelę: kolumny z długością tekstu (0 bez limitu, -1 dla kolumn generowanych).</summary>
    private Dictionary<string, int> Struktura(string tabela) => _kolumny.GetOrAdd(tabela, t =>
    {
        // The first call per table costs a query; later calls use the cache until WyczyscStrukture
        // runs.
        var dt = Zapytanie("SHOW COLUMNS FROM `" + t + "`");
        var k = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in dt.Rows)
        {
            var m = DlugoscTypu.Match(r[1]?.ToString() ?? "");
            // kolumna generowana nie przyjmuje zapisu
            var gen = dt.Columns.Count > 5 && (r[5]?.ToString() ?? "").Contains("GENERATED", StringComparison.OrdinalIgnoreCase);
            // Example: "varchar(40)" maps to 40, "text" to 0 (no limit), and a generated column to
            // -1 (never written).
            k[r[0].ToString()!] = gen ? -1 : m.Success ? int.Parse(m.Groups[2].Value) : 0;
        }
        return k;
    });

    public bool TabelaIstnieje(string tabela)
    {
        // The table list is read once and cached until WyczyscStrukture, so tables created later
        // are not seen before that.
        _tabele ??= new(Zapytanie("SHOW TABLES").Rows.Cast<DataRow>().Select(r => r[0].ToString()!), StringComparer.OrdinalIgnoreCase);
        return _tabele.Contains(tabela);
    }

    /// <summary>
    /// Wstawia wyłącznie kolumny, które rzeczywiście istnieją w bazie. Advantage
    /// Database Server bywał pobłażliwy i ignorował nieznane nazwy kolumn;
    /// MySQL odrzuca je jako błąd.
    /// </summary>
    private Dictionary<string, object?> Filtruj(string tabela, IDictionary<string, object?> wartosci)
    {
        var znane = Struktura(tabela);
        var wynik = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // ADS obcinał, a strict mode MySQL odrzuca zapis dłuższego tekstu
        foreach (var (k, v) in wartosci)
            if (znane.TryGetValue(k, out var dl) && dl >= 0) wynik[k] = v is string t && dl > 0 && t.Length > dl ? t[..dl] : v;
        return wynik;
    }

    private DbCommand Polecenie(DbConnection c, string sql, object? parametry)
    {
        var cmd = c.CreateCommand();
        cmd.CommandTimeout = _u.TimeoutPolecen;
        // The transaction is attached only when the command uses the session's own connection.
        if (_sesja.Value is (var sc, var st) && ReferenceEquals(sc, c)) cmd.Transaction = st;

        var wartosci = NaSlownik(parametry);
        // The whole SQL text is re-encoded, so literals in it match the latin1 byte handling of
        // parameter values.
        if (_u.PrzekodujLatin1NaCp1250) sql = Kodowanie.DoLatin1(sql);

        // ODBC zna tylko parametry pozycyjne (?).
        if (c is OdbcConnection)
        {
            var kolejne = new List<object?>();
            // Placeholders are filled in order of appearance, so a name used twice adds its value
            // twice.
            cmd.CommandText = ParamRegex.Replace(sql, m =>
            {
                if (!wartosci.TryGetValue(m.Groups[1].Value, out var par))
                    return m.Value; // nieznany parametr zostaje jako tekst i wyda czytelny błąd
                kolejne.Add(par);
                return "?";
            });
            foreach (var par in kolejne)
            {
                var p = cmd.CreateParameter();
                p.Value = Wartosc(par);
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        cmd.CommandText = sql;
        foreach (var (k, v) in wartosci)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@" + k;
            p.Value = Wartosc(v);
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    private object Wartosc(object? v) => v switch
    {
        null => DBNull.Value,
        string s => _u.PrzekodujLatin1NaCp1250 ? Kodowanie.DoLatin1(s) : s,
        bool b => b ? 1 : 0,
        // DateTime.MinValue zapisywany jako pusta data
        DateTime d when d == DateTime.MinValue => PustaData,
#if NET6_0_OR_GREATER
        // DateOnly zapisywany jako DateTime
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
#endif
        _ => v,
    };

    private static Dictionary<string, object?> NaSlownik(object? parametry)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (parametry is null) return d;
        // Dictionary keys are copied into a case-insensitive map; any other object contributes its
        // public properties by name.
        if (parametry is IDictionary<string, object?> dict) { foreach (var (k, v) in dict) d[k] = v; return d; }
        foreach (var p in parametry.GetType().GetProperties()) d[p.Name] = p.GetValue(parametry);
        return d;
    }

    /// <summary>Przekodowuje kolumny tekstowe z latin1 na CP1250 i zatwierdza zmiany.</summary>
    private static void PrzekodujTabele(DataTable dt)
    {
        var textkolumny = dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string)).ToList();
        if (textkolumny.Count == 0) return;
        foreach (var c in textkolumny) c.ReadOnly = false;
        foreach (DataRow r in dt.Rows)
            foreach (var c in textkolumny)
                if (r[c] is string s && s.Length > 0) r[c] = Kodowanie.ZLatin1(s);
        // AcceptChanges keeps the re-encoding from showing up as user edits in the row state.
        dt.AcceptChanges();
    }

    private readonly struct Polaczenie : IDisposable
    {
        private readonly DbConnection _c;
        private readonly bool _wlasne;

        public Polaczenie(DbConnection c, bool wlasne) { _c = c; _wlasne = wlasne; }

        public DbConnection C => _c;

        /// <summary>
        /// Only a connection opened for this one call is disposed; the session connection stays
        /// open.
        /// </summary>
        public void Dispose() { if (_wlasne) _c.Dispose(); }
    }

    /// <summary>Pusta data zapisywana zamiast DateTime.MinValue.</summary>
    public static readonly DateTime PustaData = new(1900, 1, 1);
}
