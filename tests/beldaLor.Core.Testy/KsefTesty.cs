/*
 * Exercises KSeF submission end to end. Each test creates a database, starts the in-process
 * UslugaInKsef service on it, and points the program settings at the service's port through the
 * Kontekst helper. Documents are issued with the Sprzedaz helpers and sent through KlientKsef.
 * Their state, confirmation and generated XML are then read back through KsefRepo. The
 * advance-invoice test starts no service and checks only the database linking rules.
 */
using System.Data;
using System.Xml.Linq;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Ksef;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using InKsef;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>KSeF (9110, menu dokumentów): wysyłka i XML przez KlientInKsef do usługi (stubs/inksef), stan z KsefRepo.</summary>
public class KsefTesty
{
    /// <summary>
    /// Every test builds this context after u.Start(), passing the port the service reports; the
    /// service itself is created with 0.
    /// </summary>
    private static Kontekst Kontekst(BazaTestowa b, UslugaInKsef u)
        => new(b.Baza, new UstawieniaProgramu { Ksef = new UstawieniaKsef(Port: u.Port) });

    [Fact]
    public void Wysylka_StanPotwierdzenieQrIXml()
    {
        using var b = BazaTestowa.Nowa("ksef");
        using var u = new UslugaInKsef(0, b.Ustawienia.ConnectionString());
        u.Start();
        var k = Kontekst(b, u);
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        // Issues FP for contractor 2 with one Kotlet schabowy and one Piwo. The invoice starts in
        // the DoWyslania state.
        var fp = Sprzedaz.Wystaw(k, "FP", 2, null, ("000002", 1), ("000004", 1));
        Assert.Equal(StanKsef.DoWyslania, k.Ksef.StanDokumentu(fp.IdDokumentu));

        var w = k.KlientKsef().Wyslij([fp.IdDokumentu]);
        var p = Assert.Single(w.Pozycje);
        Assert.Equal((true, fp.Numer), (w.Ok, p.NumerFaktury));
        Assert.Equal(StanKsef.Wyslany, k.Ksef.StanDokumentu(fp.IdDokumentu));
        var r = Assert.Single(k.Ksef.Dokumenty(DateTime.Today, DateTime.Today).Rows.Cast<DataRow>());
        // The 9110 list row shows the Polish state name, the KSeF number returned by the send, the
        // buyer and a QR flag of 1.
        Assert.Equal(("wysłana", p.NumerKsef, "Firma Żak", 1L), (r.Str("stan"), r.Str("ksef_numer"), r.Str("platnik"), r.Long("ksef_qr")));
        Assert.Empty(k.Ksef.Dokumenty(DateTime.Today, DateTime.Today, StanKsef.DoWyslania).Rows);
        // The same KSeF number also appears on the general document list.
        Assert.Equal(p.NumerKsef, k.Dokumenty.Lista("", DateTime.Today, DateTime.Today, StatusZaplaty.Wszystkie).Rows[0].Str("ksef_numer"));
        // potwierdzenie: kod QR (PNG) z kolumny ksefx
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], KsefRepo.KodQr(k.Ksef.Potwierdzenie(fp.IdDokumentu))!.Take(4));

        var (xml, bledy) = k.KlientKsef().GenerujXml(fp.IdDokumentu);
        Assert.Empty(bledy);
        var fa = XElement.Parse(xml);
        // P_15 is the gross total, 44.00: the cutlet at 32.00 plus the beer at 12.00, the same
        // seed prices that StolikiTesty traces.
        Assert.Equal((fp.Numer, "44.00", "1234563218", "Firma Żak"), (fa.Element("Fa")!.Element("P_2")!.Value, fa.Element("Fa")!.Element("P_15")!.Value,
            fa.Descendants("NIP").Single().Value, fa.Descendants("Nazwa").Single().Value));
        // Each FaWiersz carries the item name in P_7 and its VAT rate in P_12, in document order.
        Assert.Equal([("Kotlet schabowy", "8"), ("Piwo 0,5 l", "23")], fa.Descendants("FaWiersz").Select(x => (x.Element("P_7")!.Value, x.Element("P_12")!.Value)));
    }

    [Fact]
    public void RodzajBezKsef_NieDotyczyIOdmowaUslugi()
    {
        using var b = BazaTestowa.Nowa("ksefpa");
        using var u = new UslugaInKsef(0, b.Ustawienia.ConnectionString());
        u.Start();
        var k = Kontekst(b, u);
        var pa = Sprzedaz.Wystaw(k, "PA", 1, null, ("000001", 1));

        // menu „Wyślij do KSeF” odmawia rodzajom z KSeF = 0 (StanKsef.NieDotyczy); lista 9110 ich nie pokazuje
        Assert.Equal(StanKsef.NieDotyczy, k.Ksef.StanDokumentu(pa.IdDokumentu));
        Assert.Empty(k.Ksef.Dokumenty(DateTime.Today, DateTime.Today).Rows);
        // Id 999 does not exist, yet Wyslij still reports it as its own position, in input order,
        // and Ok is false.
        var w = k.KlientKsef().Wyslij([pa.IdDokumentu, 999]);
        Assert.False(w.Ok);
        Assert.Equal(["PA1: Rodzaj dokumentu nie podlega KSeF", "Dokument 999: brak w bazie"], w.Pozycje.Select(x => x.Opis));
        // A refused send leaves the document's state unchanged.
        Assert.Equal(StanKsef.NieDotyczy, k.Ksef.StanDokumentu(pa.IdDokumentu));
    }

    [Fact]
    public void Zaliczki_PowiazanieZFakturaKoncowa()
    {
        using var b = BazaTestowa.Nowa("ksefzal");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        Sprzedaz.Kontrahent(b.Baza, 2, "Firma Żak", "1234563218");
        // An advance invoice of 100.00 is booked on the ZALICA item for contractor 2.
        var fz = k.Faktury.WystawZaliczke(new DaneZaliczki { KodKlienta = 2, Kwoty = new() { ["ZALICA"] = 100m }, Pracownik = 1 });
        // faktura końcowa rozlicza zaliczkę pozycją zaliczki z ilością ujemną
        var fp = Sprzedaz.Wystaw(k, "FP", 2, null, ("000002", 1), ("ZALICA", -1));

        // The -1 ZALICA line makes RozliczaZaliczki true, but no advance is linked yet.
        Assert.True(k.Ksef.RozliczaZaliczki(fp.IdDokumentu));
        Assert.False(k.Ksef.MaPowiazaneZaliczki(fp.IdDokumentu));
        Assert.Equal([fz.IdDokumentu], k.Ksef.ZaliczkiKlienta(2, fp.IdDokumentu).Rows.Cast<DataRow>().Select(r => r.Long("id")));
        // The duplicate id is linked once, so PowiazZaliczki returns 1.
        Assert.Equal(1, k.Ksef.PowiazZaliczki(fp.IdDokumentu, [fz.IdDokumentu, fz.IdDokumentu]));
        Assert.True(k.Ksef.MaPowiazaneZaliczki(fp.IdDokumentu));
        // A linked advance disappears from the candidates for that invoice.
        Assert.Empty(k.Ksef.ZaliczkiKlienta(2, fp.IdDokumentu).Rows);
    }
}
