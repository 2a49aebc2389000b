/*
 * Main restaurant window that maps numeric procedure codes to actions and builds the menu bar, the
 * start panel and the status bar around them. The constructor fills _procedury, and every menu
 * item and start button goes through Uruchom, which runs the action for a code or shows a notice
 * when the code has none. Pokaz and EkranStolikow keep child windows in _otwarte so each key has
 * at most one window open. The open-orders counter is refreshed on load, every minute and when the
 * tables window closes. On closing, every child window must close first, and Przeloguj tells the
 * caller whether to log in again instead of exiting.
 */
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Raporty;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Okno główne iResta: nagłówek z nazwą firmy, menu domyślne lub z konfiguracji (PR_MENU)
/// oraz pasek stanu z pracownikiem, stanowiskiem i bazą. Ekran stolików startuje automatycznie dla roli
/// „kelner/bufet” (prawa "0" lub StartZeStolikow).
/// </summary>
public sealed class FormGlowna : Form
{
    /// <summary>
    /// Shared session context: database, parameters, settings and the current employee. Every
    /// procedure and child window receives it.
    /// </summary>
    private readonly Kontekst _k;
    /// <summary>
    /// Set only by procedure 103 just before Close. It suppresses the exit confirmation and is
    /// cleared again if a child window refuses to close.
    /// </summary>
    public bool Przeloguj { get; private set; }   // „zmiana pracownika” bez zamykania programu

    private readonly MenuStrip _menu = new MenuStrip { Padding = new Padding(6, 2, 0, 2) };
    /// <summary>
    /// Keyed by a string such as "potrawy" or "rap301"; an entry is removed when its window closes.
    /// Different codes can share a key so they reuse one window.
    /// </summary>
    private readonly Dictionary<string, Form> _otwarte = new();   // okna wielokrotne (np. jedno okno stolików/kelnera na raz)

    /// <summary>Procedury menu („Stoliki – sprzedaż”, „Dopłaty do rachunków”…).</summary>
    private readonly Dictionary<int, (string Tytul, Action Procedura)> _procedury = new();
    // menu-driven raporty (nadpisują wbudowane pozycje)
    private readonly Dictionary<int, Func<DefinicjaRaportu>> _raporty = KatalogRaportow.Wszystkie();

    private readonly ToolStripStatusLabel _lblPracownik = new();
    /// <summary>
    /// Shows the count of open orders and guests, filled by NaKartce.
    /// </summary>
    private readonly ToolStripStatusLabel _lblZamowienia = new();
    private readonly ToolStripStatusLabel _lblAktualizacja = new();
    /// <summary>
    /// Interval in milliseconds, so the order counter refreshes once a minute.
    /// </summary>
    private readonly System.Windows.Forms.Timer _odswiez = new() { Interval = 60_000 };

    public FormGlowna(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "beldaLor – program do obsługi restauracji", new Size(1150, 720));
        WindowState = FormWindowState.Maximized;
        KeyPreview = false;

        _procedury[101] = ("Sprzedaż – stoliki", () => EkranStolikow());
        // Przeloguj is set before Close so OnFormClosing skips the "end work" question.
        _procedury[103] = ("Zmiana pracownika", () => { Przeloguj = true; Close(); });
        _procedury[105] = ("Koniec pracy", Close);

        _procedury[201] = ("Słownik potraw", () => Pokaz("potrawy", () => FormSlownik.Potrawy(_k)));
        // Shares the "potrawy" key with 201, so both codes bring up the same single window.
        _procedury[504] = ("Słownik potraw", () => Pokaz("potrawy", () => FormSlownik.Potrawy(_k)));
        _procedury[503] = ("Słownik gości", () => Pokaz("goscie", () => FormSlownik.Goscie(_k)));
        _procedury[506] = ("Słownik surowców", () => Pokaz("surowce", () => FormSlownik.Surowce(_k)));

        _procedury[312] = ("Przegląd dokumentów", () => Pokaz("dokumenty", () => new FormDokumenty(_k)));
        _procedury[104] = ("Anulacja rachunku", () => Pokaz("anulacja", () => new FormDokumenty(_k, anulacja: true)));
        // Same key "anulacja" as 104, so both codes reuse one cancellation window.
        _procedury[501] = ("Przegląd dokumentów (anulacja)", () => Pokaz("anulacja", () => new FormDokumenty(_k, anulacja: true)));
        _procedury[9199] = ("O programie", OProgramie);

