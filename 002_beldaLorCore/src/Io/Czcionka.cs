namespace beldaLor.Core.Io;

/// <summary>Czcionki klawiszy ekranu sali (klucze z VFP: Fonts1 – opis i wartość klawisza, Fonts2 – napis).</summary>
public static class Czcionka
{
    /// <summary>Rodzina czcionki dla klucza; obie czcionki klawiszy to Arial (pod Mono zastępowany czcionką bezszeryfową systemu).</summary>
    public static string Rodzina(string klucz) => "Arial";
}
