using System.Data;
using System.IO;
using weldaZa.Core.Dane;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Logika;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>Baza założona ze skryptu instalacji: struktura, dane startowe, kontrola struktury, logowanie.</summary>
public sealed class BazaTesty : IClassFixture<BazaTestowa>
{
    private readonly BazaTestowa _b;
    private readonly Kontekst _k;

    public BazaTesty(BazaTestowa b)
    {
        _b = b;
        _k = new Kontekst(b.Baza);
    }

    [Fact]
    public void Utworz_ZeSkryptu_ZakladaTabeleWzorcaIDaneStartowe()
    {
        var tabele = _b.Baza.Zapytanie("SHOW TABLES").Rows.Cast<DataRow>().Select(r => r[0].ToString()).OrderBy(t => t);
        Assert.Equal(AktualizacjaBazy.Wzorzec.Select(t => t.Nazwa).OrderBy(t => t), tabele);
        Assert.Equal(22, AktualizacjaBazy.Wzorzec.Count);

        // usługa POKÓJ zapisana w CP1250 (Ó = 0xD3) odnajduje się przez przekodowanie
        Assert.NotNull(_k.Rachunki.Repo.Usluga("POKÓJ"));
        Assert.NotNull(_k.Goscie.Pobierz(1));
        var rodzaje = _k.Rachunki.Repo.RodzajeDokumentow();
        Assert.Contains(rodzaje, r => r.Symbol == "PA" && Fiskalizacja.Decyzja(r.Fiskal).drukuj);
        Assert.Contains(rodzaje, r => r.Symbol == "FV");
        Assert.Contains(rodzaje, r => r.Korekta);
        Assert.NotNull(_k.Dokumenty.RodzajFakturyZbiorczej());
        Assert.Equal(["C", "G", "K", "P"], _k.Parametry.FormyPlatnosci().Keys.OrderBy(x => x));
        Assert.Equal(1, _k.Kasa.NumerRaportu());

        // stawki programu (111111) i ich litery w drukarce (111112) pasują do typowej drukarki:
        // A 23%, B 8%, C 5%, D 0%, E zwolniona, F i G nieustawione
        var drukarka = new[] { 23m, 8m, 5m, 0m, 100m, 101m, 101m }.Select((p, i) => new StawkaDrukarki(i, p)).ToList();
        string[] stawki = ["A", "B", "C", "D", "E", "F", "0", "Z"];
        var mapa = _k.Fiskalna.MapaStawek(drukarka, stawki);
        Assert.Equal([0, 1, 2, 3, 3, 3, 3, 4], stawki.Select(s => mapa[s]));
    }

    [Fact]
    public void Sprawdz_SwiezaBaza_BezIstotnychZmian()
    {
        var zmiany = new AktualizacjaBazy(_b.Baza).Sprawdz();
        Assert.False(zmiany.Istotne(), string.Join("; ", zmiany));
    }

    [Fact]
    public void Zaloguj_AdminZHaslem1234_PelneUprawnienia_ZlyHasloOdrzucone()
    {
        var u = _k.Uzytkownicy.Zaloguj("admin", "1234");
        Assert.NotNull(u);
        Assert.Equal(1, u.Id);
        Assert.True(u.MozeEdytowac);
        Assert.True(u.MozeModyfikowacRozliczone);
        Assert.False(u.BlokadaZakonczonychRozliczonych);
        Assert.Null(_k.Uzytkownicy.Zaloguj("admin", "4321"));
    }

    [Fact]
    public void Utworz_IstniejacaBaza_WyjatekIBazaNietknieta()
    {
        var skrypt = InstalacjaBazy.ZnajdzSkrypt()!;
        Assert.Throws<InvalidOperationException>(() => InstalacjaBazy.Utworz(_b.Ustawienia, _b.Nazwa, skrypt));
        Assert.NotNull(_k.Uzytkownicy.Zaloguj("admin", "1234"));
    }
}

/// <summary>Bazy uszkodzone lub nieudane – każda we własnej bazie.</summary>
public sealed class BazaNaprawaTesty
{
    [Fact]
    public void Wykonaj_BrakTabeliKolumnyIZlaDataSp_UzupelniaIPoprawia()
    {
        using var b = new BazaTestowa();
        b.Baza.Wykonaj("DROP TABLE rezgrup");
        b.Baza.Wykonaj("ALTER TABLE rezerwacje DROP COLUMN gwarantowana");
        b.Baza.Wykonaj("ALTER TABLE dokument MODIFY COLUMN datasp DATETIME NULL");
        var akt = new AktualizacjaBazy(b.Baza);

        var zmiany = akt.Sprawdz();
        Assert.Contains(zmiany, z => z.Rodzaj == RodzajZmianyBazy.Tabela && z.Tabela == "rezgrup");
        Assert.Contains(zmiany, z => z.Rodzaj == RodzajZmianyBazy.Kolumna && z.Tabela == "rezerwacje" && z.Nazwa == "gwarantowana");
        Assert.Contains(zmiany, z => z.Rodzaj == RodzajZmianyBazy.Poprawka && z.Tabela == "dokument" && z.Nazwa == "datasp");

        var wynik = akt.Wykonaj();
        Assert.True(wynik.Ok, string.Join("; ", wynik.Bledy));
        Assert.False(akt.Sprawdz().Istotne());
        Assert.True(b.Baza.TabelaIstnieje("rezgrup"));
        Assert.True(b.Baza.MaKolumne("rezerwacje", "gwarantowana"));
    }

    [Fact]
    public void Utworz_BlednySkrypt_BazaUsunieta()
    {
        var nazwa = "t_zly_" + Guid.NewGuid().ToString("N")[..10];
        var u = BazaTestowa.Polaczenie(nazwa);
        var skrypt = Path.GetTempFileName();
        try
        {
            File.WriteAllText(skrypt, "CREATE TABLE a (id INT);\nTO NIE JEST SQL;\n");
            Assert.ThrowsAny<Exception>(() => InstalacjaBazy.Utworz(u, nazwa, skrypt));
            Assert.False(InstalacjaBazy.Istnieje(u, nazwa));
        }
        finally
        {
            File.Delete(skrypt);
            BazaTestowa.Usun(u, nazwa);
        }
    }
}
