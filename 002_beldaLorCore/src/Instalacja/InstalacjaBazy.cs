using System.Text;
using beldaLor.Core.Konfiguracja;
using MySql.Data.MySqlClient;

namespace beldaLor.Core.Instalacja;

/// <summary>
/// Pierwsza instalacja: tworzenie bazy beldalor ze skryptu <c>beldalor_instalacja.sql</c>
/// (zapisanego w CP1250). Połączenie z serwerem w zestawie znaków <c>latin1</c>.
/// </summary>
public static class InstalacjaBazy
{
    /// <summary>Szuka <c>beldalor_instalacja.sql</c> – w podkatalogu <c>instalacja</c>, w katalogu programu
    /// albo w <c>instalacja</c> pięć poziomów wyżej.</summary>
    public static string? ZnajdzSkrypt()
    {
        // Order matters: the first existing file wins.
        string[] korzenie = { Path.Combine(AppContext.BaseDirectory, "instalacja"), AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "instalacja") };
        foreach (string d in korzenie)
        {
            string p = Path.GetFullPath(Path.Combine(d, "beldalor_instalacja.sql"));
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>Connection string do serwera bez wybranej bazy – do instalacji.</summary>
    public static string PolaczenieSerwera(UstawieniaPolaczenia u) => new MySqlConnectionStringBuilder
    {
        Server = u.Host, Port = (uint)u.Port, UserID = u.Uzytkownik, Password = u.Haslo,
        CharacterSet = "latin1", AllowUserVariables = true,
        DefaultCommandTimeout = 600, ConnectionTimeout = 15, SslMode = MySqlSslMode.Preferred,
    }.ConnectionString;

    /// <summary>Czy na serwerze jest baza o podanej nazwie.</summary>
    public static bool Istnieje(UstawieniaPolaczenia u, string nazwa)
    {
        using var c = new MySqlConnection(PolaczenieSerwera(u));
        c.Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@n";
        q.Parameters.AddWithValue("@n", nazwa);
        return Convert.ToInt64(q.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Tworzy bazę o podanej nazwie (<c>CHARACTER SET latin1</c>) i wykonuje w niej
    /// skrypt <c>beldalor_instalacja.sql</c> – czytany jako CP1250, każda instrukcja
    /// przekodowana na latin1, przy <c>sql_mode=''</c>. Gdy coś się nie uda,
    /// założona baza jest usuwana.
    /// </summary>
    public static void Utworz(UstawieniaPolaczenia u, string nazwa, string sciezkaSkryptu,
        IProgress<(int wykonane, int ile)>? postep = null)
    {
        nazwa = (nazwa ?? "").Trim();
        // The name is spliced into backtick-quoted SQL below, so only ASCII letters, digits, '-',
        // '_' and '$' pass. 64 is MySQL's identifier length limit.
        if (nazwa.Length == 0 || nazwa.Length > 64 || nazwa.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '$')))
            throw new InvalidOperationException("Nazwa bazy może zawierać tylko litery (bez polskich), cyfry, _ i - (do 64 znaków).");
        if (!File.Exists(sciezkaSkryptu))
            throw new FileNotFoundException("Brak pliku skryptu instalacji bazy.", sciezkaSkryptu);
        // The script is read and split before connecting, so a bad file fails before any database
        // is created.
        var instrukcje = Podziel(File.ReadAllText(sciezkaSkryptu, Kodowanie.Cp1250));
        using var c = new MySqlConnection(PolaczenieSerwera(u));
        c.Open();
        if (Istnieje(u, nazwa))
            throw new InvalidOperationException($"Baza „{nazwa}” już istnieje na serwerze {u.Host} – podaj inną nazwę.");
        Wykonaj("CREATE DATABASE `" + nazwa + "` DEFAULT CHARACTER SET latin1");
        try
        {
            // Unqualified statements in the script must land in the new database.
            c.ChangeDatabase(nazwa);
            // An empty sql_mode lasts for this session only and relaxes strict checks while the
            // script runs.
            Wykonaj("SET SESSION sql_mode=''");
            for (int i = 0; i < instrukcje.Count; i++)
            {
                Wykonaj(Kodowanie.DoLatin1(instrukcje[i]));
                // Reports after every tenth statement and after the last one. For example, 25
                // statements report 1, 11, 21 and 25.
                if (i % 10 == 0 || i == instrukcje.Count - 1) postep?.Report((i + 1, instrukcje.Count));
            }
        }
        catch
        {
            // Drop errors are swallowed so that the original exception is the one rethrown.
            try { Wykonaj("DROP DATABASE `" + nazwa + "`"); } catch { }
            throw;
        }
        void Wykonaj(string sql) { using var k = c.CreateCommand(); k.CommandText = sql; k.ExecuteNonQuery(); }
    }

    /// <summary>Dzieli skrypt na pojedyncze instrukcje po <c>;</c> – pomija
    /// <c>;</c> wewnątrz <c>'...'</c>/<c>"..."</c>/<c>`...`</c> (z ucieczkami <c>\</c>
    /// i podwojonym cudzysłowem) oraz komentarze <c>-- </c> i <c>#</c> (do końca
    /// wiersza) i <c>/*…*/</c>.
    /// </summary>
    public static List<string> Podziel(string skrypt)
    {
        var wynik = new List<string>(); var b = new StringBuilder(); char? cit = null;
        for (int i = 0; i < skrypt.Length; i++)
        {
            char ch = skrypt[i];
            // Inside quotes, a backslash copies the next character unchanged. A doubled quote, as
            // in 'it''s', keeps the quote open.
            if (cit is char z) { b.Append(ch); if (ch == '\\' && i + 1 < skrypt.Length) b.Append(skrypt[++i]); else if (ch == z) { if (i + 1 < skrypt.Length && skrypt[i + 1] == z) b.Append(skrypt[++i]); else cit = null; } continue; }
            if (ch is '\'' or '"' or '`') { cit = ch; b.Append(ch); continue; }
            // "--" counts as a comment only when followed by whitespace, so "a--b" stays. The
            // appended newline replaces the skipped one and keeps tokens apart.
            if (ch == '-' && i + 2 < skrypt.Length && skrypt[i + 1] == '-' && char.IsWhiteSpace(skrypt[i + 2])
                || ch == '#') { while (i < skrypt.Length && skrypt[i] != '\n') i++; b.Append('\n'); continue; }
            if (ch == '/' && i + 1 < skrypt.Length && skrypt[i + 1] == '*')
            { int k = skrypt.IndexOf("*/", i + 2, StringComparison.Ordinal); i = k < 0 ? skrypt.Length : k + 1; continue; }
            // Empty statements, as from ";;", are dropped.
            if (ch == ';') { string s = b.ToString().Trim(); if (s.Length > 0) wynik.Add(s); b.Clear(); continue; }
            b.Append(ch);
        }
        // A last statement without a trailing ';' is kept.
        string ost = b.ToString().Trim();
        if (ost.Length > 0) wynik.Add(ost);
        return wynik;
    }

    /// <summary>Sekcja <c>[Root]</c>: wiersz <c>stanowisko</c> (domyślnie 1) i wiersz <c>Filia</c> (domyślnie 0),
    /// gdy puste, potem ustawienia połączenia.
    /// <see cref="IniFile.Ustaw"/> tylko podmienia klucze.</summary>
    public static void ZapiszIni(IniFile ini, UstawieniaPolaczenia u)
    {
        // Existing values are left as they are; only empty ones get defaults.
        if (ini.Czytaj("Root", "stanowisko", "").Trim().Length == 0) ini.Ustaw("Root", "stanowisko", "1");
        if (ini.Czytaj("Root", "Filia", "").Trim().Length == 0) ini.Ustaw("Root", "Filia", "0");
        u.ZapiszDoIni(ini);
    }
}
