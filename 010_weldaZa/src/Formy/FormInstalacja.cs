/*
 * Runs the first-start setup window, which decides how this computer reaches the hotel database
 * and writes the result into the ini file. When the form is shown, Start stops at once if the ini
 * already names a database. Otherwise it scans local drives for an older program folder and takes
 * over its ini; failing that, it searches the network for a main computer and joins it with a
 * six-digit code; failing that, it offers to install a database server and create the database
 * here. Each path ends in Gotowe (success, dialog result OK) or in Blad, whose retry button
 * re-runs the failed step. The _praca flag marks a running step so that closing the window asks
 * for confirmation.
 */
using beldaLor.Kontrakt;
using weldaZa.Core.Instalacja;
using weldaZa.Wspolne;
using StanowiskoOdpowiedz = weldaZa.Core.Kreatory.StanowiskoOdpowiedz;

namespace weldaZa.Formy;

/// <summary>
/// Konfiguracja przy pierwszym uruchomieniu programu:
/// najpierw sprawdza, czy na tym komputerze jest już inny program weldaZa (VFP) – wtedy przejmuje
/// z niego bazę; potem wyszukuje w sieci komputer z bazą (beacon) – ten komputer zostaje
/// stanowiskiem; jak nie ma sieci albo niczego w niej nie ma – na tym komputerze zakłada się
/// komputer główny (MariaDB + baza), którego znajdą pozostałe stanowiska i pokojowe.
/// </summary>
public sealed class FormInstalacja : Form
{
    /// <summary>
    /// Default HTTP port of the housekeeping app. UstawPokojowe writes it when the ini has no
    /// address, and returns it when the stored address cannot be parsed.
    /// </summary>
    public const int PortPokojowych = 5090;

