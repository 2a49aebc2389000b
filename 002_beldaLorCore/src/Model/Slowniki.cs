/*
 * Defines dictionary records that display as "symbol - name", and a VAT rate table keyed by
 * letter. `StawkiVat` maps a letter to a percentage and derives net and VAT amounts from a gross
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beldaLor.Core.Model;

// --- słowniki ---
public sealed record FormaPlatnosci(string Symbol, string Nazwa)
{
    public override string ToString() => $"{Symbol} - {Nazwa}";
}

public sealed record Magazyn(string Symbol, string Nazwa)
{
    public override string ToString() => $"{Symbol} - {Nazwa}";
}

public sealed record RodzajDokumentu(long Id, string Symbol, string Nazwa, bool Fiskalny, bool Zakup)
{
    public override string ToString() => $"{Symbol} - {Nazwa}";
}

public sealed class StawkiVat
{
    /// <summary>
    /// These are the only letters that `Stawka` accepts; any other letter is treated as 'A'.
    /// </summary>
    public const string Litery = "ABCDEFZ0";

    private readonly Dictionary<char, decimal> _stawki;

    public StawkiVat(Dictionary<char, decimal> stawki) => _stawki = stawki;

    public static StawkiVat Domyslne() => new(new Dictionary<char, decimal>
    {
        ['A'] = 22, ['B'] = 7, ['C'] = 0, ['D'] = 0, ['E'] = 0, ['F'] = 0, ['Z'] = 0, ['0'] = 0
    });

    public decimal Stawka(string litera)
    {
        // Only the first non-blank character is used, upper-cased; a blank letter means 'A'. A
        // valid letter that is missing from the supplied dictionary yields rate 0.
        var l = string.IsNullOrWhiteSpace(litera) ? 'A' : char.ToUpperInvariant(litera.Trim()[0]);
        if (!Litery.Contains(l)) l = 'A';
        return _stawki.TryGetValue(l, out var s) ? s : 0;
    }

    // Netto z brutto przy stawce danej litery.
    public decimal Netto(decimal brutto, string litera)
        => Math.Round(brutto / (100 + Stawka(litera)) * 100, 2);

    /// <summary>
    /// VAT is gross minus the unrounded net, then rounded. For gross 10 at rate A (22), the net is
    /// 8.19672…, so VAT is 1.80 and `Netto` returns 8.20.
    /// </summary>
    public decimal Vat(decimal brutto, string litera)
        => Math.Round(brutto - brutto / (100 + Stawka(litera)) * 100, 2);

    /// <summary>
    /// 'Z' gets its own label. Other letters print without trailing zeros, for example "A 22%" with
    /// the default rates.
    /// </summary>
    public string Opis(char litera) => litera == 'Z' ? "Z zw." : $"{litera} {Stawka(litera.ToString()):0.##}%";
}
