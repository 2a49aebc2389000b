/*
 * Checks the POSNET frame codec and the receipt sequence that DrukarkaPosnet sends, all against
 * KanalSymulacja. The simulation records each received command text in Odebrane, and it can inject
 * an error code, drop a response or count channel renewals. Rozkazy reduces those texts to command
 * names so a test can assert the exact order. The shared Symulacja configuration and the two-item
 * receipt from Paragon feed the success, error and lost-response cases. The network case builds
 * its own configuration.
 */
using System.Text;
using beldaLor.Core.Fiskalne;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Ramka POSNET i paragon na symulacji drukarki (KanalSymulacja).</summary>
public class FiskalneTesty
{
    private static readonly KonfiguracjaFiskalna Symulacja = new() { Symulacja = true };

    /// <summary>
    /// Amounts traced in the asserts: Żurek 2 × 12.50 = 25.00 plus Piwo 8.00 gives a 33.00 sale,
    /// and Piwo's final 0.50 is the deposit that is later sent as trpack.
    /// </summary>
    private static DaneParagonu Paragon() => new("PA 7", "G", "", [
        new PozycjaFiskalna("P1", "Żurek", "A", 2, 12.50m, 0, 0),
        new PozycjaFiskalna("P2", "Piwo", "B", 1, 8m, 0, 0.50m)]);

    /// <summary>
    /// Commands are tab separated with the name first, so the text before the first tab is the
    /// command name.
    /// </summary>
    private static List<string> Rozkazy(KanalSymulacja s) => s.Odebrane.Select(t => t.Split('\t')[0]).ToList();

    [Fact]
    public void Ramka_Crc16IUkladIParsowanie()
    {
        // wartość kontrolna CRC-16/XMODEM
        Assert.Equal(0x31C3, PosnetRamka.Crc16(Encoding.ASCII.GetBytes("123456789")));

        // The expected body is the command name, then each field name joined to its value, with
        // every part followed by a tab. It is encoded in CP1250, so Ż takes one byte.
        byte[] tresc = Kodowanie.Cp1250.GetBytes("trline\tnaŻurek\tvt0\t");
        byte[] ramka = PosnetRamka.Buduj("trline", ("na", "Żurek"), ("vt", "0"));
        string crc = PosnetRamka.Crc16(tresc).ToString("X4");
        // A frame is STX, the body, '#', the body's CRC as four uppercase hex digits, then ETX.
        Assert.Equal([PosnetRamka.Stx, .. tresc, (byte)'#', .. Encoding.ASCII.GetBytes(crc), PosnetRamka.Etx], ramka);

        // Parsing a built frame recovers fields by their two-letter prefixes. The token passed as
        // 12345 comes back as the four characters 2345, and Tekst holds the body without the
        // token.
        PosnetOdpowiedz o = PosnetRamka.Parsuj(PosnetRamka.Buduj(PosnetRamka.ZTokenem(PosnetRamka.Tresc("scnt", ("bn", "12")), 12345)));
        Assert.Equal(("scnt", "12", "2345", true, false), (o.Rozkaz, o.Pola["bn"], o.Token, o.CrcOk, o.Blad));
        Assert.Equal("scnt\tbn12\t", o.Tekst);

        // Index 3 falls inside the body text, so the stored CRC no longer matches.
        ramka[3] = (byte)'X';
        Assert.False(PosnetRamka.Parsuj(ramka).CrcOk);

        // An ERR response sets Blad and maps the er code to its message text.
        PosnetOdpowiedz err = PosnetRamka.Parsuj(PosnetRamka.Buduj(PosnetRamka.Tresc("ERR", ("er", "1950"))));
        Assert.Equal((true, "1950", "Przekroczony zakres totalizerów paragonu"), (err.Blad, err.KodBledu, err.OpisBledu));
    }

    [Fact]
    public void Paragon_NaSymulacji_KaucjaJakoOpakowanie()
    {
        var s = new KanalSymulacja();
        new DrukarkaPosnet(Symulacja.Otworz(s), Symulacja).Paragon(Paragon());

        Assert.False(s.BledneCrc);
        // Even a clean run opens with prncancel and reads rtcget and scnt before trinit. It sends
        // one trline per item and one trpack for the deposit, then payment, closing and the footer
        // lines.
        Assert.Equal(["prncancel", "rtcget", "scnt", "trinit", "trline", "trline", "trpack", "trpayment", "trend", "trftrln", "trftrend", "opendrwr"], Rozkazy(s));
        // sprzedaż 2×12,50 + 8,00; kaucja 0,50 wydana jako opakowanie
        Assert.Contains("trpack\tna1\tpr50\til1.00\twa50\tdekaucja\t", s.Odebrane);
        // Amounts are in hundredths: to3300 is the 33.00 sale, op50 is the 0.50 packaging, and
        // fp3350 is their sum.
        Assert.Contains("trend\tto3300\top50\tom0\tfp3350\tfe0\t", s.Odebrane);
        Assert.Contains("trline\tnaŻurek\tvt0\tpr1250\til2.00\t", s.Odebrane);
    }

    [Fact]
    public void Paragon_BladDrukarki_AnulujeAlboZglaszaZamkniety()
    {
        // błąd w trakcie – paragon anulowany, nie zamknięty
        var s = new KanalSymulacja { BladDla = "trline", KodBledu = "2106" };
        // Here the bare channel is passed without Otworz. Code 2106 must reach the exception
        // message as its text.
        var e = Assert.Throws<FiskalnaException>(() => new DrukarkaPosnet(s, Symulacja).Paragon(Paragon()));
        Assert.False(e.ParagonZamkniety);
        Assert.Contains("Towar zablokowany", e.Message);
        Assert.Equal("prncancel", Rozkazy(s).Last());

        // zgubiona odpowiedź na trend – licznik paragonów wzrósł, więc paragon jest zamknięty
        s = new KanalSymulacja { ZgubOdpowiedzDla = "trend" };
        e = Assert.Throws<FiskalnaException>(() => new DrukarkaPosnet(s, Symulacja).Paragon(Paragon()));
        Assert.True(e.ParagonZamkniety);
        // Skip(1) drops the opening prncancel seen in the clean run, so a receipt that is already
        // closed must not be cancelled afterwards.
        Assert.DoesNotContain("prncancel", Rozkazy(s).Skip(1));
    }

    [Fact]
    public void DrukarkaSieciowa_ZgubionaOdpowiedz_OdczytRpt()
    {
        // drukarka sieciowa: rozkazy z tokenem; po zgubionej odpowiedzi odnowienie i „rpt” z tym samym tokenem
        var s = new KanalSymulacja { ZgubOdpowiedzDla = "trline" };
        // There is no Symulacja flag here; the channel is passed directly, and the Typ/Host pair
        // selects the networked behaviour.
        var siec = new KonfiguracjaFiskalna { Typ = '4', Host = "127.0.0.1" };
        new DrukarkaPosnet(s, siec).Paragon(Paragon());

        Assert.Equal(1, s.Odnowien);
        // rozkaz nie jest powtórzony: dwie linie towarów i jeden paragon
        Assert.Equal(2, Rozkazy(s).Count(r => r == "trline"));
        Assert.Equal(1, Rozkazy(s).Count(r => r == "trend"));
        // Every recorded token is four characters wide, the same width the parsing test shows.
        Assert.All(s.Tokeny, t => Assert.Equal(4, t.Length));
    }
}
