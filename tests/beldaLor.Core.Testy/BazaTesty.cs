using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Baza założona ze skryptu instalacji: struktura zgodna ze wzorcem, naprawa struktury, logowanie, dane startowe.</summary>
public sealed class BazaTesty
{
    [Fact]
    public void NowaBaza_ZgodnaZeWzorcemStruktury()
    {
        using var b = BazaTestowa.Nowa("str");
        // Wzorzec to ten sam skrypt wbudowany w beldaLor.Core – 37 tabel, z których korzysta program.
        Assert.Equal(37, AktualizacjaBazy.Wzorzec.Count);
        Assert.Empty(new AktualizacjaBazy(b.Baza).Sprawdz());
    }

    [Fact]
    public void Sprawdz_BrakTabeliIKolumny_WykonajDopisuje()
    {
        using var b = BazaTestowa.Nowa("akt");
        b.Baza.Wykonaj("DROP TABLE zmianygrup");
        b.Baza.Wykonaj("ALTER TABLE slowodb DROP COLUMN karta");
        var a = new AktualizacjaBazy(b.Baza);

        var zmiany = a.Sprawdz();
        Assert.Contains(zmiany, z => z.Rodzaj == RodzajZmiany.Tabela && z.Tabela == "zmianygrup");
        Assert.Contains(zmiany, z => z.Rodzaj == RodzajZmiany.Kolumna && z.Tabela == "slowodb" && z.Nazwa == "karta");

        var wynik = a.Wykonaj();
        Assert.True(wynik.Ok, string.Join("\n", wynik.Bledy));
        Assert.Empty(a.Sprawdz());
        // dopisana kolumna ma swoją wartość domyślną w istniejącym wierszu (Detalista)
        Assert.Equal("", b.Baza.Skalar("SELECT karta FROM slowodb WHERE kod=1"));
    }

    [Fact]
    public void Zaloguj_Administrator1234_ZleHasloOdrzucone()
    {
        using var b = BazaTestowa.Nowa("log");
        var p = new PracownicyRepo(b.Baza);

        var admin = p.Zaloguj("1234", out int ile);
        Assert.Equal(1, ile);
        Assert.NotNull(admin);
        Assert.True(admin!.Administrator);

        Assert.Null(p.Zaloguj("4321", out ile));
        Assert.Equal(0, ile);
    }

    [Fact]
    public void Kontekst_NaNowejBazie_DaneStartowe()
    {
        using var b = BazaTestowa.Nowa("ktx");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());

        // paragon fiskalny, faktura zbiorcza (dokładnie jedna) i rodzaje zakupu filii 0
        var paragon = k.Rozliczenie.Paragon();
        Assert.Equal("PA", paragon.Symbol);
        Assert.True(paragon.Fiskal > 0);
        Assert.True(k.Faktury.RodzajFakturyZbiorczej("0") > 0);
        Assert.NotNull(k.Faktury.RodzajZaliczki("0", korekta: false));
        Assert.NotNull(k.Faktury.RodzajZaliczki("0", korekta: true));
        Assert.Contains(k.Zakupy.RodzajeDokumentow("0").Rows.Cast<System.Data.DataRow>(), r => r.Str("symbol") == "PZ");

        // stawki VAT z parametru 111111, każda stawka z przypisaną stawką drukarki (111112)
        Assert.Equal(23m, k.Parametry.StawkiVat().Stawka("A"));
        var fiskalna = k.KonfiguracjaFiskalna();
        foreach (var s in new[] { "A", "B", "C", "D", "0", "Z" }) Assert.Equal(1, fiskalna.StawkaVt(s).Length);

        // bon kuchni na stanowisku 1 i jego licznik w magazynie
        Assert.Contains(k.Parametry.DrukarkiBonow(1), d => d.ObslugujeMagazyn("K"));
        Assert.Equal(1, k.Sala.NastepnyNumerBonu(k.Parametry.PelnaNazwaMagazynu("K")));

        // ekran stolików 01 i ekran potraw z ceną z karty
        Assert.Equal(4, k.Sala.Klawisze(TrybEkranu.Stoliki, "01").Count(x => x.Typ == "S"));
        Assert.Contains(k.Sala.Klawisze(TrybEkranu.Potrawy, "01"), x => x.Typ == "P" && x.Cena > 0);
    }
}
