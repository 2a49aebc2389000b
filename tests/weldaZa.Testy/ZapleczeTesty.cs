/*
 * Drives the hotel program's back-office windows end to end on a test database, and asserts on the
 * rows, totals, saved settings and message texts those windows produce. A shared setup object logs
 * in the administrator, saves three rooms and two guests, and can optionally add stays and two
 * sales documents. Helpers show a form and read its grid's DataTable, click buttons by caption,
 * and select grid rows by id. A timer-based helper answers message boxes and fills modal windows
 * while a button handler blocks. Each test builds its own state and disposes the database at the
 * end; the print-editor test also swaps and restores a static directory setting.
 */
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using CustomGrid;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Core.Testy;
using weldaZa.Formy;
using weldaZa.Wspolne;
using weldaZa.Wydruki;
using Xunit;

// Okna Windows Forms pod Mono (i zegary zamykające komunikaty) nie znoszą testów na kilku wątkach naraz.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace weldaZa.Testy;

/// <summary>
/// Zaplecze (J26–J37) przez okna programu: raporty z zakresem dat (FormRaport), raporty sprzedaży
/// (FormRaportSprzedazy), GUS (FormRaportGus), eksport do Excela, słowniki, parametry i edytor wydruków.
/// </summary>
public sealed class ZapleczeTesty
{
    /// <summary>
    /// Read once when the type initialises, so every test and every expected date share one day
    /// even if a run crosses midnight.
    /// </summary>
    private static readonly DateTime Dzis = DateTime.Today;

    /// <summary>Baza z programu, zalogowany admin; pokoje 101–103, dwóch gości, pobyty i dwa dokumenty.</summary>
    private sealed class Stan : IDisposable
    {
        /// <summary>
        /// Owns the test database; Dispose releases it, so every test wraps a Stan in using.
        /// </summary>
        public readonly BazaTestowa B = new();
        public readonly Kontekst K;
        public readonly Pokoj P1 = new() { Numer = "101", Typ = "2", Grupa = "A", Cena = 200 };
        public readonly Pokoj P2 = new() { Numer = "102", Typ = "1", Grupa = "A", Cena = 150 };
        public readonly Pokoj P3 = new() { Numer = "103", Typ = "1", Grupa = "B", Cena = 120 };
        public readonly Gosc Jan = new() { Nazwisko = "Kowalski", Imie = "Jan", Miasto = "Kraków", Panstwo = "Polska", PanstwoId = 1 };
        public readonly Gosc Hans = new() { Nazwisko = "Schmidt", Imie = "Hans", Miasto = "Berlin", Panstwo = "Niemcy", PanstwoId = 2 };
        public Rezerwacja Meldunek = null!, Rezerwacja = null!;
        public long Paragon, Faktura;

        /// <summary>
        /// Logging in first puts an employee on the context that later operations read, such as the
        /// employee id passed to the prepayment. Saving rooms and guests here gives them the Id
        /// values that Nowa and Wystaw rely on.
        /// </summary>
        public Stan()
        {
            K = new Kontekst(B.Baza);
            K.Pracownik = K.Uzytkownicy.Zaloguj("admin", "1234");
            foreach (var p in new[] { P1, P2, P3 }) K.Pokoje.Zapisz(p);
            K.Goscie.Zapisz(Jan);
            K.Goscie.Zapisz(Hans);
        }

        /// <summary>Meldunek Jana w 101 od wczoraj na 3 doby, rezerwacja Hansa w 102 od dziś z przedpłatą 100 zł,
        /// paragon Jana 2 × 100 zł (B) gotówką i faktura Hansa 3 × 8,50 zł (A) przelewem, niezapłacona.</summary>
        public void Pobyty()
        {
            // Kind "Z" checks the guest in and "R" only reserves. The check-in starts yesterday
            // for 3 nights, so it is still in progress today with no departure.
            Meldunek = Nowa(P1, Jan, Dzis.AddDays(-1), 3, "Z", 200);
            Rezerwacja = Nowa(P2, Hans, Dzis, 2, "R", 150);
            // Settled in cash ("G") against the reservation, so the prepayments report later shows
            // 100 for room 102.
            K.Kasa.Przedplata(Rezerwacja.Id, Hans.Id, "G", 100, "Przedpłata", K.IdPracownika);
            Paragon = Wystaw("PA", Jan, "POKÓJ", "Nocleg", 2, 100, "B", "G", 200);
            K.Uslugi.Zapisz(new Usluga { Symbol = "KAWA", Nazwa = "Kawa", Cena = 8.50m, Vat = "A", Grupa = "GAS" });
            // No payment is recorded (zaplata 0), so the invoice stays open: 3 × 8.50 = 25.50 to
            // pay.
            Faktura = Wystaw("FV", Hans, "KAWA", "Kawa", 3, 8.50m, "A", "P", 0);
        }

        /// <summary>
        /// Fails the test with the service's own message when the save is rejected, so a broken
        /// fixture reports why instead of failing later on a missing row.
        /// </summary>
        public Rezerwacja Nowa(Pokoj p, Gosc g, DateTime od, int doby, string rodzaj, decimal cena)
        {
            var r = new Rezerwacja { PokojId = p.Id, GoscId = g.Id, PlatnikId = g.Id, Data = od, IloscDni = doby, Cena = cena };
            WynikOperacji w = K.Recepcja.Zapisz(r, rodzaj);
            Assert.True(w.Ok, w.Komunikat);
            return r;
        }

