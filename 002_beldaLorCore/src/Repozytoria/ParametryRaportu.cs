/*
 * Holds the filter settings that WarunekSql.Dokumenty turns into a document WHERE clause. The
 * employee, payer and group bounds default to their widest range (0–9999, 0–999999 and "" to
 * "ZZZZ"). CaliPracownicy, CaliPlatnicy and CaleGrupy detect those defaults, so no range condition
 * is emitted for them.
 */
using System;
using System.Collections.Generic;

namespace beldaLor.Core.Repozytoria;

/// <summary>Parametry raportu wspólne dla wszystkich raportów</summary>
public sealed class ParametryRaportu
{
    public DateTime Od { get; set; }
    public DateTime Do { get; set; }
    /// <summary>TRUE = okres sprzedaży, FALSE = okres wystawienia</summary>
    public bool WgDatySprzedazy { get; set; }
    /// <summary>zaawansowany filtr; pusty = 1=1</summary>
    public string WarunekFiltra { get; set; } = "";
    public List<string> FormyPlatnosci { get; set; } = new();
    public List<long> RodzajeDokumentow { get; set; } = new();
    public long PracownikOd { get; set; }
    public long PracownikDo { get; set; } = 9999;
    public long PlatnikOd { get; set; }
    public long PlatnikDo { get; set; } = 999999;
    public string GrupaOd { get; set; } = "";
    public string GrupaDo { get; set; } = "ZZZZ";
    public string Magazyny { get; set; } = "";
    public string Filie { get; set; } = "";
    public string RodzajWydania { get; set; } = "";
    /// <summary>filtr dokumentów imprezowych</summary>
    public FiltrImprez Imprezy { get; set; }
    public bool UpustyProcentowe { get; set; }
    public bool ZmianyCen { get; set; }
    public bool TylkoNiezerowe { get; set; }
    public long NumerRaportu { get; set; }

    public bool CaliPracownicy => PracownikOd <= 0 && PracownikDo >= 9999;
    public bool CaliPlatnicy => PlatnikOd <= 0 && PlatnikDo >= 999999;
    /// <summary>
    /// An empty upper group bound also counts as unlimited. A lower-case "zzzz" matches too,
    /// because the comparison is made in upper case.
    /// </summary>
    public bool CaleGrupy => GrupaOd.Trim().Length == 0 && (GrupaDo.Trim().Length == 0 || GrupaDo.Trim().ToUpperInvariant() == "ZZZZ");

    /// <summary>
    /// MemberwiseClone copies shallowly, so the copy shares the FormyPlatnosci and
    /// RodzajeDokumentow lists with the original, and adding to one changes both.
    /// </summary>
    public ParametryRaportu Kopia() => (ParametryRaportu)MemberwiseClone();
}
