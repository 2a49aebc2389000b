namespace beldaLor.Core.Repozytoria;

/// <summary>Dane drukarki bonów: numer, nazwa, obsługiwane magazyny, tryby i port</summary>
public sealed record DrukarkaBonowDane(int Numer, string Nazwa, string Magazyny, int Tryb2, int Tryb3, string Port)
{
    /// <summary>Czy drukarka obsługuje magazyn o podanym (pierwszym) znaku</summary>
    public bool ObslugujeMagazyn(string magazyn) => magazyn.Length > 0 && Magazyny.Contains(magazyn[0]);
}