        /// <summary>
        /// The document kind is looked up by symbol with Single, which throws if the symbol is
        /// missing or duplicated. A zero payment leaves the payments list empty, and the document
        /// id is the first item of the returned tuple.
        /// </summary>
        public long Wystaw(string symbol, Gosc platnik, string indTyp, string nazwa, decimal ilosc, decimal cena, string vat, string forma, decimal zaplata) =>
            K.Rachunki.Wystaw(new Rachunek
            {
                PlatnikId = platnik.Id, Rodzaj = K.Rachunki.Repo.RodzajeDokumentow().Single(r => r.Symbol == symbol), FormaPlatnosci = forma,
                Pozycje = [new PozycjaRachunku { IndTyp = indTyp, Nazwa = nazwa, Ilosc = ilosc, Cena = cena, Vat = vat }],
                Platnosci = zaplata == 0 ? [] : [new Platnosc { Forma = forma, Kwota = zaplata }],
            }).Item1;

        public void Dispose() => B.Dispose();
    }

    /// <summary>Pokazuje okno (Shown wczytuje dane) i zwraca jego tabelę danych.</summary>
    private static CustomDataGridView Pokaz(Form f)
    {
        // The form is shown without a modal loop, so DoEvents is needed to process the pending
        // Shown event before the grid holds data.
        f.Show();
        Application.DoEvents();
        return StartProgramuTesty.Kontrolki<CustomDataGridView>(f).First();
    }

    /// <summary>Wiersze tabeli okna; każda kolumna okna musi mieć swoje pole w danych
    /// (poza formami płatności wg dni, gdzie kolumny są tylko dla form występujących w okresie).</summary>
    private static List<DataRow> Wiersze(CustomDataGridView g, bool kolumnyZDanych = true)
    {
        // The grid must be bound directly to a DataTable; any other binding fails here, before any
        // rows are read.
        var dt = Assert.IsType<DataTable>(g.DataSource);
        // Guards against a visible column whose DataPropertyName points at no field in the query
        // result.
        if (kolumnyZDanych) Assert.All(g.Columns.Cast<DataGridViewColumn>(), c => Assert.True(dt.Columns.Contains(c.DataPropertyName), c.DataPropertyName));
        return dt.Rows.Cast<DataRow>().ToList();
    }

    internal static void Kliknij(Control okno, string tekst) =>
        StartProgramuTesty.Kontrolki<Button>(okno).First(p => p.Text == tekst).PerformClick();

