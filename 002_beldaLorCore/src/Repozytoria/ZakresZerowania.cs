/*
 * Fifteen single-bit scopes combine with bitwise OR, and Brak (zero) selects nothing.
 */
namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Zakres danych usuwanych przy zerowaniu bazy.
/// </summary>
[Flags]
public enum ZakresZerowania
{
    Brak         = 0,
    Hasla        = 1 << 0,
    BonyKelnerskie = 1 << 1,
    Dokumenty   = 1 << 2,
    Zakup        = 1 << 3,
    Gridy        = 1 << 4,
    Inwentaryzacje = 1 << 5,
    Klawisze     = 1 << 6,
    Plany        = 1 << 7,
    Poziomy      = 1 << 8,
    TowaryIZestawy = 1 << 9,
    Odbiorcy     = 1 << 10,
    SurowceIKalkulacje = 1 << 11,
    Logi         = 1 << 12,
    Zamowienia   = 1 << 13,
    /// <summary>
    /// Bit 14 is 16384, so all fifteen scopes together yield 32767.
    /// </summary>
    Rezerwacje   = 1 << 14,
}
