/*
 * Builds three maintenance windows. Each one collects choices from its controls and passes them to
 * a method on the shared Kontekst, then shows the result through the Ui helpers. The key-layout
 * window computes a plan on demand and keeps it in a field. It writes that plan only after a
 * password check and a confirmation. The recovery window ORs the checked options into an
 * OpcjeOdtwarzania flag set, runs the job, appends the report to a dated log file and previews it.
 * The reset window does the same with ZakresZerowania flags behind a typed password and a
 * confirmation, and it also offers a separate database copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CustomGrid;
using beldaLor.Core;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Druk;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Rozmieszczenie klawiszy potraw na ekranach.</summary>
public sealed class FormRozmieszczenieKlawiszy : Form
{
    /// <summary>
    /// Holds the list from the last successful Pokaz, and Zapisz writes exactly this list. Changing
    /// the mode or the skip-inactive box without pressing Ustaw again leaves the earlier plan in
    /// force. The list stays empty until the first Ustaw, and while it is empty saving is blocked.
    /// </summary>
    List<KlawiszAuto> _plan = [];

    public FormRozmieszczenieKlawiszy(Kontekst k)
    {
        Ui.UstawFormularz(this, "Automatyczne rozmieszczanie przycisków", new Size(860, 600), false);

        var wgGrup = new RadioButton { Text = "wg grup (ekran = pierwszy znak grupy)", AutoSize = true, Checked = true };
        var wgNazwy = new RadioButton { Text = "wg pola „nazwa” (ekran = nazwa × 2 + 10)", AutoSize = true };
        var pominNieaktywne = new CheckBox { Text = "pomiń nieaktywne", AutoSize = true, Checked = true };
        var usunWszystkie = new CheckBox { Text = "przy zapisie usuń wszystkie klawisze potraw (jak w VFP); bez zaznaczenia – tylko na ekranach z planu", AutoSize = true };

        var grid = Gridy.Nowy("menuauto_plan", "Rozmieszczenie klawiszy",
            new Kol("poziom", "Ekran", 60),
            new Kol("y", "Wiersz", 60),
            new Kol("x", "Kolumna", 60),
            new Kol("indeks", "Indeks", 80),
            new Kol("nazwa", "Potrawa", 280));

        var opis = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.DimGray };

        // Asks Narzedzia.Rozmiesc for a plan using the selected mode and the skip-inactive flag,
        // wrapped in Ui.Bezpiecznie. When the call yields null, the grid, the summary and _plan
        // all keep their previous contents.
        void Pokaz()
        {
            var lista = Ui.Bezpiecznie(this, () => k.Narzedzia.Rozmiesc(
                    wgGrup.Checked ? RozmieszczenieKlawiszy.WgGrup : RozmieszczenieKlawiszy.WgPolaNazwa, pominNieaktywne.Checked), "Odczyt danych");
            if (lista is null)
            {
                return;
            }
            _plan = lista;
            // The column names match the Kol keys given to the grid, so the columns bind to them.
            // A new table replaces the old one on every run.
            var tabela = new DataTable();
            tabela.Columns.Add("poziom", typeof(int));
            tabela.Columns.Add("y", typeof(int));
            tabela.Columns.Add("x", typeof(int));
            tabela.Columns.Add("indeks", typeof(string));
            tabela.Columns.Add("nazwa", typeof(string));
            foreach (var x in lista)
            {
                tabela.Rows.Add(x.Poziom, x.Y, x.X, x.Indeks, x.Nazwa);
            }
            grid.DataSource = tabela;
            // Groups keys by screen, sorts the screens and prints each as two digits with its
            // count. For example, five keys on screen 3 and two on screen 12 give "Klawiszy: 7,
            // ekrany: 03 (5), 12 (2)".
            opis.Text = lista.Count == 0 ? "Brak potraw do rozmieszczenia." :
                $"Klawiszy: {lista.Count}, ekrany: {string.Join(", ", lista.GroupBy(x => x.Poziom).OrderBy(x => x.Key).Select(x => $"{x.Key:00} ({x.Count()})"))}";
        }

        // With four columns, the two radios, the checkbox and the button fill the first row. The
        // description and the delete-all checkbox each span all four columns on rows of their own.
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.TloPaska };
        panel.Controls.Add(wgGrup);
        panel.Controls.Add(wgNazwy);
        panel.Controls.Add(pominNieaktywne);
        panel.Controls.Add(Ui.PrzyciskGlowny("Ustaw", (_, _) => Pokaz(), 90));
        panel.Controls.Add(opis);
        panel.SetColumnSpan(opis, 4);
        panel.Controls.Add(usunWszystkie);
        panel.SetColumnSpan(usunWszystkie, 4);

        Controls.Add(grid);
        Controls.Add(panel);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.PrzyciskGlowny("Zapisz", (_, _) =>
            {
                if (_plan.Count == 0)
                {
                    Ui.Uwaga(this, "Najpierw ustaw rozmieszczenie.");
                    return;
                }
                // Both the password check and the question must pass; declining either returns
                // without writing. Without delete-all, the message lists only the distinct plan
                // screens, sorted and shown as two digits, so a plan on screens 5 and 2 reads "02,
                // 05".
                if (!Haslo.Sprawdz(this, "ascf4", "Zapis rozmieszczenia klawiszy") || !Ui.Pytanie(this,
                        (usunWszystkie.Checked ? "Wszystkie klawisze potraw zostaną usunięte" : $"Klawisze potraw na ekranach {string.Join(", ", _plan.Select(x => x.Poziom).Distinct().OrderBy(x => x).Select(x => x.ToString("00")))} zostaną usunięte")
                        + $" i zastąpione {_plan.Count} nowymi. Kontynuować?", "Zapis rozmieszczenia"))
                {
                    return;
                }
                // The delete-all flag is passed through, so Narzedzia decides what gets removed
                // before the plan is inserted. The success message appears only when Bezpiecznie
                // reports true.
                if (Ui.Bezpiecznie(this, () => { k.Narzedzia.ZapiszRozmieszczenie(_plan, usunWszystkie.Checked); }, "Operacja na bazie danych"))
                {
                    Ui.Info(this, $"Zapisano {_plan.Count} klawiszy. Położenie można poprawić na ekranie stolików w trybie edycji układu (procedura 1017).");
                }
            }, 90)));
    }
}

/// <summary>Odtwarzanie awaryjne. Część operacji zmienia dane w bazie.</summary>
public sealed class FormOdtwarzanie : Form
{
    public FormOdtwarzanie(Kontekst k)
    {
        Ui.UstawFormularz(this, "Odtwarzanie awaryjne", new Size(640, 520), dialog: false);
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12), AutoScroll = true };

        // The default range covers all of today, from midnight to 23:59:59, because the end is
        // tomorrow minus one second.
        var od = Ui.DataGodzina(140);
        od.Value = DateTime.Today;
        var @do = Ui.DataGodzina(140);
        @do.Value = DateTime.Today.AddDays(1).AddSeconds(-1);
        var zakres = new FlowLayoutPanel { AutoSize = true };
        zakres.Controls.Add(Ui.Etykieta("Od:"));
        zakres.Controls.Add(od);
        zakres.Controls.Add(Ui.Etykieta("Do:"));
        zakres.Controls.Add(@do);
        t.Controls.Add(new Label { Text = "Obliczenia w zadanym okresie, aktualizacja na żądanie.", AutoSize = true, Font = Ui.CzcionkaPogrubiona });
        t.Controls.Add(zakres);

        var opcje = new List<(CheckBox Box, OpcjeOdtwarzania Flaga)>();
        // Creates a checkbox, records it with its flag in opcje and adds it to the layout. The
        // boxes therefore appear in the order of the calls, and passing false for aktywna starts a
        // box disabled.
        CheckBox Box(string tekst, OpcjeOdtwarzania o, bool aktywna = true)
        {
            var c = new CheckBox { Text = tekst, AutoSize = true, Enabled = aktywna };
            opcje.Add((c, o));
            t.Controls.Add(c);
            return c;
        }

        Box("Sprawdź, czy zmieniono ceny gastronomiczne", OpcjeOdtwarzania.SprawdzCenyGastronomiczne);
        Box("Pozycje dokumentów zakupu bez nagłówków", OpcjeOdtwarzania.PozycjePzBezNaglowkow);
        Box("Pozycje dokumentów zakupu bez surowców w słowniku", OpcjeOdtwarzania.PozycjePzBezSurowcow);
        Box("Napraw ceny ewidencyjne (wartości gastr.) dokumentów zakupu z pozycji", OpcjeOdtwarzania.NaprawWartosciPz);
        Box("Sprawdź podsumowania dokumentów sprzedaży", OpcjeOdtwarzania.SprawdzDokumentySprzedazy);
        Box("    Zapisz poprawki dokumentów sprzedaży", OpcjeOdtwarzania.ZapiszPoprawkiSprzedazy);
        t.Controls.Add(new Label { AutoSize = true, Height = 8 });
        // These four update options start disabled. Only the odblokuj button enables them, and
        // nothing disables them again while the window stays open.
        var bez = new[]
        {
            Box("Uaktualnij wartości gastronomiczne dokumentów sprzedaży", OpcjeOdtwarzania.WartosciGastrSprzedazy, false),
            Box("Uaktualnij wartości gastronomiczne dokumentów zakupu", OpcjeOdtwarzania.WartosciGastrZakupu, false),
            Box("Uaktualnij ceny gastronomiczne pozycji dokumentów zakupu", OpcjeOdtwarzania.CenyGastrPozycjiZakupu, false),
            Box("Uaktualnij ceny gastronomiczne pozycji dokumentów sprzedaży", OpcjeOdtwarzania.CenyGastrPozycjiSprzedazy, false),
        };
        var odblokuj = Ui.Przycisk("UWAGA, OPCJE UAKTUALNIAJĄ CENY GASTRONOMICZNE BEZ WZGLĘDU NA DATĘ DOKUMENTÓW – odblokuj", (_, _) =>
        {
            foreach (var c in bez)
            {
                c.Enabled = true;
            }
        }, 590);
        odblokuj.ForeColor = Color.Firebrick;
        t.Controls.Add(odblokuj);

        Controls.Add(t);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.PrzyciskGlowny("Wykonaj", (_, _) =>
            {
                // ORs the flags of the checked boxes, starting from Brak. Checking the first two
                // boxes gives SprawdzCenyGastronomiczne | PozycjePzBezNaglowkow. If nothing is
                // checked the result stays Brak, which is rejected below.
                var wybrane = opcje.Where(x => x.Box.Checked).Aggregate(OpcjeOdtwarzania.Brak, (f, x) => f | x.Flaga);
                if (wybrane == OpcjeOdtwarzania.Brak)
                {
                    Ui.Uwaga(this, "Zaznacz co najmniej jedną opcję.");
                    return;
                }
                // The question is asked only when at least one of these six data-changing flags is
                // chosen. A selection made purely of check options runs without asking.
                if ((wybrane & (OpcjeOdtwarzania.NaprawWartosciPz | OpcjeOdtwarzania.ZapiszPoprawkiSprzedazy
                    | OpcjeOdtwarzania.WartosciGastrSprzedazy | OpcjeOdtwarzania.WartosciGastrZakupu
                    | OpcjeOdtwarzania.CenyGastrPozycjiZakupu | OpcjeOdtwarzania.CenyGastrPozycjiSprzedazy)) != 0
                    && !Ui.Pytanie(this, "Wybrane opcje zmieniają dane w bazie. Kontynuować?", "Odtwarzanie awaryjne"))
                {
                    return;
                }
                // The finally block restores the default cursor even if the call throws.
                Cursor = Cursors.WaitCursor;
                List<string>? wynik;
                try
                {
                    wynik = Ui.Bezpiecznie(this, () => k.Narzedzia.Odtworz(wybrane, od.Value, @do.Value), "Odtwarzanie awaryjne");
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
                if (wynik is not null)
                {
                    try
                    {
                        // The log goes to KatalogIni when it is set, otherwise to the application
                        // directory. The file name carries today's date, so every run on one day
                        // appends to the same file, and the empty line appended at the end
                        // separates runs.
                        var katalog = k.Ustawienia.KatalogIni.Length > 0 ? k.Ustawienia.KatalogIni : AppContext.BaseDirectory;
                        var plik = Path.Combine(katalog, $"odawar{DateTime.Today:yyyyMMdd}.log");
                        File.AppendAllLines(plik, wynik.Append(""), Kodowanie.Cp1250);
                        // These lines are reached only after the write succeeds, so the preview
                        // names the file only when it actually exists. If writing fails, the
                        // preview still shows the report without them.
                        wynik.Add("");
                        wynik.Add("Zapisano w pliku: " + plik);
                    }
                    catch
                    {
                        // katalog może być tylko do odczytu
                    }
                    // Runs whenever a result came back, whether or not the log file was written.
                    FormPodgladBonu.PokazZDrukiem(this, "Odtwarzanie awaryjne – wynik", wynik);
                }
            }, 100)));
    }
}

/// <summary>Zerowanie wybranych tabel bazy. Operacja nieodwracalna.</summary>
public sealed class FormZerowanieBazy : Form
{
    public FormZerowanieBazy(Kontekst k)
    {
        Ui.UstawFormularz(this, "Zerowanie bazy", new Size(560, 500), dialog: false);
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };

        var opcje = new List<(CheckBox Box, ZakresZerowania Flaga)>();
        (string, ZakresZerowania)[] wszystkie =
        [
            ("Hasła (pracownicy – zostaje administrator i kelner)", ZakresZerowania.Hasla),
            ("Bony kelnerskie", ZakresZerowania.BonyKelnerskie),
            ("Dokumenty sprzedaży (z fakturami zbiorczymi, numeracja od 0)", ZakresZerowania.Dokumenty),
            ("Zakup (PZ)", ZakresZerowania.Zakup),
            ("Gridy (układy tabel VFP)", ZakresZerowania.Gridy),
            ("Inwentaryzacje", ZakresZerowania.Inwentaryzacje),
            ("Klawisze (bez poziomu 1)", ZakresZerowania.Klawisze),
            ("Plany imprez", ZakresZerowania.Plany),
            ("Poziomy (bez poziomu 1)", ZakresZerowania.Poziomy),
            ("Towary i zestawy (słownik potraw)", ZakresZerowania.TowaryIZestawy),
            ("Odbiorcy (zostaje detalista)", ZakresZerowania.Odbiorcy),
            ("Surowce i kalkulacje", ZakresZerowania.SurowceIKalkulacje),
            ("Logi (syslog)", ZakresZerowania.Logi),
            ("Zamówienia (sala i zakupu)", ZakresZerowania.Zamowienia),
            ("Rezerwacje stolików", ZakresZerowania.Rezerwacje),
        ];
        // Each checkbox spans both columns, so the password label and its text box share the
        // single row that follows.
        foreach (var (tekst, flaga) in wszystkie)
        {
            var c = new CheckBox { Text = tekst, AutoSize = true };
            opcje.Add((c, flaga));
            t.Controls.Add(c);
            t.SetColumnSpan(c, 2);
        }
        var haslo = new TextBox { UseSystemPasswordChar = true, Width = 160 };
        t.Controls.Add(Ui.Etykieta("Hasło do wykonania operacji:"));
        t.Controls.Add(haslo);

        Controls.Add(t);
        var kopia = Ui.Przycisk("Kopia bazy", (_, _) =>
        {
            // Independent of the checkboxes and the password. It reports the name returned by
            // KopiaBazy, and any exception is shown as an error instead of propagating.
            if (!Ui.Pytanie(this, "Utworzyć kopię całej bazy (nowa baza wrest{rrrrmmdd} na tym samym serwerze)?", "Kopia", false))
            {
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                Ui.Info(this, "Kopia bazy zapisana jako: " + k.Inwentaryzacja.KopiaBazy());
            }
            catch (Exception ex)
            {
                Ui.Blad(this, "Kopia bazy nie powiodła się:\n\n" + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }, 100);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.PrzyciskGlowny("Wykonaj", (_, _) =>
            {
                // Same OR-aggregation as in the recovery window, starting from Brak, so an empty
                // selection is rejected before the password is even looked at.
                var zakres = opcje.Where(x => x.Box.Checked).Aggregate(ZakresZerowania.Brak, (g, x) => g | x.Flaga);
                if (zakres == ZakresZerowania.Brak)
                {
                    Ui.Uwaga(this, "Zaznacz, co wyzerować.");
                    return;
                }
                // Leading and trailing spaces are ignored in this comparison, but Zeruj below
                // receives the text exactly as typed.
                if (haslo.Text.Trim() != "korba")
                {
                    Ui.Uwaga(this, "Złe hasło.", "Zerowanie baz danych");
                    return;
                }
                // Builds a bulleted list of the chosen checkbox labels for the final confirmation,
                // one per line.
                var wybrane = string.Join("\n", opcje.Where(x => x.Box.Checked).Select(x => "• " + x.Box.Text));
                if (!Ui.Pytanie(this, "UWAGA – dane zostaną bezpowrotnie usunięte:\n\n" + wybrane + "\n\nCzy zrobiono kopię bazy? Kontynuować?", "Zerowanie baz danych"))
                {
                    return;
                }
                try
                {
                    // The window closes only after Zeruj returns and its log has been previewed.
                    // On an exception it stays open with the selections and password intact, so
                    // the action can be retried.
                    var log = k.Narzedzia.Zeruj(zakres, haslo.Text);
                    FormPodgladBonu.PokazZDrukiem(this, "Zerowanie bazy – wynik", log);
                    Close();
                }
                catch (Exception ex)
                {
                    Ui.Blad(this, "Zerowanie nie powiodło się:\n\n" + ex.Message);
                }
            }, 100), kopia));
    }
}
