using System.Collections.Concurrent;

namespace beldaLor.Core.Sala;

/// <param name="Koryg">"1" - korekta, "2" lub "3" - faktura fiskalna lub mieszana.</param>
public sealed record RodzajSprzedazy(long Id, string Symbol, string Nazwa, int Fiskal, string Koryg, int Ksef, int Wydruki)
{
    /// <summary>true, gdy dokument to faktura fiskalna lub mieszana.</summary>
    public bool FakturaFiskalna => Koryg is "2" or "3";
    /// <summary>
    /// Matches only the exact string "1" with no trimming, so a padded value such as " 1" is not
    /// treated as a correction.
    /// </summary>
    public bool Korekta => Koryg == "1";
    /// <summary>true, gdy symbol zaczyna się od "RW" (rachunek wewnętrzny).</summary>
    public bool RachunekWewnetrzny => Symbol.StartsWith("RW", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Symbol and name are joined with a hyphen, so Symbol "FV" and Nazwa "Faktura" give
    /// "FV-Faktura".
    /// </summary>
    public override string ToString() => $"{Symbol}-{Nazwa}";
}
