namespace beldaLor.Core.Sala;

/// <summary>
/// Tryb głównego ekranu obsługi sali.
/// </summary>
public enum TrybEkranu
{
    /// <summary>Wybór stolików.</summary>
    Stoliki,
    /// <summary>Wybór potraw.</summary>
    Potrawy,
}

/// <summary>
/// Brakujące dane potrawy.
/// </summary>
public enum BrakDanychPotrawy
{
    /// <summary>Wszystkie dane zdefiniowane.</summary>
    Brak,
    /// <summary>Brak ceny.</summary>
    Cena,
    /// <summary>Brak ilości.</summary>
    Ilosc,
    /// <summary>Brak magazynu.</summary>
    Magazyn,
    /// <summary>Brak opisu.</summary>
    Opis,
}
