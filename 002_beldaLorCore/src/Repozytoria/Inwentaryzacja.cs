/*
 * Defines the physical stock count for goods. Each item compares the counted quantity, loose plus
 * what is held in dishes, against the book quantity. The result object keeps only items with a
 * nonzero difference and totals their value at both prices, rounded to two places.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySql.Data.MySqlClient;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Pozycja spisu z natury dla jednego towaru.
/// Spis = zliczony stan + spis z potraw, porównany ze stanem kartotekowym.
/// </summary>
public sealed record PozycjaInwentaryzacji
{
    public string Indeks { get; init; } = "";
    public string Nazwa { get; init; } = "";
    public string Jm { get; init; } = "";
    public string Vat { get; init; } = "";
    public decimal CenaZak { get; init; }
    public decimal CenaGas { get; init; }
    public decimal SpisSurowca { get; init; }
    public decimal SpisWPotrawach { get; init; }
    public decimal StanNatury => SpisSurowca + SpisWPotrawach;
    public decimal StanKartotekowy { get; init; }
    /// <summary>
    /// A positive difference means more was counted than the book shows. For example, 12 counted
    /// against 10 on book gives 2, and at CenaZak 3.50 that is worth 7.00.
    /// </summary>
    public decimal Roznica => StanNatury - StanKartotekowy;
    public decimal WartoscZak => Roznica * CenaZak;
    public decimal WartoscGas => Roznica * CenaGas;
}

public sealed class WynikInwentaryzacji
{
    public string Magazyn { get; init; } = "";
    public string Filia { get; init; } = "0";
    public DateTime NaDzien { get; init; }
    public bool Czesciowa { get; init; }
    public List<PozycjaInwentaryzacji> Wszystkie { get; init; } = new();
    /// <summary>
    /// In a partial count, items counted as zero are excluded even when their book stock is
    /// nonzero.
    /// </summary>
    public IEnumerable<PozycjaInwentaryzacji> Roznice =>
        Wszystkie.Where(p => p.Roznica != 0 && (!Czesciowa || p.StanNatury != 0));
    /// <summary>
    /// Rounding is applied once to the sum, not to each item.
    /// </summary>
    public decimal Razem => Math.Round(Roznice.Sum(p => p.WartoscZak), 2);
    public decimal RazemGas => Math.Round(Roznice.Sum(p => p.WartoscGas), 2);
    /// <summary>
    /// Sums only the items whose Vat maps through SumyPZ.Litera to v.
    /// </summary>
    public decimal WgVat(char v) => Math.Round(Roznice
        .Where(p => SumyPZ.Litera(p.Vat) == v).Sum(p => p.WartoscZak), 2);
}
