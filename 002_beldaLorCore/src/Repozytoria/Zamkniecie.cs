/*
 * Records for closing a warehouse: a per-item stock snapshot with prices and VAT, and the result
 * with the balance id and counts of items, removed documents and removed positions.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace beldaLor.Core.Repozytoria;

public sealed record StanZamkniecia(
    string Indeks, string Nazwa, string Magazyn,
    decimal Stan, decimal CenaZak, decimal CenaGas, string Vat);

/// <summary>
/// Wynik zamknięcia jednego magazynu.
/// </summary>
public sealed record WynikZamkniecia(
    long IdBilansu,
    int Pozycji,
    int UsunieteDokumenty,
    int UsunietePozycje,
    IReadOnlyList<string> Kopie);
