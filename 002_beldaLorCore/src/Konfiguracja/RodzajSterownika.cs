/*
 * Baza.Otworz opens OdbcConnection for Odbc and MySqlConnection for any other value.
 */
namespace beldaLor.Core.Konfiguracja;

public enum RodzajSterownika
{
    MySqlData,
    Odbc,
}
