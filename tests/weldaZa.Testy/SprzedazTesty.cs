/*
 * Drives sales windows end to end against the shared test database: a room bill with prepayment
 * and receipt, a collective invoice built from documents selected in the document list, the fiscal
 * printer settings screen, printer connection errors and an invoice printout to preview. Fiscal
 * tests start a local printer server on a free port and write its address into a per-test
 * weldaza.ini, so the Kontekst reads it from there. Forms are shown and then driven through their
 * private fields and buttons, and the dialogs they raise are answered through
 * ZapleczeTesty.Komunikaty. Results are checked in database rows, in the frames the printer server
 * received, and in the printed page text.
 */
using System.Drawing.Printing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Posnet;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Core.Testy;
using weldaZa.Formy;
using weldaZa.Wspolne;
using weldaZa.Wydruki;
using Xunit;
using static weldaZa.Testy.ZapleczeTesty;

namespace weldaZa.Testy;

/// <summary>
/// Sprzedaż od strony okien: rachunek za pokój z przedpłatą i paragonem (FormRachunek), faktura zbiorcza
/// z dokumentów zaznaczonych w przeglądzie (FormDokumenty), ekran drukarki fiskalnej (9004) z zapisem
/// w weldaza.ini i operacjami na drukarce zastępczej stubs/posnet, komunikat programu przy błędzie
/// drukarki oraz wydruk dokumentu przez WydrukiDokumentow do podglądu.
/// </summary>
public sealed class SprzedazTesty(BazaTestowa b) : IClassFixture<BazaTestowa>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes its own ini file.
    /// </summary>
    private readonly string _ini = Path.Combine(Path.GetTempPath(), "weldaza_" + Guid.NewGuid().ToString("N") + ".ini");

    public void Dispose() => File.Delete(_ini);

    /// <summary>Wciśnięcie i zwolnienie lewego przycisku myszy na środku pola wyboru „zaznacz” w wierszu tabeli.</summary>
    private static void KliknijPoleWyboru(DataGridView g, int wiersz)
    {
        // The click point comes from the cell's on-screen rectangle, so the row must be displayed
        // when this is called.
        var r = g.GetCellDisplayRectangle(g.Columns["zaznacz"].Index, wiersz, false);
        var mysz = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
        // Mouse down, up, click and OnClick are raised in the order a real click produces them, so
        // the grid toggles and commits the check box as it would for a user.
        foreach (var nazwa in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick", "OnClick" })
            typeof(DataGridView).GetMethod(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(g, [mysz]);
    }

    private static DrukarkaPosnet Drukarka()
    {
        // Given port 0, the server listens on a port chosen at start, and callers read it back
        // from Port after Start.
        var d = new DrukarkaPosnet(0);
        d.Start();
        return d;
    }

    [Fact]
    public void RachunekZaPokoj_ZaznaczenieMeldunkuOdliczaPrzedplate_ParagonNaDrukarce()
    {
        using var drukarka = Drukarka();
        // The settings go to the ini before the Kontekst is created, so the context reads printing
        // as enabled and pointed at this server.
        new UstawieniaFiskalne { Wlaczona = true, Adres = "127.0.0.1", Port = drukarka.Port }.ZapiszDoIni(new IniFile(_ini));
        var k = new Kontekst(b.Baza) { Ini = new IniFile(_ini) };
        var gosc = new Core.Model.Gosc { Nazwisko = "Nowak", Imie = "Anna" };
        k.Goscie.Zapisz(gosc);
        var pokoj = new Core.Model.Pokoj { Numer = "201", Typ = "2" };
        k.Pokoje.Zapisz(pokoj);
        // Two nights at 100 give the 200 that appears as the document amount below.
        var meldunek = new Core.Model.Rezerwacja { PokojId = pokoj.Id, GoscId = gosc.Id, PlatnikId = gosc.Id, Data = DateTime.Today, IloscDni = 2, Cena = 100 };
        Assert.True(k.Recepcja.Zapisz(meldunek, "Z").Ok);
        k.Kasa.Przedplata(meldunek.Id, gosc.Id, "G", 50, "Przedpłata", k.IdPracownika);

        // 201 „Rachunek za pokój” dla płatnika
        using var f = new FormRachunek(k, TrybRachunku.ZaPokoj, gosc.Id);
        f.Show();
        var g = Pole<CustomGrid.CustomDataGridView>(f, "_gMeldunki");
        // DoEvents lets the grid's pending events update _przedplata before it is read.
        decimal Przedplata() { Application.DoEvents(); return Pole<decimal>(f, "_przedplata"); }
        // meldunek płatnika zaznaczony od początku, jego przedpłata liczona
        Assert.Equal(50m, Przedplata());
        // odznaczony: „Przenieś” zatwierdza pole wyboru i nie ma czego naliczyć
        KliknijPoleWyboru(g, 0);
        Assert.Equal(["Zaznacz meldunki, za które ma być wystawiony rachunek."],
            ZapleczeTesty.Komunikaty(() => Kliknij(f, "Przenieś na rachunek ›")));
        // With nothing selected, no prepayment is counted.
        Assert.Equal(0m, Przedplata());
        KliknijPoleWyboru(g, 0);
        Assert.Empty(ZapleczeTesty.Komunikaty(() => Kliknij(f, "Przenieś na rachunek ›")));
        Assert.Equal(50m, Przedplata());

        var rodzaj = Pole<ComboBox>(f, "_rodzaj");
        rodzaj.SelectedItem = rodzaj.Items.Cast<RodzajDokumentu>().Single(r => r.Symbol == "PA");
        // The confirmation is answered Yes, so the receipt is issued and sent to the printer.
        ZapleczeTesty.Komunikaty(() => Kliknij(f, "Wystaw"), DialogResult.Yes);

        var dok = b.Baza.Zapytanie("SELECT kwota, zaplata, przedplata FROM dokument WHERE id=@id", new { id = f.IdDokumentu }).Rows[0];
        // The full 200 is recorded as paid, and the 50 prepayment is stored next to it.
        Assert.Equal((200m, 200m, 50m), ((decimal)dok["kwota"], (decimal)dok["zaplata"], (decimal)dok["przedplata"]));
        // The reservation row is linked to the issued document through idem.
        Assert.Equal(f.IdDokumentu, Convert.ToInt64(b.Baza.Skalar("SELECT idem FROM rezerwacje WHERE id=@id", new { id = meldunek.Id })));
        // paragon: pozycja za dwie doby, total równy sumie pozycji i kwocie dokumentu
        Assert.Contains(drukarka.Odebrane, x => x.StartsWith("trline\tnaPokój nr: 201") && x.Contains("\twa20000\t"));
        // 200 zł goes to the printer as 20000, in hundredths, and the closing frame carries the
        // same total.
        Assert.Equal("trend\tto20000\t", drukarka.Odebrane[^1]);
    }

    [Fact]
    public void FakturaZbiorcza_ZDokumentowZaznaczonychWPrzegladzie()
    {
        var k = new Kontekst(b.Baza);
        var firma = new Core.Model.Gosc { Nazwisko = "Firma Zbiorcza", Nip = "5260001246" };
        k.Goscie.Zapisz(firma);
        long Faktura(decimal cena) => k.Rachunki.Wystaw(new Rachunek
        {
            PlatnikId = firma.Id, Rodzaj = k.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == "FV"), FormaPlatnosci = "P",
            Pozycje = [new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = 1, Cena = cena, Vat = "B" }],
        }).Item1;
        // Three invoices for the same company, all issued today, so the Dziś filter shows them.
        long[] faktury = [Faktura(100), Faktura(150), Faktura(80)];

        // 113 Przegląd dokumentów: „Dziś”, zaznaczenie trzech faktur i odznaczenie pierwszej
        using var f = new FormDokumenty(k, false, false);
        f.Show();
        Kliknij(f, "Dziś");
        var g = Pole<CustomGrid.CustomDataGridView>(f, "_gridDokumenty");
        int Wiersz(long id) => g.Rows.Cast<DataGridViewRow>().Single(w => Convert.ToInt64(((System.Data.DataRowView)w.DataBoundItem)["id"]) == id).Index;
        // The first invoice is clicked twice and ends up unselected, leaving only 150 and 80.
        foreach (long id in faktury.Append(faktury[0])) KliknijPoleWyboru(g, Wiersz(id));

        long idFaktury = 0;
        var komunikaty = ZapleczeTesty.Komunikaty(
            () => g.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(x => x.Text.StartsWith("Faktura zbiorcza")).PerformClick(),
            okno: okno =>
            {
                // The collective invoice window is issued and printed, and any other window, such
                // as the print preview, is closed so the menu action can return.
                if (okno is FormFakturaZbiorcza fz) { Kliknij(fz, "Wystaw i drukuj"); idFaktury = fz.IdFaktury; }
                else okno.Close();   // podgląd wydruku
            });
        Assert.Empty(komunikaty);
        var fz = b.Baza.Zapytanie("SELECT kwota, kod FROM faktury WHERE id=@idFaktury", new { idFaktury }).Rows[0];
        // 150 + 80 = 230, and kod holds the payer's Id.
        Assert.Equal((230m, firma.Id), ((decimal)fz["kwota"], Convert.ToInt64(fz["kod"])));
        // The unselected invoice keeps idf 0, while the other two point at the new collective
        // invoice.
        Assert.Equal([0L, idFaktury, idFaktury], faktury.Select(id => Convert.ToInt64(b.Baza.Skalar("SELECT idf FROM dokument WHERE id=@id", new { id }))));
    }

    [Fact]
    public void DrukarkaFiskalna_UstawieniaWIniOdczytanePonownie_TestRaportDobowyAnulowanie()
    {
        using var drukarka = Drukarka();
        var k = new Kontekst(b.Baza) { Ini = new IniFile(_ini) };
        using (var f = new FormDrukarkaFiskalna(k))
        {
            f.Show();
            Pole<CheckBox>(f, "_wlaczona").Checked = true;
            Pole<TextBox>(f, "_adres").Text = "127.0.0.1";
            Pole<NumericUpDown>(f, "_port").Value = drukarka.Port;
            // The timeout is entered in seconds, so 3 is read back below as 3000 ms.
            Pole<NumericUpDown>(f, "_timeout").Value = 3;
            Pole<ComboBox>(f, "_kodowanie").SelectedIndex = 1;       // 620 – MAZOVIA
            Pole<CheckBox>(f, "_platnosci").Checked = true;
            Pole<TextBox>(f, "_formy").Text = "G:0;K:2;V:7";
            Assert.Equal(["Ustawienia drukarki fiskalnej zapisane w weldaza.ini tego stanowiska."],
                ZapleczeTesty.Komunikaty(() => Kliknij(f, "Zapisz")));
        }
        // zapisane w weldaza.ini, a kontekst czyta je od nowa
        var u = UstawieniaFiskalne.ZPlikuIni(new IniFile(_ini));
        Assert.Equal((true, "127.0.0.1", drukarka.Port, 3000, 620, true, "G:0;K:2;V:7"),
            (u.Wlaczona, u.Adres, u.Port, u.TimeoutMs, u.StronaKodowa, u.Platnosci, u.FormyTekst()));
        // The existing context already sees the new port, so saving takes effect without
        // rebuilding it.
        Assert.Equal(drukarka.Port, k.Fiskalna.Ustawienia.Port);

        // przy następnym starcie programu (nowy kontekst z tego samego pliku) okno pokazuje zapisane wartości
        var k2 = new Kontekst(b.Baza) { Ini = new IniFile(_ini) };
        using var f2 = new FormDrukarkaFiskalna(k2);
        f2.Show();
        // A fresh Kontekst on the same file stands for the next program start, so the form has to
        // load its values from the ini.
        Assert.True(Pole<CheckBox>(f2, "_wlaczona").Checked);
        Assert.Equal((drukarka.Port, 3m, 1, "G:0;K:2;V:7"), ((int)Pole<NumericUpDown>(f2, "_port").Value,
            Pole<NumericUpDown>(f2, "_timeout").Value, Pole<ComboBox>(f2, "_kodowanie").SelectedIndex, Pole<TextBox>(f2, "_formy").Text));

        var wynik = Pole<TextBox>(f2, "_wynik");
        Kliknij(f2, "Test połączenia");
        Assert.Contains("sdev: ds=0, pe=0  → gotowość", wynik.Text);
        Assert.Contains("Stawki programu (111111): A=23%  B=8%  C=5%", wynik.Text);

        // raport dobowy i anulowanie idą do drukarki dopiero po potwierdzeniu
        int wyslane = drukarka.Odebrane.Count;
        // Answering No must send nothing, which is checked by the unchanged count of received
        // frames.
        ZapleczeTesty.Komunikaty(() => Kliknij(f2, "Raport dobowy…"), DialogResult.No);
        Assert.Equal(wyslane, drukarka.Odebrane.Count);
        ZapleczeTesty.Komunikaty(() => Kliknij(f2, "Raport dobowy…"), DialogResult.Yes);
        // The daily report frame carries today's date.
        Assert.Equal($"dailyrep\tda{DateTime.Today:yyyy-MM-dd}\t", drukarka.Odebrane[^1]);
        Assert.Contains("Raport dobowy wykonany.", wynik.Text);

        // A transaction is opened directly on the printer so that the cancel button has something
        // to cancel.
        using (var d = k2.Fiskalna.Polaczenie()) d.Rozkaz("trinit", ("bm", "0"));
        Assert.True(drukarka.Otwarta);
        ZapleczeTesty.Komunikaty(() => Kliknij(f2, "Anuluj transakcję"), DialogResult.Yes);
        Assert.False(drukarka.Otwarta);
        // The result box shows both the start line and the confirmation line of the cancellation.
        Assert.Equal("Anulowanie transakcji…\r\nTransakcja anulowana.\r\n", wynik.Text);
    }

    [Fact]
    public void BladPolaczeniaZDrukarka_KomunikatNaEkranieDrukarkiIPoWystawieniuParagonu()
    {
        int port;
        // The server is disposed right after its port is read, so connections to that port fail.
        using (var wylaczona = Drukarka()) port = wylaczona.Port;   // port, na którym nikt już nie słucha
        new UstawieniaFiskalne { Wlaczona = true, Adres = "127.0.0.1", Port = port }.ZapiszDoIni(new IniFile(_ini));
        var k = new Kontekst(b.Baza) { Ini = new IniFile(_ini) };

        using var f = new FormDrukarkaFiskalna(k);
        f.Show();
        ZapleczeTesty.Komunikaty(() => Kliknij(f, "Raport dobowy…"), DialogResult.Yes);
        // The error text starts with the address and port, and the rest of the message comes from
        // the failed connection.
        Assert.StartsWith($"Raport dobowy…\r\nBŁĄD: Nie można połączyć się z drukarką fiskalną 127.0.0.1:{port} – ",
            Pole<TextBox>(f, "_wynik").Text);

        // paragon po wystawieniu (FormRachunek): komunikat z pytaniem o ponowienie, „Anuluj” – bez paragonu
        RodzajDokumentu pa = k.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == "PA");
        var rach = new Rachunek
        {
            PlatnikId = 1, Rodzaj = pa, FormaPlatnosci = "G",
            Pozycje = [new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = 1, Cena = 120, Vat = "B" }],
            Platnosci = [new Platnosc { Forma = "G", Kwota = 120 }],
        };
        (_, string numer) = k.Rachunki.Wystaw(rach);
        bool wydrukowany = true;
        // Answering Cancel to the retry question makes PoWystawieniu return false, with no receipt
        // printed.
        var komunikaty = ZapleczeTesty.Komunikaty(() =>
            wydrukowany = DrukFiskalny.PoWystawieniu(f, k, pa.Fiskal, numer, () => k.Fiskalna.ZRachunku(rach, "")), DialogResult.Cancel);
        Assert.False(wydrukowany);
        Assert.Equal($"Nie można połączyć się z drukarką fiskalną 127.0.0.1:{port}",
            Assert.Single(komunikaty).Split(" – ")[0]);
        // The message ends by saying the printer transaction was cancelled and asking whether to
        // retry.
        Assert.EndsWith("Transakcja na drukarce została anulowana. Ponowić wydruk paragonu?", komunikaty[0]);
    }

    [Fact]
    public void WydrukFaktury_NaglowekPozycjeStawkiIWplatyWPodgladzie()
    {
        // Mono rysuje stronę podglądu tylko na zainstalowanej drukarce (CUPS z drukarką PDF)
        Assert.True(new PrinterSettings().IsValid, "Brak drukarki (CUPS z drukarką domyślną, np. printer-driver-cups-pdf)");
        // A temporary folder replaces the program and local template folders, and both are
        // restored in finally.
        string katalog = Path.Combine(Path.GetTempPath(), "wzr_" + Guid.NewGuid().ToString("N")[..8]);
        var (program, lokalny) = (UstawieniaWydrukow.KatalogProgramu, UstawieniaWydrukow.KatalogLokalny);
        var kultura = Thread.CurrentThread.CurrentCulture;
        // The Polish culture makes amounts print with a decimal comma, as in 228,30.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");   // jak Program.Main
        UstawieniaWydrukow.KatalogProgramu = Path.Combine(katalog, "program");
        UstawieniaWydrukow.KatalogLokalny = Path.Combine(katalog, "lokalny");
        try
        {
            var k = new Kontekst(b.Baza);
            var firma = new Core.Model.Gosc { Nazwisko = "Firma Wydruk", Nip = "5260001246", Miasto = "Kraków", Ulica = "Prosta 5" };
            k.Goscie.Zapisz(firma);
            (long id, string numer) = k.Rachunki.Wystaw(new Rachunek
            {
                PlatnikId = firma.Id, Rodzaj = k.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == "FV"), FormaPlatnosci = "G",
                Pozycje = [new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = 2, Cena = 108, Vat = "B" },
                           new PozycjaRachunku { IndTyp = "KAWA", Nazwa = "Kawa", Ilosc = 1, Cena = 12.30m, Vat = "A" }],
                Platnosci = [new Platnosc { Forma = "G", Kwota = 100 }],
            });

            int strony = 0;
            // An ordinary shown form serves as the owner window for the print call.
            using var okno = new Form();
            okno.Show();
            var komunikaty = ZapleczeTesty.Komunikaty(() => WydrukiDokumentow.DrukujDokument(okno, k, id, k.Parametry.FormyPlatnosci()),
                okno: f =>
                {
                    if (f is not MyPrintPreviewDialog podglad) { f.Close(); return; }
                    // PreviewPrintController renders pages for preview only, which lets PrintPage
                    // count them; one invoice must fit on one page.
                    podglad.Document.PrintController = new PreviewPrintController();
                    podglad.Document.PrintPage += (_, _) => strony++;
                    podglad.Document.Print();
                    podglad.Close();
                });
            Assert.Empty(komunikaty);
            Assert.Equal(1, strony);

            // tekst strony złożony ze wzoru FV.wzr i danych dokumentu
            string tekst = File.ReadAllText(Path.Combine(UstawieniaWydrukow.KatalogLokalny, WzoryDomyslne.FakturaVat + ".txt"), Encoding.GetEncoding(1250));
            Assert.Contains("FAKTURA VAT nr " + numer, tekst);
            Assert.Contains("NIP: 5260001246", tekst);
            Assert.Matches(@"1 POKÓJ\s+Nocleg\s+2,00 doba\s+108,00\s+0,00\s+216,00 B", tekst);
            Assert.Matches(@"Razem do zapłaty:\s+228,30 zł", tekst);        // 2 × 108 + 12,30
            Assert.Matches(@"23%\s+10,00\s+2,30\s+12,30", tekst);          // netto, VAT, brutto stawki A
            Assert.Matches(@"8%\s+200,00\s+16,00\s+216,00", tekst);
            // 228,30 total minus the 100,00 cash payment leaves 128,30.
            Assert.Matches(@"Pozostało do zapłaty:\s+128,30 zł", tekst);
            Assert.Contains("Wpłaty: Gotówka 100,00 (KP", tekst);
        }
        finally
        {
            (UstawieniaWydrukow.KatalogProgramu, UstawieniaWydrukow.KatalogLokalny) = (program, lokalny);
            Thread.CurrentThread.CurrentCulture = kultura;
            // Cleanup errors are ignored so they cannot hide the test result.
            try { Directory.Delete(katalog, true); } catch { }
        }
    }
}
