using System;

namespace beldaLor.Core.Model;

// Rodzaj wydania bonu: "S" sala (domyślny), "W" wywóz, "O" odbiór.
public static class RodzajWydania
{
    /// <summary>
    /// Null and blank both map to "sala"; unknown codes are returned as given, trimmed and
    /// upper-cased.
    /// </summary>
    public static string Opis(string? r) => (r ?? "").Trim().ToUpperInvariant() switch
    {
        "S" or "" => "sala",
        "W" => "wywóz",
        "O" => "odbiór",
        var x => x
    };
}
