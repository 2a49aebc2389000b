/*
 * Holds the line and header records of a purchase receipt (PZ) and works out its totals by VAT
 * letter. SumyPZ.Licz groups lines by the letter that Litera picks for each line. It sums net, VAT
 * and gross for each group, then files the net under Zero, Zw, F or the per-letter dictionaries.
 * CzescPZ pairs one warehouse's lines with their totals.
 */
namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Pozycja dokumentu zakupu (PZ). Wartość pozycji to ilość razy cena, zaokrąglona do groszy.
/// </summary>
public sealed record PozycjaPZ
{
    public long Id { get; init; }
    public long IdSurowca { get; init; }
    public string Indeks { get; init; } = "";
    public string Nazwa { get; init; } = "";
    public decimal Ilosc { get; init; }
    public decimal Cena { get; init; }
    public string Magazyn { get; init; } = "";
    public string Vat { get; init; } = "";
    public decimal CenaGas { get; init; }
    public string Jm { get; init; } = "";

    /// <summary>
    /// Uses Math.Round's default midpoint rule (to even), whereas Licz rounds away from zero, so
    /// 0.125 gives 0.12 here but 0.13 there.
    /// </summary>
    public decimal Wartosc => Math.Round(Ilosc * Cena, 2);
}

/// <summary>
/// Podsumowanie pozycji PZ wg stawek VAT — agregacja po literze VAT pozycji.
/// </summary>
public sealed class SumyPZ
{
    public decimal Zero { get; set; }
    public decimal Zw { get; set; }
    public decimal F { get; set; }
    /// <summary>Netto per litera A/B/C/D/E.</summary>
    public Dictionary<char, decimal> Netto { get; } = new();
    public Dictionary<char, decimal> Vat { get; } = new();

    public const string LiteryVat = "ABCDE";

    /// <summary>
    /// Seeds every letter A–E with zero so lookups and sums work even for letters that have no
    /// lines.
    /// </summary>
    public SumyPZ()
    {
        foreach (var l in LiteryVat)
        {
            Netto[l] = 0m;
            Vat[l] = 0m;
        }
    }

    public decimal RazemNetto => Netto.Values.Sum() + Zero + Zw + F;
    public decimal RazemVat => Vat.Values.Sum();
    public decimal Kwota { get; set; }
    public decimal WarGas { get; set; }

    /// <summary>Dzieli pozycje wg liter VAT i liczy sumy netto, VAT i brutto.</summary>
    public static SumyPZ Licz(IEnumerable<PozycjaPZ> pozycje, Model.StawkiVat stawki)
    {
        var s = new SumyPZ();
        decimal kwota = 0m, kwotaGas = 0m;
        foreach (var g in pozycje.GroupBy(p => Litera(p.Vat)))
        {
            decimal netto = 0m, vat = 0m, brutto = 0m;
            foreach (var p in g)
            {
                // Net is summed unrounded and rounded once per group, while VAT and gross are
                // rounded per line, so a group's VAT can differ from its net times the rate.
                var w = p.Ilosc * p.Cena;
                netto += w;
                decimal stawka = stawki.Stawka(g.Key.ToString());
                vat += Math.Round(w * stawka / 100m, 2, MidpointRounding.AwayFromZero);
                brutto += Math.Round(w * (1m + stawka / 100m), 2, MidpointRounding.AwayFromZero);
                // Accumulates over all groups, not per letter, and is rounded only at the end.
                kwotaGas += p.Ilosc * p.CenaGas;
            }
            netto = Math.Round(netto, 2, MidpointRounding.AwayFromZero);
            switch (g.Key)
            {
                // Exempt and zero-rate groups add net to the payable amount; F and the lettered
                // groups add gross.
                case '0': s.Zero = netto; kwota += netto; break;
                case 'Z': s.Zw = netto; kwota += netto; break;
                // The F group's VAT is computed but not stored in Vat, so RazemVat leaves it out.
                case 'F': s.F = netto; kwota += brutto; break;
                default: s.Netto[g.Key] = netto; s.Vat[g.Key] = vat; kwota += brutto; break;
            }
        }
        s.Kwota = Math.Round(kwota, 2, MidpointRounding.AwayFromZero);
        s.WarGas = Math.Round(kwotaGas, 2, MidpointRounding.AwayFromZero);
        return s;
    }

    public static char Litera(string vat)
    {
        // A blank code becomes 'A'; otherwise the first non-space character is uppercased, e.g. "
        // b23" gives 'B'.
        char l = string.IsNullOrWhiteSpace(vat) ? 'A' : char.ToUpperInvariant(vat.Trim()[0]);
        // A letter not in StawkiVat.Litery falls back to 'A'.
        return Model.StawkiVat.Litery.Contains(l) ? l : 'A';
    }
}

/// <summary>Pozycja zgrupowana per magazyn.</summary>
public sealed record CzescPZ(string Magazyn, IReadOnlyList<PozycjaPZ> Pozycje, SumyPZ Sumy);

/// <summary>
/// Nagłówek dokumentu zakupu.
/// </summary>
public sealed record DanePZ
{
    public long IdZamowienia { get; init; }
    public long IdRodzaju { get; init; }
    public long KodKontrahenta { get; init; }
    /// <summary>
    /// Defaults are taken when the record is created: the receipt date carries the current time,
    /// the invoice date only today's date.
    /// </summary>
    public DateTime DataPrzyjecia { get; init; } = DateTime.Now;
    public DateTime DataFaktury { get; init; } = DateTime.Today;
    public string NrFaktury { get; init; } = "";
    public string Dekret { get; init; } = "";
    public decimal Zaplata { get; init; }
    public string FormaPlatnosci { get; init; } = "G";
    public string Filia { get; init; } = "0";
    public long Pracownik { get; init; }
}