    /// <summary>
    /// Wykonuje akcję, zamykając okna komunikatów (MessageBox pod Mono) odpowiedzią <paramref name="odpowiedz"/>;
    /// zwraca ich treści.
    /// </summary>
    /// <param name="okno">wypełnia okno modalne programu (raz na każde otwarte), np. kartę gościa</param>
    internal static List<string> Komunikaty(Action akcja, DialogResult odpowiedz = DialogResult.OK, Action<Form>? okno = null)
    {
        // Collects the texts of every message box closed while the action runs, in the order they
        // appeared.
        var teksty = new List<string>();
        // Remembers modal windows already handed to the callback, so a window open across several
        // ticks is filled only once.
        var obsluzone = new HashSet<Form>();
        // A Windows Forms timer ticks on the UI thread, and it still fires while the action blocks
        // inside a modal dialog's message loop. That is how the dialogs get closed.
        using var zegar = new System.Windows.Forms.Timer { Interval = 100 };
        zegar.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f.GetType().Name == "MessageBoxForm")
                {
                    // The message box type and its text field are private, so both are reached by
                    // reflection on their names. The text is read before DialogResult is set,
                    // because setting it ends the dialog.
                    teksty.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f));
                    f.DialogResult = odpowiedz;
                }
                // poza obsługą zegara, by komunikaty otwarte przez okno też zostały zamknięte
                else if (f.Modal && okno is not null && obsluzone.Add(f)) f.BeginInvoke(new Action(() => okno(f)));
            }
        };
        zegar.Start();
        // Runs synchronously, and returns only after every modal window it opened has been closed
        // by the tick handler or by the callback.
        akcja();
        zegar.Stop();
        return teksty;
    }

    [Fact]
    public void RaportyZakresuDat_WierszeISumyZPobytowIEksportDoExcela()
    {
        using var t = new Stan();
        t.Pobyty();

        // 309 Przyjazdy (wczoraj–dziś): oba pobyty, po dacie
        using (var f = FormRaport.Przyjazdy(t.K).UstawDate(Dzis.AddDays(-1), Dzis))
        {
            // The date range is set before showing the form, because the Shown handler loads the
            // data for that range.
            var g = Pokaz(f);
            Assert.Equal([("101", "Kowalski Jan", 3), ("102", "Schmidt Hans", 2)],
                Wiersze(g).Select(r => (r.Str("pokoj"), r.Str("gosc"), r.Int("doby"))));
            // Checks the status label's count against the two rows above.
            Assert.Contains(StartProgramuTesty.Kontrolki<Label>(f), l => l.Text == "Pozycji: 2");

            // Excel: plik z widocznymi kolumnami tabeli i jej wierszami
            var folder = Path.Combine(Application.StartupPath, "Excel");
            // Files already present are recorded first, so that Except(...).Single() below finds
            // exactly the one workbook this click created.
            var przed = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xlsx") : [];
            // Wrapped in Komunikaty so that any confirmation shown after export is closed rather
            // than blocking the test.
            Komunikaty(() => Kliknij(f, "Excel"));
            var plik = Directory.GetFiles(folder, "*.xlsx").Except(przed).Single();
            try
            {
                // The sheet is read by the grid's Name. Its columns must match the visible grid
                // columns, in display order and under their header texts rather than their field
                // names.
                var arkusz = new ExcelClass().ExcelToDataTable(plik, g.Name);
                Assert.Equal(g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText),
                    arkusz.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(["101", "102"], arkusz.Rows.Cast<DataRow>().Select(r => r["Pokój"].ToString()));
                Assert.Equal("Schmidt Hans", arkusz.Rows[1]["Gość"]);
            }
            finally { File.Delete(plik); }
        }

        // 317 Goście w hotelu: tylko meldunek; 310 Pokoje wolne: tylko 103
        using (var f = FormRaport.WHotelu(t.K).UstawDate(Dzis))
            Assert.Equal(t.Meldunek.Id, Assert.Single(Wiersze(Pokaz(f))).Long("id"));
        // Room 101 is checked in and room 102 reserved for today, which leaves only 103 free.
        using (var f = FormRaport.PokojeWolne(t.K).UstawDate(Dzis))
            Assert.Equal("103", Assert.Single(Wiersze(Pokaz(f))).Str("pokoj"));

        // 321 Księga meldunkowa: meldunek z numerem 1; 406 Przedpłaty: 100 zł do rezerwacji Hansa
        using (var f = FormRaport.KsiegaMeldunkowa(t.K).UstawDate(Dzis.AddDays(-1), Dzis))
        {
            DataRow r = Assert.Single(Wiersze(Pokaz(f)));
            Assert.Equal((1L, "Kowalski Jan", "Polska"), (r.Long("lp"), r.Str("gosc"), r.Str("panstwo")));
        }
        using (var f = FormRaport.Przedplaty(t.K))
        {
            DataRow r = Assert.Single(Wiersze(Pokaz(f)));
            // Kind "G" is the cash form used for the prepayment in Pobyty.
            Assert.Equal((100m, "G", "102", "Schmidt Hans"), (r.Dec("kwota"), r.Str("forma"), r.Str("pokoj"), r.Str("platnik")));
        }

        // 331 Obłożenie dziś: 101 zameldowany, 102 zarezerwowany, 103 wolny
        using (var f = FormRaport.Oblozenie(t.K).UstawDate(Dzis, Dzis))
        {
            DataRow r = Assert.Single(Wiersze(Pokaz(f)));
            // Today two of three rooms are taken (one checked in, one reserved): 2/3 = 66.7%. The
            // reservation is today's one arrival, and the check-in ends after today, so there are
            // no departures.
            Assert.Equal((1, 1, 2, 1, 1, 0, 66.7m),
                (r.Int("zameldowane"), r.Int("zarezerwowane"), r.Int("zajete"), r.Int("wolne"), r.Int("przyjazdy"), r.Int("wyjazdy"), r.Dec("oblozenie")));
        }

        // 314 Płatności nierozliczone: faktura przelewem, 25,50 do zapłaty; 322 Pokoje niezapłacone: meldunek bez rachunku
        using (var f = FormRaport.Nierozliczone(t.K))
        {
            DataRow r = Assert.Single(Wiersze(Pokaz(f)));
            // The receipt was paid in full and drops out; only the invoice remains, with 3 × 8.50
            // = 25.50 due.
            Assert.Equal((t.Faktura, 25.50m, "Schmidt Hans"), (r.Long("id"), r.Dec("dozaplaty"), r.Str("platnik")));
        }
        using (var f = FormRaport.PokojeNiezaplacone(t.K))
            Assert.Equal(t.Meldunek.Id, Assert.Single(Wiersze(Pokaz(f))).Long("id"));

        // 327 Usługi oczekujące: nierozliczony meldunek i usługa dopisana gościowi (ilość ułamkowa, upust jak na rachunku)
        var wino = new UslugaOczekujaca { GoscId = t.Jan.Id, UslugaId = 1, Nazwa = "Wino", Ilosc = 1.5m, Cena = 10.05m, Upust = 50 };
        t.K.UslugiOczekujace.Dopisz(wino);
        // The stay row is 3 nights × 200 = 600, because the check-in has no bill of its own.
        using (var f = FormRaport.UslugiOczekujace(t.K))
            Assert.Equal([("usługa", "Kowalski Jan", 1.5m, wino.Wartosc), ("pobyt", "Kowalski Jan", 3m, 600m)],
                Wiersze(Pokaz(f)).Select(r => (r.Str("pozycja"), r.Str("gosc"), r.Dec("ilosc"), r.Dec("wartosc"))));
    }

    [Fact]
    public void RaportySprzedazyIGus_WierszeSumyIStawkiVat()
    {
        using var t = new Stan();
        t.Pobyty();
        // meldunek dwa lata temu, przez koniec marca: 2 noclegi w marcu i 1 w kwietniu
        int rok = Dzis.Year - 2;
        // Room 103 from 30 March for 3 nights gives the nights of 30 and 31 March plus 1 April.
        // That is 2 nights in March and 1 in April, for a guest from abroad.
        t.Nowa(t.P3, t.Hans, new DateTime(rok, 3, 30), 3, "Z", 120);
        // A one-night domestic stay in April, so April combines 1 domestic and 1 foreign night.
        t.Nowa(t.P2, t.Jan, new DateTime(rok, 4, 5), 1, "Z", 150);

        // 316 Raport sprzedaży: dwa dokumenty, suma i rejestr VAT (B 8% z 200, A 23% z 25,50)
        using (var f = new FormRaportSprzedazy(t.K))
        {
            var g = Pokaz(f);
            // This window loads nothing on Shown; the rows appear only after "Pokaż".
            Kliknij(f, "Pokaż");
            // VAT is taken out of the gross amount: 200 × 8/108 = 14.81 for rate B and 25.50 ×
            // 23/123 = 4.77 for rate A.
            Assert.Equal([(t.Paragon, 200m, 14.81m), (t.Faktura, 25.50m, 4.77m)],
                Wiersze(g).Select(r => (r.Long("id"), r.Dec("kwota"), r.Dec("vat"))));
            string podsumowanie = StartProgramuTesty.Kontrolki<TextBox>(f).Single(x => x.Multiline).Text;
            // The summary is fixed-width text, so the expected fragments rebuild the same padding
            // around Ui.Kwota. The net total is 225.50 − (14.81 + 4.77) = 225.50 − 19.58 = 205.92.
            Assert.Contains($"Brutto:     {Ui.Kwota(225.50m),14}", podsumowanie);
            Assert.Contains($"Zapłacono:  {Ui.Kwota(200m),14}", podsumowanie);
            Assert.Contains($"  {"razem",-8} {Ui.Kwota(205.92m),11} {Ui.Kwota(19.58m),10} {Ui.Kwota(225.50m),11}", podsumowanie);
        }

        // 318 Sprzedaż usług: ilości i kwoty wg usług
        using (var f = new FormRaportSprzedazy(t.K, WariantSprzedazy.Uslugi))
        {
            var g = Pokaz(f);
            Kliknij(f, "Pokaż");
            // Net equals gross minus the VAT computed above: 25.50 − 4.77 = 20.73 and 200 − 14.81
            // = 185.19. The rows are ordered by item type.
            Assert.Equal([("KAWA", 3m, 20.73m, 25.50m), ("POKÓJ", 2m, 185.19m, 200m)],
                Wiersze(g).Select(r => (r.Str("ind_typ"), r.Dec("ilosc"), r.Dec("netto"), r.Dec("brutto"))));
        }

        // 313 Formy płatności wg dni: kolumna na każdą formę z danych
        using (var f = new FormRaportSprzedazy(t.K, WariantSprzedazy.FormyWgDni))
        {
            var g = Pokaz(f);
            Kliknij(f, "Pokaż");
            // Column checking is off here because the grid's columns follow the payment forms
            // found in the period. The invoice counts under its form "P" even though nothing was
            // paid on it.
            DataRow r = Assert.Single(Wiersze(g, false));
            Assert.Equal((2, 200m, 25.50m, 225.50m), (r.Int("dokumentow"), r.Dec("f_G"), r.Dec("f_P"), r.Dec("razem")));
        }

        // 411 Zapłaty do dokumentów: paragon z wpłatą KP, faktura bez wpłaty
        using (var f = new FormRaportSprzedazy(t.K, WariantSprzedazy.Zaplaty))
        {
            var g = Pokaz(f);
            Kliknij(f, "Pokaż");
            // The unpaid invoice gets 0 and an empty form, not a missing row, so every document
            // appears once.
            Assert.Equal([(t.Paragon, 200m, "G"), (t.Faktura, 0m, "")],
                Wiersze(g).Select(r => (r.Long("id"), r.Dec("kwota_kas"), r.Str("forma_kas"))));
        }

        // 315 GUS za tamten rok: gość zagraniczny w marcu, krajowy w kwietniu
        using (var f = new FormRaportGus(t.K))
        {
            f.Show();
            Application.DoEvents();
            // The year is set after showing the form and before clicking "Pokaż", so the report is
            // built for the year of the two older stays.
            StartProgramuTesty.Kontrolki<NumericUpDown>(f).Single().Value = rok;
            Kliknij(f, "Pokaż");
            var gridy = StartProgramuTesty.Kontrolki<CustomDataGridView>(f).ToList();
            // The first grid has one row per month (index 2 is March, 3 is April) and a totals row
            // at index 12; the second grid has one row per country.
            var miesiace = Wiersze(gridy[0]);
            Assert.Equal((1L, 1L, 2L, 2L, 2L), (miesiace[2].Long("korzystajacy"), miesiace[2].Long("korzystajacy_zagr"),
                miesiace[2].Long("noclegi"), miesiace[2].Long("noclegi_zagr"), miesiace[2].Long("pokojonoce")));
            // In April the Polish guest is the only new guest, but the nights include the foreign
            // guest's remaining 1 April night: 2 in total, 1 of them foreign.
            Assert.Equal((1L, 0L, 2L, 1L), (miesiace[3].Long("korzystajacy"), miesiace[3].Long("korzystajacy_zagr"),
                miesiace[3].Long("noclegi"), miesiace[3].Long("noclegi_zagr")));
            Assert.Equal(("RAZEM", 2L, 4L), (miesiace[12].Str("nazwa"), miesiace[12].Long("korzystajacy"), miesiace[12].Long("noclegi")));
            Assert.Equal([("Niemcy", 1L, 3L, 1L), ("Polska", 1L, 1L, 0L)],
                Wiersze(gridy[1]).Select(r => (r.Str("panstwo"), r.Long("korzystajacy"), r.Long("noclegi"), r.Long("m03"))));
        }
    }

    /// <summary>Ustawia bieżący wiersz tabeli słownika na rekord o danym id.</summary>
    private static void Zaznacz(DataGridView g, long id)
    {
        // Single throws if the id is missing or repeated among the bound rows.
        var w = g.Rows.Cast<DataGridViewRow>().Single(x => Convert.ToInt64(((DataRowView)x.DataBoundItem)["id"]) == id);
        // The first visible cell is used because the grid refuses a hidden cell, such as an id
        // column, as its current cell.
        g.CurrentCell = w.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
    }

    /// <summary>Kliknięcie nagłówka wiersza tabeli edycyjnej o danej wartości kolumny i klawisz Delete
    /// (pytanie – Tak); zwraca komunikaty.</summary>
    private static List<string> UsunWiersz(DataGridView g, string kolumna, string wartosc)
    {
        // OnMouseDown, OnMouseUp and OnKeyDown are protected on Control, so they are called by
        // reflection to simulate user input on the grid.
        void Wyslij(string metoda, EventArgs e) =>
            typeof(Control).GetMethod(metoda, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(g, [e]);
        // The y coordinate is the middle of the row's on-screen rectangle, and x = 5 falls in the
        // row header. A click there selects the whole row before Delete is sent.
        var w = g.GetRowDisplayRectangle(g.Rows.Cast<DataGridViewRow>().First(r => r.DataBoundItem is DataRowView v && v.Row.Str(kolumna) == wartosc).Index, false);
        Wyslij("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, w.Y + w.Height / 2, 0));
        Wyslij("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, w.Y + w.Height / 2, 0));
        // Only the key press runs inside Komunikaty. The confirmation it raises is answered Yes.
        return Komunikaty(() => Wyslij("OnKeyDown", new KeyEventArgs(Keys.Delete)), DialogResult.Yes);
    }

    /// <summary>
    /// Reads a private instance field of the form by name. The bang makes a wrong name throw a
    /// NullReferenceException instead of returning null.
    /// </summary>
    internal static T Pole<T>(Form f, string nazwa) =>
        (T)f.GetType().GetField(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);

    [Fact]
    public void Slowniki_DodajPoprawUsunIOdmowyUsuniecia()
    {
        using var t = new Stan();
        // The receipt links this guest to a sales document, and the reservation links the other
        // guest and room 101 to a stay. The delete refusals below rely on both links.
        t.Wystaw("PA", t.Jan, "POKÓJ", "Nocleg", 1, 100, "B", "G", 100);
        t.Nowa(t.P1, t.Hans, Dzis, 1, "R", 200);

        // 503 Goście: „Dodaj” → karta gościa, państwo z listy daje id państwa
        using (var f = new FormGoscie(t.K))
        {
            var g = Pokaz(f);
            Komunikaty(() => Kliknij(f, "Dodaj (Ins)"), okno: karta =>
            {
                Pole<TextBox>(karta, "_nazwisko").Text = "Nowak";
                Pole<TextBox>(karta, "_imie").Text = "Ewa";
                // Typing a country name that exists in the dictionary must resolve to its id; the
                // fixture gives that country id 2.
                Pole<ComboBox>(karta, "_panstwo").Text = "Niemcy";
                Kliknij(karta, "Zapisz");
            });
            // After saving, the new guest becomes the grid's current row, so its id is read from
            // there.
            long ewa = Gridy.IdBiezacego(g);
            Assert.Equal(("Nowak", "Ewa", 2L), (t.K.Goscie.Pobierz(ewa)!.Nazwisko, t.K.Goscie.Pobierz(ewa)!.Imie, t.K.Goscie.Pobierz(ewa)!.PanstwoId));
            // „Popraw”
            Komunikaty(() => Kliknij(f, "Popraw (F2)"), okno: karta =>
            {
                Pole<TextBox>(karta, "_miasto").Text = "Wrocław";
                Kliknij(karta, "Zapisz");
            });
            Assert.Equal("Wrocław", t.K.Goscie.Pobierz(ewa)!.Miasto);
            Assert.Contains(Wiersze(g), r => r.Long("id") == ewa && r.Str("miasto") == "Wrocław");

            // gość z dokumentem sprzedaży i gość z rezerwacją – odmowa z komunikatem programu
            Zaznacz(g, t.Jan.Id);
            // Refusals come as a single message box with no confirmation question, and the guest
            // row stays in the database.
            Assert.Equal(["Nie można usunąć gościa.\nGość występuje w dokumentach sprzedaży."], Komunikaty(() => Kliknij(f, "Usuń (Del)")));
            Zaznacz(g, t.Hans.Id);
            Assert.Equal(["Nie można usunąć gościa.\nGość występuje w rezerwacjach / meldunkach."], Komunikaty(() => Kliknij(f, "Usuń (Del)")));
            Assert.NotNull(t.K.Goscie.Pobierz(t.Jan.Id));
            // usunięcie po potwierdzeniu
            Zaznacz(g, ewa);
            Assert.Equal(["Czy na pewno usunąć wybranego gościa?"], Komunikaty(() => Kliknij(f, "Usuń (Del)"), DialogResult.Yes));
            Assert.Null(t.K.Goscie.Pobierz(ewa));
            Assert.DoesNotContain(Wiersze(g), r => r.Long("id") == ewa);
        }

        // 504 Usługi: usługa z dokumentu; 9001 Pokoje: pokój z rezerwacją
        using (var f = new FormUslugi(t.K))
        {
            // The service with id 1 is expected to be referenced by the receipt issued above, so
            // deleting it is refused.
            Zaznacz(Pokaz(f), 1);
            Assert.Equal(["Nie można usunąć usługi.\nUsługa występuje w dokumentach sprzedaży. Zamiast usuwać – zablokuj sprzedaż."],
                Komunikaty(() => Kliknij(f, "Usuń (Del)")));
        }
        using (var f = new FormPokoje(t.K))
        {
            Zaznacz(Pokaz(f), t.P1.Id);
            Assert.Equal(["Pokój ma rezerwacje lub meldunki – nie można go usunąć.\nMożesz oznaczyć go jako wyłączony z eksploatacji."],
                Komunikaty(() => Kliknij(f, "Usuń (Del)")));
            // The grid is looked up again rather than reused; the delete is answered Yes, and the
            // room without stays is removed.
            Zaznacz(StartProgramuTesty.Kontrolki<CustomDataGridView>(f).First(), t.P3.Id);
            Komunikaty(() => Kliknij(f, "Usuń (Del)"), DialogResult.Yes);
            Assert.Null(t.K.Pokoje.Pobierz(t.P3.Id));
        }

        // 9003 Pokojowe, „Pokojowe i PIN-y”: nowa pokojowa bez PIN-u (aktywna) – wyłączenie; włączenie bez PIN-u – odmowa
        var anna = new Gosc { Nazwisko = "Nowicka", Imie = "Anna", Plec = "P" };
        t.K.Goscie.Zapisz(anna);
        using (var f = new FormPokojowe(t.K))
        {
            f.Show();
            // Index 3 is the tab holding the persons grid.
            StartProgramuTesty.Kontrolki<TabControl>(f).Single().SelectedIndex = 3;
            Zaznacz(Pole<CustomDataGridView>(f, "_gOsoby"), anna.Id);
            // A new person without a PIN starts out active, so the first toggle deactivates them
            // silently.
            Assert.Empty(Komunikaty(() => Kliknij(f, "Aktywna / nieaktywna")));
            // The row is selected again before the second toggle; reactivating without a PIN is
            // refused.
            Zaznacz(Pole<CustomDataGridView>(f, "_gOsoby"), anna.Id);
            Assert.Equal(["Najpierw ustaw PIN."], Komunikaty(() => Kliknij(f, "Aktywna / nieaktywna")));
            Assert.False(Assert.Single(t.K.Pokojowe.Pokojowe()).Aktywna);
        }

        // 505 Państwa: dopisanie, zmiana i usunięcie (nagłówek wiersza, Delete) w tabeli, „Zapisz”; państwo z gośćmi – odmowa
        using (var f = FormTabelaEdycyjna.Panstwa(null!, t.K))
        {
            f.Show();
            Application.DoEvents();
            var siatka = StartProgramuTesty.Kontrolki<DataGridView>(f).Single();
            var dt = (DataTable)siatka.DataSource;
            DataRow nowy = dt.NewRow();
            nowy["nazwa"] = "Austria";
            nowy["nazwa_skr"] = "AT";
            // The row is added straight to the bound DataTable, standing for a typed entry, and is
            // saved only by "Zapisz".
            dt.Rows.Add(nowy);
            dt.Rows.Cast<DataRow>().Single(r => r.Str("nazwa") == "Czechy")["waluta"] = "EUR";
            // Delete only marks the row. The prompt itself says removal happens on save.
            Assert.Equal(["Usunąć zaznaczony wiersz (po zapisie)?"], UsunWiersz(siatka, "nazwa", "Niemcy"));
            // nowy wiersz wpisany w wiersz „*” siatki i przejście do następnej komórki (Mono bez obejścia: ArgumentOutOfRangeException)
            siatka.CurrentCell = siatka[siatka.Columns["nazwa"].Index, siatka.NewRowIndex];
            // A value typed into the grid's new-row line is committed by marking the cell dirty
            // and then moving to the next cell in the same row.
            siatka.BeginEdit(true);
            siatka.EditingControl.Text = "Hiszpania";
            siatka.NotifyCurrentCellDirty(true);
            siatka.CurrentCell = siatka[siatka.Columns["nazwa_skr"].Index, siatka.CurrentCellAddress.Y];
            // Deleting the country is refused because a guest still refers to it. The other
            // changes in the same save (the added, edited and typed rows) are still stored, as the
            // next assertion checks.
            Assert.Equal(["Nie można usunąć – państwo ma 1 gości w słowniku."], Komunikaty(() => Kliknij(f, "Zapisz")));
            DataTable panstwa = t.K.Administracja.Panstwa();
            Assert.Equal(("AT", "EUR", 1, 1), (panstwa.Rows.Cast<DataRow>().Single(r => r.Str("nazwa") == "Austria").Str("nazwa_skr"),
                panstwa.Rows.Cast<DataRow>().Single(r => r.Str("nazwa") == "Czechy").Str("waluta"),
                panstwa.Rows.Cast<DataRow>().Count(r => r.Str("nazwa") == "Niemcy"),
                panstwa.Rows.Cast<DataRow>().Count(r => r.Str("nazwa") == "Hiszpania")));
            // The grid is looked up again because saving may rebind it; the count is that of the
            // reloaded table.
            Assert.Equal(12, ((DataTable)StartProgramuTesty.Kontrolki<DataGridView>(f).Single().DataSource).Rows.Count);
            // państwo dopisane wyżej: usunięte z tabeli po zapisie
            UsunWiersz(siatka, "nazwa", "Austria");
            Assert.Empty(Komunikaty(() => Kliknij(f, "Zapisz")));
            Assert.DoesNotContain(t.K.Administracja.Panstwa().Rows.Cast<DataRow>(), r => r.Str("nazwa") == "Austria");
        }

        // 705 Rodzaje dokumentów: nowy rodzaj z samą nazwą i symbolem, potem usunięty; rodzaj z dokumentami – odmowa
        using (var f = FormTabelaEdycyjna.RodzajeDokumentow(t.K))
        {
            f.Show();
            Application.DoEvents();
            var siatka = StartProgramuTesty.Kontrolki<DataGridView>(f).Single();
            var dt = (DataTable)siatka.DataSource;
            DataRow nowy = dt.NewRow();
            nowy["nazwa"] = "Rachunek";
            nowy["symbol"] = "RA";
            dt.Rows.Add(nowy);
            // Kind PA has the one receipt issued earlier in this test, so its deletion is refused
            // on save while the new kind RA is saved.
            UsunWiersz(siatka, "symbol", "PA");
            Assert.Equal(["Nie można usunąć – istnieje 1 dokumentów tego rodzaju."], Komunikaty(() => Kliknij(f, "Zapisz")));
            Assert.Equal(["PA", "FV", "FK", "FZB", "RA"], t.K.Administracja.RodzajeDokumentow().Rows.Cast<DataRow>().Select(r => r.Str("symbol")));
            UsunWiersz(siatka, "symbol", "RA");
            Assert.Empty(Komunikaty(() => Kliknij(f, "Zapisz")));
            Assert.Equal(["PA", "FV", "FK", "FZB"], t.K.Administracja.RodzajeDokumentow().Rows.Cast<DataRow>().Select(r => r.Str("symbol")));
        }
    }

    [Fact]
    public void Parametry_DaneFirmyStawkiFormyFlagiIPracownicyZDostepemDoMenu()
    {
        using var t = new Stan();
        var adm = t.K.Administracja;

        // 706: nagłówek, stawka B 5%, forma płatności C usunięta i B dopisana z pytaniem, flaga osobodnia
        using (var f = new FormParametry(t.K))
        {
            f.Show();
            Application.DoEvents();
            // Header field 0 holds the business name, and field 11 is read back below through
            // Jaka(403013).
            Pole<TextBox[]>(f, "_naglowek")[0].Text = "Hotel Pod Lipą";
            Pole<TextBox[]>(f, "_naglowek")[11].Text = "525-000-10-09";
            Pole<NumericUpDown[]>(f, "_stawki")[1].Value = 5;
            var formy = Pole<DataGridView>(f, "_formy");
            // Saved forms of payment are listed in order; the last grid row is the new-row
            // placeholder, so it is skipped.
            Assert.Equal(["G", "K", "C", "P"], formy.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells[0].Value));
            formy.Rows.RemoveAt(2);
            // Entered in lower case; the saved settings are expected under key "B".
            formy.Rows.Add("b", "BLIK", "Kod BLIK:");
            Pole<CheckBox[]>(f, "_flagi")[0].Checked = true;
            // A successful save reports itself in a message, so the expected text is matched to
            // confirm the save ran.
            Assert.Equal(["Parametry zapisane. Część ustawień zadziała po ponownym uruchomieniu programu."], Komunikaty(() => Kliknij(f, "Zapisz")));
        }
        var par = t.K.Parametry;
        // Index 2 was left untouched and is expected to keep its stored value.
        Assert.Equal(("Hotel Pod Lipą", "ul. Główna 1", "525-000-10-09"), (par.DaneFirmy()[0], par.DaneFirmy()[2], par.Jaka(403013)));
        Assert.Equal((23m, 5m, 5m), (par.StawkiVat()["A"], par.StawkiVat()["B"], par.StawkiVat()["C"]));
        // The removed "C" is gone, and the new form is appended after the existing ones.
        Assert.Equal(["G", "K", "P", "B"], par.FormyPlatnosci().Keys);
        Assert.Equal(("BLIK", "Kod BLIK:"), (par.FormyPlatnosci()["B"], par.PytaniaFormPlatnosci()["B"]));
        // Only the first flag was checked, so parameter 1 reads "1" and parameter 2 stays "0".
        Assert.Equal(("1", "0"), (adm.ZnakParametru(1), adm.ZnakParametru(2)));

        // Pracownicy: nowy (FormPracownik) z edycją i prawem storna, potem dostęp do jednej opcji menu
        using (var f = new FormParametry(t.K))
        {
            f.Show();
            Application.DoEvents();
            // A new form reads the parameters from the database, so the saved 5% rate must show
            // up.
            Assert.Equal(5m, Pole<NumericUpDown[]>(f, "_stawki")[1].Value);
            var zakladki = StartProgramuTesty.Kontrolki<TabControl>(f).Single();
            // Index 4 is the employees tab, which holds the "Dodaj" button used next.
            zakladki.SelectedIndex = 4;
            Komunikaty(() => Kliknij(f, "Dodaj"), okno: p =>
            {
                var pola = StartProgramuTesty.Kontrolki<TextBox>(p).ToList();
                (pola[0].Text, pola[1].Text, pola[2].Text) = ("recepcja", "Anna Recepcja", "abcd");
                StartProgramuTesty.Kontrolki<ComboBox>(p).Single().SelectedIndex = 1;
                StartProgramuTesty.Kontrolki<CheckBox>(p).Single(c => c.Text == "Wykonanie storna").Checked = true;
                Kliknij(p, "Zapisz");
            });
            // Logging in with the new credentials proves the employee was saved; the bang assumes
            // the login succeeds.
            Uzytkownik u = t.K.Uzytkownicy.Zaloguj("recepcja", "abcd")!;
            Assert.Equal(("Anna Recepcja", "10000001000", true), (u.Imie, u.Uprawnienia, u.MozeEdytowac));
            var prac = Pole<CustomDataGridView>(f, "_prac");
            Assert.Contains(Wiersze(prac), r => r.Long("id") == u.Id);

            Zaznacz(prac, u.Id);
            List<string> opcje = [];
            Komunikaty(() => Kliknij(f, "Popraw"), okno: p =>
            {
                var menu = StartProgramuTesty.Kontrolki<CheckedListBox>(p).Single();
                opcje = menu.Items.Cast<string>().ToList();
                // The first option is checked only if the list has items, so an empty list fails
                // on the Take(2) assertion below and not inside the callback.
                if (opcje.Count > 0) menu.SetItemChecked(0, true);
                Kliknij(p, "Zapisz");
            });
            // The list is captured from inside the callback, because the window is closed when
            // Komunikaty returns.
            Assert.Equal(["Recepcja › Grafik", "Recepcja › Pokojowe"], opcje.Take(2));
            Assert.Equal([(1101, true), (1102, false)], adm.DostepDoMenu(u.Id).Take(2).Select(m => (m.Pomeg, m.Dostep)));
            // Menu definitions are cached, so Odswiez reloads them before access is checked per
            // option.
            par.Odswiez();
            Assert.Equal([true, false], par.Menu()[0].Opcje.Take(2).Select(o => o.Dostepna(u.Id)));
            // menu główne z bazy nowego pracownika: „Parametry programu” wyłączone, kafelek „Goście” – odmowa
            using (var glowna = new FormGlowna(new Kontekst(t.B.Baza) { Pracownik = u }))
            {
                glowna.Show();
                Assert.False(glowna.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Narzędzia")
                    .DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Parametry programu").Enabled);
                Assert.Equal(["Funkcja \"Goście\" nie jest dostępna dla zalogowanego pracownika."],
                    Komunikaty(() => StartProgramuTesty.Kontrolki<Button>(glowna).First(p => p.Text.StartsWith("Goście")).PerformClick()));
            }
            Assert.Equal("abcd", adm.Pracownicy().Rows.Cast<DataRow>().Single(r => r.Long("id") == u.Id).Str("haslo"));

            // login zajęty i konto administratora – odmowy z komunikatem
            Assert.Equal(["Zapis pracownika nie powiodła się:\n\nPracownik o loginie „admin” już istnieje."],
                Komunikaty(() => Kliknij(f, "Dodaj"), okno: p =>
                {
                    StartProgramuTesty.Kontrolki<TextBox>(p).First().Text = "admin";
                    StartProgramuTesty.Kontrolki<TextBox>(p).ElementAt(2).Text = "x";
                    Kliknij(p, "Zapisz");
                    // A failed save leaves the window open, so it is closed here or Komunikaty
                    // would not return.
                    p.Close();
                }));
            Zaznacz(prac, 1);
            // The confirmation is answered Yes, and only then does the refusal for account 1
            // appear.
            Assert.Equal(["Usunąć zaznaczonego pracownika?", "Konta administratora (nr 1) nie można usunąć."],
                Komunikaty(() => Kliknij(f, "Usuń"), DialogResult.Yes));
            // The administrator and the new employee remain; the rejected duplicate login added no
            // row.
            Assert.Equal(2, adm.Pracownicy().Rows.Count);
        }

        // administrator: menu z bazy ma wszystkie pozycje włączone i te same co menu domyślne (bez wierszy menu w bazie)
        // oraz „Narzędzia .NET”
        List<string> Menu()
        {
            // Builds each entry as "menu › item", with "-" for separators and a suffix for
            // disabled items, so menus can be compared as plain text.
            using var glowna = new FormGlowna(t.K);
            glowna.Show();
            return glowna.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()
                .Select(i => $"{m.Text} › {(i is ToolStripSeparator ? "-" : i.Text)}{(i.Enabled ? "" : " (wyłączone)")}")).ToList();
        }
        List<string> zBazy = Menu();
        // Removing these menu rows makes the program fall back to its default menu. After the
        // reload, that menu must equal the database one minus its "Narzędzia .NET" entries.
        t.B.Baza.Wykonaj("DELETE FROM startmag WHERE pomeg BETWEEN 1001 AND 1999");
        par.Odswiez();
        Assert.Equal(Menu(), zBazy.Where(m => !m.StartsWith("Narzędzia .NET")));
    }

    [Fact]
    public void EdytorWydrukow_OtwarcieZmianaZapisLokalnyIKopiaZapasowa()
    {
        using var t = new Stan();
        string lokalny = UstawieniaWydrukow.KatalogLokalny;
        // A unique temp directory stands in for the local templates folder, so saves and .bak
        // copies never touch a shared one. The old path is restored in finally.
        UstawieniaWydrukow.KatalogLokalny = Path.Combine(Path.GetTempPath(), "wzory_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // 9002: edytor z wzorem karty zakwaterowania i danymi firmy z parametrów
            WydrukiDokumentow.OtworzEdytor(null!, t.K, WzoryDomyslne.KartaZakwaterowania);
            // The editor is opened non-modally, so it is found among open forms; Single fails if
            // none or several are open.
            using var edytor = Application.OpenForms.OfType<weldaZa.Wydruki.Edytor.FormEdytorWydrukow>().Single();
            Assert.Equal("Hotel", UstawieniaWydrukow.DaneFirmy["nazwa1"]);
            // StatusStrip derives from ToolStrip, so it is excluded to reach the button bar.
            var pasek = edytor.Controls.OfType<ToolStrip>().First(x => x is not StatusStrip);
            void Przycisk(string tekst) => pasek.Items.Cast<ToolStripItem>().First(x => x.Text == tekst).PerformClick();
            // Line counts are compared by splitting on CRLF, matching how the saved file is read
            // back.
            int linii = WzoryDomyslne.WzorKartyZakwaterowania.Split(["\r\n"], StringSplitOptions.None).Length;
            string Linie(string plik) => File.ReadAllText(plik, System.Text.Encoding.GetEncoding(1250));

            // zmiana i „Zapisz jako…” do katalogu lokalnego; drugi zapis tego pliku zostawia kopię .bak
            Przycisk("Duplikuj linię");
            Assert.Empty(Komunikaty(() => Przycisk("Zapisz jako…"), okno: z =>
            {
                z.Controls.OfType<TextBox>().Single().Text = "karta_recepcja";
                // The second option picks the local directory as the save target; the dialog is
                // confirmed through its AcceptButton.
                z.Controls.OfType<RadioButton>().ElementAt(1).Checked = true;
                ((Button)z.AcceptButton).PerformClick();
            }));
            string plik = Path.Combine(UstawieniaWydrukow.KatalogLokalny, "karta_recepcja.wzr");
            string poPierwszym = Linie(plik);
            // One duplicated line gives exactly one extra line in the saved template.
            Assert.Equal(linii + 1, poPierwszym.Split(["\r\n"], StringSplitOptions.None).Length);
            Przycisk("Duplikuj linię");
            Assert.Empty(Komunikaty(() => Przycisk("Zapisz")));
            Assert.Equal(linii + 2, Linie(plik).Split(["\r\n"], StringSplitOptions.None).Length);
            // Overwriting the existing file must first copy the previous content to exactly one
            // timestamped .bak file, whose text equals the first save.
            Assert.Equal(poPierwszym, Linie(Assert.Single(Directory.GetFiles(UstawieniaWydrukow.KatalogLokalny, "karta_recepcja.wzr.*.bak"))));
            edytor.Close();
        }
        finally
        {
            // The temp directory is removed recursively with any .bak files before the path is
            // restored.
            if (Directory.Exists(UstawieniaWydrukow.KatalogLokalny)) Directory.Delete(UstawieniaWydrukow.KatalogLokalny, true);
            UstawieniaWydrukow.KatalogLokalny = lokalny;
        }
    }
}
