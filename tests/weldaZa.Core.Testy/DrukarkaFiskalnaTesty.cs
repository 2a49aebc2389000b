using System.Data;
using Posnet;
using weldaZa.Core.Dane;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>Paragon, odrzucony rozkaz, anulowanie, raport dobowy i test połączenia – na drukarce zastępczej stubs/posnet.</summary>
public class DrukarkaFiskalnaTesty
{
    private static DrukarkaPosnet Drukarka()
    {
        var d = new DrukarkaPosnet(0);
        d.Start();
        return d;
    }

    /// <summary>Fiskalizacja bez bazy – anulowanie, raport i test drukarki nie sięgają do bazy.</summary>
    private static Fiskalizacja Fiskalna(DrukarkaPosnet d) =>
        new(new Baza(BazaTestowa.Polaczenie("")), new UstawieniaFiskalne { Wlaczona = true, Adres = "127.0.0.1", Port = d.Port });

    private static string Pole(string ramka, string nazwa) =>
        ramka.Split('\t').Skip(1).Single(p => p.StartsWith(nazwa))[nazwa.Length..];

    [Fact]
    public void Paragon_ZWystawionegoRachunkuIPozniejZDokumentu_SumaPozycjiRownaKwocieDokumentu()
    {
        using var b = new BazaTestowa();
        using var drukarka = Drukarka();
        string plik = Path.Combine(Path.GetTempPath(), "weldaza_" + Guid.NewGuid().ToString("N") + ".ini");
        try
        {
            // ustawienia zapisane tak jak w Narzędzia › Drukarka fiskalna
            new UstawieniaFiskalne { Wlaczona = true, Adres = "127.0.0.1", Port = drukarka.Port, Platnosci = true }.ZapiszDoIni(new IniFile(plik));
            var k = new Kontekst(b.Baza) { Ini = new IniFile(plik) };
            k.UslugiOczekujace.Dopisz(new UslugaOczekujaca { PokojId = 3, UslugaId = 1, Nazwa = "Nocleg", Ilosc = 2, Cena = 150, Upust = 10 });
            k.UslugiOczekujace.Dopisz(new UslugaOczekujaca { PokojId = 3, UslugaId = 2, Nazwa = "Opłata klimatyczna", Ilosc = 2, Cena = 2.5m });
            Gosc platnik = k.Goscie.Pobierz(1)!;
            RodzajDokumentu pa = k.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == "PA");
            var r = new Rachunek
            {
                PlatnikId = platnik.Id, Rodzaj = pa, Pozycje = k.Rachunki.PozycjeZaUslugi(platnik, false, pokojId: 3),
                Platnosci = [new Platnosc { Forma = "G", Kwota = 200 }],
            };
            (long id, string numer) = k.Rachunki.Wystaw(r);
            decimal kwota = b.Baza.Zapytanie("SELECT kwota FROM dokument WHERE id=@id", new { id }).Rows[0].Dec("kwota");
            Assert.Equal(275m, kwota);

            // paragon po wystawieniu (FormRachunek) i później z przeglądu dokumentów (FormDokumenty)
            Assert.True(Fiskalizacja.Decyzja(pa.Fiskal).drukuj && k.Fiskalna.Ustawienia.Wlaczona);
            ParagonFiskalny p = k.Fiskalna.ZRachunku(r, platnik.Nip);
            p.Numer = numer;
            k.Fiskalna.Drukuj(p);
            k.Fiskalna.Drukuj(k.Fiskalna.ZDokumentu(id));

            List<string> odebrane = drukarka.Odebrane;
            foreach (int poczatek in new[] { 0, odebrane.FindLastIndex(x => x.StartsWith("vatget")) })
            {
                List<string> paragon = odebrane.Skip(poczatek).Take(odebrane.FindIndex(poczatek, x => x.StartsWith("trend")) - poczatek + 1).ToList();
                // nocleg w stawce B (8%) = vt1, opłata klimatyczna zwolniona (Z) = vt4
                Assert.Equal(["1:13500:27000", "4:250:500"], paragon.Where(x => x.StartsWith("trline"))
                    .Select(x => $"{Pole(x, "vt")}:{Pole(x, "pr")}:{Pole(x, "wa")}"));
                Assert.Equal(["0:20000", "5:7500"], paragon.Where(x => x.StartsWith("trpayment")).Select(x => $"{Pole(x, "ty")}:{Pole(x, "wa")}"));
                Assert.Equal("27500", Pole(paragon[^1], "to"));
            }
            Assert.False(drukarka.Otwarta);
        }
        finally { File.Delete(plik); }
    }

    [Fact]
    public void TotalInnyNizSumaPozycji_BladDrukarkiZKomunikatem_AnulowanieZamykaTransakcje()
    {
        using var drukarka = Drukarka();
        Fiskalizacja f = Fiskalna(drukarka);
        using (PosnetTcp d = f.Polaczenie())
        {
            d.Rozkaz("trinit", ("bm", "0"));
            d.Rozkaz("trline", ("na", "Nocleg"), ("vt", "1"), ("pr", "15000"), ("il", "1"), ("wa", "15000"));
            var blad = Assert.Throws<BladDrukarkiException>(() => d.Rozkaz("trend", ("to", "14999")));
            Assert.Equal((2008, "trend"), (blad.Kod, blad.Rozkaz));
            Assert.StartsWith("Drukarka fiskalna zgłosiła błąd 2008 przy rozkazie „trend”", blad.Message);
        }
        Assert.True(drukarka.Otwarta);

        // „Anuluj” na ekranie drukarki fiskalnej
        Assert.True(f.AnulujTransakcje().Ok);
        Assert.False(drukarka.Otwarta);
        Assert.Equal("prncancel\t", drukarka.Odebrane[^1]);
    }

    [Fact]
    public void RaportDobowyITestPolaczenia()
    {
        using var drukarka = Drukarka();
        Fiskalizacja f = Fiskalna(drukarka);

        f.RaportDobowy();
        Assert.Equal($"dailyrep\tda{DateTime.Today:yyyy-MM-dd}\t", drukarka.Odebrane[^1]);

        List<string> test = f.Test();
        Assert.Equal(["rtcget", "vatget", "sdev", "sprn", "scnt"], drukarka.Odebrane.Skip(1).Select(x => x.TrimEnd('\t')));
        Assert.DoesNotContain(test, w => w.Contains("błąd"));
        Assert.Contains("   stawki drukarki: A=23%  B=8%  C=5%  D=0%  E=zw.  F=—  G=—", test);
        Assert.Contains("sdev: ds=0, pe=0  → gotowość", test);
    }
}
