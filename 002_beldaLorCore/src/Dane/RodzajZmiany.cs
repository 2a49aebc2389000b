/*
 * Five members numbered 0 to 4 by declaration order; reordering changes them.
 */
namespace beldaLor.Core.Dane;

public enum RodzajZmiany
{
    Tabela,
    Kolumna,
    Indeks,
    Poprawka,
    Dane,
}
