namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Rodzaj pola w gridzie.
/// </summary>
public enum RodzajPola
{
    /// <summary>Tekst.</summary>
    Tekst,
    /// <summary>Liczba.</summary>
    Liczba,
    /// <summary>Kwota.</summary>
    Kwota,
    /// <summary>Liczba całkowita.</summary>
    Calkowita,
    /// <summary>Data.</summary>
    Data,
    /// <summary>TAK/NIE.</summary>
    TakNie,
    /// <summary>Lista napisów.</summary>
    Lista,
    /// <summary>Lista indeksów.</summary>
    ListaIndeks,
}
