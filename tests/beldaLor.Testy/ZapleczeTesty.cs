/*
 * Exercises back-office windows as a user would: each test opens a form, clicks its buttons, and
 * answers the modal dialogs that follow through ZOknami. ZOknami runs a timer that picks up each
 * new modal window in turn, records its text, and applies the next scripted step to it. Wpisz and
 * Odpowiedz build those steps: one fills text fields and presses the default button, the other
 * sets a dialog result. Outcomes are checked against the test database through counts, checksums
 * and repository reads.
 */
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Core.Testy;
using beldaLor.Formy;
using beldaLor.Sala;
using Xunit;
using static beldaLor.Testy.OknaTestu;

namespace beldaLor.Testy;

/// <summary>Zaplecze z okien programu: narzędzia pod hasłem, parametry z przebudową menu głównego, grafik rezerwacji.</summary>
public class ZapleczeTesty
{
    /// <summary>
    /// Wykonuje akcję, a okna modalne, które się przy tym otwierają (także komunikaty), obsługuje po kolei
    /// podanymi krokami; okno ponad listę kroków jest zamykane. Zwraca treści obsłużonych okien.
    /// </summary>
    private static List<string> ZOknami(Action akcja, params Action<Form>[] kroki)
    {
        // Steps are used in the order windows appear, so their order must match the order the
        // action opens dialogs.
        var kolejka = new Queue<Action<Form>>(kroki);
        // Windows already handled are remembered, so a dialog that stays open across ticks is not
        // handled twice.
        var okna = new List<Form>();
        var tresci = new List<string>();
        using var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            // LastOrDefault takes the most recently opened modal window, which is the innermost
            // dialog when several are stacked.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !okna.Contains(x));
            if (f == null) return;
            okna.Add(f);
            tresci.Add(Tresc(f));
            // Once the steps run out, any further window is closed, so an unexpected dialog cannot
            // block the test forever.
            Action<Form> krok = kolejka.Count > 0 ? kolejka.Dequeue() : x => x.Close();
            // The step is queued with BeginInvoke rather than run inside the tick, so a step that
            // opens another modal dialog does not block the timer. The next tick can then handle
            // that nested window.
            f.BeginInvoke(new Action(() => krok(f)));
        };
        t.Start();
        // The action runs synchronously; a modal dialog it opens runs its own message loop, which
        // keeps the timer firing. The timer is disposed when the method returns, after every
        // dialog has closed.
        akcja();
        return tresci;
    }

    /// <summary>Odpowiedź na komunikat (przyciski komunikatu w Mono nie mają własnego DialogResult).</summary>
    private static Action<Form> Odpowiedz(DialogResult wynik) => f => f.DialogResult = wynik;

    /// <summary>Wpisuje wartości w kolejne pola tekstowe okna i zatwierdza je przyciskiem domyślnym.</summary>
    private static Action<Form> Wpisz(params string[] wartosci) => f =>
    {
        // Text boxes inside UpDownBase belong to NumericUpDown controls and are skipped, so values
        // go only to plain fields, in the order Wszystkie returns them. Passing more values than
        // there are fields throws.
        var pola = Wszystkie(f).OfType<TextBox>().Where(t => t.Parent is not UpDownBase).ToList();
        for (int i = 0; i < wartosci.Length; i++) pola[i].Text = wartosci[i];
        ((Button)f.AcceptButton).PerformClick();
    };

    private static Kontekst Kontekst(BazaTestowa b)
    {
        var k = new Kontekst(b.Baza, new UstawieniaProgramu());
        // Employee 1 is set as the logged-in user. The tests rely on this account being allowed to
        // open these windows.
        k.UstawPracownika(k.Pracownicy.Pobierz(1)!);
        return k;
    }

    [Fact]
    public void Narzedzia_ZleHasloOdrzucone_KlawiszeZamkniecieOkresuZerowanie()
    {
        using var b = BazaTestowa.Nowa("zhs");
        var k = Kontekst(b);
        // The CHECKSUM TABLE result has the table name in column 0 and the checksum in column 1. A
        // changed checksum means rows in klawisze were written.
        string Klawisze() => b.Baza.Zapytanie("CHECKSUM TABLE klawisze").Rows[0][1].ToString();
        long Ile(string tabela) => b.Baza.SkalarLong("SELECT COUNT(*) FROM " + tabela);

        // 800: rozmieszczenie zapisuje się dopiero po haśle ascf4
        using (var f = new FormRozmieszczenieKlawiszy(k))
        {
            f.Show();
            Kliknij(f, "Ustaw");
            string przed = Klawisze();
            // A wrong password gives two windows, the password prompt and the error message. The
            // unchanged checksum on the next line proves nothing was saved.
            Assert.Equal(["Zapis rozmieszczenia klawiszy", "Złe hasło."], ZOknami(() => Kliknij(f, "Zapisz"), Wpisz("ascf"), Odpowiedz(DialogResult.OK)));
            Assert.Equal(przed, Klawisze());
            // With the right password three windows follow: the prompt, a question answered Yes,
            // and a final message answered OK.
            ZOknami(() => Kliknij(f, "Zapisz"), Wpisz("ascf4"), Odpowiedz(DialogResult.Yes), Odpowiedz(DialogResult.OK));
            Assert.NotEqual(przed, Klawisze());
        }

        // 604: złe hasło – bez bilansu otwarcia; abfg – bilans zapisany
        using (var f = new FormZamkniecieOkresu(k))
        {
            f.Show();
            // The only field that masks its input is taken to be the password field.
            var haslo = Wszystkie(f).OfType<TextBox>().Single(t => t.UseSystemPasswordChar);
            haslo.Text = "abf";
            Assert.Equal(["Błędne hasło."], ZOknami(() => Kliknij(f, "Wykonaj"), Odpowiedz(DialogResult.OK)));
            // A rejected password must leave dokupz empty. After the correct password exactly one
            // row appears.
            Assert.Equal(0, Ile("dokupz"));
            haslo.Text = "abfg";
            ZOknami(() => Kliknij(f, "Wykonaj"), Odpowiedz(DialogResult.Yes), Odpowiedz(DialogResult.OK));
            Assert.Equal(1, Ile("dokupz"));
        }

        // 990: złe hasło – odbiorcy zostają
        using (var f = new FormZerowanieBazy(k))
        {
            f.Show();
            long goscie = Ile("slowodb");
            Wszystkie(f).OfType<CheckBox>().Single(c => c.Text.StartsWith("Odbiorcy")).Checked = true;
            Wszystkie(f).OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "korb";
            Assert.Equal(["Złe hasło."], ZOknami(() => Kliknij(f, "Wykonaj"), Odpowiedz(DialogResult.OK)));
            Assert.Equal(goscie, Ile("slowodb"));
        }
    }

    [Fact]
    public void SlownikGosci_WymaganyKodZero_NieZapisany()
    {
        using var b = BazaTestowa.Nowa("zsg");
        var k = Kontekst(b);
        long goscie = b.Baza.SkalarLong("SELECT COUNT(*) FROM slowodb");
        using var f = new FormEdycjaSlownika(k, Core.Repozytoria.SlownikiRepo.Goscie, null, true);
        f.Show();
        Wszystkie(f).OfType<NumericUpDown>().First().Value = 0;
        Wszystkie(f).OfType<TextBox>().First(t => t.Parent is not UpDownBase).Text = "Nowak";
        // The code field is set to zero while a surname is filled in. Saving must stop at the
        // message and leave the guest count unchanged.
        Assert.Equal(["Pole „Kod (nr gościa)” musi być wypełnione."], ZOknami(() => Kliknij(f, "Zapisz"), Odpowiedz(DialogResult.OK)));
        Assert.Equal(goscie, b.Baza.SkalarLong("SELECT COUNT(*) FROM slowodb"));
    }

    [Fact]
    public void Parametry_ZapisPracownikMenu_MenuGlowneZbudowaneOdNowa()
    {
        using var b = BazaTestowa.Nowa("zpm");
        var k = Kontekst(b);
        using var glowna = new FormGlowna(k);
        glowna.Show();
        var menu = Wszystkie(glowna).OfType<MenuStrip>().Single();
        ToolStripMenuItem Opcja(string zakladka, string opcja) => menu.Items.OfType<ToolStripMenuItem>().Single(z => z.Text == zakladka)
            .DropDownItems.OfType<ToolStripMenuItem>().Single(o => o.Text == opcja);

        // The first step clicks through the whole parameters window. The dialogs it opens are
        // answered in order: the message after Zapisz, the new employee's fields, the menu name,
        // then the option name and its procedure number.
        ZOknami(() => Opcja("Nadzór", "Parametry programu").PerformClick(), p =>
        {
            var zakladki = Wszystkie(p).OfType<TabControl>().Single();
            Wszystkie(p).OfType<TextBox>().First().Text = "222200000000000000";
            Kliknij(p, "Zapisz");
            zakladki.SelectedIndex = 3;
            Kliknij(p, "Dodaj");
            zakladki.SelectedIndex = 4;
            Kliknij(p, "Dodaj menu…");
            Kliknij(p, "Dodaj opcję…");
            Kliknij(p, "Zamknij");
        }, Odpowiedz(DialogResult.OK), Wpisz("Nowak", "Jan", "1"), Wpisz("Magazyn"), Wpisz("Inwentaryzacja", "601"));

        Assert.Equal("222200000000000000", k.Parametry.ParametryStanowiska(1));
        Assert.Contains(k.Pracownicy.ListaEdycji().Rows.Cast<System.Data.DataRow>(), r => r["nazwisko"].ToString().Trim() == "Nowak" && r["prawa"].ToString() == "1");
        // menu z konfiguracji zamiast domyślnego, z dopisaną zakładką „Sala (.NET)”; opcja uruchamia swoją procedurę
        Assert.Equal(["Magazyn", "Sala (.NET)"], menu.Items.Cast<ToolStripItem>().Select(x => x.Text));
        Opcja("Magazyn", "Inwentaryzacja").PerformClick();
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is FormInwentaryzacja);
    }

    [Fact]
    public void Rezerwacje_NowaKolizjaZapisanaMimoTo_PoprawaOdwolanie_Uprawnienie()
    {
        using var b = BazaTestowa.Nowa("zrz");
        var k = Kontekst(b);
        using var f = new FormRezerwacje(k, k.Pracownik);
        f.Show();
        var grafik = Wszystkie(f).OfType<DataGridView>().Single();
        // A grid row is found by its Tag, which holds the table number, and a column by its header
        // text.
        DataGridViewCell Komorka(string stolik, string godzina) => grafik.Rows.Cast<DataGridViewRow>().Single(w => (string)w.Tag == stolik)
            .Cells[grafik.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == godzina).Index];
        List<Rezerwacja> Dzien() => k.Rezerwacje.Dzien(DateTime.Today, k.Ustawienia.FiliaStanowiska, true);

        // nowa na stoliku i godzinie bieżącej komórki, długość domyślna
        grafik.CurrentCell = Komorka("2", "12:00");
        ZOknami(() => Kliknij(f, "Nowa rezerwacja…"), Wpisz("Kowalski", "600100200"));
        var kowalski = Dzien().Single();
        Assert.Equal(("2", DateTime.Today.AddHours(12), "Kowalski"), (kowalski.Stolik, kowalski.Od, kowalski.Nazwisko));

        // inny gość w tym czasie: pytanie, najpierw „nie” (bez zapisu), potem „tak” (zapis mimo kolizji)
        grafik.CurrentCell = Komorka("2", "13:00");
        // The step fills the surname and clicks twice: Wpisz presses the default button and
        // Kliknij presses Zapisz. Each save raises the conflict question, answered No the first
        // time and Yes the second.
        var okna = ZOknami(() => Kliknij(f, "Nowa rezerwacja…"), p => { Wpisz("Nowak")(p); Kliknij(p, "Zapisz"); },
            Odpowiedz(DialogResult.No), Odpowiedz(DialogResult.Yes));
        // Index 0 holds the edit window's text, so the first conflict question sits at index 1.
        Assert.StartsWith("Stolik ma w tym czasie inną rezerwację", okna[1]);
        Assert.Equal(2, Dzien().Count);

        // poprawa z grafiku, potem odwołanie – stan i dziennik zmian
        grafik.CurrentCell = Komorka("2", "12:00");
        ZOknami(() => Kliknij(f, "Popraw…"), Wpisz("Kowalska"), Odpowiedz(DialogResult.Yes));
        grafik.CurrentCell = Komorka("2", "12:00");
        ZOknami(() => Kliknij(f, "Popraw…"), p => Kliknij(p, "Odwołaj"), Odpowiedz(DialogResult.Yes));
        var po = Dzien().Single(r => r.Id == kowalski.Id);
        Assert.Equal(("Kowalska", "O"), (po.Nazwisko, po.Stan));
        // At least three history entries are expected for this reservation, created when it was
        // added, changed and cancelled.
        Assert.True(k.Rezerwacje.Historia(kowalski.Id).Count >= 3);

        // 9106: odebranie uprawnienia w siatce i „Zapisz” – zapisane także dla wiersza bieżącego
        using (var u = new FormUprawnieniaRezerwacji(k))
        {
            u.Show();
            // The first cell of the first row is unchecked; that row is the grid's current row.
            Wszystkie(u).OfType<DataGridView>().Single().Rows[0].Cells[0].Value = false;
            Assert.StartsWith("Zapisano uprawnienia 1", ZOknami(() => Kliknij(u, "Zapisz"), Odpowiedz(DialogResult.OK)).Single());
        }
        // The logged-in employee in the context reflects the saved change without logging in
        // again.
        Assert.False(k.Pracownik!.MozeRezerwowac);
    }
}
