/*
 * Immutable event-argument types for a schedule control. Each copies its primary-constructor
 * parameters into get-only properties, so handlers cannot reassign them.
 */
using System;
using weldaZa.Core;
using weldaZa.Core.Model;

namespace weldaZa.Kontrolki;

public sealed class ZaznaczenieEventArgs(Pokoj pokoj, DateTime od, int doby) : EventArgs
{
    public Pokoj Pokoj { get; } = pokoj;
    public DateTime Od { get; } = od;
    /// <summary>
    /// The constructor does not check Doby for zero or negative values.
    /// </summary>
    public int Doby { get; } = doby;
}

public sealed class PozycjaEventArgs(PozycjaGrafiku pozycja) : EventArgs
{
    public PozycjaGrafiku Pozycja { get; } = pozycja;
}

public sealed class PlanEventArgs(DateTime od, int doby, int wolnePokoje, string podsumowanie) : EventArgs
{
    public DateTime Od { get; } = od;
    public int Doby { get; } = doby;
    public int WolnePokoje { get; } = wolnePokoje;
    public string Podsumowanie { get; } = podsumowanie;
}

/// <summary>
/// Holds the untouched original entry next to the proposed room, date and day count, so a handler
/// can compare both.
/// </summary>
public sealed class ZmianaTerminuEventArgs(PozycjaGrafiku pozycja, Pokoj nowyPokoj, DateTime nowaData, int noweDni)
    : EventArgs
{
    public PozycjaGrafiku Pozycja { get; } = pozycja;
    public Pokoj NowyPokoj { get; } = nowyPokoj;
    public DateTime NowaData { get; } = nowaData;
    public int NoweDni { get; } = noweDni;
}

public sealed class DzienEventArgs(DateTime dzien) : EventArgs
{
    public DateTime Dzien { get; } = dzien;
}

public sealed class PokojEventArgs(Pokoj pokoj, DateTime? dzien) : EventArgs
{
    public Pokoj Pokoj { get; } = pokoj;
    /// <summary>
    /// Dzien is nullable, so handlers must check HasValue before use.
    /// </summary>
    public DateTime? Dzien { get; } = dzien;
}
