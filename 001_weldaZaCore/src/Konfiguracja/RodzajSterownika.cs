namespace weldaZa.Core.Konfiguracja
{
    /// <summary>Sterownik używany do połączenia z bazą danych.</summary>
    public enum RodzajSterownika
    {
        /// <summary>Bezpośrednio MySql.Data.MySqlClient.</summary>
        MySqlData,
        /// <summary>System.Data.Odbc + sterownik MySQL ODBC.</summary>
        Odbc
    }
}
