namespace weldaZa.Core.Logika;

/// <summary>
/// Pairs the kind of change with a message shown to the user.
/// </summary>
public sealed record OcenaZmiany(RodzajZmiany Rodzaj, string Komunikat = "");
