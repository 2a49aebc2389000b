using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using weldaZa.Core.Konfiguracja;
using MySql.Data.MySqlClient;

namespace weldaZa.Core.Instalacja;

/// <summary>
/// Instalacja bazy weldaZa z ekranu instalacji: tworzy bazę i wykonuje kolejno polecenia
/// skryptu <c>weldaza_instalacja.sql</c>.
/// </summary>
public static class InstalacjaBazy
{
    /// <summary>Skrypt instalacji: podkatalog „instalacja" obok programu, katalog programu albo „instalacja" pięć poziomów wyżej.</summary>
    public static string? ZnajdzSkrypt()
    {
        // Checked in this order, and the first directory holding the file wins. Null means none of
        // them has it.
        string[] kandydaci =
        {
            Path.Combine(AppContext.BaseDirectory, "instalacja"),
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "instalacja"),
        };
        foreach (var d in kandydaci)
        {
            var sciezka = Path.GetFullPath(Path.Combine(d, "weldaza_instalacja.sql"));
            if (File.Exists(sciezka)) return sciezka;
        }
        return null;
    }

    /// <summary>Napis połączenia do serwera BEZ bazy (do CREATE DATABASE) — na latin1.</summary>
    public static string PolaczenieSerwera(UstawieniaPolaczenia u)
    {
        // No database is named, so this works before the target database exists.
        // AllowUserVariables keeps Connector/NET from treating @name in script statements as
        // missing parameters. The 600-second command timeout covers long statements.
        return new MySqlConnectionStringBuilder
        {
            Server = u.Host,
            Port = (uint)u.Port,
            UserID = u.Uzytkownik,
            Password = u.Haslo,
            CharacterSet = "latin1",
            AllowUserVariables = true,
            DefaultCommandTimeout = 600,
            ConnectionTimeout = 15,
            SslMode = MySqlSslMode.Preferred,
        }.ConnectionString;
    }

    public static bool Istnieje(UstawieniaPolaczenia u, string nazwa)
    {
        using var c = new MySqlConnection(PolaczenieSerwera(u));
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@n";
        cmd.Parameters.AddWithValue("@n", nazwa);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Tworzy bazę o podanej nazwie (latin1) i wykonuje w niej skrypt instalacji jednym
    /// połączeniem, z pustym sql_mode sesji. Polecenia są przekodowywane do latin1.
    /// Gdy baza już istnieje – wyjątek; gdy import się nie uda – baza jest usuwana.
    /// </summary>
    public static void Utworz(UstawieniaPolaczenia u, string nazwa, string sciezkaSkryptu,
        IProgress<(int gotowe, int razem)>? postep = null)
    {
        // A null name becomes empty and is rejected below. 64 characters is the MySQL identifier
        // limit.
        nazwa = (nazwa ?? "").Trim();
        // Nazwa trafia do poleceń w backtickach, więc dozwolone są tylko bezpieczne znaki.
        if (nazwa.Length == 0 || nazwa.Length > 64
            || nazwa.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '$'))
            throw new InvalidOperationException("Nazwa bazy może zawierać tylko litery (bez polskich), cyfry, _ i - (do 64 znaków).");
        if (!File.Exists(sciezkaSkryptu))
            throw new FileNotFoundException("Brak pliku skryptu instalacji bazy.", sciezkaSkryptu);
        // The script is read as CP1250 and split before any connection opens, so an unreadable
        // file leaves the server untouched.
        var skrypt = Podziel(File.ReadAllText(sciezkaSkryptu, Kodowanie.Cp1250));

        using var c = new MySqlConnection(PolaczenieSerwera(u));
        c.Open();
        if (Istnieje(u, nazwa))
            throw new InvalidOperationException($"Baza „{nazwa}” już istnieje na serwerze {u.Host} – podaj inną nazwę.");

        void Wykonaj(string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        // CREATE stays outside the try. If it fails, e.g. because the name was taken in the
        // meantime, the cleanup below must not drop a database this call did not create.
        Wykonaj("CREATE DATABASE `" + nazwa + "` DEFAULT CHARACTER SET latin1");
        try
        {
            c.ChangeDatabase(nazwa);
            // sql_mode is per session, so every statement must go through this same connection c
            // for the empty mode to apply.
            Wykonaj("SET SESSION sql_mode=''");
            for (var i = 0; i < skrypt.Count; i++)
            {
                Wykonaj(Kodowanie.DoLatin1(skrypt[i]));
                // Reports every tenth statement and the last one; with 25 statements that is 1,
                // 11, 21 and 25 of 25. An empty script reports nothing and leaves an empty
                // database.
                if (postep is not null && (i % 10 == 0 || i == skrypt.Count - 1))
                    postep.Report((i + 1, skrypt.Count));
            }
        }
        catch
        {
            // Wpół zainstalowanej bazy nie zostawiamy.
            try { Wykonaj("DROP DATABASE `" + nazwa + "`"); } catch { }
            // A failed DROP is swallowed so the caller sees the import error.
            throw;
        }
    }

    /// <summary>
    /// Dzieli skrypt instalacji na polecenia po średnikach. Omija średniki w cudzysłowach
    /// i backtickach (z escape \ i podwojonym cudzysłowem), pomija komentarze -- , # i /* */;
    /// wyjściowe polecenia bez średników na końcu.
    /// </summary>
    public static List<string> Podziel(string skrypt)
    {
        var wynik = new List<string>();
        var bufor = new StringBuilder();
        char? wCudzyslowie = null;

        for (var i = 0; i < skrypt.Length; i++)
        {
            var ch = skrypt[i];
            if (wCudzyslowie is { } q)
            {
                bufor.Append(ch);
                // A backslash escapes the next character in every quote kind, backticks included.
                // A doubled closing quote stays inside the quote, e.g. 'it''s'.
                if (ch == '\\' && i + 1 < skrypt.Length) { bufor.Append(skrypt[++i]); continue; }
                if (ch == q)
                {
                    if (i + 1 < skrypt.Length && skrypt[i + 1] == q) { bufor.Append(skrypt[++i]); continue; }
                    wCudzyslowie = null;
                }
                continue;
            }

            // An unterminated quote runs to the end of the script and becomes part of the last
            // statement.
            if (ch is '\'' or '"' or '`') { wCudzyslowie = ch; bufor.Append(ch); continue; }
            // "--" starts a comment only when followed by whitespace, so "a--b" is kept. Each line
            // comment is replaced with a newline so words on both sides don't join.
            if (ch == '-' && i + 2 < skrypt.Length && skrypt[i + 1] == '-' && char.IsWhiteSpace(skrypt[i + 2]))
            { while (i < skrypt.Length && skrypt[i] != '\n') i++; bufor.Append('\n'); continue; }
            if (ch == '#')
            { while (i < skrypt.Length && skrypt[i] != '\n') i++; bufor.Append('\n'); continue; }
            if (ch == '/' && i + 1 < skrypt.Length && skrypt[i + 1] == '*')
            { var koniec = skrypt.IndexOf("*/", i + 2, StringComparison.Ordinal); i = koniec < 0 ? skrypt.Length : koniec + 1; continue; }

            // Empty pieces, e.g. from ";;" or a comment before a semicolon, are dropped by Dorzuc.
            if (ch == ';') { Dorzuc(wynik, bufor.ToString()); bufor.Clear(); continue; }
            bufor.Append(ch);
        }
        Dorzuc(wynik, bufor.ToString());
        return wynik;

        static void Dorzuc(List<string> lista, string polecenie)
        {
            polecenie = polecenie.Trim();
            if (polecenie.Length > 0) lista.Add(polecenie);
        }
    }

    /// <summary>Zapisuje ustawienia połączenia po instalacji do pliku .ini.</summary>
    public static void ZapiszIni(IniFile ini, UstawieniaPolaczenia u)
    {
        u.ZapiszDoIni(ini);
    }
}
