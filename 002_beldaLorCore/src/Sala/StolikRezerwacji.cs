/*
 * Immutable record holding four strings; instances with equal fields compare equal.
 */
namespace beldaLor.Core.Sala;

public sealed record StolikRezerwacji(string Indeks, string Nazwa, string Sala, string NazwaSali);
