/*
 * Models one bill: its line items, totals, header data and the result of issuing it. Each item
 * derives its discounted unit price from the list price and percentage discount. Its value,
 * deposit and points come from that price and per-unit amounts scaled by quantity. The totals add
 * the deposit to the gross amount to give the amount due.
 */
namespace beldaLor.Core.Sala;

/// <summary>Pojedyncza pozycja rachunku.</summary>
public sealed class PozycjaRachunku
{
    public long Id { get; init; }
    public string Indeks { get; init; } = "";
    public string Nazwa { get; init; } = "";
    public decimal Ilosc { get; init; }
    public decimal CenaCennikowa { get; init; }
    /// <summary>
    /// Upust is a percentage, so the 1 - Upust/100 factor scales the list price. For example, 12.35
    /// at 10% gives 11.115, which rounds away from zero to 11.12.
    /// </summary>
    public decimal Upust { get; init; }
    public decimal CenaGastronomiczna { get; init; }
    public long Idt { get; init; }
    public string Vat { get; init; } = "";
    public int PunktyNaSztuke { get; init; }
    public decimal KaucjaNaSztuke { get; init; }
    public string Magazyn { get; init; } = "";
    public bool WSlowniku { get; init; } = true;

    /// <summary>Cena jednostkowa po upuście.</summary>
    public decimal Cena => Math.Round(CenaCennikowa * (1m - Upust / 100m), 2, MidpointRounding.AwayFromZero);
    /// <summary>Wartość pozycji (ilość * cena).</summary>
    public decimal Wartosc => Ilosc * Cena;
    public decimal Kaucja => Ilosc * KaucjaNaSztuke;
    /// <summary>
    /// Math.Round on a decimal rounds halves to even, so 3 points times 1.5 gives 4. A result
    /// outside the int range throws on the cast.
    /// </summary>
    public int Punkty => (int)Math.Round(PunktyNaSztuke * Ilosc);
}

/// <summary>Sumy rachunku.</summary>
public sealed class SumyRachunku
{
    public decimal Brutto { get; init; }
    public decimal Kaucja { get; init; }
    public decimal WartoscGastronomiczna { get; init; }
    public int Punkty { get; init; }
    public decimal Netto { get; init; }
    public decimal Vat { get; init; }
    /// <summary>
    /// The VAT breakdown is keyed by a single character, not by the string Vat used on items.
    /// </summary>
    public IReadOnlyDictionary<char, decimal> WgVat { get; init; } = new Dictionary<char, decimal>();

    /// <summary>
    /// The deposit is kept out of Brutto and added only here.
    /// </summary>
    public decimal DoZaplaty => Brutto + Kaucja;
}

/// <summary>Dane rachunku.</summary>
public sealed class DaneRachunku
{
    /// <summary>Id zamówienia.</summary>
    public long IdZamowienia { get; init; }
    /// <summary>
    /// The null! default leaves Rodzaj null unless an initializer sets it.
    /// </summary>
    public RodzajSprzedazy Rodzaj { get; init; } = null!;
    public string FormaPlatnosci { get; init; } = "G";
    /// <summary>
    /// DateTime.Now is read when each instance is constructed.
    /// </summary>
    public DateTime DataSprzedazy { get; init; } = DateTime.Now;
    public DateTime Termin { get; init; } = DateTime.Now;
    public string Dopisy { get; init; } = "";
    public long Pracownik { get; init; }
    public int Stanowisko { get; init; }
    public long KodGoscia { get; init; } = 1;
    public string NumerOryginalu { get; init; } = "";
    public DateTime DataOryginalu { get; init; } = DateTime.Today;
    public int Osob { get; init; }
    public string Filia { get; init; } = "0";
    public string FiliaNumeru { get; init; } = "0";
    public string Rola { get; init; } = "S";
    public bool DokumentKasowy { get; init; } = true;
    public decimal? Zaplata { get; init; }
    public IReadOnlyDictionary<string, string>? PodmianaMagazynow { get; init; }
}

/// <summary>Wynik rachunku.</summary>
public sealed record WynikRachunku(long IdDokumentu, string Numer, SumyRachunku Sumy, decimal Zaplata);
