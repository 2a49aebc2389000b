/*
 * Builds the hotel program's main window, which has a desktop of tile buttons, a menu bar and a
 * status bar. Every menu item and tile carries an integer procedure code and goes through Uruchom.
 * Uruchom rejects codes listed in _niedostepne, logs the use, and then runs the matching action
 * from _procedury. The menu is read from the database on Load; when it holds no options, a fixed
 * default menu is built instead, and both paths set _administrator. Most actions open modeless
 * windows through Pokaz, which keeps one window per key in _otwarte. Closing the main window first
 * closes those windows, and Przeloguj tells the caller whether the close was a change of employee
 * rather than an exit.
 */
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Menu główne weldaZa — odpowiednik formularza <c>Formglo</c> (VFP).
/// Układ menu to dane z tabeli MENU.
/// Jeżeli zbiór jest pusty (nowa baza), budowane jest wbudowane menu domyślne.
///
/// Akcje używają kodów procedur z menu.ini.
/// </summary>
public sealed class FormGlowna : Form
{
    /// <summary>
    /// Shared context through which the form reaches the database, parameters, cash register,
    /// activity log and the logged-in employee.
    /// </summary>
    private readonly Kontekst _k;
    private readonly MenuStrip _menu = new() { Padding = new Padding(6, 2, 0, 2) };
    /// <summary>
    /// Modeless windows opened by Pokaz, keyed by the string passed to it; each entry removes
    /// itself on FormClosed.
    /// </summary>
    private readonly Dictionary<string, Form> _otwarte = [];
    private readonly ToolStripStatusLabel _lblPracownik = new();
    /// <summary>
    /// Passed to the background update check when the form is first shown.
    /// </summary>
    private readonly ToolStripStatusLabel _lblAktualizacja = new();
    /// <summary>Procedury menu: kod z menu.ini → nazwa oraz akcja.</summary>
    private readonly Dictionary<int, (string Nazwa, Action Akcja)> _procedury;
    /// <summary>Kody procedur, których menu z bazy nie udostępnia zalogowanemu pracownikowi.</summary>
    private readonly HashSet<int> _niedostepne = [];
    /// <summary>
    /// Set by BudujMenu on Load, so it is ready before the Shown handler and the tool items read
    /// it.
    /// </summary>
    private bool _administrator;

    /// <summary>Zwrócone z FormGlownej przy zmianie pracownika.</summary>
    public bool Przeloguj { get; private set; }

