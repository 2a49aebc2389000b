namespace beldaLor.Core.Konfiguracja;

/// <summary>
/// Ustawienia połączenia z serwerem MySQL (MariaDB) – z `rest.ini` sekcja
/// `[Baza]`. Domyślny styk to bezpośredni MySqlData.MySqlClient (przełączalne na
/// ODBC sekcja NET).
/// </summary>
public sealed class UstawieniaPolaczenia
{
    public const string Sekcja = "Baza";

    /// <summary>Klucz `driver=` sekcji `[Baza]` – nazwa sterownika ODBC Windowsa.</summary>
    public string OdbcDriverName { get; set; } = "MySQL ODBC 3.51 Driver";
    public string Baza { get; set; } = "wrestmp";
    public string Uzytkownik { get; set; } = "root";
    public string Haslo { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 3306;

    /// <summary>
    /// Nazwa zestawu znaków połączenia. Domyślnie <b>latin1</b>; można ją podać
    /// w `[NET] CharSet` albo jako `charset=` w kluczu `host`.
    /// </summary>
    public string CharSet { get; set; } = "latin1";

    /// <summary>
    /// Czy przekodowywać tekst latin1 z bazy na CP1250 (polskie znaki
    /// z Windowsa) – `[NET] PrzekodujLatin1NaCp1250`.
    /// </summary>
    public bool PrzekodujLatin1NaCp1250 { get; set; } = true;

    public int TimeoutPolecen { get; set; } = 120;

    /// <summary>
    /// Czy przy starcie sprawdzać strukturę bazy. Domyślnie włączone;
    /// wyłącz przez `[NET] SprawdzStrukture = 0`.
    /// </summary>
    public bool SprawdzStrukture { get; set; } = true;

    public RodzajSterownika Sterownik { get; set; }

    public bool Kompresja { get; set; }

    /// <summary><c>true</c> – nie jest pusta konfiguracja (jest host i baza).</summary>
    public bool Kompletne => Host.Length > 0 && Baza.Length > 0;

    public static UstawieniaPolaczenia ZPlikuIni(IniFile ini)
    {
        // An empty value falls back to the default just like a missing key.
        string Cz(string k, string i) { string v = ini.Czytaj(Sekcja, k, i); return v is { Length: > 0 } ? v : i; }
        var u = new UstawieniaPolaczenia
        {
            OdbcDriverName = Cz("driver", "MySQL ODBC 3.51 Driver"),
            Baza = Cz("name", "wrestmp").Trim(),
            Uzytkownik = Cz("user", "root").Trim(),
            Haslo = ini.Czytaj(Sekcja, "password", ""),
            Port = int.TryParse(ini.Czytaj(Sekcja, "port", "3306").Trim(), out int p) && p > 0 ? p : 3306,
            CharSet = ini.Czytaj("NET", "CharSet", ""),
            PrzekodujLatin1NaCp1250 = !ini.Czytaj("NET", "PrzekodujLatin1NaCp1250", "1").StartsWith('0'),
            Kompresja = ini.Czytaj("NET", "Kompresja", "0").StartsWith('1'),
            SprawdzStrukture = !ini.Czytaj("NET", "SprawdzStrukture", "1").Trim().StartsWith('0'),
        };
        // host: dopuszczalna postać `host=adres;charset=cp1250` – pierwsza
        // część to host, charset= to zestaw znaków połączenia.
        foreach (string cz in ini.Czytaj(Sekcja, "host", "").Trim().Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
        {
            int r = cz.IndexOf('=');
            // The first part without '=' is the host, and later such parts are ignored.
            // "srv;charset=cp1250" gives Host "srv", CharSet "cp1250".
            if (r < 0) { if (u.Host.Length == 0) u.Host = cz; }
            else if (cz[..r].Trim().Equals("charset", StringComparison.OrdinalIgnoreCase) && u.CharSet.Length == 0)
                u.CharSet = cz[(r + 1)..].Trim();
        }
        if (u.CharSet.Length == 0) u.CharSet = "latin1";
        // Any value other than "Odbc" selects MySqlData.
        u.Sterownik = ini.Czytaj("NET", "Sterownik", "MySqlData")
            .Equals("Odbc", StringComparison.OrdinalIgnoreCase) ? RodzajSterownika.Odbc : RodzajSterownika.MySqlData;
        // An invalid value, or one of 0 or less, keeps the default of 120.
        if (int.TryParse(ini.Czytaj("NET", "TimeoutPolecen", ""), out int tp) && tp > 0) u.TimeoutPolecen = tp;
        return u;
    }

    /// <summary>Zapis do <c>rest.ini</c> sekcja <c>[Baza]</c> oraz kluczy sterownika
    /// w <c>[NET]</c>. <see cref="IniFile.Ustaw"/> tylko podmienia klucze.</summary>
    public void ZapiszDoIni(IniFile ini)
    {
        ini.Ustaw(Sekcja, "rodzaj", "MYSQL");
        ini.Ustaw(Sekcja, "driver", OdbcDriverName);
        ini.Ustaw(Sekcja, "name", Baza);
        ini.Ustaw(Sekcja, "user", Uzytkownik);
        ini.Ustaw(Sekcja, "password", Haslo);
        // charset=... siada tuż za hostem.
        ini.Ustaw(Sekcja, "host", CharSet.Length > 0 ? Host + ";charset=" + CharSet : Host);
        ini.Ustaw(Sekcja, "port", Port.ToString());
        ini.Ustaw("NET", "Sterownik", Sterownik.ToString());
        ini.Ustaw("NET", "PrzekodujLatin1NaCp1250", PrzekodujLatin1NaCp1250 ? "1" : "0");
        // Saves the file immediately; callers do not save again.
        ini.Zapisz();
    }

    /// <summary>Connection string dla wybranego sterownika; szyfrowanie,
    /// gdy serwer je obsługuje (SslMode=Preferred).</summary>
    public string ConnectionString()
    {
        if (Sterownik == RodzajSterownika.Odbc)
        {
            // OPTION: 3 zawsze, 2048 – kompresja protokołu.
            int opcja = (Kompresja ? 2048 : 0) | 3;
            return $"DRIVER={{{OdbcDriverName}}};SERVER={Host};PORT={Port};DATABASE={Baza};UID={Uzytkownik};PWD={Haslo};"
                + (CharSet.Length > 0 ? $"CHARSET={CharSet};" : "") + $"OPTION={opcja};";
        }
        string baza = $"Server={Host};Port={Port};Database={Baza};Uid={Uzytkownik};Pwd={Haslo};CharSet={CharSet};";
        // Zero dates from the server come back as DateTime.MinValue instead of throwing.
        string bezp = "Convert Zero Datetime=True;Allow Zero Datetime=False;SslMode=Preferred;AllowPublicKeyRetrieval=False;Pooling=True;";
        return baza + bezp + $"Default Command Timeout={TimeoutPolecen};" + (Kompresja ? "UseCompression=True;" : "");
    }
}
