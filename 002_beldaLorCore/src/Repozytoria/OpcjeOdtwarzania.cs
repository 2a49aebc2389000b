/*
 * Each option has its own bit, so options combine with bitwise OR and Brak (zero) means none.
 */
namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Opcje odtwarzania i naprawy danych.
/// </summary>
[Flags]
public enum OpcjeOdtwarzania
{
    Brak = 0,
    SprawdzCenyGastronomiczne = 1 << 0,
    PozycjePzBezNaglowkow = 1 << 1,
    PozycjePzBezSurowcow = 1 << 2,
    NaprawWartosciPz = 1 << 3,
    SprawdzDokumentySprzedazy = 1 << 4,
    ZapiszPoprawkiSprzedazy = 1 << 5,
    WartosciGastrSprzedazy = 1 << 6,
    WartosciGastrZakupu = 1 << 7,
    CenyGastrPozycjiZakupu = 1 << 8,
    /// <summary>
    /// Highest bit is 1 &lt;&lt; 9 (512), so all ten options together give 1023.
    /// </summary>
    CenyGastrPozycjiSprzedazy = 1 << 9,
}
