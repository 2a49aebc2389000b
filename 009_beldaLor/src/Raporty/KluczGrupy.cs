using System;
using System.Data;

namespace beldaLor.Raporty;

public sealed record KluczGrupy(string Nazwa, Func<DataRow, object?> Wartosc, Type Typ)
{
    /// <summary>Kolumna danych o znanej nazwie, dla list pogrupowanych (pracownik, kategoria…).</summary>
    public static KluczGrupy Kolumna(string nazwa, Type? typ = null) =>
        new(nazwa, r => r[nazwa] is string s ? s.Trim() : r[nazwa] is DBNull ? null : r[nazwa], typ ?? typeof(string));
    /// <summary>Data wycięta z kolumny daty-czasu (np. paragon o 08:30 i 09:15 → jedna grupa).</summary>
    public static KluczGrupy Dzien(string nazwa, string kolumna = "data") =>
        new(nazwa, r => r[kolumna] is DateTime d ? d.Date : null, typeof(DateTime));
}
