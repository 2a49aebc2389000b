using System.Data;
using System.Reflection;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;
using beldaLor.Core.Testy;
using beldaLor.Formy;
using beldaLor.Sala;
using Xunit;
using static beldaLor.Testy.OknaTestu;

namespace beldaLor.Testy;

/// <summary>
/// Ekran stolików (101) tak, jak go obsługuje kelner: klawisze ekranu klikane przez zdarzenie myszy kontrolki,
/// okna modalne po drodze (ilość, bony na EKRAN, rachunek, potwierdzenie, symulacja drukarki fiskalnej, logowanie,
/// właściwości klawisza) odbierane przez <see cref="Kelner"/>. Logika rdzenia pod spodem – w beldaLor.Core.Testy.
/// </summary>
public class StolikiTesty
{
    /// <summary>Dotknięcie klawisza ekranu: MouseClick kontrolki, potem akcja z kolejki okna (BeginInvoke w FormStoliki).</summary>
    private static void Dotknij(FormStoliki f, Func<Klawisz, bool> ktory)
    {
        var c = Wszystkie(f).OfType<KlawiszControl>().First(x => ktory(x.Klawisz));
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, [new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)]);
        for (var i = 0; i < 5; i++) Application.DoEvents();
    }

    private static void Klawisz(Kontekst k, string procedura, string nazwa, int x) => k.Sala.ZapiszKlawisz(new Klawisz
    {
        Typ = "K", Poziom = "01", X = x, Y = 2, PoziomDocelowy = "01", Indeks = k.Sala.NastepnyIndeks("K"), Nazwa = nazwa, Procedura = procedura,
    });

    private static DataTable Pozycje(Baza b) => b.Zapytanie("SELECT ind_typ, ilosc, cena, wydruk FROM zamowie1 ORDER BY id");

    /// <summary>
    /// Kelner przy ekranie: co 20 ms odpowiada na okna modalne otwarte przez program – jak użytkownik
    /// (liczby z klawiatury ekranowej, „jestem pewien”, „Wystaw dokument”, hasło, „Zapisz”), podglądy zamyka i zapamiętuje.
    /// Tylko okna wątku testu – testy innych klas biegną równolegle.
    /// </summary>
    private sealed class Kelner : IDisposable
    {
        private readonly System.Windows.Forms.Timer _t = new() { Interval = 20 };
        private readonly HashSet<Form> _obsluzone = [];
        public readonly Queue<string> Liczby = new();
        public readonly List<(string Tytul, string Tresc)> Podglady = [];
        public string Haslo = "";
        public Action<FormEdycjaKlawisza>? Klawisz;

        private readonly SynchronizationContext? _kontekst = SynchronizationContext.Current;

        public Kelner()
        {
            // jak w wątku okien programu (Application.Run): dokończenia „await” (FormCzekaj) wracają do tego wątku
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _t.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired && f.Visible && f.Modal && _obsluzone.Add(f)).ToList())
                    f.BeginInvoke(new Action(() => Odpowiedz(f)));
            };
            _t.Start();
        }

        private void Odpowiedz(Form f)
        {
            switch (f)
            {
                case FormLiczby:
                    foreach (var c in Liczby.Dequeue()) Kliknij(f, c.ToString());
                    Kliknij(f, "OK");
                    break;
                case FormPodgladBonu:
                    Podglady.Add((f.Text, Wszystkie(f).OfType<TextBox>().Single().Text));
                    f.Close();
                    break;
                case FormPotwierdz:
                    f.DialogResult = DialogResult.Yes;
                    break;
                case FormRachunek:
                    Kliknij(f, "Wystaw dokument");
                    break;
                case FormLogowanie:
                    foreach (var c in Haslo) Kliknij(f, c.ToString());
                    Kliknij(f, "Zaloguj");
                    break;
                case FormEdycjaKlawisza e:
                    Klawisz!(e);
                    break;
                default:
                    // okna komunikatów (MessageBox): „Tak” / „OK”
                    if (f.GetType().Name == "MessageBoxForm") f.DialogResult = DialogResult.Yes;
                    break;
            }
            // okno, które po odpowiedzi zostało otwarte (odmowa, błąd, okno nieoczekiwane), zamykane – test nie czeka w nieskończoność;
            // „Poczekaj…” zamyka się sam po wydruku
            if (f.Visible && f.DialogResult == DialogResult.None && f.GetType().Name != "FormCzekaj") f.Close();
        }

        public void Dispose()
        {
            _t.Dispose();
            SynchronizationContext.SetSynchronizationContext(_kontekst);
        }
    }

    [Fact]
    public void Stolik_PotrawyKlawiszem_Serwis_RachunekZParagonemNaSymulacji()
    {
        using var b = BazaTestowa.Nowa("sst");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu { DrukarkaFiskalna = "symulacja" });
        var prac = k.Pracownicy.Pobierz(1)!;
        k.UstawPracownika(prac);
        // klawisze funkcyjne ekranu potraw 01, jak dodane w edycji ekranów
        Klawisz(k, "1009", "Ilość", 4);
        Klawisz(k, "1048", "10", 5);
        Klawisz(k, "1015", "Rachunek", 6);
        using var kelner = new Kelner();
        using var f = new FormStoliki(k, prac);
        f.Show();

        // stolik 1 – nowe zamówienie i ekran potraw
        Dotknij(f, x => x.JestStolikiem && x.Indeks == "1");
        var zam = Assert.Single(b.Baza.Zapytanie("SELECT id, stolik, kelner FROM zamowie").Rows.Cast<DataRow>());
        Assert.Equal(("1", 1L), (zam.Str("stolik"), zam.Long("kelner")));

        // ilość 0 – potrawa nie wchodzi; ilość 2 – zupa 2 × 12,00
        kelner.Liczby.Enqueue("0");
        Dotknij(f, x => x.Procedura == "1009");
        Dotknij(f, x => x.JestPotrawa && x.Indeks == "000001");
        Assert.Empty(Pozycje(b.Baza).Rows);
        kelner.Liczby.Enqueue("2");
        Dotknij(f, x => x.Procedura == "1009");
        Dotknij(f, x => x.JestPotrawa && x.Indeks == "000001");

        // serwis 10% wartości – pozycja „Serwis” ze słownika potraw bazy startowej
        Dotknij(f, x => x.Procedura == "1048");
        Assert.Equal([("000001", 2m, 12m), ("Serwis", 1m, 2.40m)],
            Pozycje(b.Baza).Rows.Cast<DataRow>().Select(r => (r.Str("ind_typ"), r.Dec("ilosc"), r.Dec("cena"))));

        // rachunek: bon kuchni na EKRAN, paragon wystawiony i wydrukowany na symulacji z sumą rachunku
        Dotknij(f, x => x.Procedura == "1015");
        var bon = Assert.Single(kelner.Podglady, p => p.Tresc.StartsWith("K - Kuchnia")).Tresc;
        Assert.Contains("Zupa pomidorowa", bon);
        var dok = Assert.Single(b.Baza.Zapytanie("SELECT sdow, kwota, zafiskalizowany FROM dokument").Rows.Cast<DataRow>());
        Assert.Equal(("PA1", 26.40m, 2), (dok.Str("sdow"), dok.Dec("kwota"), dok.Int("zafiskalizowany")));
        var paragon = Assert.Single(kelner.Podglady, p => p.Tytul == "Symulacja drukarki fiskalnej").Tresc;
        Assert.Contains("to2640", paragon);
        Assert.Equal(0L, b.Baza.SkalarLong("SELECT COUNT(*) FROM zamowie"));
    }

    [Fact]
    public void Rachunek_UpustTylkoZPrawem_PodzialBezPrzeniesieniaNicNieDzieli()
    {
        using var b = BazaTestowa.Nowa("srp");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        var admin = k.Pracownicy.Pobierz(1)!;
        var bezPrawa = k.Pracownicy.Pobierz(k.Pracownicy.Dodaj("Kelner", "Nowy", 1, k.Dziennik))!;
        long id = k.Sala.NoweZamowienie("1", admin.Id, "0", 1);
        k.Sala.DodajPozycje(id, "000002", 2, "Kotlet schabowy", 2, 32m, "K", "", 1);
        var zam = k.Sala.Pobierz(id)!;

        bool Upust(Pracownik p)
        {
            using var r = new FormRachunek(k, p, zam);
            r.Show();
            return Wszystkie(r).OfType<Button>().Single(x => x.Text.StartsWith("Upust")).Enabled;
        }
        Assert.Equal((true, false), (Upust(admin), Upust(bezPrawa)));

        // podział bez przeniesionej pozycji: okno zamyka się bez podziału
        using var pd = new FormPodzial(k.Sala.Pozycje(id), "Podział");
        pd.Show();
        Kliknij(pd, "Podziel zamówienie");
        Assert.Equal((DialogResult.Cancel, 0), (pd.DialogResult, pd.DoNowego.Count));
    }

    [Fact]
    public void ZmianaKelnera_BonyOtwartegoZamowienia_BezczynnoscZamykaSale()
    {
        using var b = BazaTestowa.Nowa("szk");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        var prac = k.Pracownicy.Pobierz(1)!;
        k.UstawPracownika(prac);
        long drugi = k.Pracownicy.Dodaj("Kelner", "Drugi", 1, k.Dziennik);
        k.Pracownicy.UstawHaslo(drugi, "5678", 1, k.Dziennik);
        k.Pracownicy.Zapisz(drugi, new Dictionary<string, object?> { ["czasomierz"] = 1 }, 1, k.Dziennik);   // 6 s
        using var kelner = new Kelner { Haslo = "5678" };
        using var f = new FormStoliki(k, prac);
        f.Show();
        Dotknij(f, x => x.JestStolikiem && x.Indeks == "1");
        Dotknij(f, x => x.JestPotrawa && x.Indeks == "000002");

        // zmiana kelnera: bon otwartego zamówienia, logowanie drugiego, ekran stolików
        Kliknij(f, "Zmień kelnera");
        Assert.Contains(kelner.Podglady, p => p.Tresc.StartsWith("K - Kuchnia") && p.Tresc.Contains("Kotlet schabowy"));
        Assert.Equal((drugi, drugi), (f.Pracownik.Id, k.Pracownik!.Id));
        Assert.Equal(1L, b.Baza.SkalarLong("SELECT kelner FROM zamowie"));

        // drugi kelner zostawia zamówienie bez ruchu: po czasomierzu sala drukuje bon i zamyka się
        Dotknij(f, x => x.JestStolikiem && x.Indeks == "2");
        Dotknij(f, x => x.JestPotrawa && x.Indeks == "000003");
        var stoper = System.Diagnostics.Stopwatch.StartNew();
        while (f.Visible && stoper.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.False(f.Visible);
        Assert.Contains(kelner.Podglady, p => p.Tresc.StartsWith("B - Bar") && p.Tresc.Contains("Kawa"));
        Assert.All(Pozycje(b.Baza).Rows.Cast<DataRow>(), r => Assert.NotEqual("0", r.Str("wydruk").Trim()));
    }

    [Fact]
    public void EdycjaEkranow_KopiaStolikaObok_Usuniecie_Kratka()
    {
        using var b = BazaTestowa.Nowa("sed");
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        var prac = k.Pracownicy.Pobierz(1)!;
        k.UstawPracownika(prac);
        using var kelner = new Kelner { Klawisz = e => Kliknij(e, "Zapisz") };
        using var f = new FormStoliki(k, prac);
        f.Show();
        Kliknij(f, "✎ Edycja ekranów");

        // kopia stolika 4 obok: następny numer stolika, pierwsza wolna kratka (stoliki 1-3 w wierszu 1)
        var st4 = Wszystkie(f).OfType<KlawiszControl>().Single(x => x.Klawisz.Indeks == "4").Klawisz;
        typeof(FormStoliki).GetMethod("KopiujObok", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, [st4]);
        var nowy = Assert.Single(k.Sala.Klawisze(TrybEkranu.Stoliki, "01"), x => x.Indeks == "5");
        Assert.Equal(("Stół 5", 3, 1), (nowy.Nazwa, nowy.X, nowy.Y));

        // dotknięcie klawisza w edycji – właściwości; „Usuń klawisz” i „Tak”
        kelner.Klawisz = e => Kliknij(e, "Usuń klawisz");
        var c = Wszystkie(f).OfType<KlawiszControl>().Single(x => x.Klawisz.Indeks == "5");
        foreach (var zd in new[] { "OnMouseDown", "OnMouseUp" })
            typeof(Control).GetMethod(zd, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)]);
        for (var i = 0; i < 5; i++) Application.DoEvents();
        Assert.DoesNotContain(k.Sala.Klawisze(TrybEkranu.Stoliki, "01"), x => x.Indeks == "5");

        // kratka 100 zapisana „Zapisz układ”
        Wszystkie(f).OfType<NumericUpDown>().Single(x => x.Value == 90).Value = 100;
        Kliknij(f, "Zapisz układ");
        Assert.Equal(new UkladEkranu(100, 150), k.Sala.Uklad(TrybEkranu.Stoliki, "01"));
    }
}
