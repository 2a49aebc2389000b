using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Sala;

/// <summary>Potrawa, którą kelner dodaje do zamówienia, z danymi podanymi po dopytaniu (null = jeszcze nie podano).</summary>
public sealed class ZadaniePotrawy
{
    public string Indeks { get; set; } = "";
    public long Idt { get; set; }
    public string NazwaKlawisza { get; set; } = "";
    public decimal Ilosc { get; set; } = 1;
    public int Kolejnosc { get; set; }
    public decimal? CenaPodana { get; set; }
    public decimal? IloscPodana { get; set; }
    public string? MagazynPodany { get; set; }
    public string? OpisPodany { get; set; }
}

/// <summary>Wynik reguły: błąd, brakująca dana do dopytania albo gotowa pozycja zamówienia.</summary>
public sealed class DecyzjaPotrawy
{
    public string? Blad { get; init; }
    public BrakDanychPotrawy Wymaga { get; init; }
    public decimal IloscDomyslna { get; init; }
    public IReadOnlyList<string> Magazyny { get; init; } = Array.Empty<string>();
    public string? Informacja { get; init; }
    public string Indeks { get; init; } = "";
    public long Idt { get; init; }
    public string Nazwa { get; init; } = "";
    public decimal Ilosc { get; init; }
    public decimal Cena { get; init; }
    public string Magazyn { get; init; } = "";
    public string Opis { get; init; } = "";
}

/// <summary>Reguła dodania potrawy do zamówienia – ta sama na ekranie sali i w serwerze telefonów.</summary>
public static class RegulyPotrawy
{
    /// <summary>
    /// Ustala pozycję z wiersza słownika <c>slpotraw</c>. Potrawa z ceną 0 w słowniku wymaga ceny, a potem opisu;
    /// potrawa za punkty (punkty &lt; 0) wymaga ilości, gdy punktów gościa (<see cref="Zamowienie.Punkty"/> pomniejszonych
    /// o <paramref name="rabatPunktow"/>, już wykorzystane w zamówieniach) nie starcza; kilka punktów wydania w
    /// <c>slpotraw.magazyn</c> bez magazynu stanowiska wśród nich wymaga wyboru magazynu.
    /// </summary>
    public static DecyzjaPotrawy Ustal(DataRow? potrawa, ZadaniePotrawy z, Zamowienie zam, Pracownik prac,
        decimal rabatPunktow, string magazynDomyslny)
    {
        if (potrawa == null) return new DecyzjaPotrawy { Blad = $"Nie ma potrawy „{z.Indeks}” w słowniku potraw." };
        string nazwa = potrawa.Str("nazw_mat").Trim();
        if (nazwa.Length == 0) nazwa = z.NazwaKlawisza.Trim();
        if (potrawa.Str("nieakt").Trim().ToUpperInvariant() == "T")
            return new DecyzjaPotrawy { Blad = $"Sprzedaż potrawy „{nazwa}” jest zablokowana." };

        decimal ilosc = z.IloscPodana ?? z.Ilosc;
        if (ilosc == 0) return new DecyzjaPotrawy { Blad = "Ilość jest równa 0." };

        decimal cena = z.CenaPodana ?? (prac.SprzedazPoCenie2 ? potrawa.Dec("cena2") : potrawa.Dec("cena"));
        if (z.CenaPodana == null && cena == 0) return new DecyzjaPotrawy { Wymaga = BrakDanychPotrawy.Cena };

        // potrawa za punkty: ilość ograniczona punktami, które gościowi zostały
        string? informacja = null;
        int punkty = potrawa.Int("punkty");
        if (punkty < 0)
        {
            decimal zostalo = zam.Punkty + rabatPunktow;
            decimal mozna = Math.Floor(zostalo / -punkty);
            if (mozna < 1) return new DecyzjaPotrawy { Blad = $"Gość ma za mało punktów na „{nazwa}” (ma {zostalo:0}, potrzeba {-punkty})." };
            if (ilosc > mozna)
            {
                if (z.IloscPodana != null) return new DecyzjaPotrawy { Blad = $"Gość ma punktów najwyżej na {mozna:0} szt. „{nazwa}”." };
                return new DecyzjaPotrawy { Wymaga = BrakDanychPotrawy.Ilosc, IloscDomyslna = mozna };
            }
            informacja = $"Wykorzystano punktów: {-punkty * ilosc:0}, zostaje {zostalo + punkty * ilosc:0}.";
        }

        string magazyn;
        var punktyWydania = potrawa.Str("magazyn").Trim().Where(c => !char.IsWhiteSpace(c)).Select(c => c.ToString()).Distinct().ToList();
        if (z.MagazynPodany != null) magazyn = z.MagazynPodany;
        else if (punktyWydania.Count == 0) magazyn = magazynDomyslny.Trim();
        else if (punktyWydania.Count == 1) magazyn = punktyWydania[0];
        else if (magazynDomyslny.Trim().Length > 0 && punktyWydania.Contains(magazynDomyslny.Trim()[..1])) magazyn = magazynDomyslny.Trim()[..1];
        else return new DecyzjaPotrawy { Wymaga = BrakDanychPotrawy.Magazyn, Magazyny = punktyWydania };

        // potrawa bez ceny w słowniku (np. „danie dnia”) – kelner opisuje, co podał
        if (z.CenaPodana != null && potrawa.Dec(prac.SprzedazPoCenie2 ? "cena2" : "cena") == 0 && z.OpisPodany == null)
            return new DecyzjaPotrawy { Wymaga = BrakDanychPotrawy.Opis };

        return new DecyzjaPotrawy
        {
            Indeks = potrawa.Str("ind_typ").Trim(), Idt = potrawa.Long("id"), Nazwa = nazwa,
            Ilosc = ilosc, Cena = cena, Magazyn = magazyn, Opis = (z.OpisPodany ?? "").Trim(), Informacja = informacja
        };
    }
}
