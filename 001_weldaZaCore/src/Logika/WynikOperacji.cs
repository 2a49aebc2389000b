namespace weldaZa.Core.Logika;

/// <summary>Wynik operacji logiki hotelowej – ewentualny komunikat powodu niepowodzenia.</summary>
public sealed class WynikOperacji
{
    /// <summary>
    /// Komunikat gives the failure reason and may stay empty on success.
    /// </summary>
    public bool Ok { get; init; }
    public string Komunikat { get; init; } = "";
    /// <summary>Ostrzeżenia przekazywane dalej – pojawiają się także przy powodzeniu.</summary>
    public List<string> Ostrzezenia { get; } = new();

    public static WynikOperacji Blad(string k) => new() { Ok = false, Komunikat = k };
    public static WynikOperacji Sukces(string k = "") => new() { Ok = true, Komunikat = k };
}
