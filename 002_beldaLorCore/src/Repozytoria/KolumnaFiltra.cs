namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Kolumna wyboru z filtra: <c>Naglowek</c> – nagłówek kolumny, <c>Sql</c> – wyrażenie używane w SQL.
/// </summary>
public sealed record KolumnaFiltra(string Naglowek, string Sql);
