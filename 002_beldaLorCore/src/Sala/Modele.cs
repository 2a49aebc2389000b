/*
 * Plain data types: Klawisz holds a screen key's position, level pair, two prices, colours, font
 * settings and Procedura text, while UkladEkranu, StanStolika, Zamowienie and PozycjaBonu carry
 * layout, table, order and item data. UprawnieniaEkranow holds the only logic: it picks a
 * two-digit level that a string of '1'/'0' flags allows. The types share no state and need no call
 * order.
 */
using System;
using System.Collections.Generic;

namespace beldaLor.Core.Sala;

public sealed class Klawisz
{
    public long Id { get; set; }
    public string Typ { get; set; } = "";
    public long Idt { get; set; }
    public string Indeks { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string NazwaPotrawy { get; set; } = "";
    public string Bitmapa { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public string Poziom { get; set; } = "01";
    public string PoziomDocelowy { get; set; } = "00";
    public decimal Cena { get; set; }
    public decimal Cena2 { get; set; }
    public int Kolor1 { get; set; } = 65000;
    public int Kolor2 { get; set; } = 65000;
    public int Czcionka1 { get; set; } = 9;
    public int Czcionka2 { get; set; } = 9;
    /// <summary>Styl napisu klawisza: 'B' = pogrubiony.</summary>
    public string Czcionka3 { get; set; } = "";
    public int Tlo { get; set; } = 0xFF0000;
    public string Procedura { get; set; } = "";

    /// <summary>
    /// MemberwiseClone gives a shallow copy, and every property is a value type or string, so
    /// changing the copy's properties leaves the original unchanged.
    /// </summary>
    public Klawisz Kopia() => (Klawisz)MemberwiseClone();
    public bool JestStolikiem => Typ == "S";
    public bool JestPotrawa => Typ == "P";
}

public sealed record UkladEkranu(int Rozmiar, int Margines)
{
    /// <summary>
    /// Key size plus 2, e.g. Rozmiar 40 gives 42.
    /// </summary>
    public int Odstep => Rozmiar + 2;
}

public sealed record StanStolika(int Zamowien, int Osob, List<string> Opisy);

public sealed class Zamowienie
{
    public long Id { get; set; } = 0;
    public string Numer { get; set; } = "";
    public DateTime Data { get; set; }
    public DateTime? DataOperacji { get; set; }
    public string Stolik { get; set; } = "";
    public long Kelner { get; set; } = 0;
    public string KelnerNazwa { get; set; } = "";
    public string Gosc { get; set; } = "";
    public long KodGoscia { get; set; } = 0;
    public string Opis { get; set; } = "";
    public string Rola { get; set; } = "S";
    public decimal UpustGoscia { get; set; } = 0;
    public int AutoCena { get; set; } = 0;
    public int Punkty { get; set; } = 0;
    public int Osob { get; set; } = 0;
    public bool UpustSpecjalny { get; set; }
    public string FormaPlatnosci { get; set; } = "G";
    public string Rodzaj { get; set; } = "N";
    public DateTime? DataRealizacji { get; set; }
}

public static class UprawnieniaEkranow
{
    /// <summary>
    /// Pads with invariant culture to at least two digits: 5 gives "05" and 123 stays "123", so
    /// ordinal comparison of two-digit levels follows numeric order.
    /// </summary>
    public static string Poziom(int p) => p.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Level ai maps to character ai-1 of prawa, and levels below 1 or past the string's end count
    /// as not allowed.
    /// </summary>
    private static bool Dozwolony(string prawa, int ai)
        => ai >= 1 && ai <= prawa.Length && prawa[ai - 1] == '1';

    public static string Ustal(string prawa, string biezacy, string docelowy)
    {
        prawa ??= "";
        // Unparsable level strings fall back to level 1.
        int ad = int.TryParse(docelowy, out var t) ? t : 1;
        int ab = int.TryParse(biezacy, out var b) ? b : 1;
        int? wcele = null;
        // wcele is the first allowed level from the target up to 99, or null.
        for (int ai = ad; ai <= 99; ai++) if (Dozwolony(prawa, ai)) { wcele = ai; break; }
        if (string.CompareOrdinal(biezacy, Poziom(ad)) <= 0)
        {
            // Example: prawa "0101", biezacy "01", docelowy "02" gives wcele 2 and returns "02".
            if (wcele is not null) ab = wcele.Value;
        }
        else
        {
            // This result survives only when wcele is null, leaving the highest allowed level at
            // or below the target: prawa "0100", biezacy "05", docelowy "03" returns "02".
            for (int ai = ad; ai >= 0; ai--) if (Dozwolony(prawa, ai)) { ab = ai; break; }
            if (wcele is not null) ab = wcele.Value;
        }
        // With wcele null, ab can stay a level that is not allowed: with empty prawa the parsed
        // current level comes back re-padded.
        if (!Dozwolony(prawa, ab) && wcele is not null) ab = wcele.Value;
        return Poziom(ab);
    }
}

public sealed record PozycjaBonu(
    long Id, string Indeks, string Nazwa, decimal Ilosc, decimal Cena,
    string Magazyn, int Kolejnosc, string Opis, bool Korekta);
