using System.Text;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>Ramka POSNET, stawki drukarki i przygotowanie paragonu.</summary>
public class FiskalneTesty
{
    private static readonly Encoding Cp1250 = weldaZa.Core.Kodowanie.Cp1250;

    [Fact]
    public void Ramka_SumaKontrolnaCrc16XmodemIUklad()
    {
        // wartość kontrolna CRC-16/XMODEM
        Assert.Equal(0x31C3, PosnetRamka.Crc16(Encoding.ASCII.GetBytes("123456789")));

        byte[] ramka = PosnetRamka.Zbuduj("trline", [("na", "Łóżko\tdostawka"), ("vt", "1")], Cp1250);
        byte[] tresc = Cp1250.GetBytes("trline\tnaŁóżko dostawka\tvt1\t");
        string crc = PosnetRamka.Crc16(tresc).ToString("X4");
        Assert.Equal([PosnetRamka.Stx, .. tresc, (byte)'#', .. Encoding.ASCII.GetBytes(crc), PosnetRamka.Etx], ramka);
    }

    [Fact]
    public void Rozbierz_PolaBledyISumaKontrolna()
    {
        OdpowiedzPosnet o = PosnetRamka.Rozbierz(PosnetRamka.Zbuduj("sdev", [("ds", "0"), ("pe", "1")], Cp1250), Cp1250);
        Assert.True(o.Ok && o.CrcPoprawne);
        Assert.Equal(("sdev", "0", "1"), (o.Rozkaz, o["ds"], o["pe"]));

        byte[] zepsuta = PosnetRamka.Zbuduj("sdev", [("ds", "0")], Cp1250);
        zepsuta[6] = (byte)'1';
        Assert.False(PosnetRamka.Rozbierz(zepsuta, Cp1250).CrcPoprawne);

        OdpowiedzPosnet blad = PosnetRamka.Rozbierz(PosnetRamka.Zbuduj("trline", [("", "?321")], Cp1250), Cp1250);
        Assert.Equal((false, 321), (blad.Ok, blad.KodBledu));
        OdpowiedzPosnet err = PosnetRamka.Rozbierz(PosnetRamka.Zbuduj("ERR", [("er", "1950")], Cp1250), Cp1250);
        Assert.Equal((false, 1950), (err.Ok, err.KodBledu));
    }

    [Fact]
    public void StawkiDrukarki_BrakStawkiNieTrafiaDoStawkiA_ParagonPotracaZaliczki()
    {
        using var b = new BazaTestowa();
        var k = new Kontekst(b.Baza);

        // drukarka bez stawki D (0%): A 23, B 8, C 5, E zwolniona
        OdpowiedzPosnet vatget = PosnetRamka.Rozbierz(PosnetRamka.Zbuduj("vatget",
            [("va", "23,00"), ("vb", "8,00"), ("vc", "5,00"), ("ve", "100,00")], Cp1250), Cp1250);
        List<StawkaDrukarki> drukarka = Fiskalizacja.StawkiZOdpowiedzi(vatget);
        Assert.Equal("A23 B8 C5 E100", string.Join(" ", drukarka.Select(s => $"{s.Litera}{s.Procent:0.##}")));
        Assert.Equal(4, k.Fiskalna.MapaStawek(drukarka, ["Z"])["Z"]);
        var wyjatek = Assert.Throws<InvalidOperationException>(() => k.Fiskalna.MapaStawek(drukarka, ["A", "D"]));
        Assert.Contains("nie ma odpowiednika", wyjatek.Message);

        // rachunek: nocleg 300 i zaliczka 100 w stawce A, wpłata gotówką 150
        var r = new Rachunek
        {
            Pozycje =
            [
                new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = 2, Cena = 150, Vat = "A" },
                new PozycjaRachunku { IndTyp = "ZALICA", Nazwa = "Zaliczka", Ilosc = -1, Cena = 100, Vat = "A", IdZaliczki = 5 },
            ],
            Platnosci = [new Platnosc { Forma = "G", Kwota = 150 }],
        };
        ParagonFiskalny p = k.Fiskalna.ZRachunku(r, "");
        PozycjaParagonu poz = Assert.Single(p.Pozycje);
        Assert.Equal((1m, 200m, 200m), (poz.Ilosc, poz.Cena, poz.Wartosc));
        Assert.Equal(["0:150:Gotówka", $"{k.Fiskalna.Ustawienia.TypPozostale}:50:Kredyt hotelowy"],
            p.Platnosci.Select(x => $"{x.Typ}:{x.Kwota:0.##}:{x.Nazwa}"));
    }
}
