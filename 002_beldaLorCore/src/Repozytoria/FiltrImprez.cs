namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Filtr dokumentów sprzedaży względem sprzedaży imprezowej.
/// </summary>
public enum FiltrImprez
{
    /// <summary>Wszystkie dokumenty, imprezowe i nie.</summary>
    Wszystkie,
    /// <summary>Tylko dokumenty imprezowe.</summary>
    TylkoImprezy,
    /// <summary>Pomija dokumenty sprzedaży imprezowej.</summary>
    BezImprez,
}
