/*
 * Builds a parameterised WHERE clause from condition fragments, which Sql joins with AND or
 * returns as "1=1" when there are none. Param stores each value in Parametry under a generated
 * name. Dokumenty chains the document filters from ParametryRaportu in a fixed order, with the
 * advanced filter first. Each step adds nothing when its input means everything or when the
 * "dokument" column it needs is absent. Fragments refer to the aliases d and o, so the caller's
 * query must define them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using beldaLor.Core.Dane;

namespace beldaLor.Core.Repozytoria;

/// <summary>Generator warunków WHERE z parametrami</summary>
public sealed class WarunekSql
{
    public Dictionary<string, object?> Parametry { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _czesci = new();
    /// <summary>
    /// The counter is shared by all Param calls on one instance, so generated names (p0, p1, p2…)
    /// stay unique across every filter.
    /// </summary>
    private int _licznik;

    public WarunekSql Dodaj(string warunek)
    {
        if (!string.IsNullOrWhiteSpace(warunek)) _czesci.Add(warunek);
        return this;
    }

    /// <summary>Dodaje parametr i zwraca jego nazwę w SQL</summary>
    public string Param(object? wartosc, string prefiks = "p")
    {
        string nazwa = prefiks + (_licznik++);
        Parametry[nazwa] = wartosc;
        return "@" + nazwa;
    }

    public WarunekSql W<T>(string kolumna, IEnumerable<T> wartosci)
    {
        var lista = wartosci.ToList();
        if (lista.Count == 0) return this;
        // Each value becomes its own parameter, and an empty list adds no condition. For example,
        // "A" and "B" on d.filia give "d.filia IN (@p0,@p1)" when the counter starts at 0.
        _czesci.Add($"{kolumna} IN ({string.Join(",", lista.Select(v => Param(v)))})");
        return this;
    }

    public string Sql => _czesci.Count == 0 ? "1=1" : string.Join(" AND ", _czesci);
    public override string ToString() => Sql;

    /// <summary>Dodaje zaawansowany warunek na początek WHERE ("1=1" = brak zaawansowanego filtra)</summary>
    public WarunekSql Filtr(string warunek)
    {
        // The advanced filter is wrapped in parentheses and placed first, so an OR inside it
        // cannot swallow the AND conditions added later.
        if (!string.IsNullOrWhiteSpace(warunek) && warunek.Trim() != "1=1") _czesci.Insert(0, "(" + warunek + ")");
        return this;
    }

    /// <summary>Filtr magazynów: każdy znak to jeden magazyn</summary>
    public WarunekSql Magazyny(string magazyny, string kolumna = "o.magazyn") =>
        WZnakach(magazyny, kolumna);

    public WarunekSql Grupa(ParametryRaportu p, string kolumna)
    {
        // An empty upper bound becomes "ZZZZ", matching how CaleGrupy treats it.
        if (!p.CaleGrupy) Dodaj($"{kolumna} BETWEEN {Param(p.GrupaOd.Trim())} AND {Param(p.GrupaDo.Trim().Length == 0 ? "ZZZZ" : p.GrupaDo.Trim())}");
        return this;
    }

    /// <summary>Standardowy zestaw filtrów dokumentów</summary>
    public static WarunekSql Dokumenty(Baza baza, ParametryRaportu p, bool okres = true, bool formy = true,
        bool rodzaje = true, bool pracownik = true, bool platnik = true)
    {
        return new WarunekSql()
            .Filtr(p.WarunekFiltra)
            .ZOkresem(baza, p, okres)
            .ZFiliami(baza, p.Filie)
            .ZFormamiPlatnosci(p, formy)
            .ZRodzajamiDokumentow(p, rodzaje)
            .ZPracownikami(p, pracownik)
            .ZPlatnikami(p, platnik)
            .ZRodzajemWydania(baza, p.RodzajWydania)
            .ZImprezami(baza, p.Imprezy);
    }

    private WarunekSql ZOkresem(Baza baza, ParametryRaportu p, bool okres)
    {
        if (!okres) return this;
        // The sale-date branch compares dates only and drops the time, while the issue-date branch
        // keeps full timestamps. Without a datasp column the issue date is used even when sale
        // date was asked for.
        if (p.WgDatySprzedazy && baza.MaKolumne("dokument", "datasp"))
            return Dodaj("d.datasp BETWEEN " + Param(p.Od.Date) + " AND " + Param(p.Do.Date));
        return Dodaj("d.data BETWEEN " + Param(p.Od) + " AND " + Param(p.Do));
    }

    private WarunekSql ZFiliami(Baza baza, string filie)
    {
        if (!baza.MaKolumne("dokument", "filia") || filie.Trim().Length == 0) return this;
        // Each character of the branch string is one branch code, and repeated codes are removed.
        var lista = filie.Trim().Select(c => c.ToString()).Distinct().ToList();
        return W("d.filia", lista);
    }

    private WarunekSql ZFormamiPlatnosci(ParametryRaportu p, bool aktywny)
    {
        return aktywny ? W("d.spzaplaty", p.FormyPlatnosci) : this;
    }

    private WarunekSql ZRodzajamiDokumentow(ParametryRaportu p, bool aktywny)
    {
        return aktywny ? W("d.typ", p.RodzajeDokumentow) : this;
    }

    private WarunekSql ZPracownikami(ParametryRaportu p, bool aktywny)
    {
        return aktywny && !p.CaliPracownicy ? Dodaj("d.prac BETWEEN " + Param(p.PracownikOd) + " AND " + Param(p.PracownikDo)) : this;
    }

    private WarunekSql ZPlatnikami(ParametryRaportu p, bool aktywny)
    {
        return aktywny && !p.CaliPlatnicy ? Dodaj("d.kod BETWEEN " + Param(p.PlatnikOd) + " AND " + Param(p.PlatnikDo)) : this;
    }

    private WarunekSql ZRodzajemWydania(Baza baza, string rodzaj)
    {
        if (rodzaj.Trim().Length == 0 || !baza.MaKolumne("dokument", "rola")) return this;
        // Codes are uppercased here and on the column, so the match ignores letter case.
        var lista = rodzaj.Trim().ToUpperInvariant().Select(c => c.ToString())
            .Distinct().ToList();
        return W("UPPER(d.rola)", lista);
    }

    private WarunekSql ZImprezami(Baza baza, FiltrImprez filtr)
    {
        if (filtr == FiltrImprez.Wszystkie || !baza.MaKolumne("dokument", "impreza")) return this;
        // Any filter value other than TylkoImprezy (and Wszystkie, handled above) selects
        // documents with impreza=0.
        return Dodaj(filtr == FiltrImprez.TylkoImprezy ? "d.impreza=1" : "d.impreza=0");
    }

    private WarunekSql WZnakach(string wartosci, string kolumna)
    {
        string znaki = wartosci.Trim();
        // Magazyny relies on this: each warehouse is one character, so "12" gives o.magazyn IN
        // (@p0,@p1).
        if (znaki.Length > 0) W(kolumna, znaki.Select(c => c.ToString()).Distinct());
        return this;
    }
}
