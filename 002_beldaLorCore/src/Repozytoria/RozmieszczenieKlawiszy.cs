namespace beldaLor.Core.Repozytoria;

/// <summary>Sposób rozmieszczenia klawiszy potraw na ekranie.</summary>
public enum RozmieszczenieKlawiszy
{
    /// <summary>Według grup.</summary>
    WgGrup,
    /// <summary>Według pola nazwy.</summary>
    WgPolaNazwa,
}

/// <summary>
/// Filtr stanu zapłaty w zestawieniach kelnerów.
/// </summary>
public enum StatusZaplaty
{
    /// <summary>
    /// The first member is the default value 0, so an uninitialised filter means all.
    /// </summary>
    Wszystkie,
    Zaplacone,
    Niezaplacone,
}
