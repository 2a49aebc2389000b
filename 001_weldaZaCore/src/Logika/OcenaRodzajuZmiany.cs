namespace weldaZa.Core.Logika;

// Drugi, nieużywany RodzajZmiany tej przestrzeni nazw; Recepcja.OcenZmiane używa Logika/RodzajZmiany.cs,
// więc ta kopia zostaje poza budową.
#if RODZAJ_ZMIANY_ROZLICZENIA
/// <summary>Rodzaj zmiany w danych rezerwacji z punktu widzenia przetwarzania.</summary>
public enum RodzajZmiany
{
    /// <summary>Zmiany nie mają wpływu na rachunek.</summary>
    Brak,
    /// <summary>Zmiana istotna z punktu widzenia rozliczenia.</summary>
    ZmianaRozliczenia,
    /// <summary>Zmiana krytyczna.</summary>
    ZmianaKrytyczna,
    /// <summary>Zmiana niemożliwa.</summary>
    ZmianaNiemozliwa
}
#endif

/// <summary>
/// Pairs the kind of change with a message shown to the user.
/// </summary>
public sealed record OcenaZmiany(RodzajZmiany Rodzaj, string Komunikat = "");