    /// <summary>
    /// The constructor only builds controls and the procedure table; the menu and the company data
    /// are filled later, in the Load handlers.
    /// </summary>
    public FormGlowna(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "weldaZa – program do obsługi hotelu", new Size(1100, 700), false);
        WindowState = FormWindowState.Maximized;
        IsMdiContainer = false;
        KeyPreview = false;
        // Several codes share one window key, so they open or activate the same window: 113 and
        // 501 both use "dokumenty". Entries 409, 9005 and 9006 instead show a dialog inside using,
        // so it blocks and is disposed on close. Entry 103 sets Przeloguj before Close, so
        // OnFormClosing skips the exit question.
        _procedury = new Dictionary<int, (string, Action)>
        {
            // Recepcja
            [101] = ("Grafik", () => Pokaz("grafik", () => new FormGrafik(_k))),
            [103] = ("Zmiana pracownika", () => { Przeloguj = true; Close(); }),
            [105] = ("Koniec pracy", Close),

            // Dokumenty
            [201] = ("Rachunek za pokój", () => Rachunek(TrybRachunku.ZaPokoj)),
            [203] = ("Rachunek za usługi", () => Rachunek(TrybRachunku.ZaUslugi)),
            [202] = ("Dopisz usługę", () => FormUslugiPokoju.Otworz(this, _k)),

            // Raporty .NET
            [315] = ("Raport GUS", () => Pokaz("rap315", () => new FormRaportGus(_k))),
            [316] = ("Raport sprzedaży", () => Pokaz("rap316", () => new FormRaportSprzedazy(_k, WariantSprzedazy.Dokumenty))),
            [321] = ("Księga meldunkowa", () => Pokaz("rap321", () => FormRaport.KsiegaMeldunkowa(_k))),

            // Dokumenty .NET
            [112] = ("Przegląd faktur zbiorczych", () => Pokaz("przegfak", () => new FormFakturyZbiorcze(_k))),

            // Kasa .NET
            [404] = ("Raport kasowy", () => Pokaz("kasa", () => new FormRaportKasowy(_k))),
            [406] = ("Przedpłaty", () => Pokaz("rap406", () => FormRaport.Przedplaty(_k))),
            [407] = ("Zamknij raport kasowy", ZamknijRaportKasowy),
            [408] = ("Dopłaty do rachunków", () => Pokaz("doplaty", () => new FormDoplaty(_k, 0))),
            [409] = ("Wpłaty / wypłaty", () => { using var d = new FormDokumentKasowy(_k, TrybKasy.WplataWyplata, 0, 0, 0, 0, ""); d.ShowDialog(this); }),
            [208] = ("Szybki paragon", () => Rachunek(TrybRachunku.SzybkiParagon)),

            // Raporty .NET
            [308] = ("Wykaz gości", () => Pokaz("rap308", () => FormRaport.WykazGosci(_k))),
            [311] = ("Ruch pokoi", () => Pokaz("rap311", () => FormRaport.RuchPokoi(_k))),
            [313] = ("Formy płatności wg dni", () => Pokaz("rap313", () => new FormRaportSprzedazy(_k, WariantSprzedazy.FormyWgDni))),
            [314] = ("Płatności nierozliczone", () => Pokaz("rap314", () => FormRaport.Nierozliczone(_k))),
            [318] = ("Sprzedaż usług", () => Pokaz("rap318", () => new FormRaportSprzedazy(_k, WariantSprzedazy.Uslugi))),
            [319] = ("Informacja o gościu", () => FormRaport.InformacjaOGosciu(this, _k)?.Show(this)),
            [320] = ("Sprzedaż wg grup", () => Pokaz("rap320", () => new FormRaportSprzedazy(_k, WariantSprzedazy.Grupy))),
            [322] = ("Pokoje niezapłacone", () => Pokaz("rap322", () => FormRaport.PokojeNiezaplacone(_k))),
            [324] = ("Raport szczegółowy", () => Pokaz("rap324", () => new FormRaportSprzedazy(_k, WariantSprzedazy.Szczegolowy))),
            [326] = ("Pokoje posprzątane", () => Pokaz("rap326", () => FormRaport.Posprzatane(_k))),
            [327] = ("Usługi oczekujące", () => Pokaz("rap327", () => FormRaport.UslugiOczekujace(_k))),
            [331] = ("Obłożenie pokoi", () => Pokaz("rap331", () => FormRaport.Oblozenie(_k))),
            [332] = ("Śniadania", () => Pokaz("rap332", () => FormRaport.Sniadania(_k))),
            [411] = ("Zapłaty do dokumentów", () => Pokaz("rap411", () => new FormRaportSprzedazy(_k, WariantSprzedazy.Zaplaty))),

            // Parametry .NET
            [705] = ("Rodzaje dokumentów", () => Pokaz("par705", () => FormTabelaEdycyjna.RodzajeDokumentow(_k))),
            [706] = ("Parametry programu", () => Pokaz("par706", () => new FormParametry(_k))),
            [505] = ("Słownik państw", () => { var f = FormTabelaEdycyjna.Panstwa(this, _k); if (f != null) Pokaz("par505", () => f); }),

            [309] = ("Przyjazdy", () => Pokaz("rap309", () => FormRaport.Przyjazdy(_k))),
            [310] = ("Pokoje wolne", () => Pokaz("rap310", () => FormRaport.PokojeWolne(_k))),
            [312] = ("Wyjazdy", () => Pokaz("rap312", () => FormRaport.Wyjazdy(_k))),
            [317] = ("Goście w hotelu", () => Pokaz("rap317", () => FormRaport.WHotelu(_k))),
            [403] = ("Cennik", () => Pokaz("cennik", () => new FormCennik(_k))),
            [113] = ("Przegląd dokumentów", () => Pokaz("dokumenty", () => new FormDokumenty(_k, false, false, null))),
            [501] = ("Przegląd dokumentów", () => Pokaz("dokumenty", () => new FormDokumenty(_k, false, false, null))),
            [503] = ("Słownik gości", () => Pokaz("goscie", () => new FormGoscie(_k, false))),
            [504] = ("Słownik usług", () => Pokaz("uslugi", () => new FormUslugi(_k, false))),

            // Narzędzia
            [9001] = ("Pokoje", () => Pokaz("pokoje", () => new FormPokoje(_k))),
            [707] = ("O programie", OProgramie),
            [9003] = ("Pokojowe", () => Pokaz("pokojowe", () => new FormPokojowe(_k))),
            [9004] = ("Drukarka fiskalna", () => Pokaz("fiskalna", () => new FormDrukarkaFiskalna(_k))),
            [9002] = ("Edytor wydruków", () => WydrukiDokumentow.OtworzEdytor(this, _k, null)),
            [9005] = ("Aktualizacja bazy", () => { using var f = new FormAktualizacjaBazy(_k.Baza, false, null); f.ShowDialog(this); }),
            [9006] = ("Dodaj stanowisko", () => { using var f = new FormKodStanowiska(_k); f.ShowDialog(this); }),
            [9007] = ("Aktualizacja programu", () => AktualizacjaProgramu.SprawdzTeraz(this))
        };

