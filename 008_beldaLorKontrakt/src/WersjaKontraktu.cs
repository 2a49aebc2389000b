namespace beldaLor.Kontrakt;

/// <summary>
/// Sent in every discovery reply so clients can compare it with their own number.
/// </summary>
public static class WersjaKontraktu
{
    /// <summary>Numer wersji kontraktu API.</summary>
    public const int Numer = 1;
}
