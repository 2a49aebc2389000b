namespace beldaLor.Raporty;

/// <summary>
/// Opcje typowe dla raportów sprzedaży. Konkretny raport ustawia wartości.
/// </summary>
[System.Flags]
public enum OpcjeRaportu
{
    /// <summary>
    /// Each other flag uses its own bit, so the values can be combined and tested with bitwise
    /// operators.
    /// </summary>
    Brak = 0,
    /// <summary>Zakres dat.</summary>
    Okres = 1 << 0,
    OkresDni = 1 << 1,
    /// <summary>Wg daty sprzedaży.</summary>
    WgDatySprzedazy = 1 << 2,
    FormyPlatnosci = 1 << 3,
    RodzajeDokumentow = 1 << 4,
    Pracownik = 1 << 5,
    Platnik = 1 << 6,
    Grupa = 1 << 7,
    Magazyny = 1 << 8,
    Filia = 1 << 9,
    RodzajWydania = 1 << 10,
    Imprezy = 1 << 11,
    Upusty = 1 << 12,
    TylkoNiezerowe = 1 << 13,
    NumerRaportu = 1 << 14,
    NaDzien = 1 << 15,
    Filtr = 1 << 16,

    /// <summary>
    /// Sprzedaz combines the flags used by the typical sales reports; OkresDni, Grupa, Magazyny,
    /// Imprezy, Upusty, TylkoNiezerowe, NumerRaportu and NaDzien are left out.
    /// </summary>
    Sprzedaz = Okres | WgDatySprzedazy | FormyPlatnosci | RodzajeDokumentow |
               Pracownik | Platnik | Filia | RodzajWydania | Filtr,
}
