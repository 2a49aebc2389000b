using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using weldaZa.Wydruki;
using weldaZa.Wydruki.Edytor;
using Xunit;
using ZXing;

namespace weldaZa.Wydruki.Testy;

/// <summary>
/// Wydruki wzorami .wzr przez Drukuj (podgląd bez drukarki) i zapis wzoru w edytorze.
/// Katalogi wzorów są statyczne, więc wszystkie testy stoją w jednej klasie (bez równoległości).
/// </summary>
public class WydrukiTesty : IDisposable
{
    private readonly string _katalog = Path.Combine(Path.GetTempPath(), "wzr_" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public WydrukiTesty()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("pl-PL");
        UstawieniaWydrukow.KatalogProgramu = Path.Combine(_katalog, "program");
        UstawieniaWydrukow.KatalogLokalny = Path.Combine(_katalog, "lokalny");
        Directory.CreateDirectory(UstawieniaWydrukow.KatalogProgramu);
        UstawieniaWydrukow.DaneFirmy["nazwa1"] = "Hotel Testowy";
        UstawieniaWydrukow.DaneFirmy["nip"] = "1234567890";
        // jak WydrukiDokumentow.Przygotuj: wzory wbudowane trafiają do katalogu lokalnego
        UstawieniaWydrukow.UtworzBrakujaceWzory();
    }

    public void Dispose()
    {
        try { Directory.Delete(_katalog, true); } catch { }
    }

    /// <summary>Wzory, którymi drukuje program hotelowy (WydrukiDokumentow: wg symbolu dokumentu, lista, kasowe, karta).</summary>
    [Theory]
    [InlineData(WzoryDomyslne.Dokument)]
    [InlineData(WzoryDomyslne.FakturaVat)]
    [InlineData(WzoryDomyslne.Paragon)]
    [InlineData(WzoryDomyslne.FakturaKorygujaca)]
    [InlineData(WzoryDomyslne.ProForma)]
    [InlineData(WzoryDomyslne.ListaDokumentow)]
    [InlineData(WzoryDomyslne.DokumentKasowy)]
    [InlineData(WzoryDomyslne.RaportKasowy)]
    [InlineData(WzoryDomyslne.KartaZakwaterowania)]
    public void WzorDomyslnyDrukujeSieWPodgladzie(string nazwa)
    {
        string tekst = WzoryDomyslne.Lista()[nazwa];
        // dane przykładowe edytora (5 wierszy, grupy), powielone do 60 wierszy, żeby pętla objęła kilka stron
        DataSet ds = Wzor.Wczytaj(tekst).DanePrzykladowe(null, out var zmienne);
        foreach (DataTable t in ds.Tables)
            for (int i = 5; i < 60; i++) t.ImportRow(t.Rows[i % 5]);

        int strony = Drukuj(ds, nazwa, zmienne, out string wynik);

        Assert.Contains("Hotel Testowy", wynik);
        Assert.DoesNotMatch(new Regex(@"<\w+[|:]\w+"), wynik);   // znaczniki błędów pól
        Assert.True(strony >= (tekst.Contains("~NEX") ? 2 : 1), $"stron: {strony}");
    }

    /// <summary>~E (EAN-13 z 12 cyfr, cyfra kontrolna dopisana) i ~e (Code 128) ze wzoru, odczytane z podglądu strony.</summary>
    [Fact]
    public void KodyKreskoweZeZnacznikowWzoru()
    {
        File.WriteAllText(Path.Combine(UstawieniaWydrukow.KatalogProgramu, "kody.wzr"),
            "~E[d|ean],2,60~E\r\n\r\n\r\n\r\n\r\n\r\n~e[d|kod],1,60~e\r\n[#]", Encoding.GetEncoding(1250));
        var ds = new DataSet();
        var d = ds.Tables.Add("d");
        d.Columns.Add("ean"); d.Columns.Add("kod");
        d.Rows.Add("590123412345", "REZ-2024/17");

        var obrazy = new List<Image>();
        Drukuj(ds, "kody.wzr", new Dictionary<string, string>(), out _, obrazy);

        var czytnik = new BarcodeReader { Options = { TryHarder = true } };
        var odczyt = czytnik.DecodeMultiple((Bitmap)obrazy[0])?.Select(r => r.BarcodeFormat + ":" + r.Text).OrderBy(x => x).ToArray();
        Assert.Equal(new[] { "CODE_128:REZ-2024/17", "EAN_13:5901234123457" }, odczyt);
    }

