/*
 * Runs first-start setup for a beldaLor workstation and picks one of three outcomes: take over an
 * older VFP install found on a local disk, join a main computer found on the network using a
 * six-digit code, or make this machine the main computer by installing a database server and
 * creating the database. Start chooses the path, and each path ends in Gotowe on success or Blad
 * on failure. Blad offers a retry of the same path or manual setup through Recznie. The _praca
 * flag is shared by all paths and marks that work is running, so closing the window asks for
 * confirmation.
 */
using beldaLor.Core.Dane;
using beldaLor.Core.Instalacja;
using beldaLor.Core.Konfiguracja;
using beldaLor.Kontrakt;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Asystent konfiguracji komputera beldaLor.
/// Instalator tylko kopiuje pliki, a ta konfiguracja dzieje się tutaj, przy uruchomieniu:
/// - szuka w sieci komputera głównego (jest tam baza) – dołącza z kodem parowania,
/// - jeśli komputera głównego nie ma – zakłada serwer bazy i bazę i robi ten komputer głównym.
/// </summary>
public sealed class FormInstalacja : Form
{
    /// <summary>
    /// Path to the settings file that every path reads and writes; a new IniFile is opened on it
    /// each time rather than kept.
    /// </summary>
    private readonly string _ini;
    /// <summary>
    /// Folder of the settings file, also used to find the phone server executable.
    /// </summary>
    private readonly string _katalog;
    /// <summary>
    /// Step title; Krok colours it blue, Blad red and Gotowe green.
    /// </summary>
    private readonly Label _tytul = new() { Dock = DockStyle.Top, Height = 54, Padding = new(20, 16, 20, 0), Font = new("Segoe UI Semibold", 15) };
    private readonly Label _opis = new() { Dock = DockStyle.Top, Height = 120, Padding = new(20, 8, 20, 0), Font = new("Segoe UI", 11) };
    /// <summary>
    /// Starts as an animated marquee; PostepPobierania and the database-creation progress switch it
    /// to a continuous bar.
    /// </summary>
    private readonly ProgressBar _pasek = new() { Dock = DockStyle.Top, Height = 14, Margin = new(20), Style = ProgressBarStyle.Marquee, Visible = false };
    /// <summary>
    /// Holds the buttons and inputs for the current step; every state change clears and refills it.
    /// </summary>
    private readonly FlowLayoutPanel _akcje = new()
    {
        Dock = DockStyle.Fill,
        Padding = new(18, 12, 18, 0),
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
    };
    /// <summary>
    /// Running, read-only log filled by Log, so the user can see what happened before an error.
    /// </summary>
    private readonly TextBox _dziennik = new()
    {
        Dock = DockStyle.Bottom,
        Height = 90,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None,
        BackColor = Color.FromArgb(246, 248, 250),
        ForeColor = Color.DimGray,
        Font = new("Consolas", 8.5f),
    };
    /// <summary>
    /// True only while a step is running; the choice screens, Gotowe and Blad reset it so the
    /// window closes without asking.
    /// </summary>
    private bool _praca;

