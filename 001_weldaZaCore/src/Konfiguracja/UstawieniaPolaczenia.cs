using System;
using MySql.Data.MySqlClient;

namespace weldaZa.Core.Konfiguracja;

/// <summary>
/// Ustawienia połączenia z bazą MySQL odczytywane z pliku .ini (<see cref="IniFile"/>)
/// i napis połączenia dla wybranego sterownika.
/// </summary>
public sealed class UstawieniaPolaczenia
{
    /// <summary>Nazwa sterownika ODBC MySQL (cecha <c>MYSQL.ODBCDriverName</c> w .ini).</summary>
    public string OdbcDriverName { get; set; } = "MySQL ODBC 3.51 Driver";

    /// <summary>
    /// These defaults match the ones ZPlikuIni uses for absent keys, so a new object and one read
    /// from an empty .ini agree. TimeoutPolecen is neither read from nor written to the .ini and
    /// always starts at 60.
    /// </summary>
    public string Baza { get; set; } = "hotel";
    public string Uzytkownik { get; set; } = "oblavik";
    public string Haslo { get; set; } = "";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 3306;

    /// <summary>Kompresja połączenia z bazą (cecha <c>MYSQL.Compression</c> w .ini: ON/OFF).</summary>
    public bool Kompresja { get; set; }

    /// <summary>Zestaw znaków połączenia (cecha <c>NET.CharSet</c> w .ini, domyślnie latin1).</summary>
    public string CharSet { get; set; } = "latin1";

    /// <summary>
    /// Czy tekst zwracany przez zapytania przekodowywać latin1→CP1250
    /// (cecha NET.PrzekodujLatin1NaCp1250 w .ini; 1 – tak (domyślnie), 0 – nie).
    /// </summary>
    public bool PrzekodujLatin1NaCp1250 { get; set; } = true;

    /// <summary>
    /// Sterownik połączenia: MySqlData (Connector/NET, domyślnie) albo Odbc
    /// (cecha NET.Sterownik w .ini, MySqlData/Odbc).
    /// </summary>
    public RodzajSterownika Sterownik { get; set; }

    /// <summary>Czas wykonania polecenia SQL w sekundach.</summary>
    public int TimeoutPolecen { get; set; } = 60;

    /// <summary>Odczyt ustawień z pliku .ini.</summary>
    public static UstawieniaPolaczenia ZPlikuIni(IniFile ini) => new()
    {
        OdbcDriverName = ini.Czytaj("MYSQL", "ODBCDriverName", "MySQL ODBC 3.51 Driver"),
        Baza = ini.Czytaj("MYSQL", "DBName", "hotel"),
        Uzytkownik = ini.Czytaj("MYSQL", "DBUser", "oblavik"),
        Haslo = ini.Czytaj("MYSQL", "DBPasswd", ""),
        Host = ini.Czytaj("MYSQL", "DBHost", "localhost"),
        Port = int.TryParse(ini.Czytaj("MYSQL", "DBPort", "3306"), out var port) ? port : 3306,
        Kompresja = ini.Czytaj("MYSQL", "Compression", "OFF").Equals("ON", StringComparison.OrdinalIgnoreCase),
        CharSet = ini.Czytaj("NET", "CharSet", "latin1"),
        PrzekodujLatin1NaCp1250 = !ini.Czytaj("NET", "PrzekodujLatin1NaCp1250", "1").StartsWith('0'),
        Sterownik = ini.Czytaj("NET", "Sterownik", "MySqlData").Equals("Odbc", StringComparison.OrdinalIgnoreCase)
            ? RodzajSterownika.Odbc
            : RodzajSterownika.MySqlData,
    };

    /// <summary>Zapisuje bieżące ustawienia w pliku .ini (sekcje MYSQL/NET).</summary>
    public void ZapiszDoIni(IniFile ini)
    {
        // Each key is written in the form ZPlikuIni reads back. Compression is stored as ON/OFF
        // and the recode flag as 1/0. The driver is stored by enum name, and on reading only
        // "Odbc" selects ODBC.
        ini.Ustaw("MYSQL", "ODBCDriverName", OdbcDriverName);
        ini.Ustaw("MYSQL", "DBName", Baza);
        ini.Ustaw("MYSQL", "DBUser", Uzytkownik);
        ini.Ustaw("MYSQL", "DBPasswd", Haslo);
        ini.Ustaw("MYSQL", "DBHost", Host);
        ini.Ustaw("MYSQL", "DBPort", Port.ToString());
        ini.Ustaw("MYSQL", "Compression", Kompresja ? "ON" : "OFF");
        ini.Ustaw("NET", "Sterownik", Sterownik.ToString());
        ini.Ustaw("NET", "CharSet", CharSet);
        ini.Ustaw("NET", "PrzekodujLatin1NaCp1250", PrzekodujLatin1NaCp1250 ? "1" : "0");
        // Saving rewrites the whole file. Other sections already loaded into ini are kept, but its
        // comments and layout are lost.
        ini.Zapisz();
    }

    /// <summary>Napis połączenia do MySQL dla wybranego sterownika (ODBC albo Connector/NET).</summary>
    public string ConnectionString() =>
        Sterownik == RodzajSterownika.Odbc
            ? $"DRIVER={{{OdbcDriverName}}};SERVER={Host};PORT={Port};DATABASE={Baza};UID={Uzytkownik};PWD={Haslo};"
              + $"OPTION={(Kompresja ? 2048 : 0) + 3};"
            : $"Server={Host};Port={Port};Database={Baza};Uid={Uzytkownik};Pwd={Haslo};CharSet={CharSet};"
              + "Convert Zero Datetime=True;SslMode=Preferred;AllowPublicKeyRetrieval=False;Pooling=True;"
              + $"Default Command Timeout={TimeoutPolecen};{(Kompresja ? "UseCompression=True;" : "")}";
}