    /// <summary>Edytor: otwarcie wzoru, zmiana (powielenie linii), "Zapisz jako…" z wynikiem FormZapiszWzor.</summary>
    [Fact]
    public void EdytorZapisujeZmienionyWzorPodNowaNazwa()
    {
        using var edytor = new FormEdytorWydrukow();
        edytor.Show();
        edytor.OtworzWzor(WzoryDomyslne.KartaZakwaterowania);
        var pasek = edytor.Controls.OfType<ToolStrip>().First(x => x is not StatusStrip);
        ToolStripItem Przycisk(string tekst) => pasek.Items.Cast<ToolStripItem>().First(x => x.Text == tekst);
        Przycisk("Duplikuj linię").PerformClick();

        var nieoczekiwane = ObsluzOkna(() => Przycisk("Zapisz jako…").PerformClick(), okno =>
        {
            if (okno is not FormZapiszWzor zapis) return false;
            zapis.Controls.OfType<TextBox>().Single().Text = "karta_hotel";
            zapis.Controls.OfType<RadioButton>().First().Checked = true;   // katalog programu
            ((Button)zapis.AcceptButton).PerformClick();
            return true;
        });

        Assert.Empty(nieoczekiwane);
        string zapisany = File.ReadAllText(Path.Combine(UstawieniaWydrukow.KatalogProgramu, "karta_hotel.wzr"), Encoding.GetEncoding(1250));
        string[] oryginal = WzoryDomyslne.WzorKartyZakwaterowania.Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] linie = zapisany.Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal(oryginal.Length + 1, linie.Length);
        Assert.Equal(linie[0], linie[1]);
        Assert.Contains("karta_hotel.wzr", edytor.Text);
        edytor.Close();
    }

    /// <summary>
    /// Drukuje wzór tak jak WydrukiDokumentow.Drukuj (nazwa z "\", podgląd), a okno podglądu
    /// drukuje swój dokument kontrolerem podglądu (bez drukarki). Zwraca liczbę stron.
    /// </summary>
    private static int Drukuj(DataSet ds, string wzor, Dictionary<string, string> zmienne, out string wynik, List<Image>? obrazy = null)
    {
        // Mono rysuje stronę (także podglądu) tylko na zainstalowanej drukarce: w CI drukarka PDF z CUPS
        Assert.True(new PrinterSettings().IsValid, "Brak drukarki (CUPS z drukarką domyślną, np. printer-driver-cups-pdf)");
        int strony = 0;
        Exception? blad = null;
        weldaZa.Wydruki.Drukuj druk = null!;
        Assert.Empty(ObsluzOkna(() => druk = new weldaZa.Wydruki.Drukuj(ds, "\\" + wzor, zmienne,
            ds.Tables.Cast<DataTable>().ToDictionary(t => t.TableName, _ => 0)), _ => false));
        Assert.True(druk.Gotowy);
        wynik = File.ReadAllText(druk.plik + ".txt", Encoding.GetEncoding(1250));
        druk.drukujDokumentPreview = true;
        var nieoczekiwane = ObsluzOkna(() => druk.DrukujPlik(9), okno =>
        {
            if (okno.GetType().Name == "PrintingDialog") { okno.Close(); return true; }   // okno postępu Mono przy podglądzie
            if (okno is not MyPrintPreviewDialog podglad) return false;
            var kontroler = new PreviewPrintController();
            podglad.Document.PrintController = kontroler;
            podglad.Document.PrintPage += (s, e) => strony++;
            try { podglad.Document.Print(); }
            catch (Exception ex) { blad = ex; }
            obrazy?.AddRange(kontroler.GetPreviewPageInfo().Select(x => x.Image));
            podglad.Close();
            return true;
        });
        Assert.Empty(nieoczekiwane);
        if (blad != null) throw new Exception("Błąd drukowania", blad);
        return strony;
    }

    /// <summary>
    /// Wykonuje akcję otwierającą okna modalne; każde nowe okno przekazuje do obsluz, a okna,
    /// których obsluz nie zna (np. komunikaty o błędach), zamyka i zwraca ich teksty.
    /// </summary>
    private static List<string> ObsluzOkna(Action akcja, Func<Form, bool> obsluz)
    {
        var nieoczekiwane = new List<string>();
        var wczesniejsze = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var obsluzone = new HashSet<Form>();
        using var zegar = new System.Windows.Forms.Timer { Interval = 300 };
        zegar.Tick += delegate
        {
            foreach (Form okno in Application.OpenForms.Cast<Form>().ToList())
            {
                if (wczesniejsze.Contains(okno)) continue;
                // Mono nie zamyka okna modalnego, gdy w nim trwa zagnieżdżone okno (komunikat o błędzie podglądu): zamykamy ponownie
                if (!obsluzone.Add(okno)) { if (okno.Visible) okno.Close(); continue; }
                if (!obsluz(okno))
                {
                    nieoczekiwane.Add(okno.Text + ": " + string.Join(" ", okno.Controls.Cast<Control>().Select(c => c.Text)));
                    okno.Close();
                }
            }
        };
        zegar.Start();
        akcja();
        zegar.Stop();
        return nieoczekiwane;
    }
}
