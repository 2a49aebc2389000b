/*
 * Carries one cash document as plain settable properties; Rodzaj starts as "G" and Gotowka is true
 * only while Rodzaj equals exactly "G", with no trimming or case folding.
 */
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>Jeden dokument kasowy.</summary>
public sealed class DokumentKasowy
{
    public long Id { get; set; }
    public long DokumentId { get; set; }
    public long Kod { get; set; }
    public DateTime Data { get; set; }
    public decimal Kwota { get; set; }
    /// <summary>„G” = gotówka.</summary>
    public string Rodzaj { get; set; } = "G";
    public bool Gotowka => Rodzaj == "G";
    public string Tresc { get; set; } = "";
    public string Nr { get; set; } = "";
    public long NrRaportu { get; set; }
    public long NrPozycji { get; set; }
}
