using System.Data;
using System.Reflection;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Ksef;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Core.Testy;
using beldaLor.Formy;
using InKsef;
using Xunit;
using static beldaLor.Testy.OknaTestu;

// Testy okien obsługują okna modalne przez Application.OpenForms (wspólne dla wątków): klasy testów po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace beldaLor.Testy;

/// <summary>
/// Dokumenty z okien programu (§2.3, §2.4): filtr przeglądu z „Ostatnimi filtrami”, zmiana odbiorcy faktury zbiorczej (313),
/// rodzaje dokumentów (705), test drukarki fiskalnej na symulacji (902), faktura zaliczkowa wysłana do KSeF po wystawieniu
/// (trybksef), duplikat dokumentu w podglądzie wydruku i potwierdzenie KSeF. Reszta zadań dokumentów – w testach beldaLor.Core.
/// </summary>
public class DokumentyTesty
{
    // ------------------------------------------------ dane i okna

    /// <summary>Rachunek stolika: 2 × zupa (000001) z karty.</summary>
    private static WynikRachunku Wystaw(Kontekst k, string symbol, long kod) => RaportyTesty.Wystaw(k, symbol, kod, null, "G", ("000001", 2, null));

    /// <summary>Kontekst jak po zalogowaniu pracownika 1 (administrator).</summary>
    private static Kontekst Zalogowany(Baza b, UstawieniaProgramu u)
    {
        var k = new Kontekst(b, u);
        k.Pracownik = k.Pracownicy.Pobierz(1);
        return k;
    }

    private static T Pole<T>(object o, string nazwa) => (T)o.GetType().GetField(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Wykonuje akcję, obsługując okna, które otwiera: komunikaty (Tak na pytania), słownik gości (wybór kodu),
    /// podglądy wydruku i wyniki KSeF (treść do <paramref name="teksty"/>), resztę przez <paramref name="inne"/>.
    /// </summary>
    private static void Okna(Action akcja, List<string> teksty, long kodGoscia = 2, Func<Form, bool>? inne = null)
    {
        var znane = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        using var zegar = new System.Windows.Forms.Timer { Interval = 150 };
        zegar.Tick += (_, _) =>
        {
            foreach (var o in Application.OpenForms.Cast<Form>().ToList())
                if (znane.Add(o) && !o.InvokeRequired)
                    o.BeginInvoke(new Action(() => { try { Obsluz(o); } catch { o.Close(); } }));
        };
        zegar.Start();
        try { akcja(); }
        finally { zegar.Stop(); }

        // okno, którego nie da się obsłużyć (np. słownik bez „Wybierz”), zostaje zamknięte – test kończy się porażką, nie czeka
        void Obsluz(Form o)
        {
            if (inne?.Invoke(o) == true) return;
            switch (o.GetType().Name)
            {
                case "MessageBoxForm":
                    teksty.Add(Tresc(o));
                    o.DialogResult = Wszystkie(o).OfType<Button>().Any(b => b.Text == "Yes") ? DialogResult.Yes : DialogResult.OK;
                    break;
                case "FormSlownik":
                    var g = Wszystkie(o).OfType<DataGridView>().First();
                    g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => ((DataRowView)r.DataBoundItem).Row.Long("kod") == kodGoscia)
                        .Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                    Kliknij(o, "Wybierz");
                    break;
                case "FormPodgladBonu" or "FormTekstKsef":
                    teksty.Add(Wszystkie(o).OfType<TextBox>().First().Text);
                    o.Close();
                    break;
            }
        }
    }

    // ------------------------------------------------ 312: filtr i „Ostatnie filtry”

