/*
 * Five database change kinds with implicit values 0 to 4; Tabela is 0 and the default.
 */
namespace weldaZa.Core.Dane
{
    public enum RodzajZmianyBazy { Tabela, Kolumna, Indeks, Poprawka, Dane }
}
