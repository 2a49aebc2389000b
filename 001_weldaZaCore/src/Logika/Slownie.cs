/*
 * Spells numbers and money amounts out in Polish words. Liczba cuts a number into three-digit
 * groups, starting from the lowest. It names each group from the word tables and adds the group's
 * name in the grammatical form that Odmiana picks. Kwota rounds the amount to grosze, spells the
 * złoty part with Liczba, and adds the grosze as an "NN/100" fraction.
 */
using System;

namespace weldaZa.Core.Logika;

/// <summary>
/// Zamienia kwotę na polski zapis słowny – do wydruków/paragonów/faktur. Polskie odmiany
/// liczebnika w mianowniku: 1 – tysiąc, 2 – tysiące, 5 – tysięcy. Kwoty się zaokrąglają do groszy.
/// </summary>
public static class Slownie
{
    private static readonly string[] Jednosci =
        { "", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć" };
    private static readonly string[] Nascie =
        { "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście", "piętnaście",
          "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście" };
    private static readonly string[] Dziesiatki =
        { "", "", "dwadzieścia", "trzydzieści", "czterdzieści", "pięćdziesiąt", "sześćdziesiąt",
          "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt" };
    private static readonly string[] Setki =
        { "", "sto", "dwieście", "trzysta", "czterysta", "pięćset", "sześćset", "siedemset",
          "osiemset", "dziewięćset" };

    // Rząd jedności bez nazwy, dalej tysiące, miliony, miliardy:
    // [0] dla 1, [1] dla 2-4/22-24…, [2] dla reszty
    private static readonly string[][] Rzedy =
    {
        new[] { "", "", "" },
        new[] { "tysiąc", "tysiące", "tysięcy" },
        new[] { "milion", "miliony", "milionów" },
        new[] { "miliard", "miliardy", "miliardów" },
    };

    /// <summary>
    /// The second pattern binds as "n % 100 is (&lt; 12 or &gt; 14)". So 22 and 3 take the second
    /// form, while 12, 21 and 5 take the third. Only exactly 1 takes the first.
    /// </summary>
    public static string Odmiana(long n, string[] formy) =>
        n == 1 ? formy[0] :
        n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? formy[1] : formy[2];

    public static string Liczba(long n)
    {
        if (n == 0) return "zero";
        if (n < 0) return "minus " + Liczba(-n);
        var czesci = new System.Collections.Generic.List<string>();
        // Each pass takes the lowest three digits and then divides by 1000. Groups of zero add no
        // words, so 2000005 gives "dwa miliony pięć".
        for (var rz = 0; n > 0 && rz < Rzedy.Length; rz++, n /= 1000)
        {
            var trzy = (int)(n % 1000);
            if (trzy == 0) continue;
            var slowa = new System.Collections.Generic.List<string>();
            // A lone 1 in a higher group is written as just the group name, so 1000 is "tysiąc",
            // not "jeden tysiąc".
            if (!(rz > 0 && trzy == 1))
            {
                if (trzy / 100 > 0) slowa.Add(Setki[trzy / 100]);
                var reszta = trzy % 100;
                // Values from 10 to 19 have their own words in Nascie instead of a tens word plus
                // a units word.
                if (reszta is >= 10 and < 20) slowa.Add(Nascie[reszta - 10]);
                else
                {
                    if (reszta / 10 > 0) slowa.Add(Dziesiatki[reszta / 10]);
                    if (reszta % 10 > 0) slowa.Add(Jednosci[reszta % 10]);
                }
            }
            if (rz > 0) slowa.Add(Odmiana(trzy, Rzedy[rz]));
            // Groups are found from the lowest upward, so each new one goes to the front.
            czesci.Insert(0, string.Join(" ", slowa));
        }
        return string.Join(" ", czesci);
    }

    /// <summary>Kwota na zapis: „jeden złoty 25/100".</summary>
    public static string Kwota(decimal kwota)
    {
        var ujemna = kwota < 0;
        // Rounding comes before the split, so gr stays within 0–99. For example, 12.345 rounds to
        // 12.34 (midpoint to even), which gives "dwanaście złotych 34/100".
        kwota = Math.Abs(Math.Round(kwota, 2));
        var zl = (long)Math.Truncate(kwota);
        var gr = (int)((kwota - zl) * 100m);
        var slownie = $"{Liczba(zl)} {Odmiana(zl, new[] { "złoty", "złote", "złotych" })} {gr:00}/100";
        return ujemna ? "minus " + slownie : slownie;
    }
}