    private readonly string _ini;
    /// <summary>
    /// Folder that holds the ini; UruchomPokojowe looks for the housekeeping executable here and
    /// starts it with this folder as its working directory.
    /// </summary>
    private readonly string _katalog;
    private readonly Label _tytul;
    private readonly Label _opis;
    private readonly ProgressBar _pasek;
    private readonly FlowLayoutPanel _akcje;
    private readonly TextBox _dziennik;
    /// <summary>
    /// True while a step is working. Blad, Gotowe and every screen that waits for the user set it
    /// back to false, so only a close during real work asks for confirmation.
    /// </summary>
    private bool _praca;
    public FormInstalacja(string sciezkaIni)
    {
        _ini = sciezkaIni;
        _katalog = Path.GetDirectoryName(sciezkaIni)!;
        _tytul = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(20, 16, 20, 0), Font = new Font("Segoe UI Semibold", 15) };
        _opis = new Label { Dock = DockStyle.Top, Height = 120, Padding = new Padding(20, 8, 20, 0), Font = new Font("Segoe UI", 11) };
        _pasek = new ProgressBar { Dock = DockStyle.Top, Height = 14, Margin = new Padding(20), Style = ProgressBarStyle.Marquee, Visible = false };
        _akcje = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 0), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _dziennik = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 90, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(246, 248, 250), ForeColor = Color.DimGray, Font = new Font("Consolas", 8.5f),
        };

        Ui.UstawFormularz(this, "weldaZa – konfiguracja", new Size(680, 520), false);
        BackColor = Color.White;
        // WinForms docks the last-added control first, so _dziennik takes the bottom, then _tytul,
        // _opis and the progress band stack at the top, and _akcje, added first, fills the space
        // left over.
        Controls.Add(_akcje);
        var pasmo = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(20, 0, 20, 0) };
        pasmo.Controls.Add(_pasek);
        // Fill replaces the Dock Top set in the initializer, so the band's side padding becomes
        // the bar's margin.
        _pasek.Dock = DockStyle.Fill;
        Controls.Add(pasmo);
        Controls.Add(_opis);
        Controls.Add(_tytul);
        Controls.Add(_dziennik);
        FormClosing += (_, e) =>
        {
            if (_praca && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = !Ui.Pytanie(this, "Konfiguracja jeszcze trwa. Przerwać?", "weldaZa");
            }
        };
        // Setup starts only after the window is visible, so the first step's title and log line
        // can be seen while the drive scan runs.
        Shown += async (_, _) => await Start();
    }

    /// <summary>Czy ten komputer ma już ustawienia: istniejący plik ini z nazwą bazy.</summary>
    public static bool MaUstawienia(Core.Konfiguracja.IniFile ini)
        => ini.Istnieje && ini.Czytaj("MYSQL", "DBName", "").Trim().Length > 0;

    // ---------------------------------------------------------------------------
    //  Widok
    // ---------------------------------------------------------------------------

    private void Krok(string tytul, string opis = "", bool trwa = true)
    {
        _tytul.ForeColor = Color.FromArgb(0, 99, 177);
        _tytul.Text = tytul;
        _opis.Text = opis;
        _pasek.Visible = trwa;
        // Resets to marquee because the download and script progress handlers switch the bar to
        // Continuous.
        _pasek.Style = ProgressBarStyle.Marquee;
        // Krok clears the action panel, so callers must add their buttons after calling it, as
        // PytanieGlowny and PokazKod do.
        _akcje.Controls.Clear();
        Log(tytul);
    }

    private void Log(string tekst)
    {
        // Log is also reached from worker-thread code, so the call is re-posted to the UI thread;
        // BeginInvoke does not wait for the text to be appended.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Log(tekst)));
            return;
        }
        _dziennik.AppendText($"{DateTime.Now:HH:mm:ss}  {tekst}\r\n");
    }

    /// <summary>
    /// Progress&lt;T&gt; created on the UI thread runs its callback there, so the handler can set
    /// controls directly. Example: 52428800 of 104857600 bytes gives Value 50 and the text "50 z
    /// 100 MB".
    /// </summary>
    private Progress<(long Odebrano, long Z)> PostepPobierania(string co) => new(p =>
    {
        // An unknown or zero total leaves the marquee running rather than dividing by zero.
        if (p.Z <= 0)
        {
            return;
        }
        _pasek.Style = ProgressBarStyle.Continuous;
        // Multiplying before dividing keeps integer precision; the clamp keeps the value inside
        // the bar's default 0–100 range.
        _pasek.Value = (int)Math.Clamp(p.Odebrano * 100 / p.Z, 0, 100);
        _opis.Text = $"{co}: {p.Odebrano / 1048576.0:0} z {p.Z / 1048576.0:0} MB";
    });

    /// <summary>
    /// Builds one full-width action button. glowny selects the filled blue style or the grey
    /// secondary one, and the click runs the given async step.
    /// </summary>
    private static Button Duzy(string tekst, Func<Task> akcja, bool glowny = true)
    {
        var b = new Button
        {
            Text = tekst, AutoSize = false, Width = 600, Height = 48,
            Font = new Font("Segoe UI", 11.5f, glowny ? FontStyle.Bold : FontStyle.Regular),
            FlatStyle = FlatStyle.Flat,
            BackColor = glowny ? Color.FromArgb(0, 99, 177) : Color.FromArgb(238, 242, 246),
            ForeColor = glowny ? Color.White : Color.Black,
            Margin = new Padding(0, 0, 0, 10),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        b.FlatAppearance.BorderSize = 0;
        b.Click += async (_, _) => await akcja();
        return b;
    }

    /// <summary>
    /// Error screen. ponow is usually the failed step with the same arguments, so "Spróbuj
    /// ponownie" repeats exactly that step; the second button always opens the manual connection
    /// dialog.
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
        _akcje.Controls.Add(Duzy("Ustawię połączenie z bazą ręcznie (serwis)", Recznie, false));
        // Newlines are flattened so each error stays on one log line.
        Log("BŁĄD: " + opis.Replace("\n", " "));
    }

    private void Gotowe(string opis)
    {
        _praca = false;
        _pasek.Visible = false;
        _tytul.ForeColor = Color.DarkGreen;
        _tytul.Text = "✓  Gotowe – weldaZa jest skonfigurowany";
        _opis.Text = opis;
        _akcje.Controls.Clear();
        // DialogResult is set before Close, so the form's caller can tell that setup finished.
        _akcje.Controls.Add(Duzy("Zakończ", () => { DialogResult = DialogResult.OK; Close(); return Task.CompletedTask; }));
        Log("Gotowe.");
    }

    private Task Recznie()
    {
        // Reads the ini fresh from disk so the dialog starts from whatever the earlier steps
        // saved. Gotowe runs only when the dialog returns OK; cancelling leaves the current screen
        // as it was.
        var ini = new Core.Konfiguracja.IniFile(_ini);
        using var f = new FormPolaczenie(ini, Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(ini));
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            Gotowe("Połączenie z bazą zostało ustawione ręcznie.");
        }
        return Task.CompletedTask;
    }

    // ---------------------------------------------------------------------------
    //  Przebieg
    // ---------------------------------------------------------------------------

    private async Task Start()
    {
        // An ini that already names a database ends setup at once with nothing written.
        if (MaUstawienia(new Core.Konfiguracja.IniFile(_ini)))
        {
            Gotowe("Ten komputer ma już ustawienia programu (weldaza.ini) – nic nie zostało zmienione.");
            return;
        }
        _praca = true;

        // 1. Czy na tym komputerze jest starszy program (Visual FoxPro) – wtedy przejmujemy jego ustawienia.
        Krok("Szukam programu weldaZa na tym komputerze…", "Jeśli jest tu starsza wersja programu (VFP), weldaZa przejmie jej ustawienia.");
        // The drive scan can touch many folders, so it runs on the thread pool to keep the window
        // responsive.
        var vfp = await Task.Run(SzukajVfp);
        if (vfp != null)
        {
            await PrzejmijVfp(vfp);
            return;
        }

        // 2. Czy w sieci jest komputer z bazą hotelu (beacon co kilka sekund)?
        await SzukajWSieci();
    }

    // ---- szukanie w sieci i dołączanie ---------------------------------------

    private async Task SzukajWSieci()
    {
        _praca = true;
        Krok("Szukam komputera głównego hotelu w sieci…", "Komputer główny to ten, na którym jest baza danych hotelu (zwykle w recepcji).");
        List<SerwerWSieci> znalezione;
        try
        {
            // Waits four seconds for answers. 5091 is the same port the main-computer paths open
            // in the firewall next to the database and housekeeping ports.
            znalezione = await WyszukiwanieSerwera.Szukaj(TimeSpan.FromSeconds(4), null, 5091);
        }
        catch (Exception e)
        {
            // A failed search counts as finding nothing, so the user gets the first-computer
            // question instead of an error.
            Log("Wyszukiwanie: " + e.Message);
            znalezione = [];
        }
        // własny beacon tego komputera się nie liczy
        znalezione = znalezione.Where(s => !JestTenKomputer(s.Ip)).ToList();
        foreach (var s in znalezione)
        {
            Log($"Znaleziono: {s} ({s.Adres})");
        }

        // One or more servers lead to the code screen; none lead to the choice of making this
        // computer the main one.
        if (znalezione.Count > 0)
        {
            PokazKod(znalezione);
        }
        else
        {
            PytanieGlowny();
        }
    }

    /// <summary>Czy dany IP należy do tego komputera (loopback albo jeden z jego adresów).</summary>
    private static bool JestTenKomputer(string ip)
    {
        try
        {
            // Compares each local address's text with the given IP, and also treats any 127.x
            // address as local. A DNS failure returns false, so the server stays in the list.
            return System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Any(a => a.ToString() == ip) || ip.StartsWith("127.");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Nie znaleziono nikogo w sieci – na tym komputerze zakłada się komputer główny (po wyraźnym wyborze).</summary>
    private void PytanieGlowny()
    {
        _praca = false;
        // Krok is called with empty text and the description is set afterwards, because Krok
        // overwrites _opis; trwa false hides the bar while waiting for a choice.
        Krok("Nie znaleziono komputera głównego hotelu", "", false);
        _opis.Text = "Jeśli w hotelu jest już komputer z programem weldaZa – włącz go, uruchom na nim weldaZa i kliknij „Szukaj ponownie”.\n\n" +
            "Jeśli to pierwszy komputer z weldaZa – kliknij „To jest pierwszy komputer”. Na nim zostanie założona baza danych hotelu.";
        _akcje.Controls.Add(Duzy("To jest pierwszy komputer (komputer główny)", Glowny));
        // "Szukaj ponownie" runs the whole search again, which also sets _praca back to true.
        _akcje.Controls.Add(Duzy("Szukaj ponownie", SzukajWSieci, false));
        _akcje.Controls.Add(Duzy("Ustawię połączenie z bazą ręcznie (serwis)", Recznie, false));
    }

    private void PokazKod(List<SerwerWSieci> lista)
    {
        _praca = false;
        Krok("Dołączanie do komputera głównego", "", false);
        // The text names the server when there is one and asks the user to choose when there are
        // several.
        _opis.Text = (lista.Count == 1
            ? $"W sieci jest komputer główny hotelu: {lista[0]}.\n\n"
            : "W sieci jest kilka komputerów głównych weldaZa – wybierz właściwy.\n\n") +
            "Na komputerze głównym otwórz program weldaZa i wybierz: Narzędzia → Dodaj stanowisko. Wpisz tutaj pokazany kod:";

        var wybor = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 600, Font = new Font("Segoe UI", 11),
            Visible = lista.Count > 1, Margin = new Padding(0, 0, 0, 8),
        };
        wybor.Items.AddRange(lista.Cast<object>().ToArray());
        // The list must not be empty, since SelectedIndex 0 throws on an empty combo; callers pass
        // either the non-empty search result or a single server.
        wybor.SelectedIndex = 0;

        var kod = new TextBox
        {
            Width = 220, MaxLength = 6, Font = new Font("Segoe UI", 26), TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(0, 0, 0, 10),
        };
        // Only digits and control keys such as Backspace reach the box; MaxLength caps input at 6
        // characters.
        kod.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) { e.Handled = true; } };

        var polacz = Duzy("Połącz", async () =>
        {
            // The click accepts only exactly six characters after trimming; anything else shows a
            // warning and returns focus to the code box.
            if (kod.Text.Trim().Length != 6)
            {
                Ui.Uwaga(this, "Wpisz 6 cyfr kodu z komputera głównego.", "weldaZa");
                kod.Focus();
                return;
            }
            await Dolacz((SerwerWSieci)wybor.SelectedItem!, kod.Text.Trim());
        });

        _akcje.Controls.Add(wybor);
        _akcje.Controls.Add(kod);
        _akcje.Controls.Add(polacz);
        _akcje.Controls.Add(Duzy("To osobny hotel – zrób z tego komputera komputer główny", Glowny, false));
        // Enter in the code box triggers Połącz.
        AcceptButton = polacz;
        kod.Focus();
    }

    private async Task Dolacz(SerwerWSieci s, string kod)
    {
        _praca = true;
        Krok("Łączenie z komputerem " + s.Komputer + "…");
        StanowiskoOdpowiedz o;
        try
        {
            // Sends the code and this machine's name to the chosen server, which answers with the
            // connection settings.
            o = await DolaczanieStanowiska.Dolacz(s.Adres, kod, Environment.MachineName);
        }
        catch (BlednyKodException e)
        {
            // A rejected code returns to the code screen for this server only, with the combo
            // hidden, instead of showing the error screen.
            _praca = false;
            Ui.Uwaga(this, e.Message, "Kod");
            PokazKod([s]);
            return;
        }
        catch (Exception e)
        {
            // Any other failure shows the error screen, whose retry repeats the request with the
            // same server and code.
            Blad("Nie udało się połączyć z komputerem głównym", e.Message, () => Dolacz(s, kod));
            return;
        }

        try
        {
            var host = o.Host;
            try
            {
                // nazwa komputera głównego, o ile wskazuje na podany przez niego adres;
                // inaczej zostaje sam adres IP
                var nazwaPasuje = o.Komputer.Length > 0 && (await System.Net.Dns.GetHostAddressesAsync(o.Komputer)).Any(a => a.ToString() == o.Host);
                if (nazwaPasuje)
                {
                    host = o.Komputer;
                }
            }
            catch
            {
                // nazwy nie da się rozwiązać – zostaje adres IP
            }

            var u = new Core.Konfiguracja.UstawieniaPolaczenia
            {
                Host = host,
                Port = o.Port,
                Baza = o.Baza,
                Uzytkownik = o.Uzytkownik,
                Haslo = o.Haslo,
                CharSet = o.CharSet,
                PrzekodujLatin1NaCp1250 = o.Przekoduj,
                Sterownik = Core.Konfiguracja.RodzajSterownika.MySqlData,
            };
            Log($"Baza {u.Baza} na {u.Host}:{u.Port}");
            var blad = await Task.Run(() => new Core.Dane.Baza(u).Testuj());
            // A second attempt by IP happens only if the first one used the computer name.
            if (blad != null && host != o.Host)
            {
                // nie dało się połączyć po nazwie – jeszcze raz po IP podanym przez komputer główny
                u.Host = o.Host;
                blad = await Task.Run(() => new Core.Dane.Baza(u).Testuj());
            }
            if (blad != null)
            {
                Blad("Brak połączenia z bazą na komputerze głównym",
                    $"Komputer główny podał ustawienia, ale baza nie odpowiada ({u.Host}:{u.Port}). Sprawdź, czy zapora na komputerze głównym " +
                    $"nie blokuje połączeń, albo wezwij serwis.\n\n{blad}",
                    () => { InstalacjaBazy.ZapiszIni(new Core.Konfiguracja.IniFile(_ini), u); return SprawdzZapisane(); });
                return;
            }
            // The ini is written only after a successful connection test.
            InstalacjaBazy.ZapiszIni(new Core.Konfiguracja.IniFile(_ini), u);
            // TrimEnd drops the trailing space when the hotel name is empty.
            Gotowe(("Ten komputer jest stanowiskiem hotelu " + o.Hotel).TrimEnd() +
                $" (komputer główny: {s.Komputer}).\n\nZaloguj się w programie tym samym loginem i hasłem co na komputerze głównym.");
        }
        catch (Exception e)
        {
            // A failure while saving or testing sends the user to the error screen, where retry
            // opens the manual dialog.
            Blad("Nie udało się zapisać ustawień", e.Message, Recznie);
        }
    }

    private async Task SprawdzZapisane()
    {
        _praca = true;
        Krok("Sprawdzanie połączenia z bazą…");
        // Reads the settings back from the ini, so each retry tests what was actually saved; on
        // failure it offers itself as the retry.
        var u = Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(new Core.Konfiguracja.IniFile(_ini));
        var blad = await Task.Run(() => new Core.Dane.Baza(u).Testuj());
        if (blad != null)
        {
            Blad("Brak połączenia z bazą na komputerze głównym", $"{u.Host}:{u.Port} – {blad}", SprawdzZapisane);
            return;
        }
        Gotowe("Połączenie z bazą na komputerze głównym działa. Zaloguj się tym samym loginem i hasłem co na komputerze głównym.");
    }

    // ---- program VFP -----------------------------------------------------------

    private static string? SzukajVfp()
    {
        // A folder qualifies when it holds weldaza.ini and at least one executable whose name
        // contains "hotel", other than the two executables of this program.
        bool Jest(string k)
        {
            if (!File.Exists(Path.Combine(k, "weldaza.ini")))
            {
                return false;
            }
            try
            {
                return Directory.EnumerateFiles(k, "*hotel*.exe").Select(Path.GetFileName)
                    .Any(n => !n!.Equals("weldaZaNet.exe", StringComparison.OrdinalIgnoreCase) && !n.Equals("weldaZaPokojowe.exe", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
        // Folder names skipped at both levels, compared case-insensitively.
        HashSet<string> pomijane = new(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "$Recycle.Bin", "System Volume Information", "Recovery", "PerfLogs", "weldaZaNet", "beldaLor", "Oblavik",
        };
        IEnumerable<string> katalogi(string k)
        {
            // ToList forces the enumeration inside the try, so a folder that cannot be read yields
            // an empty list instead of an exception during iteration.
            try { return Directory.EnumerateDirectories(k).Where(x => !pomijane.Contains(Path.GetFileName(x))).ToList(); }
            catch { return []; }
        }

        // Searches only fixed, ready drives, two levels deep: each top-level folder, then up to
        // 200 of its subfolders. The first match in drive order wins.
        foreach (var dysk in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            foreach (var l1 in katalogi(dysk.RootDirectory.FullName))
            {
                if (Jest(l1))
                {
                    return l1;
                }
                foreach (var l2 in katalogi(l1).Take(200))
                {
                    if (Jest(l2))
                    {
                        return l2;
                    }
                }
            }
        }
        return null;
    }

    private async Task PrzejmijVfp(string vfp)
    {
        Krok("Przenoszenie ustawień z programu weldaZa (VFP)…", "Znaleziono program w folderze " + vfp + ".");
        try
        {
            // The found ini overwrites this program's ini, so both programs read the same database
            // settings.
            File.Copy(Path.Combine(vfp, "weldaza.ini"), _ini, overwrite: true);
            var ini = new Core.Konfiguracja.IniFile(_ini);
            var u = Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(ini);
            Log($"Baza {u.Baza} na {u.Host}:{u.Port}");
            // Tests the copied settings before anything else. On failure the copied ini stays in
            // place, and the error screen offers only the manual dialog.
            var blad = await Task.Run(() => new Core.Dane.Baza(u).Testuj());
            if (blad != null)
            {
                Blad("Nie udało się połączyć z bazą programu VFP", "Ustawienia skopiowano z " + vfp + ", ale baza nie odpowiada:\n" + blad, Recznie);
                return;
            }

            // Baza jest na tym komputerze – pokojowi i pozostałe stanowiska łączą się przez TEN komputer,
            // więc muszą widzieć jego bazę i aplikację dla pokojowych.
            if (BazaLokalna(u.Host))
            {
                var portPokojowych = UstawPokojowe(ini);
                // Opens the database port, the housekeeping port and 5091, and logs each line the
                // firewall step returns.
                foreach (var linia in await Task.Run(() => SerwerBazy.OtworzZapore(u.Port, portPokojowych, 5091)))
                {
                    Log("Zapora: " + linia);
                }
                UruchomPokojowe();
            }
            Gotowe($"weldaZa przejął ustawienia programu VFP z folderu {vfp} i pracuje na tej samej bazie ({u.Baza}).\n\n" +
                "Oba programy mogą działać równolegle. Zaloguj się tym samym loginem i hasłem co w starym programie.");
        }
        catch (Exception e)
        {
            // The retry repeats the whole takeover, including the copy.
            Blad("Nie udało się przenieść ustawień", e.Message, () => PrzejmijVfp(vfp));
        }
    }

    /// <summary>Czy baza podana w ustawieniach (VFP) jest na tym komputerze – wtedy po skopiowaniu
    /// ustawień trzeba otworzyć zaporę i uruchomić aplikację dla pokojowych, bo poza tym
    /// komputerem nikt ich nie zauważy (ani nie połączy się z bazą).</summary>
    private static bool BazaLokalna(string host)
    {
        var h = host.Trim();
        // An empty host, ".", localhost and any 127.x address count as this computer. The machine
        // name is checked next, then the local IP addresses; a DNS failure counts as not local,
        // which skips the firewall step.
        if (h.Length == 0 || h == "." || h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.StartsWith("127."))
        {
            return true;
        }
        if (h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        try
        {
            return System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Any(a => a.ToString() == h);
        }
        catch
        {
            return false;
        }
    }

    // ---- komputer główny (pierwsze założenie) -----------------------------------

    /// <summary>Włącza pokojowych w weldaza.ini;
    /// zwraca port aplikacji dla pokojowych – potrzebny do otwarcia zapory.</summary>
    private static int UstawPokojowe(Core.Konfiguracja.IniFile ini)
    {
        // Autostart is always switched on, but an existing Adres is kept.
        ini.Ustaw("POKOJOWE", "Autostart", "1");
        var adres = ini.Czytaj("POKOJOWE", "Adres", "").Trim();
        if (adres.Length == 0)
        {
            adres = $"http://0.0.0.0:{PortPokojowych}";
            ini.Ustaw("POKOJOWE", "Adres", adres);
        }
        ini.Zapisz();
        try
        {
            return new Uri(adres.Replace("0.0.0.0", "localhost").Replace("*", "localhost").Replace("+", "localhost")).Port;
        }
        catch
        {
            return PortPokojowych;
        }
    }

    private async Task Glowny()
    {
        _praca = true;
        // Resolving "." against the version-file URL gives its containing folder, ending in a
        // slash; this folder is passed to the download.
        var adres = new Uri(new Uri("http://pobieranie.example/beldalor/wersja.json"), ".").ToString(); // folder programu na serwerze
        try
        {
            Krok("Przygotowanie serwera bazy danych…");
            var serwis = DaneSerwisowe.Wczytaj();
            // If nothing is found in the default location, service data are looked for in a folder
            // at the root of the drive that holds the application.
            serwis ??= DaneSerwisowe.Wczytaj(Path.Combine(Path.GetPathRoot(AppContext.BaseDirectory) ?? "C:\\", "beldaLor"));

            Core.Konfiguracja.UstawieniaPolaczenia root = null!;
            // Reuse order: the saved server credentials if they connect, then a server already on
            // port 3306 that accepts root with an empty password. Only when neither works is a new
            // server installed.
            if (serwis != null && SerwerBazy.Polacz(SerwerBazy.Root(serwis.Port, serwis.HasloRoot)))
            {
                root = SerwerBazy.Root(serwis.Port, serwis.HasloRoot);
                Log($"Serwer bazy z poprzedniej instalacji Oblavik (port {serwis.Port})");
            }
            else if (SerwerBazy.PortZajety(3306) && SerwerBazy.Polacz(SerwerBazy.Root(3306, "")))
            {
                root = SerwerBazy.Root(3306, "");
                Log("Serwer MySQL/MariaDB na porcie 3306 (root bez hasła)");
            }

            if (root == null)
            {
                // Takes the first free port from 3306 to 3315. For example, if 3306 and 3307 are
                // busy it takes 3308; if all ten are busy, First throws and the error screen
                // appears.
                var port = Enumerable.Range(3306, 10).First(p => !SerwerBazy.PortZajety(p));
                if (port != 3306)
                {
                    Log($"Port 3306 zajęty przez inny serwer – weldaZa użyje portu {port}");
                }
                var hasloRoot = SerwerBazy.Haslo(20);

                Krok("Pobieranie serwera bazy danych (MariaDB)…", "To może potrwać kilka minut, zależnie od szybkości internetu.");
                var msi = await SerwerBazy.Pobierz(adres, PostepPobierania("Pobieranie"));

                Krok("Instalowanie serwera bazy danych…", "Trwa to zwykle 1–3 minuty. Proszę czekać.");
                var log = Path.Combine(Path.GetDirectoryName(msi)!, "mariadb_instalacja.log");
                await Task.Run(() => SerwerBazy.Instaluj(msi, port, hasloRoot, log));
                // Waits up to 120 seconds for the new server's port; the exception message points
                // to the installer log.
                if (!await Task.Run(() => SerwerBazy.Czekaj(port, TimeSpan.FromSeconds(120))))
                {
                    throw new InvalidOperationException($"Serwer bazy nie uruchomił się (port {port}). Szczegóły: {log}");
                }
                root = SerwerBazy.Root(port, hasloRoot);
                // The new server's details are saved right after installation, before the database
                // is created, so they are kept even if a later step fails.
                serwis = new DaneSerwisowe(port, hasloRoot, SerwerBazy.Usluga, DaneSerwisowe.UzytkownikDomyslny, SerwerBazy.Haslo(20));
                serwis.Zapisz();
                Log($"MariaDB 11.4.9 zainstalowany jako usługa OblavikMariaDB, port {port}");
            }

            // The hotel database is created only if it is missing; an existing database is left
            // unchanged.
            if (!await Task.Run(() => InstalacjaBazy.Istnieje(root, "weldaza")))
            {
                Krok("Zakładanie bazy danych hotelu…");
                var skrypt = InstalacjaBazy.ZnajdzSkrypt() ?? throw new InvalidOperationException("Brak pliku instalacja\\weldaza_instalacja.sql – zainstaluj program ponownie.");
                _pasek.Style = ProgressBarStyle.Continuous;
                // Maps script steps onto the bar. Maximum is kept at 1 or more, and Value is
                // capped at Maximum so an out-of-range step cannot throw.
                var postep = new Progress<(int Krok, int Krokow)>(p =>
                {
                    _pasek.Maximum = Math.Max(1, p.Krokow);
                    _pasek.Value = Math.Min(p.Krok, _pasek.Maximum);
                });
                await Task.Run(() => InstalacjaBazy.Utworz(root, "weldaza", skrypt, postep));
            }
            else
            {
                Log("Baza weldaza już jest – zostaje bez zmian");
            }
            Krok("Ustawianie dostępu do bazy…");
            // A non-empty stored user and password are reused; otherwise the default user name and
            // a newly generated password are used.
            var uzytkownik = serwis?.Uzytkownik is { Length: > 0 } zapisany ? zapisany : DaneSerwisowe.UzytkownikDomyslny;
            var haslo = serwis?.Haslo is { Length: > 0 } h ? h : SerwerBazy.Haslo(20);
            await Task.Run(() => SerwerBazy.UtworzUzytkownika(root, uzytkownik, haslo));
            ((serwis ?? new DaneSerwisowe(root.Port, root.Haslo, "", uzytkownik, haslo))
                with { Uzytkownik = uzytkownik, Haslo = haslo }).Zapisz();

            // This computer reaches its own server through loopback, using the latin1 charset with
            // recoding to cp1250.
            var u = new Core.Konfiguracja.UstawieniaPolaczenia
            {
                Host = "127.0.0.1",
                Port = root.Port,
                Baza = "weldaza",
                Uzytkownik = uzytkownik,
                Haslo = haslo,
                CharSet = "latin1",
                PrzekodujLatin1NaCp1250 = true,
                Sterownik = Core.Konfiguracja.RodzajSterownika.MySqlData,
            };
            var blad = await Task.Run(() => new Core.Dane.Baza(u).Testuj());
            if (blad != null)
            {
                // A failed test becomes an exception, so the error screen's retry runs the whole
                // of Glowny again, which reuses the server and database created here.
                throw new InvalidOperationException("Baza została założona, ale program nie może się z nią połączyć: " + blad);
            }
            InstalacjaBazy.ZapiszIni(new Core.Konfiguracja.IniFile(_ini), u);
            // A fresh IniFile reads the settings just written, so UstawPokojowe adds its keys to
            // them.
            var portPokojowych = UstawPokojowe(new Core.Konfiguracja.IniFile(_ini));
            Krok("Ustawianie zapory i aplikacji dla pokojowych…");
            foreach (var linia in await Task.Run(() => SerwerBazy.OtworzZapore(root.Port, portPokojowych, 5091)))
            {
                Log("Zapora: " + linia);
            }
            UruchomPokojowe();
            Gotowe("Ten komputer jest komputerem głównym hotelu – jest na nim baza danych.\n\n" +
                "Logowanie do programu: login admin, hasło 1234 (zmień je: Narzędzia → Parametry programu → pracownicy).\n" +
                "Kolejny komputer: zainstaluj na nim weldaZa i wpisz kod z Narzędzia → Dodaj stanowisko.");
        }
        catch (Exception e)
        {
            // Any exception from the steps above, including download and install failures, lands
            // here with the whole main-computer setup as the retry.
            Blad("Nie udało się przygotować komputera głównego", e.Message, Glowny);
        }
    }

    private void UruchomPokojowe()
    {
        var exe = Path.Combine(_katalog, "weldaZaPokojowe.exe");
        // A missing housekeeping executable is skipped silently; a failed start is only logged,
        // and setup still ends in Gotowe.
        if (!File.Exists(exe))
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _katalog, WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized });
            Log("Uruchomiono aplikację dla pokojowych");
        }
        catch (Exception e)
        {
            Log("Aplikacja dla pokojowych: " + e.Message);
        }
    }
}