    public FormInstalacja(string sciezkaIni)
    {
        _ini = sciezkaIni;
        _katalog = Path.GetDirectoryName(sciezkaIni)!;

        Ui.UstawFormularz(this, "beldaLor – konfiguracja", new(680, 520), false);
        BackColor = Color.White;

        Panel postep = new() { Dock = DockStyle.Top, Height = 34, Padding = new(20, 0, 20, 0) };
        postep.Controls.Add(_pasek);
        _pasek.Dock = DockStyle.Fill;
        // The fill panel is added first and the log last; WinForms docks controls from the end of
        // the collection, so the log takes the bottom, the top-docked parts stack as title,
        // description, progress, and the action panel gets whatever is left.
        Controls.Add(_akcje);
        Controls.Add(postep);
        Controls.Add(_opis);
        Controls.Add(_tytul);
        Controls.Add(_dziennik);

        // Asks only when the user closes the window during work; closing from code, such as
        // Zakończ, is never blocked.
        FormClosing += (_, e) =>
        {
            if (_praca && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = !Ui.Pytanie(this, "Konfiguracja jeszcze trwa. Przerwać?", "beldaLor", true);
        };
        // Setup starts only after the window is on screen, so the first step is visible while the
        // disk scan runs.
        Shown += async (_, _) => await Start();
    }

    /// <summary>
    /// Shared start of every step: resets the title colour after a possible red error, clears old
    /// buttons and logs the title; trwa=false hides the progress bar for steps that wait for the
    /// user.
    /// </summary>
    private void Krok(string tytul, string opis = "", bool trwa = true)
    {
        _tytul.ForeColor = Color.FromArgb(0, 99, 177);
        _tytul.Text = tytul;
        _opis.Text = opis;
        _pasek.Visible = trwa;
        _pasek.Style = ProgressBarStyle.Marquee;
        _akcje.Controls.Clear();
        Log(tytul);
    }

    /// <summary>
    /// May be called from a background thread, so it re-posts itself to the UI thread with
    /// BeginInvoke and appends the timestamped line there.
    /// </summary>
    private void Log(string tekst)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Log(tekst)));
            return;
        }
        _dziennik.AppendText($"{DateTime.Now:HH:mm:ss}  {tekst}\r\n");
    }

    /// <summary>
    /// The Progress is created on the UI thread, so its callback runs there and may touch controls.
    /// An unknown total (zero or less) leaves the marquee running.
    /// </summary>
    private Progress<(long pobrane, long calosc)> PostepPobierania(string co)
    {
        return new Progress<(long pobrane, long calosc)>(p =>
        {
            if (p.calosc <= 0) return;
            _pasek.Style = ProgressBarStyle.Continuous;
            // Example: 52,428,800 of 104,857,600 bytes gives 50, and the text reads "50 z 100 MB";
            // the clamp stops a count that overshoots the total from going past 100.
            _pasek.Value = (int)Math.Clamp(p.pobrane * 100 / p.calosc, 0, 100);
            _opis.Text = $"{co}: {p.pobrane / 1048576.0:0} z {p.calosc / 1048576.0:0} MB";
        });
    }

    /// <summary>
    /// Builds the large full-width button used for every choice; glowny picks the blue bold style
    /// for the main action or grey for the others.
    /// </summary>
    private static Button Duzy(string tekst, Func<Task> akcja, bool glowny = true)
    {
        Button b = new()
        {
            Text = tekst,
            AutoSize = false,
            Width = 600,
            Height = 48,
            Font = new Font("Segoe UI", 11.5f, glowny ? FontStyle.Bold : FontStyle.Regular),
            FlatStyle = FlatStyle.Flat,
            BackColor = glowny ? Color.FromArgb(0, 99, 177) : Color.FromArgb(238, 242, 246),
            ForeColor = glowny ? Color.White : Color.Black,
            Margin = new Padding(0, 0, 0, 10),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        b.FlatAppearance.BorderSize = 0;
        // The handler awaits the action, so a long step runs without freezing the window.
        b.Click += async (_, _) => await akcja();
        return b;
    }

    /// <summary>
    /// Failure screen for any path: stops the busy state and offers a retry through ponow, which
    /// each caller points back at its own step, or the manual connection dialog.
    /// </summary>
    private void Blad(string tytul, string opis, Func<Task> ponow)
    {
        _praca = false;
        _pasek.Visible = false;
        _tytul.ForeColor = Color.Firebrick;
        _tytul.Text = tytul;
        _opis.Text = opis;
        _akcje.Controls.Clear();
        _akcje.Controls.Add(Duzy("Spróbuj ponownie", ponow));
        _akcje.Controls.Add(Duzy("Ustawię połączenie z bazą ręcznie (serwis)", Recznie, glowny: false));
        // Line breaks are flattened so the error fits on one log line.
        Log("BŁĄD: " + opis.Replace("\n", " "));
    }

    /// <summary>
    /// Success screen; Zakończ closes the form with an OK result.
    /// </summary>
    private void Gotowe(string opis)
    {
        _praca = false;
        _pasek.Visible = false;
        _tytul.ForeColor = Color.DarkGreen;
        _tytul.Text = "✓  Gotowe – beldaLor jest skonfigurowany";
        _opis.Text = opis;
        _akcje.Controls.Clear();
        _akcje.Controls.Add(Duzy("Zakończ", () =>
        {
            DialogResult = DialogResult.OK;
            Close();
            return Task.CompletedTask;
        }));
        Log("Gotowe.");
    }

    /// <summary>
    /// Opens the connection dialog on the current settings file; only an OK result ends setup, and
    /// cancelling leaves the current screen as it was.
    /// </summary>
    private Task Recznie()
    {
        IniFile ini = new(_ini);
        using FormPolaczenie f = new(ini, UstawieniaPolaczenia.ZPlikuIni(ini));
        if (f.ShowDialog(this) == DialogResult.OK)
            Gotowe("Połączenie z bazą zostało ustawione ręcznie.");
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------------

    private async Task Start()
    {
        // If the file already holds complete connection settings, setup finishes at once without
        // changing anything, so running it again is harmless.
        IniFile ini = new(_ini);
        if (ini.Istnieje && UstawieniaPolaczenia.ZPlikuIni(ini).Kompletne)
        {
            // Ponowne uruchomienie instalatora – nie ruszamy tego, co już działa.
            Gotowe("Ten komputer ma już ustawienia programu (oblavik.ini) – nic nie zostało zmienione.");
            return;
        }

        _praca = true;
        Krok("Szukam programu beldaLor na tym komputerze…", "Jeśli jest tu starsza wersja programu (VFP), beldaLor przejmie jej ustawienia.");
        // The disk scan blocks, so it runs on a worker thread; a found VFP folder takes priority
        // over the network search.
        string? vfp = await Task.Run(SzukajVfp);
        if (vfp != null)
        {
            await PrzejmijVfp(vfp);
            return;
        }

        await SzukajWSieci();
    }

    private async Task SzukajWSieci()
    {
        // Also used by the Szukaj ponownie button, so it sets the busy state again itself.
        _praca = true;
        Krok("Szukam komputera głównego beldaLor w sieci…", "Komputer główny to ten, na którym jest baza danych restauracji (zwykle przy kasie).");
        List<SerwerWSieci> znalezione;
        // Waits 4 seconds for UDP replies; a search error is logged and treated like an empty
        // result, which leads to the main-computer question.
        try { znalezione = await WyszukiwanieSerwera.Szukaj(TimeSpan.FromSeconds(4), null, WyszukiwanieSerwera.PortUdp); }
        catch (Exception e) { Log("Wyszukiwanie: " + e.Message); znalezione = []; }
        // Nie dołączamy do własnego komputera.
        znalezione = znalezione.Where(s => !JestTenKomputer(s.Ip)).ToList();
        // Each server left after the filter is logged with its address.
        foreach (SerwerWSieci s in znalezione) Log($"Znaleziono: {s} ({s.Adres})");

        // Any remaining server leads to the code screen; none leads to the choice of becoming the
        // main computer.
        if (znalezione.Count > 0) PokazKod(znalezione); else PytanieGlowny();
    }

    /// <summary>
    /// Treats an address as this machine if it is a loopback 127.x address or matches one of the
    /// host's own resolved addresses; a DNS failure counts as not local.
    /// </summary>
    private static bool JestTenKomputer(string ip)
    {
        try
        {
            return System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Any(a => a.ToString() == ip)
                || ip.StartsWith("127.");
        }
        catch { return false; }
    }

    /// <summary>
    /// Stops the busy state and offers three ways on: become the main computer, search again, or
    /// manual setup.
    /// </summary>
    private void PytanieGlowny()
    {
        _praca = false;
        Krok("Nie znaleziono komputera głównego beldaLor", "", false);
        _opis.Text = "Jeśli w restauracji jest już komputer z programem beldaLor – włącz go, uruchom na nim beldaLor i kliknij „Szukaj ponownie”.\n\n" +
            "Jeśli to pierwszy komputer z beldaLor – kliknij „To jest pierwszy komputer”. Na nim zostanie założona baza danych restauracji.";
        _akcje.Controls.Add(Duzy("To jest pierwszy komputer (komputer główny)", Glowny));
        _akcje.Controls.Add(Duzy("Szukaj ponownie", SzukajWSieci, glowny: false));
        _akcje.Controls.Add(Duzy("Ustawię połączenie z bazą ręcznie (serwis)", Recznie, glowny: false));
    }

    /// <summary>
    /// Join screen; the list is never empty here, since callers pass either the search results with
    /// at least one entry or a single server.
    /// </summary>
    private void PokazKod(List<SerwerWSieci> lista)
    {
        _praca = false;
        Krok("Dołączanie do komputera głównego", "", false);
        _opis.Text = (lista.Count == 1
            ? $"W sieci jest komputer główny beldaLor: {lista[0]}.\n\n"
            : "W sieci jest kilka komputerów głównych beldaLor – wybierz właściwy.\n\n") +
            "Na komputerze głównym otwórz program beldaLor i wybierz: Nadzór → Dodaj stanowisko. Wpisz tutaj pokazany kod:";

        // The server selector appears only when there are several servers; with one it stays
        // hidden but still holds the selection.
        ComboBox? wybor = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 600,
            Font = new Font("Segoe UI", 11),
            Visible = lista.Count > 1,
            Margin = new Padding(0, 0, 0, 8),
        };
        wybor.Items.AddRange(lista.Cast<object>().ToArray());
        // Selecting the first entry guarantees Połącz always has a server, even while the selector
        // is hidden.
        wybor.SelectedIndex = 0;

        TextBox kod = new()
        {
            Width = 220,
            Font = new Font("Segoe UI", 26),
            MaxLength = 6,
            TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(0, 0, 0, 10),
        };
        // Lets through only digits and control keys such as Backspace; with MaxLength the field
        // takes at most six characters.
        kod.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };

        Button przycisk = Duzy("Połącz", async () =>
        {
            // The trimmed code must be exactly six characters before a join is attempted;
            // otherwise a warning is shown and focus returns to the field.
            if (kod.Text.Trim().Length != 6)
            {
                Ui.Uwaga(this, "Wpisz 6 cyfr kodu z komputera głównego.", "beldaLor");
                kod.Focus();
                return;
            }
            await Dolacz((SerwerWSieci)wybor.SelectedItem!, kod.Text.Trim());
        });

        _akcje.Controls.Add(wybor);
        _akcje.Controls.Add(kod);
        _akcje.Controls.Add(przycisk);
        // Lets a machine that sees other main computers become a separate main computer anyway.
        _akcje.Controls.Add(Duzy("To osobna restauracja – zrób z tego komputera komputer główny", Glowny, glowny: false));
        // Enter in the code field presses Połącz.
        AcceptButton = przycisk;
        kod.Focus();
    }

    private async Task Dolacz(SerwerWSieci s, string kod)
    {
        _praca = true;
        // Joining asks the main computer for a workstation number and its database settings, then
        // tests that database before anything is written.
        Krok("Łączenie z komputerem " + s.Komputer + "…");
        try
        {
            StanowiskoOdpowiedz o;
            {
                using KlientBeldaLor klient = new(s.Adres);
                o = await klient.DolaczStanowisko(kod, System.Environment.MachineName);
            }

            string host = o.Host;
            // Gdy komputer główny pracuje pod adresem IP, sprawdzamy po nazwie…
            try
            {
                // The reported computer name replaces the IP only if that name resolves to the
                // same IP here; lookup errors are ignored and the IP is kept.
                if (o.Komputer.Length > 0 && (await System.Net.Dns.GetHostAddressesAsync(o.Komputer)).Any(a => a.ToString() == o.Host))
                    host = o.Komputer;
            }
            catch { }

            UstawieniaPolaczenia u = new()
            {
                Host = host,
                Port = o.Port,
                Baza = o.Baza,
                Uzytkownik = o.Uzytkownik,
                Haslo = o.Haslo,
                CharSet = o.CharSet,
                PrzekodujLatin1NaCp1250 = o.Przekoduj,
                Sterownik = RodzajSterownika.MySqlData,
            };
            // Logged before the test so the log shows which server was tried even if the test
            // fails.
            Log($"Baza {u.Baza} na {u.Host}:{u.Port}, stanowisko nr {o.Stanowisko}");

            // Testuj returns null on success and an error text otherwise; it runs on a worker
            // thread because it may block.
            string? blad = await Task.Run(() => new Baza(u).Testuj());
            // A second try is made only when the name was used; it falls back to the IP the main
            // computer reported.
            if (blad != null && host != o.Host)
            {
                // nazwa komputera nie działa na tej sieci – adres IP zawsze
                u.Host = o.Host;
                blad = await Task.Run(() => new Baza(u).Testuj());
            }
            if (blad != null)
            {
                // The retry repeats the whole join with the same server and code.
                Blad("Brak połączenia z bazą na komputerze głównym",
                    "Komputer główny podał ustawienia, ale baza nie odpowiada (" + u.Host + ":" + u.Port + "). " +
                    "Sprawdź, czy zapora na komputerze głównym nie blokuje połączeń, albo wezwij serwis.\n\n" + blad,
                    () => Dolacz(s, kod));
                return;
            }

            // Settings are written only after a working connection, so a failed join leaves the
            // file unchanged.
            IniFile ini = new(_ini);
            ini.Ustaw("Root", "stanowisko", o.Stanowisko.ToString());
            ini.Ustaw("Root", "Filia", o.Filia);
            InstalacjaBazy.ZapiszIni(ini, u);

            // TrimEnd drops the trailing space when the restaurant name is empty before the main
            // computer's name is added.
            Gotowe($"Ten komputer jest stanowiskiem nr {o.Stanowisko} restauracji {o.Restauracja}".TrimEnd() +
            " (komputer główny: " + s.Komputer + ").\n\n" +
            "Zaloguj się w programie tym samym hasłem co na komputerze głównym.");
        }
        catch (BeldaLorException fail) when (fail.Status == System.Net.HttpStatusCode.Forbidden)
        {
            // A Forbidden reply means the code was rejected; the message is shown and the code
            // screen returns for just this server.
            _praca = false;
            Ui.Uwaga(this, fail.Message, "Kod");
            PokazKod([s]);
        }
        catch (Exception e)
        {
            // Any other error, including no reply from the main computer, goes to the error screen
            // with a retry.
            Blad("Nie udało się połączyć z komputerem głównym", e.Message, () => Dolacz(s, kod));
        }
    }

    // ------------------------------------------------------------------------

    /// <summary>Szuka folderu starej wersji programu (VFP): wrest.exe i oblavik.ini.</summary>
    private static string? SzukajVfp()
    {
        // A folder counts as a VFP install only if both wrest.exe and oblavik.ini are in it.
        static bool Jest(string katalog) =>
            File.Exists(Path.Combine(katalog, "wrest.exe")) &&
            File.Exists(Path.Combine(katalog, "oblavik.ini"));

        // Folder names skipped at both levels, compared without regard to case.
        HashSet<string> pomijane = new(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users",
            "$Recycle.Bin", "System Volume Information", "Recovery", "PerfLogs", "beldaLor",
        };

        // Only fixed drives that are ready are scanned, two levels deep: each top folder, then at
        // most 200 of its subfolders; the first match wins.
        foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            foreach (string katalog in Podfoldery(d.RootDirectory.FullName))
            {
                if (Jest(katalog)) return katalog;
                foreach (string sub in Podfoldery(katalog).Take(200))
                    if (Jest(sub)) return sub;
            }
        }
        // Null when no drive has a match, which sends Start to the network search.
        return null;

        // Folders that cannot be read yield an empty list; ToList runs the enumeration inside the
        // try so access errors are caught here.
        IEnumerable<string> Podfoldery(string katalog)
        {
            try
            {
                return Directory.EnumerateDirectories(katalog)
                    .Where(x => !pomijane.Contains(Path.GetFileName(x)))
                    .ToList();
            }
            catch { return []; }
        }
    }

    /// <summary>
    /// Takes over an older install by copying its settings file over this one and reusing the same
    /// database.
    /// </summary>
    private async Task PrzejmijVfp(string vfp)
    {
        Krok("Przenoszenie ustawień z programu beldaLor (VFP)…", "Znaleziono program w folderze " + vfp + ".");

        try
        {
            // Overwrites any existing settings file here; the old file is copied, not changed.
            File.Copy(Path.Combine(vfp, "oblavik.ini"), _ini, overwrite: true);

            IniFile ini = new(_ini);
            if (ini.Czytaj("Root", "sciezka").Trim().Length == 0)
            {
                // Fills an empty path setting with the VFP folder ending in one separator:
                // "D:\Stary" and "D:\Stary\" both become "D:\Stary\".
                ini.Ustaw("Root", "sciezka", vfp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                ini.Zapisz();
            }

            UstawieniaPolaczenia u = UstawieniaPolaczenia.ZPlikuIni(ini);
            Log($"Baza {u.Baza} na {u.Host}:{u.Port}");

            string? blad = await Task.Run(() => new Baza(u).Testuj());
            if (blad != null)
            {
                // The retry here is manual setup rather than copying the file again.
                Blad("Nie udało się połączyć z bazą programu VFP",
                    "Ustawienia skopiowano z " + vfp + ", ale baza nie odpowiada:\n" + blad, Recznie);
                return;
            }

            // Ten komputer wchodzi w miejsce starego: baza jest na nim, więc musi ją udostępnić
            // dla stanowisk i telefonów (autostart serwera i zapora, tak jak przy komputerze głównym).
            if (BazaLokalna(u.Host))
            {
                ini.Ustaw("Serwer", "Autostart", "1");
                ini.Zapisz();
                // Opens the firewall for the database port and ports 5080 and 5081, logging each
                // returned line.
                foreach (string d in await Task.Run(() => SerwerBazy.OtworzZapore(u.Port, 5080, 5081)))
                    Log("Zapora: " + d);
                UruchomSerwerTelefonow();
            }

            Gotowe($"beldaLor przejął ustawienia programu VFP z folderu {vfp} i pracuje na tej samej bazie ({u.Baza}).\n\n" +
                "Oba programy mogą działać równolegle. Zaloguj się tym samym hasłem co w starym programie.");
        }
        catch (Exception e)
        {
            // Any exception, such as a failed copy, gets a retry of the whole takeover.
            Blad("Nie udało się przenieść ustawień", e.Message, () => PrzejmijVfp(vfp));
        }
    }

    /// <summary>
    /// The database counts as local for an empty host, ".", localhost, any 127.x address, this
    /// machine's name in any case, or one of its own addresses; a DNS error means not local.
    /// </summary>
    private static bool BazaLokalna(string host)
    {
        string h = host.Trim();
        if (h.Length == 0 || h == "." || h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.StartsWith("127."))
            return true;
        if (h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        try { return System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Any(a => a.ToString() == h); }
        catch { return false; }
    }

    // ------------------------------------------------------------------------

    private async Task Glowny()
    {
        _praca = true;
        // Resolving "." against the version file's address drops the file name and leaves the
        // folder address, which is passed to the download.
        string katalog = new Uri(new Uri("https://stats.example/beldalor/wersja.json"), ".").ToString();
        try
        {
            Krok("Przygotowanie serwera bazy danych…");
            // Ponowna instalacja na tym samym komputerze: istniejąca baza zostaje taka,
            // jaka była zainstalowana wcześniej (port, hasło root).
            DaneSerwisowe? serwis = DaneSerwisowe.Wczytaj();
            UstawieniaPolaczenia? root = null;
            // Root builds the root connection settings; Polacz checks that they connect.
            if (serwis != null && SerwerBazy.Polacz(SerwerBazy.Root(serwis.Port, serwis.HasloRoot)))
            {
                root = SerwerBazy.Root(serwis.Port, serwis.HasloRoot);
                Log($"Serwer bazy z poprzedniej instalacji (port {serwis.Port})");
            }
            else if (SerwerBazy.PortZajety(3306) && SerwerBazy.Polacz(SerwerBazy.Root(3306, "")))
            {
                // Na komputerze bywa serwer, którego root całkowicie bez hasła – przejmujemy go.
                root = SerwerBazy.Root(3306, "");
                Log("Serwer MySQL/MariaDB na porcie 3306 (root bez hasła)");
            }

            if (root == null)
            {
                // Picks the first free port from 3306 to 3315; example: with 3306 and 3307 taken,
                // 3308. If all ten are taken First throws, and the catch shows the error screen.
                int port = Enumerable.Range(3306, 10).First(p => !SerwerBazy.PortZajety(p));
                if (port != 3306) Log($"Port 3306 zajęty przez inny serwer – beldaLor użyje portu {port}");
                // Random 20-character root password, used for the new install only.
                string hasloRoot = SerwerBazy.Haslo(20);

                Krok("Pobieranie serwera bazy danych (MariaDB)…", "To może potrwać kilka minut, zależnie od szybkości internetu.");
                // Downloads the installer, showing progress in megabytes, and returns the
                // installer's path.
                string msi = await SerwerBazy.Pobierz(katalog, PostepPobierania("Pobieranie"));

                Krok("Instalowanie serwera bazy danych…", "Trwa to zwykle 1–3 minuty. Proszę czekać.");
                // The install log goes next to the downloaded installer, and its path is included
                // in the error if the server does not start.
                string log = Path.Combine(Path.GetDirectoryName(msi)!, "mariadb_instalacja.log");
                await Task.Run(() => SerwerBazy.Instaluj(msi, port, hasloRoot, log));
                // Waits up to 120 seconds for the server to answer on the chosen port before
                // treating the install as failed.
                if (!await Task.Run(() => SerwerBazy.Czekaj(port, TimeSpan.FromSeconds(120))))
                    throw new InvalidOperationException($"Serwer bazy nie uruchomił się (port {port}). Szczegóły: {log}");

                root = SerwerBazy.Root(port, hasloRoot);
                // Service data is saved right after install, so a retry after a later failure
                // finds this server through the first check instead of installing again.
                serwis = new DaneSerwisowe(port, hasloRoot, "OblavikMariaDB", "oblavik", SerwerBazy.Haslo(20));
                serwis.Zapisz();
                Log($"MariaDB 11.4.9 zainstalowany jako usługa OblavikMariaDB, port {port}");
            }

            // An existing database is never recreated or changed.
            if (await Task.Run(() => InstalacjaBazy.Istnieje(root, "beldalor")))
            {
                Log("Baza beldalor już jest – zostaje bez zmian");
            }
            else
            {
                Krok("Zakładanie bazy danych restauracji…");
                // Missing SQL script is an error pointing to a reinstall.
                string skrypt = InstalacjaBazy.ZnajdzSkrypt() ??
                    throw new InvalidOperationException("Brak pliku instalacja\\beldalor_instalacja.sql – zainstaluj program ponownie.");
                _pasek.Style = ProgressBarStyle.Continuous;
                Progress<(int zrobione, int razem)> postep = new(p =>
                {
                    // Maximum is kept at least 1 for a zero total, and Value is capped at Maximum
                    // so the bar never throws.
                    _pasek.Maximum = Math.Max(1, p.razem);
                    _pasek.Value = Math.Min(p.zrobione, _pasek.Maximum);
                });
                await Task.Run(() => InstalacjaBazy.Utworz(root, "beldalor", skrypt, postep));
            }

            // Program łączy się jako zwykły użytkownik, root zostaje na serwerze.
            Krok("Ustawianie dostępu do bazy…");
            // Reuses the stored user name and password when present; otherwise uses "oblavik" and
            // a fresh 20-character password.
            string uzytkownik = serwis?.Uzytkownik is { Length: > 0 } u ? u : "oblavik";
            string haslo = serwis?.Haslo is { Length: > 0 } h ? h : SerwerBazy.Haslo(20);
            // The program uses this ordinary account; root credentials stay in the service data
            // only.
            await Task.Run(() => SerwerBazy.UtworzUzytkownika(root, uzytkownik, haslo));

            // dane z poprzedniej instalacji nie zostają wyparte
            ((serwis ?? new DaneSerwisowe(root.Port, root.Haslo, "", uzytkownik, haslo)) with { Uzytkownik = uzytkownik, Haslo = haslo }).Zapisz();

            // The main computer reaches its own database over the loopback address.
            UstawieniaPolaczenia u2 = new()
            {
                Host = "127.0.0.1",
                Port = root.Port,
                Baza = "beldalor",
                Uzytkownik = uzytkownik,
                Haslo = haslo,
                CharSet = "latin1",
                PrzekodujLatin1NaCp1250 = true,
                Sterownik = RodzajSterownika.MySqlData,
            };

            string? blad = await Task.Run(() => new Baza(u2).Testuj());
            // A failed test after creating the database is thrown so it reaches the error screen
            // with a retry.
            if (blad != null) throw new InvalidOperationException("Baza została założona, ale program nie może się z nią połączyć: " + blad);

            IniFile ini = new(_ini);
            // The main computer is always workstation 1 in branch 0, with the server set to start
            // automatically.
            ini.Ustaw("Root", "stanowisko", "1");
            ini.Ustaw("Root", "Filia", "0");
            ini.Ustaw("Serwer", "Autostart", "1");
            InstalacjaBazy.ZapiszIni(ini, u2);

            Krok("Ustawianie zapory i serwera telefonów…");
            // Opens the firewall for the database port and ports 5080 and 5081, logging each
            // returned line.
            foreach (string d in await Task.Run(() => SerwerBazy.OtworzZapore(root.Port, 5080, 5081)))
                Log("Zapora: " + d);

            UruchomSerwerTelefonow();

            Gotowe(
                "Ten komputer jest komputerem głównym restauracji – jest na nim baza danych.\n\n" +
                "Logowanie do programu: hasło administratora 1234 (zmień je: Nadzór → Parametry programu → pracownicy).\n" +
                "Kolejny komputer: zainstaluj na nim beldaLor i wpisz kod z Nadzór → Dodaj stanowisko. " +
                "Telefony z Imrest znajdą ten komputer same.");
        }
        catch (Exception e)
        {
            // Retry reruns the whole step; the earlier checks reuse the server and database
            // created so far.
            Blad("Nie udało się przygotować komputera głównego", e.Message, Glowny);
        }
    }

    /// <summary>
    /// Uruchamia serwer telefonów, jeśli jest w folderze programu.
    /// </summary>
    private void UruchomSerwerTelefonow()
    {
        // Starts the phone server only if its executable is in the same folder as the settings
        // file; failures are logged, not thrown, so setup still ends in success.
        string exe = Path.Combine(_katalog, "beldaLorSerwer.exe");
        if (!File.Exists(exe)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = _katalog,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized,
            });
            Log("Uruchomiono serwer telefonów");
        }
        catch (Exception e)
        {
            Log("Serwer telefonów: " + e.Message);
        }
    }
}