        // The desktop is added first with Dock Fill; WinForms docks from the end of the collection
        // backwards, so the menu and status strip added later take their edges and the desktop
        // fills the rest.
        Controls.Add(BudujPulpit());
        var pasek = new StatusStrip();
        pasek.Items.Add(_lblPracownik);
        pasek.Items.Add(new ToolStripStatusLabel { Spring = true });
        pasek.Items.Add(_lblAktualizacja);
        pasek.Items.Add(new ToolStripStatusLabel(
            "Baza: " + k.Baza.Ustawienia.Baza + "@" + k.Baza.Ustawienia.Host));
        pasek.Items.Add(new ToolStripStatusLabel(
            "wersja " + Application.ProductVersion.Split('+')[0]));
        Controls.Add(_menu);
        Controls.Add(pasek);
        MainMenuStrip = _menu;

        // BudujPulpit subscribed its own Load handler earlier, so the company line is filled
        // before this handler builds the menu.
        Load += (_, _) =>
        {
            BudujMenu();
            // Pracownik may be null; interpolation then renders both parts as empty text.
            _lblPracownik.Text = $"Pracownik: {_k.Pracownik?.Id} {_k.Pracownik}";
        };
        // automatyczne sprawdzanie aktualizacji w tle po wyświetleniu menu
        Shown += (_, _) => AktualizacjaProgramu.SprawdzWTle(this, _administrator, _lblAktualizacja);
    }

    // --- budowa menu ---

    private void BudujMenu()
    {
        // Clearing both collections lets a rebuild start fresh, without duplicate items or stale
        // restrictions.
        _menu.Items.Clear();
        _niedostepne.Clear();
        // A null result is treated like an empty menu and leads to the default one.
        var menu = Ui.Bezpiecznie(this, () => _k.Parametry.Menu(), "Odczyt danych")
                   ?? new List<PozycjaMenu>();
        // Menus with no options at all count as empty. On that path _niedostepne stays empty, so
        // nothing is blocked, and admin rights come from the employee's MozeEdytowac flag.
        if (menu.Count == 0 || menu.All(m => m.Opcje.Count == 0))
        {
            _administrator = _k.Pracownik?.MozeEdytowac == true;
            // nowa baza — menu domyślne
            BudujMenuDomyslne();
            return;
        }

        var idPrac = _k.IdPracownika;
        // pozycja „Parametry programu” (706) zwalnia narzędzia administracyjne
        _administrator = menu.SelectMany(m => m.Opcje)
            .Any(o => o.Kod == 706 && o.Dostepna(idPrac));
        // procedury wyłączone w menu pozostają niedostępne także z kafelków i skrótów
        foreach (var g in menu.SelectMany(m => m.Opcje).GroupBy(o => o.Kod))
            if (!g.Any(o => o.Dostepna(idPrac)))
                _niedostepne.Add(g.Key);

        foreach (var m in menu)
        {
            var pozycja = new ToolStripMenuItem(m.Tekst);
            foreach (var o in m.Opcje)
            {
                // Options whose text is "-" or "\-" become separators and get no click handler.
                if (o.Tekst == "\\-" || o.Tekst == "-")
                {
                    pozycja.DropDownItems.Add(new ToolStripSeparator());
                    continue;
                }
                // Unavailable options stay visible but disabled; Tag keeps the procedure code.
                var polecenie = new ToolStripMenuItem(o.Tekst)
                {
                    Enabled = o.Dostepna(idPrac),
                    Tag = o.Kod
                };
                // A code with no entry in _procedury is drawn in grey but stays clickable; Uruchom
                // then shows an information message instead of running anything.
                if (!_procedury.ContainsKey(o.Kod))
                    polecenie.ForeColor = SystemColors.GrayText; // jeszcze nie przeniesione
                // Each lambda captures its own loop variable o, so every item runs its own code
                // and text.
                polecenie.Click += (_, _) => Uruchom(o.Kod, o.Tekst);
                pozycja.DropDownItems.Add(polecenie);
            }
            _menu.Items.Add(pozycja);
        }

        // narzędzia programistyczne — poza predefiniowanym menu
        var pomoc = new ToolStripMenuItem("Narzędzia .NET");
        pomoc.DropDownItems.Add("Pokoje…", null, (_, _) => Uruchom(9001, "Pokoje"));
        pomoc.DropDownItems.Add("Edytor wydruków…", null, (_, _) => Uruchom(9002, "Edytor wydruków"));
        pomoc.DropDownItems.Add("Pokojowe (przydział, zgłoszenia, praca)…", null,
            (_, _) => Uruchom(9003, "Pokojowe"));
        pomoc.DropDownItems.Add("Drukarka fiskalna (raport dobowy, test)…", null,
            (_, _) => Uruchom(9004, "Drukarka fiskalna"));
        pomoc.DropDownItems.Add(new ToolStripSeparator());
        // Dodaj stanowisko and Aktualizacja bazy are disabled unless _administrator is set; the
        // other tool items are always enabled but still subject to _niedostepne.
        pomoc.DropDownItems.Add(new ToolStripMenuItem("Dodaj stanowisko…", null,
            (_, _) => Uruchom(9006, "Dodaj stanowisko")) { Enabled= _administrator });
        pomoc.DropDownItems.Add(new ToolStripMenuItem("Aktualizacja bazy…", null,
            (_, _) => Uruchom(9005, "Aktualizacja bazy")) { Enabled = _administrator });
        pomoc.DropDownItems.Add("Aktualizacja programu…", null,
            (_, _) => Uruchom(9007, "Aktualizacja programu"));
        _menu.Items.Add(pomoc);
    }

    /// <summary>Domyślne menu .NET dla pustej bazy (bez autoryzacji — pomoc/wgląd).</summary>
    private void BudujMenuDomyslne()
    {
        _menu.Items.Add(Kategoria("Recepcja",
            ("Grafik", 101),
            ("Pokojowe", 9003),
            ("", 0),
            ("Zmiana pracownika", 103),
            ("Koniec pracy", 105)));
        _menu.Items.Add(Kategoria("Raporty",
            ("Przyjazdy", 309), ("Wyjazdy", 312), ("Goście w hotelu", 317), ("Pokoje wolne", 310),
            ("Ruch pokoi", 311), ("Pokoje posprzątane", 326), ("Obłożenie pokoi", 331),
            ("Śniadania", 332), ("", 0),
            ("Wykaz gości", 308), ("Informacja o gościu", 319), ("Księga meldunkowa", 321),
            ("Raport GUS", 315), ("", 0),
            ("Raport sprzedaży", 316), ("Sprzedaż usług", 318), ("Sprzedaż wg grup", 320),
            ("Raport szczegółowy", 324), ("Formy płatności wg dni", 313), ("", 0),
            ("Zapłaty do dokumentów", 411), ("Płatności nierozliczone", 314),
            ("Pokoje niezapłacone", 322), ("Usługi oczekujące", 327)));
        _menu.Items.Add(Kategoria("Dokumenty",
            ("Rachunek za pokój", 201), ("Rachunek za usługi", 203), ("Szybki paragon", 208),
            ("Dopisz usługę", 202), ("", 0),
            ("Przegląd dokumentów", 501), ("Przegląd faktur zbiorczych", 112)));
        _menu.Items.Add(Kategoria("Kasa",
            ("Wpłaty / wypłaty", 409), ("Dopłaty do rachunków", 408), ("", 0),
            ("Raport kasowy", 404), ("Przedpłaty", 406), ("", 0),
            ("Zamknij raport kasowy", 407)));
        _menu.Items.Add(Kategoria("Słowniki",
            ("Goście", 503), ("Usługi", 504), ("Pokoje", 9001), ("Cennik", 403)));
        _menu.Items.Add(Kategoria("Narzędzia",
            ("Edytor wydruków", 9002), ("Drukarka fiskalna", 9004), ("", 0),
            ("Parametry programu", 706), ("Rodzaje dokumentów", 705), ("Słownik państw", 505), ("", 0),
            ("Dodaj stanowisko", 9006), ("Aktualizacja bazy", 9005), ("Aktualizacja programu", 9007)));
        _menu.Items.Add(Kategoria("Pomoc", ("O programie", 707)));
    }

    /// <summary>
    /// The steps run in a fixed order. A blocked code is refused before logging, so refused
    /// attempts are not written to the log. Allowed codes are logged before the lookup, so a code
    /// with no procedure is still recorded.
    /// </summary>
    private void Uruchom(int kod, string tekst)
    {
        if (_niedostepne.Contains(kod))
        {
            Ui.Info(this, $"Funkcja \"{tekst}\" nie jest dostępna dla zalogowanego pracownika.", "weldaZa");
            return;
        }
        _k.Dziennik.UzycieMenu(_k.IdPracownika.ToString(), kod);
        if (_procedury.TryGetValue(kod, out var p))
        {
            p.Akcja();
            return;
        }
        Ui.Info(this, $"Funkcja \"{tekst}\" (procedura {kod}) nie została jeszcze przeniesiona do wersji .NET.\n" +
                   "Do czasu migracji korzystaj z niej w programie weldaZa (VFP).",
             "Funkcja w przygotowaniu");
    }

    /// <summary>
    /// Okno „jedno na funkcję” — drugie kliknięcie pozycji menu aktywuje
    /// otwarte okno zamiast otwierać kolejne.
    /// </summary>
    private void Pokaz(string klucz, Func<Form> fabryka)
    {
        // The IsDisposed check guards against reusing a dead form whose entry is still present. A
        // minimized window is restored before Activate, so it actually becomes visible.
        if (_otwarte.TryGetValue(klucz, out var f) && !f.IsDisposed)
        {
            if (f.WindowState == FormWindowState.Minimized)
                f.WindowState = FormWindowState.Normal;
            f.Activate();
            return;
        }
        // The factory runs only when no live window exists for the key. The FormClosed handler
        // frees the key, so the next click creates a new window.
        f = fabryka();
        f.FormClosed += (_, _) => _otwarte.Remove(klucz);
        _otwarte[klucz] = f;
        f.Show(this);
    }

    private Control BudujPulpit()
    {
        // Dock Fill makes this panel take the space left between the menu and the status strip.
        var pulpit = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(250, 251, 253) };
        var logo = new Label
        {
            Text = "weldaZa",
            Font = new Font("Segoe UI Light", 34f),
            ForeColor = Ui.Akcent,
            AutoSize = true,
            Location = new Point(40, 30)
        };
        var firma = new Label
        {
            AutoSize = true,
            Location = new Point(46, 100),
            ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", 10f)
        };
        // Up to four non-empty company lines are joined with three spaces; if the read fails, the
        // label stays empty.
        Load += (_, _) =>
        {
            var f = Ui.Bezpiecznie(this, () => _k.Parametry.DaneFirmy(), "Odczyt danych");
            if (f != null)
                firma.Text = string.Join("   ", f.Where(s => s.Length > 0).Take(4));
        };

        var panel = new FlowLayoutPanel
        {
            Location = new Point(36, 150),
            // Stały rozmiar zamiast AutoSize: pod Mono panel z AutoSize układa kafelki w jednym
            // wierszu i ucina resztę; 1000 px mieści cztery kafelki w wierszu, 430 px – cztery wiersze.
            Size = new Size(1000, 430),
            MaximumSize = new Size(1000, 0)
        };
        // Each tile runs through Uruchom like a menu item, so a code blocked in the database menu
        // shows a message instead of opening its window.
        var przyciski = new (string Tekst, string Opis, int Kod)[]
        {
            ("Grafik", "rezerwacje i meldunki", 101),
            ("Goście", "słownik gości i firm", 503),
            ("Usługi", "słownik usług", 504),
            ("Pokoje", "pokoje, ceny, wyposażenie", 9001),
            ("Cennik", "okresy i ceny pokoi", 403),
            ("Rachunek", "rachunek za pokój i usługi", 201),
            ("Dokumenty", "przegląd dokumentów sprzedaży", 501),
            ("Kasa", "raport kasowy, wpłaty, wypłaty", 404),
            ("Pokojowe", "przydział, zgłoszenia, praca", 9003),
            ("Dopłaty", "dopłaty do rachunków", 408),
            ("Przyjazdy", "raport przyjazdów", 309),
            ("Wyjazdy", "raport wyjazdów", 312),
            ("W hotelu", "goście w hotelu", 317)
        };
        foreach (var (tekst, opis, kod) in przyciski)
        {
            var b = new Button
            {
                Text = $"{tekst}\n{opis}",
                Size = new Size(200, 90),
                Margin = new Padding(8),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 10f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(220, 225, 232);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 242, 252);
            // The handler paints a 5-pixel accent strip over the left edge after the button draws
            // itself; the brush is created and disposed on every paint.
            b.Paint += (_, e) =>
            {
                // delikatny akcent po lewej krawędzi
                using var pasek = new SolidBrush(Ui.Akcent);
                e.Graphics.FillRectangle(pasek, 0, 0, 5, b.Height);
            };
            b.Click += (_, _) => Uruchom(kod, tekst);
            panel.Controls.Add(b);
        }
        pulpit.Controls.Add(logo);
        pulpit.Controls.Add(firma);
        pulpit.Controls.Add(panel);
        return pulpit;
    }

    /// <summary>
    /// The bill is modal, so the code after ShowDialog runs only once it is closed.
    /// </summary>
    private void Rachunek(TrybRachunku tryb)
    {
        using var f = new FormRachunek(_k, tryb, 0, 0);
        f.ShowDialog(this);
        // wystawiony dokument — odśwież grafik
        if (f.IdDokumentu != 0 && _otwarte.TryGetValue("grafik", out var g) && g is FormGrafik fg
            && !fg.IsDisposed)
            fg.OdswiezPoZmianie();
    }

    private void ZamknijRaportKasowy()
    {
        // The number is read before asking, so both the question and the messages refer to the
        // report being closed.
        var numer = Ui.Bezpiecznie(this, () => _k.Kasa.NumerRaportu(), "Odczyt danych");
        if (!Ui.Pytanie(this, $"Zamknąć raport kasowy nr {numer}?", "weldaZa", true)) return;
        // The log entry and the confirmation are written only when the close succeeded.
        if (Ui.Bezpiecznie(this, () => { _k.Kasa.ZamknijRaport(); }, "Zamknięcie raportu kasowego"))
        {
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Zamknięto raport kasowy {numer}|net");
            // The next report number is reported as numer + 1, e.g. closing report 57 announces 58
            // as current.
            Ui.Info(this, $"Raport kasowy nr {numer} został zamknięty. Bieżący raport: {numer + 1}.", "weldaZa");
        }
    }

    /// <summary>
    /// Shows the trimmed version and the database name and host, read from the same settings as the
    /// status bar.
    /// </summary>
    private void OProgramie() => Ui.Info(this,
        $"weldaZa .NET {Application.ProductVersion.Split('+')[0]}\n" +
        "Program do obsługi hotelu\n\n" +
        "Wersja przeniesiona z Visual FoxPro (weldaZa 5.20) na .NET 8 / WinForms.\n" +
        $"Baza danych: {_k.Baza.Ustawienia.Baza} na {_k.Baza.Ustawienia.Host}",
        "O programie");

    /// <summary>
    /// Exit is confirmed only for a user-initiated close that is not an employee change; declining
    /// cancels the close.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!Przeloguj && e.CloseReason == CloseReason.UserClosing
            && !Ui.Pytanie(this, "Zakończyć pracę z programem?", "weldaZa", false))
        {
            e.Cancel = true;
            return;
        }
        // zamknij okna robocze — ich Closing (np. wpisany, niezapisany grafik)
        // może je anulować; wtedy i główne okno pozostaje otwarte
        foreach (var f in _otwarte.Values.ToList())
        {
            f.Close();
            if (!f.IsDisposed && f.Visible)
            {
                e.Cancel = true;
                Przeloguj = false;
                return;
            }
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Builds one drop-down category. Code 0 produces a separator and its text is ignored; every
    /// other pair becomes an item that calls Uruchom with its code and text.
    /// </summary>
    private ToolStripMenuItem Kategoria(string t, params (string Tekst, int Kod)[] opcje)
    {
        var pozycja = new ToolStripMenuItem(t);
        foreach (var (tekst, kod) in opcje)
        {
            if (kod == 0)
                pozycja.DropDownItems.Add(new ToolStripSeparator());
            else
                pozycja.DropDownItems.Add(tekst, null, (_, _) => Uruchom(kod, tekst));
        }
        return pozycja;
    }
}