        // Both 706 and 707 open the parameters dialog on its first tab (index 0).
        _procedury[707] = ("Parametry programu", () => Parametry(0));
        _procedury[706] = ("Parametry programu", () => Parametry(0));
        _procedury[705] = ("Parametry dokumentów", () => Pokaz("rodzajedok", () => new FormRodzajeDokumentow(_k)));
        _procedury[509] = ("Nazwy grup faktur", () =>
        {
            // Modal dialogs like this one are not tracked in _otwarte; they are disposed when the
            // action returns.
            using var f = new FormNazwyGrup(_k);
            f.ShowDialog(this);
        });
        _procedury[507] = ("Karta menu", () => Pokaz("kartamenu", () => new FormKartaMenu(_k)));
        _procedury[404] = ("Dopłaty do rachunków", () => Pokaz("doplaty", () => new FormDoplaty(_k)));
        _procedury[405] = ("Wpłata / wypłata", () =>
        {
            using var f = new FormWplata(_k);
            f.ShowDialog(this);
        });
        _procedury[902] = ("Test drukarki fiskalnej", () => Pokaz("testfisk", () => new FormTestFiskalnej(_k)));
        _procedury[210] = ("Przyjęcie surowców (PZ)", () => Pokaz("zakupy", () => new FormZakupy(_k)));
        _procedury[211] = ("Przegląd dokumentów PZ", () => Pokaz("przeglpz", () => new FormPrzegladPZ(_k)));
        _procedury[202] = ("Wydruk kalkulacji", () => Pokaz("kalkwydr", () => new FormWydrukKalkulacji(_k)));
        _procedury[800] = ("Automatyczne rozmieszczanie klawiszy", () => Pokaz("menuauto", () => new FormRozmieszczenieKlawiszy(_k)));
        _procedury[703] = ("Odtwarzanie awaryjne", () =>
        {
            using var f = new FormOdtwarzanie(_k);
            f.ShowDialog(this);
        });
        _procedury[990] = ("Zerowanie bazy", () =>
        {
            using var f = new FormZerowanieBazy(_k);
            f.ShowDialog(this);
        });
        _procedury[9888] = ("Aktualizacja struktury bazy", () =>
        {
            using var f = new FormAktualizacjaBazy(_k.Baza);
            f.ShowDialog(this);
        });
        _procedury[9889] = ("Aktualizacja programu", () => AktualizacjaProgramu.SprawdzTeraz(this));
        _procedury[9887] = ("Dodaj stanowisko", () =>
        {
            using var f = new FormKodStanowiska(_k);
            f.ShowDialog(this);
        });
        _procedury[206] = ("Plan imprezy", () => Pokaz("plan", () => new FormPlan(_k)));
        _procedury[601] = ("Inwentaryzacja", () => Pokaz("inwent", () => new FormInwentaryzacja(_k)));
        _procedury[604] = ("Zamknięcie okresu", () =>
        {
            using var f = new FormZamkniecieOkresu(_k);
            f.ShowDialog(this);
        });
        _procedury[9103] = ("Rezerwacje stolików", () => Pokaz("rezerwacje", () => new FormRezerwacje(_k, _k.Pracownik)));
        _procedury[9106] = ("Uprawnienia do rezerwacji", () =>
        {
            // Only an employee whose Administrator flag is true may open this dialog; a null
            // employee gets the notice.
            if (_k.Pracownik?.Administrator != true) Ui.Uwaga(this, "Uprawnienia do rezerwacji nadaje administrator (prawa 9).");
            else { using var f = new FormUprawnieniaRezerwacji(_k); f.ShowDialog(this); }
        });

        // Every catalog report replaces any entry already stored under its code. The title comes
        // from one call to the factory, while the window gets a fresh definition from another call
        // each time it is created. Example: code 301 opens under the key "rap301".
        foreach (var r in _raporty) _procedury[r.Key] = (r.Value().Tytul, () => Pokaz("rap" + r.Key, () => new FormRaport(_k, r.Value())));

        // procedury z listy menu, które w beldaLor.NET realizują inne okna:
        _procedury[9313] = _procedury[313];

        // Runs after 9313 has copied the entry then stored at 313, for example a catalog report.
        // 9313 keeps that earlier action while 313 now opens the collective-invoice window.
        _procedury[313] = ("Przegląd faktur zbiorczych", () => Pokaz("przegfak", () => new FormFakturyZbiorcze(_k)));
        _procedury[9110] = ("KSeF – wysyłka faktur", () => Pokaz("ksef", () => new FormKsef(_k)));

