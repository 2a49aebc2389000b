using System;

namespace beldaLor.Core.Ksef;

// Ustawienia połączenia z serwerem KSeF: host, port i tryb wysyłki.
public sealed record UstawieniaKsef(string Host = "127.0.0.1", int Port = 10010, int Tryb = 0)
{
    public const string Program = "wrest";

    /// <summary>
    /// Tryb 0 and any other value mean manual sending.
    /// </summary>
    public bool AutoWysylka => Tryb is 1 or 2; // tryb 1 lub 2 = wysyłka automatyczna
}

// Wynik wysyłki faktury do KSeF.
public sealed record PozycjaWynikuKsef(
    bool Ok, string NumerReferencyjny, string NumerKsef, string NumerFaktury, string KodBledu, string Opis)
{
    /// <summary>
    /// On failure an empty code or description leaves stray spaces, which Trim removes only at the
    /// ends.
    /// </summary>
    public override string ToString() => Ok
        ? $"{NumerFaktury}: przyjęta, numer KSeF {NumerKsef}"
        : $"błąd {KodBledu}: {Opis}".Trim();
}
