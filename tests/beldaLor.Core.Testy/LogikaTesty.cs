/*
 * Unit-tests rules that need no database: RegulyPotrawy.Ustal on a hand-built dictionary row, the
 * reservation state codes, and CP1250 text carried through latin1. Each Ustal case checks one kind
 * of result: an error in Blad, a missing piece of data in Wymaga (with defaults or choices), or a
 * complete position.
 */
using System.Data;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Reguła dodania potrawy, stany rezerwacji i kodowanie CP1250 w bazie latin1.</summary>
public class LogikaTesty
{
    /// <summary>
    /// Mimics one row of the dish dictionary. The name and index keep trailing spaces and the id is
    /// stored as text, so the asserts show Ustal trims the strings and parses Idt as 5.
    /// </summary>
    private static DataRow Potrawa(decimal cena, string magazyn = "K", int punkty = 0)
    {
        var t = new DataTable();
        foreach (var k in new[] { "id", "ind_typ", "nazw_mat", "magazyn", "nieakt" }) t.Columns.Add(k);
        t.Columns.Add("cena", typeof(decimal));
        t.Columns.Add("cena2", typeof(decimal));
        t.Columns.Add("punkty", typeof(int));
        return t.Rows.Add("5", "ZUP ", "Żurek ", magazyn, "N", cena, 0m, punkty);
    }

    /// <summary>
    /// The order belongs to guest 2, who holds punktyGoscia points. rabatPunktow is what the guest
    /// has already used in orders, and it is negative like the dish's own points.
    /// </summary>
    private static DecyzjaPotrawy Ustal(DataRow? p, ZadaniePotrawy z, int punktyGoscia = 0, decimal rabatPunktow = 0, string magazynStanowiska = "")
        => RegulyPotrawy.Ustal(p, z, new Zamowienie { Id = 1, KodGoscia = 2, Punkty = punktyGoscia }, new Pracownik { Id = 1 }, rabatPunktow, magazynStanowiska);

    [Fact]
    public void RegulyPotrawy_DopytujeOBrakujaceDane()
    {
        Assert.StartsWith("Nie ma potrawy", Ustal(null, new ZadaniePotrawy { Indeks = "X" }).Blad);
        // IloscPodana 0 is an explicitly entered quantity, and it is rejected outright.
        Assert.EndsWith("równa 0.", Ustal(Potrawa(10m), new ZadaniePotrawy { IloscPodana = 0 }).Blad);

        // potrawa ze słownika z ceną: gotowa pozycja
        var d = Ustal(Potrawa(12.5m), new ZadaniePotrawy { Ilosc = 2 });
        Assert.Equal((BrakDanychPotrawy.Brak, "ZUP", 5L, "Żurek", 2m, 12.5m, "K", ""), (d.Wymaga, d.Indeks, d.Idt, d.Nazwa, d.Ilosc, d.Cena, d.Magazyn, d.Opis));

        // bez ceny w słowniku: najpierw cena, potem opis
        Assert.Equal(BrakDanychPotrawy.Cena, Ustal(Potrawa(0m), new ZadaniePotrawy()).Wymaga);
        Assert.Equal(BrakDanychPotrawy.Opis, Ustal(Potrawa(0m), new ZadaniePotrawy { CenaPodana = 9m }).Wymaga);
        d = Ustal(Potrawa(0m), new ZadaniePotrawy { CenaPodana = 9m, OpisPodany = "pierogi " });
        Assert.Equal((BrakDanychPotrawy.Brak, 9m, "pierogi"), (d.Wymaga, d.Cena, d.Opis));

        // kilka punktów wydania: magazyn stanowiska albo wybór
        d = Ustal(Potrawa(10m, "KB"), new ZadaniePotrawy());
        // Magazyn KB splits into one warehouse per character, K and B. Both are offered for choice
        // unless the station's warehouse or MagazynPodany picks one.
        Assert.Equal((BrakDanychPotrawy.Magazyn, "K,B"), (d.Wymaga, string.Join(",", d.Magazyny)));
        Assert.Equal("B", Ustal(Potrawa(10m, "KB"), new ZadaniePotrawy(), magazynStanowiska: "B").Magazyn);
        Assert.Equal("K", Ustal(Potrawa(10m, "KB"), new ZadaniePotrawy { MagazynPodany = "K" }).Magazyn);

        // potrawa za 10 punktów: gość ma 35, w zamówieniach wykorzystał 10 – starczy na 2
        d = Ustal(Potrawa(10m, punkty: -10), new ZadaniePotrawy { Ilosc = 3 }, 35, -10);
        // Trace: 35 points minus the 10 already used leaves 25, which covers 2 dishes at 10 each.
        // The requested 3 therefore becomes a prompt with a default of 2.
        Assert.Equal((BrakDanychPotrawy.Ilosc, 2m), (d.Wymaga, d.IloscDomyslna));
        // An explicitly entered quantity over the points limit is an error, not a prompt.
        Assert.NotNull(Ustal(Potrawa(10m, punkty: -10), new ZadaniePotrawy { IloscPodana = 3 }, 35, -10).Blad);
        // With only 5 points the guest cannot afford even one dish.
        Assert.NotNull(Ustal(Potrawa(10m, punkty: -10), new ZadaniePotrawy(), 5).Blad);
    }

    [Fact]
    public void StanRezerwacji_NazwyIPoprawneStany()
    {
        Assert.Equal(["zarezerwowana", "przyszli", "nie przyszli", "odwołana"], new[] { "R", "P", "N", "O" }.Select(StanRezerwacji.Nazwa));
        Assert.All(new[] { "R", "P", "N", "O" }, s => Assert.True(StanRezerwacji.Poprawny(s)));
        // Codes are case sensitive and exactly one character long.
        Assert.All(new[] { "", "X", "r", "RP" }, s => Assert.False(StanRezerwacji.Poprawny(s)));
        // aktywne (zajmują stolik) są tylko R i P
        Assert.Equal([true, true, false, false], new[] { "R", "P", "N", "O" }.Select(s => new Rezerwacja { Stan = s }.Aktywna));
    }

    [Fact]
    public void Kodowanie_TekstPolskiPrzezLatin1IZPowrotem()
    {
        const string tekst = "Zażółć gęślą jaźń – ŻÓŁW „€”";
        string latin1 = Kodowanie.DoLatin1(tekst);
        // w bazie latin1 każdy znak to jeden bajt CP1250
        Assert.Equal(Kodowanie.Cp1250.GetBytes(tekst).Length, latin1.Length);
        Assert.Equal('\u00BF', latin1[2]);    // ż = 0xBF w CP1250
        // The round trip must also restore the dash, the Polish quotes and the euro sign.
        Assert.Equal(tekst, Kodowanie.ZLatin1(latin1));
        // Plain ASCII passes through unchanged.
        Assert.Equal("abc", Kodowanie.DoLatin1("abc"));
    }
}