        _procedury[107] = ("Faktura zaliczkowa", () => { using var f = new FormFakturaZaliczkowa(_k); f.ShowDialog(this); });
        // Both codes share the same tuple, so 508 opens the advance-invoice dialog exactly like
        // 107.
        _procedury[508] = _procedury[107];

        // The Spring label absorbs the free width, which pushes the order counter and the labels
        // after it to the right edge.
        var pasek = new StatusStrip()   // pasek stanu
        {
            Items =
            {
                _lblPracownik, new ToolStripStatusLabel { Spring = true }, _lblZamowienia,
                new ToolStripStatusLabel($"   Stanowisko: {k.Ustawienia.Stanowisko}   Filia: {k.Ustawienia.Filia}"),
                new ToolStripStatusLabel("   Baza: " + k.Baza.Ustawienia.Baza + "@" + k.Baza.Ustawienia.Host),
                new ToolStripStatusLabel("   wersja " + Application.ProductVersion.Split('+')[0]),
                _lblAktualizacja
            }
        };

        // The fill panel is added before the menu and the status strip so that docking gives it
        // only the space those two leave.
        Controls.Add(BudujPulpit());
        Controls.Add(_menu);
        Controls.Add(pasek);
        MainMenuStrip = _menu;

        // The menu is built on Load rather than in the constructor, so a failing configuration
        // read can report with this form as owner.
        Load += (_, _) => { BudujMenu(); _lblPracownik.Text = $"Pracownik nr {_k.IdPracownika}: {_k.Pracownik}"; NaKartce(); AktualizacjaProgramu.SprawdzWTle(this, _k, _lblAktualizacja); };
        Shown += (_, _) =>
        {
            var p = _k.Pracownik;
            // Employees with rights "0" or the StartZeStolikow flag go straight to the tables
            // screen once the window is visible.
            if (p != null && (p.Prawa == "0" || p.StartZeStolikow)) EkranStolikow();   // kelner → od razu sala
        };
        // The IsDisposed check skips label and menu updates once this window has been disposed.
        _k.ZmienionoPracownika += (_, _) => { if (!IsDisposed) { _lblPracownik.Text = $"Pracownik nr {_k.IdPracownika}: {_k.Pracownik}"; BudujMenu(); } };
        _odswiez.Tick += (_, _) => NaKartce();
        _odswiez.Start();
    }

    /// <summary>Menu ze zwykłymi kategoriami (jak dawniej): z konfiguracji PR_MENU, a gdy jej brak — w domyślnej kolejności.</summary>
    private void BudujMenu()
    {
        _menu.Items.Clear();
        // A null result is treated like an empty configuration, which leads to the default menu.
        var konf = Ui.Bezpiecznie(this, () => _k.Parametry.Menu(), "Odczyt danych") ?? new List<PozycjaMenu>();
        // The configuration is ignored when it has no tabs or when every option has procedure 0,
        // for example only separators.
        if (konf.Count == 0 || konf.SelectMany(m => m.Opcje).All(o => o.Procedura == 0))
            BudujMenuDomyslne();
        else
        {
            long nr = _k.IdPracownika;
            foreach (var zak in konf)
            {
                var zakladka = new ToolStripMenuItem(zak.Tekst);
                foreach (var o in zak.Opcje)
                {
                    // Both "\\-" and "-" as option text produce a separator.
                    if (o.Tekst is "\\-" or "-") zakladka.DropDownItems.Add(new ToolStripSeparator());
                    else
                    {
                        // Availability is checked per employee number. Example: an option not
                        // available to employee 12 is shown disabled.
                        var pozycja = new ToolStripMenuItem(o.Tekst) { Enabled = o.Dostepna(nr), Tag = o.Procedura };
                        // An item without a registered procedure stays enabled but greyed;
                        // clicking it ends in the notice from Uruchom.
                        if (!_procedury.ContainsKey(o.Procedura)) pozycja.ForeColor = SystemColors.GrayText;
                        pozycja.ToolTipText = _procedury.ContainsKey(o.Procedura) ? "" : "Funkcja dostępna w wersji VFP";
                        pozycja.Click += (_, _) => Uruchom(o.Procedura, o.Tekst);
                        zakladka.DropDownItems.Add(pozycja);
                    }
                }
                _menu.Items.Add(zakladka);
            }
            // This extra tab is added only to a configured menu; the default menu already lists
            // these codes in its categories.
            var sala = new ToolStripMenuItem("Sala (.NET)");
            sala.DropDownItems.Add("Otwarte zamówienia…", null, (_, _) => Uruchom(9101, "Otwarte zamówienia"));
            sala.DropDownItems.Add("Archiwum zamówień…", null, (_, _) => Uruchom(9102, "Archiwum zamówień"));
            sala.DropDownItems.Add(new ToolStripSeparator());
            sala.DropDownItems.Add("Rezerwacje stolików – grafik…", null, (_, _) => Uruchom(9103, "Rezerwacje stolików"));
            sala.DropDownItems.Add("Rezerwacje – dziennik zmian…", null, (_, _) => Uruchom(9104, "Rezerwacje – dziennik zmian"));
            sala.DropDownItems.Add("Rezerwacje – lista…", null, (_, _) => Uruchom(9105, "Rezerwacje – lista"));
            sala.DropDownItems.Add("Uprawnienia do rezerwacji…", null, (_, _) => Uruchom(9106, "Uprawnienia do rezerwacji"));
            sala.DropDownItems.Add(new ToolStripSeparator());
            sala.DropDownItems.Add("Parametry programu (drukarki bonów, stanowisko, VAT)…", null, (_, _) => Uruchom(707, "Parametry programu"));
            sala.DropDownItems.Add("O programie…", null, (_, _) => Uruchom(9199, "O programie"));
            _menu.Items.Add(sala);
        }
    }

    /// <summary>Menu domyślne — gdy brak konfiguracji PR_MENU.</summary>
    private void BudujMenuDomyslne()
    {
        // A pair with code 0 becomes a separator in Kategoria; its text is ignored.
        _menu.Items.Add(Kategoria("Sprzedaż",
            ("Stoliki – sprzedaż", 101), ("Rezerwacje stolików", 9103), ("Otwarte zamówienia", 9101), ("Archiwum zamówień", 9102), ("Raport kelnera (własny)", 102), ("Anulacja rachunku", 104),
            ("Dopłaty do rachunków", 404), ("Wpłata / wypłata (KP/KW)", 405), ("Faktura zaliczkowa", 107), ("KSeF – wysyłka faktur", 9110),
            ("", 0), ("Zmiana pracownika", 103), ("Koniec pracy", 105)));
        _menu.Items.Add(Kategoria("Raporty",
            ("Raport sprzedaży", 301), ("Rozszerzony raport sprzedaży", 304), ("Sprzedaż wg grup potraw", 310),
            ("", 0), ("Raporty kelnera", 303), ("Raport kelnerów", 307), ("Raport udzielonych upustów", 308),
            ("Raport ilościowy potraw", 309), ("Najlepsi klienci", 306),
            ("", 0), ("Rezerwacje – dziennik zmian", 9104), ("Rezerwacje – lista", 9105), ("Uprawnienia do rezerwacji", 9106),
            ("", 0), ("Przegląd dokumentów", 312), ("Przegląd faktur zbiorczych", 313), ("Raport kasowy", 403)));
        _menu.Items.Add(Kategoria("Magazyn",
            ("Przyjęcie surowców (PZ)", 210), ("Przegląd dokumentów PZ", 211),
            ("", 0), ("Inwentaryzacja", 601), ("Zamknięcie okresu", 604),
            ("", 0), ("Plan imprezy (planowanie produkcji)", 206),
            ("", 0), ("Stany surowców", 204), ("Zużycie surowców", 205), ("Raport obrotu", 203),
            ("Kartoteki magazynowe", 315),
            ("", 0), ("Surowce – potrawy (kalkulacje)", 215), ("Wydruk kalkulacji", 202),
            ("Automatyczna zmiana cen", 305), ("Sprzedaż w cenie zakupu", 216)));
        _menu.Items.Add(Kategoria("Słowniki",
            ("Potrawy", 504), ("Goście i kontrahenci", 503), ("Surowce", 506),
            ("", 0), ("Nazwy grup faktur", 509), ("Karta menu", 507)));
        _menu.Items.Add(Kategoria("Nadzór",
            ("Parametry programu", 707), ("Parametry dokumentów", 705), ("Test drukarki fiskalnej", 902), ("", 0),
            ("Automatyczne rozmieszczanie klawiszy", 800),
            ("Odtwarzanie awaryjne", 703),
            ("Zerowanie bazy", 990),
            ("Aktualizacja struktury bazy", 9888), ("Aktualizacja programu", 9889), ("Dodaj stanowisko", 9887),
            ("", 0),
            ("Dziennik zdarzeń", 606), ("Monitoring", 605),
            ("", 0), ("O programie", 9199)));
    }

    /// <summary>
    /// Looks the code up in _procedures. Unknown codes, such as report codes missing from the
    /// catalog, show an information box with the item text and code instead of throwing.
    /// </summary>
    private void Uruchom(int kod, string tekst)
    {
        if (_procedury.TryGetValue(kod, out var pozycja)) pozycja.Procedura();
        else Ui.Info(this, $"Funkcja \"{tekst}\" (procedura {kod}) nie została jeszcze przeniesiona do wersji .NET.\n" +
                           "Do czasu migracji korzystaj z niej w programie beldaLor (VFP).", "Funkcja w przygotowaniu");
    }

    /// <summary>Parametry programu (procedury 706/707); po zamknięciu odświeża parametry i bieżącego pracownika.</summary>
    private void Parametry(int zakladka)
    {
        // The callback lets the dialog show a procedure title for a number, or null when no
        // procedure exists for that number.
        using (var f = new FormParametry(_k, zakladka, nr => _procedury.TryGetValue(nr, out var p) ? p.Tytul : null)) f.ShowDialog(this);
        // Parameters are reloaded after the dialog, since it may have changed the menu
        // configuration or other settings.
        _k.Parametry.Odswiez();
        var bylo = _k.Pracownik;
        // The current employee is reloaded by Id so that changed rights take effect. When there is
        // no employee or the reload finds none, the menu is rebuilt here directly.
        if (bylo != null && _k.Pracownicy.Pobierz(bylo.Id) is { } wczytany) _k.UstawPracownika(wczytany);
        else BudujMenu();
    }

    /// <summary>Wejście do procedury „Sprzedaż – stoliki”; okno jedno.</summary>
    private void EkranStolikow()
    {
        // A live window is only activated; a disposed one left in the dictionary is replaced.
        if (_otwarte.TryGetValue("stoliki", out var juz) && !juz.IsDisposed)
        {
            juz.Activate();
            return;
        }
        var okno = FormStoliki.Otworz(this, _k);
        // FormStoliki.Otworz may return null, and then nothing is registered or shown.
        if (okno == null) return;
        // Closing the tables window also refreshes the open-orders counter, since sales there
        // change the zamowie table.
        okno.FormClosed += (_, _) => { _otwarte.Remove("stoliki"); NaKartce(); };
        _otwarte["stoliki"] = okno;
        okno.Show(this);
    }

    /// <summary>Otwiera okno z kluczem; gdy już jest otwarte — wraca do niego (bez duplikatów).</summary>
    private void Pokaz(string klucz, Func<Form> fabryka)
    {
        // An entry whose window has already been disposed is ignored, and a new window overwrites
        // it.
        if (_otwarte.TryGetValue(klucz, out var otwarte) && !otwarte.IsDisposed)
        {
            // A minimized window is restored first, because Activate alone would leave it
            // minimized.
            if (otwarte.WindowState == FormWindowState.Minimized) otwarte.WindowState = FormWindowState.Normal;
            otwarte.Activate();
            return;
        }
        // The factory runs only when no live window exists, so a form is not constructed just to
        // be thrown away.
        var okno = fabryka();
        okno.FormClosed += (_, _) => _otwarte.Remove(klucz);
        _otwarte[klucz] = okno;
        okno.Show(this);
    }

    private void NaKartce()
    {
        try
        {
            // Counts the rows of zamowie and sums the osob column. The aggregate query always
            // returns exactly one row.
            var w = _k.Baza.Zapytanie("SELECT COUNT(*) AS ile, SUM(osob) AS osob FROM zamowie").Rows[0];
            _lblZamowienia.Text = $"Otwartych zamówień: {w.Long("ile")}   osób: {w.Long("osob")}";
        }
        catch { _lblZamowienia.Text = ""; }
    }

    /// <summary>Ekran startowy — duże przyciski do najczęstszych funkcji.</summary>
    private Control BudujPulpit()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(250, 251, 253), AutoScroll = true };
        var tytul = new Label { Text = "beldaLor", Font = new Font("Segoe UI Light", 34F), ForeColor = Ui.Akcent, AutoSize = true, Location = new Point(40, 30) };
        var firma = new Label
        {
            AutoSize = true, Location = new Point(46, 100), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 10F),
            Text = string.Join("   ", _k.Ustawienia.Naglowek.Take(4))
        };
        // Buttons wrap at a width of 1100; a height of 0 leaves the height unlimited.
        var przyciski = new FlowLayoutPanel { Location = new Point(36, 150), AutoSize = true, MaximumSize = new Size(1100, 0) };
        var akcje = new[]
        {
            ("Stoliki", "sprzedaż – ekran stolików", 101),
            ("Rezerwacje", "grafik stolików na dzień", 9103),
            ("Raport sprzedaży", "dokumenty wg form płatności", 301),
            ("Sprzedaż rozszerzona", "VAT, pracownicy, rodzaje dok.", 304),
            ("Raport kelnera", "formy płatności, potrawy, dokumenty", 303),
            ("Raport kelnerów", "sprzedaż wg pracowników", 307),
            ("Potrawy – ilości", "raport ilościowy potraw", 309),
            ("Sprzedaż wg grup", "grupy potraw i stawki VAT", 310),
            ("Dokumenty", "przegląd dokumentów sprzedaży", 312),
            ("Raport kasowy", "KP / KW, stan kasy", 403),
            ("Otwarte zamówienia", "stoliki – bieżący stan sali", 9101),
            ("Stany surowców", "przychód, zużycie, stan", 204),
            ("Potrawy", "słownik potraw", 504),
            ("Goście", "słownik gości i kontrahentów", 503)
        };
        foreach (var (tekst, opis, kod) in akcje)
        {
            var b = new Button
            {
                Text = tekst + "\n" + opis, Size = new Size(230, 84), Margin = new Padding(8),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(220, 225, 232);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 242, 252);
            // Draws a 5-pixel accent stripe along the left edge of each button.
            b.Paint += (_, e) => { using var br = new SolidBrush(Ui.Akcent); e.Graphics.FillRectangle(br, 0, 0, 5, b.Height); };
            // Each lambda captures its own loop variables, so every button runs its own code.
            b.Click += (_, _) => Uruchom(kod, tekst);
            przyciski.Controls.Add(b);
        }
        panel.Controls.Add(tytul);
        panel.Controls.Add(firma);
        panel.Controls.Add(przyciski);
        return panel;
    }

    private void OProgramie()
    {
        Ui.Info(this, "beldaLor .NET " + Application.ProductVersion.Split('+')[0] +
            "\nProgram do obsługi restauracji\n\n" +
            "Wersja przeniesiona z Visual FoxPro (beldaLor / wrest 5.22) na .NET 10 / WinForms.\n" +
            "Baza danych: " + _k.Baza.Ustawienia.Baza + " na " + _k.Baza.Ustawienia.Host, "O programie");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The question is asked only for a user-initiated close that is not a change of employee;
        // answering no keeps the program open.
        if (!Przeloguj && e.CloseReason == CloseReason.UserClosing && !Ui.Pytanie(this, "Zakończyć pracę z programem?"))
        {
            e.Cancel = true;
            return;
        }
        // ToList takes a snapshot because each child's FormClosed handler removes it from _otwarte
        // during the loop.
        foreach (var f in _otwarte.Values.ToList())
        {
            f.Close();
            // A child still visible after Close refused to close. The main window then stays open,
            // and Przeloguj is cleared so a later close is a normal exit.
            if (!f.IsDisposed && f.Visible) { e.Cancel = true; Przeloguj = false; return; }   // nie skończono — zostań
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The refresh timer is a field, not a component in this form's container, so it is
        // disposed here explicitly.
        if (disposing) _odswiez.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds one top-level tab from (text, code) pairs. Code 0 becomes a separator, and every
    /// other code is wired to Uruchom with its own text.
    /// </summary>
    private ToolStripMenuItem Kategoria(string t, params (string Tekst, int Kod)[] opcje)
    {
        var zakladka = new ToolStripMenuItem(t);
        foreach (var (tekst, kod) in opcje)
        {
            if (kod == 0) zakladka.DropDownItems.Add(new ToolStripSeparator());
            else zakladka.DropDownItems.Add(tekst, null, (_, _) => Uruchom(kod, tekst));
        }
        return zakladka;
    }
}