    [Fact]
    public void Przeglad_FiltrZOstatnichFiltrow()
    {
        using var b = BazaTestowa.Nowa("dkf");
        var k = Zalogowany(b.Baza, new UstawieniaProgramu());
        var pa1 = Wystaw(k, "PA", 1);
        Wystaw(k, "PA", 1);
        using var f = new FormDokumenty(k);
        f.Show();
        var filtr = Pole<CustomGrid.Filtr>(f, "_filtr");
        var siatka = Pole<DataGridView>(f, "_gridDokumenty");

        // warunek „Numer = PA1”, szukaj; potem pusty filtr – oba dokumenty
        filtr.UstawWarunek("[Numer]" + pa1.Numer);
        Kliknij(f, "Szukaj");
        Assert.Equal(1, siatka.Rows.Count);
        filtr.UstawWarunek("");
        Kliknij(f, "Szukaj");
        Assert.Equal(2, siatka.Rows.Count);

        // „Ostatnie filtry” w menu filtra przywraca warunek (pod Mono czyszczenie wierszy związanej siatki rzucało wyjątek)
        var ostatnie = (ToolStripMenuItem)filtr.ContextMenuStrip!.Items[0];
        ostatnie.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "[Numer]" + pa1.Numer).PerformClick();
        Assert.Equal("[Numer]" + pa1.Numer, filtr.WarunekTekstowy);
        Kliknij(f, "Szukaj");
        Assert.Equal(pa1.Numer, Assert.Single(siatka.Rows.Cast<DataGridViewRow>()).Cells["sdow"].Value.ToString()!.Trim());
    }

    // ------------------------------------------------ 313: zmiana odbiorcy faktury zbiorczej

    [Fact]
    public void FakturyZbiorcze_ZmianaOdbiorcy()
    {
        using var b = BazaTestowa.Nowa("dkz");
        RaportyTesty.Kontrahent(b.Baza, 2, "Firma Żak");
        var k = Zalogowany(b.Baza, new UstawieniaProgramu());
        var docs = new[] { Wystaw(k, "PA", 2).IdDokumentu, Wystaw(k, "PA", 2).IdDokumentu };
        long idSlowodb = b.Baza.SkalarLong("SELECT id FROM slowodb WHERE kod=2");
        k.Faktury.WystawFaktureZbiorcza(k.Faktury.Projekt(docs).Dokumenty, idSlowodb, DateTime.Today, DateTime.Today, "", 1, "0");

        using var f = new FormFakturyZbiorcze(k);
        f.Show();
        var teksty = new List<string>();
        // „Zmień odbiorcę”: pytanie, wybór gościa 1 w słowniku, wydruk faktury z nowym nabywcą
        Okna(() => Kliknij(f, "Zmień odbiorcę"), teksty, kodGoscia: 1);
        Assert.Equal(1L, b.Baza.SkalarLong("SELECT kod FROM faktury"));
        Assert.Contains(teksty, t => t.Contains("Nabywca: Detalista"));
    }

    // ------------------------------------------------ 705: rodzaj dokumentu – numeracja, tryb fiskalny, KSeF

    [Fact]
    public void RodzajDokumentu_WzorNumeruFiskalIKsef()
    {
        using var b = BazaTestowa.Nowa("dkr");
        var k = Zalogowany(b.Baza, new UstawieniaProgramu());
        using (var f = new FormRodzajeDokumentow(k))
        {
            f.Show();
            var siatka = Pole<DataGridView>(f, "_grid");
            siatka.CurrentCell = siatka.Rows.Cast<DataGridViewRow>().First(r => ((DataRowView)r.DataBoundItem).Row.Str("symbol").Trim() == "RW").Cells[0];
            Okna(() => Kliknij(f, "Popraw…"), [], inne: o =>
            {
                if (o is not FormRodzajDokumentu e) return false;
                Pole<TextBox>(e, "_wzor").Text = "RW#N/#R";
                Pole<ComboBox>(e, "_fiskal").SelectedIndex = 1;
                Pole<NumericUpDown>(e, "_ksef").Value = 1;
                Kliknij(e, "Zatwierdź");
                return true;
            });
        }
        var rw = k.Rozliczenie.RodzajeDokumentow("0").Single(r => r.Symbol == "RW");
        Assert.Equal((1, 1), (rw.Fiskal, rw.Ksef));
        var d = Wystaw(k, "RW", 1);
        Assert.Equal($"RW1/{DateTime.Today:yyyy}", d.Numer);
        Assert.Equal(StanKsef.DoWyslania, k.Ksef.StanDokumentu(d.IdDokumentu));

        // paragon (KSeF = 0): „Wyślij do KSeF” z menu przeglądu odmawia komunikatem programu
        Wystaw(k, "PA", 1);
        using var dok = new FormDokumenty(k);
        dok.Show();
        Kliknij(dok, "Szukaj");
        var g = Pole<DataGridView>(dok, "_gridDokumenty");
        g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => r.Cells["sdow"].Value.ToString()!.StartsWith("PA")).Cells["sdow"];
        var teksty = new List<string>();
        Okna(() => g.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Wyślij do KSeF").PerformClick(), teksty);
        Assert.Equal(["Wybrane dokumenty nie podlegają KSeF (rodzaj dokumentu – pole KSeF = 0)."], teksty);
    }

    // ------------------------------------------------ 902: test drukarki fiskalnej na symulacji

    [Fact]
    public void TestFiskalnej_StatusSzufladaRaportDobowy()
    {
        using var b = BazaTestowa.Nowa("dkt");
        var k = Zalogowany(b.Baza, new UstawieniaProgramu { DrukarkaFiskalna = "symulacja" });
        using var f = new FormTestFiskalnej(k);
        f.Show();
        var teksty = new List<string>();
        Okna(() =>
        {
            Kliknij(f, "Status drukarki");
            Kliknij(f, "Otwórz szufladę");
            Kliknij(f, "Raport dobowy…");
        }, teksty);
        var log = Pole<TextBox>(f, "_log").Text;
        Assert.DoesNotContain("BŁĄD", log);
        Assert.Contains("Tryb: fiskalny", log);
        Assert.Contains("→ opendrwr", log);
        Assert.Contains("→ dailyrep", log);
        Assert.StartsWith("Wydrukować RAPORT DOBOWY FISKALNY", Assert.Single(teksty));
    }

    // ------------------------------------------------ 107 + trybksef: zaliczka wysłana po wystawieniu; duplikat (104); potwierdzenie KSeF (312)

    [Fact]
    public void Zaliczka_WyslanaDoKsefPoWystawieniu_Duplikat()
    {
        using var b = BazaTestowa.Nowa("dkk");
        using var u = new UslugaInKsef(0, b.Ustawienia.ConnectionString());
        u.Start();
        RaportyTesty.Kontrahent(b.Baza, 2, "Firma Żak");
        var k = Zalogowany(b.Baza, new UstawieniaProgramu { Ksef = new UstawieniaKsef(Port: u.Port, Tryb: 1) });
        var teksty = new List<string>();
        using (var f = new FormFakturaZaliczkowa(k))
        {
            Okna(() => { f.Show(); var do_ = DateTime.Now.AddSeconds(20); while (Pole<Label>(f, "_klient").Text == "(nie wybrano)" && DateTime.Now < do_) Application.DoEvents(); }, teksty);
            Pole<System.Collections.IDictionary>(f, "_kwoty").Values.Cast<NumericUpDown>().First().Value = 100m;
            Okna(() => Kliknij(f, "Wykonaj"), teksty);
        }
        var fz = b.Baza.Zapytanie("SELECT id, sdow FROM dokument").Rows.Cast<DataRow>().Single();
        string numer = fz.Str("sdow").Trim();
        Assert.StartsWith("FZ1/", numer);
        // podgląd wydruku, potem wynik wysyłki do usługi KSeF; numer KSeF zapisany w tabeli ksef
        Assert.Contains("Faktura zaliczkowa nr " + numer, teksty[0]);
        Assert.StartsWith("Faktury przyjęte przez KSeF:", teksty[1]);
        Assert.Equal(StanKsef.Wyslany, k.Ksef.StanDokumentu(fz.Long("id")));

        // duplikat z anulacji rachunku trafia do podglądu wydruku
        using var dok = new FormDokumenty(k, anulacja: true);
        dok.Show();
        Kliknij(dok, "Szukaj");
        teksty.Clear();
        Okna(() => Kliknij(dok, "Duplikat"), teksty);
        Assert.Contains("Faktura zaliczkowa nr " + numer, Assert.Single(teksty));

        // potwierdzenie KSeF z menu listy: czas przesłania zapisany w tabeli ksef
        string? wyslano = null;
        Okna(() => Pole<DataGridView>(dok, "_gridDokumenty").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Potwierdzenie KSeF (kod QR)…").PerformClick(),
            teksty, inne: o =>
            {
                if (o.GetType().Name != "FormPotwierdzenieKsef") return false;
                wyslano = ((IEnumerable<(string Pole, string Wartosc)>)o.GetType().GetMethod("Pola", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, null)!)
                    .Single(p => p.Pole == "Przesłano do KSeF").Wartosc;
                o.Close();
                return true;
            });
        Assert.Equal($"{b.Baza.Skalar("SELECT data FROM ksef"):yyyy-MM-dd HH:mm}", wyslano);
    }
}
