/*
 * Shows a one-time code that a new computer enters to join this database, with a live countdown of
 * how long the code stays valid. When the window loads, the code is fetched and the local phone
 * server is checked. A one-second timer re-renders the remaining time until the expiry stored in
 * _waznyDo passes, then greys the code out and stops itself. The server check runs asynchronously:
 * it probes the local machine over UDP, tries once to start the server executable if nothing
 * answers, probes again and reports the result in the _serwer label.
 */
using System.Diagnostics;
using beldaLor.Core.Instalacja;
using beldaLor.Core.Logika;
using beldaLor.Kontrakt;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Dodawanie stanowisk: kod jednorazowy, którym nowy komputer podłącza się do tej bazy.
/// </summary>
public sealed class FormKodStanowiska : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Expiry moment of the code currently on screen, set by Nowy and compared with DateTime.Now on
    /// every tick.
    /// </summary>
    private DateTime _waznyDo;
    private readonly Label _kod = new()
    {
        Dock = DockStyle.Top, Height = 110, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        Font = new System.Drawing.Font("Segoe UI", 54f, System.Drawing.FontStyle.Bold),
        ForeColor = System.Drawing.Color.FromArgb(0, 99, 177)
    };
    private readonly Label _wazny = new()
    {
        Dock = DockStyle.Top, Height = 28, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        ForeColor = System.Drawing.Color.DimGray
    };
    private readonly Label _serwer = new()
    {
        Dock = DockStyle.Top, Height = 46, Padding = new Padding(16, 6, 16, 0),
        ForeColor = System.Drawing.Color.DimGray
    };
    /// <summary>
    /// WinForms timer, so Tick runs on the UI thread and may update the labels directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _zegar = new() { Interval = 1000 };

    public FormKodStanowiska(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Dodaj stanowisko", new System.Drawing.Size(560, 420), true);
        var opis = new Label
        {
            Dock = DockStyle.Top, Height = 96, Padding = new Padding(16, 14, 16, 0),
            Font = new System.Drawing.Font("Segoe UI", 10.5f),
            Text = "Na nowym komputerze pobierz i uruchom instalator beldaLor (beldaLorSetup.exe ze strony " +
                   "pobieranie.example/beldalor).\n" +
                   "Instalator sam znajdzie ten komputer i poprosi o kod – wpisz go:"
        };
        // Top-docked controls stack in reverse order of adding, so the description ends up at the
        // top and the server status at the bottom.
        Controls.Add(_serwer);
        Controls.Add(_wazny);
        Controls.Add(_kod);
        Controls.Add(opis);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.Przycisk("Nowy kod", (_, _) => Nowy(), 100)));
        _zegar.Tick += (_, _) => Odliczaj();
        Load += (_, _) =>
        {
            // A code is fetched first, then the server check starts without being awaited, so a
            // slow probe does not delay the code being shown.
            Nowy();
            SprawdzSerwer();
        };
        // Stops the countdown so that no further ticks run against a closed form.
        FormClosed += (_, _) => _zegar.Stop();
    }

    private void Nowy()
    {
        // The code is generated together with its expiry moment, and each click on "Nowy kod" asks
        // for a fresh pair.
        var (kod, dalej) = Ui.Bezpiecznie(this, () => new ParowanieStanowisk(_k.Baza, _k.Parametry).NowyKod(),
            "Odczyt danych");
        // If the result is the default pair, the previous code, expiry and timer state are left
        // untouched.
        if (kod == null && dalej == default)
        {
            return;
        }

        // Splits the code after the third character for readability, e.g. 123456 is shown as 123
        // 456.
        _kod.Text = kod[..3] + " " + kod[3..];
        _waznyDo = dalej;
        // Renders the countdown immediately rather than waiting up to a second for the first tick.
        Odliczaj();
        _zegar.Start();
    }

    private void Odliczaj()
    {
        TimeSpan reszta = _waznyDo - DateTime.Now;
        if (reszta <= TimeSpan.Zero)
        {
            _wazny.Text = "Kod wygasł – kliknij „Nowy kod”.";
            _kod.ForeColor = System.Drawing.Color.Silver;
            _zegar.Stop();
            return;
        }

        // Restores the blue colour, because an earlier expiry may have turned the code silver
        // before a new one was fetched.
        _kod.ForeColor = System.Drawing.Color.FromArgb(0, 99, 177);
        // Whole minutes are truncated and seconds padded, e.g. 4 min 5.7 s left gives "4:05".
        _wazny.Text = $"Kod jednorazowy, ważny jeszcze {(int)reszta.TotalMinutes}:{reszta.Seconds:00} min";
    }

    /// <summary>
    /// Sprawdza, czy na tym komputerze działa serwer telefonów; jeśli nie, próbuje go uruchomić.
    /// </summary>
    private async Task SprawdzSerwer()
    {
        _serwer.Text = "Sprawdzam serwer telefonów na tym komputerze…";
        // Only the loopback address is probed, so a server elsewhere on the network does not count
        // as running here.
        var lokalne = new[] { System.Net.IPAddress.Loopback };
        async Task<bool> Obecny(TimeSpan czas) =>
            (await WyszukiwanieSerwera.Szukaj(czas, lokalne, WyszukiwanieSerwera.PortUdp)).Count > 0;
        bool dziala = await Obecny(TimeSpan.FromSeconds(1.5));
        if (!dziala)
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "beldaLorSerwer.exe");
            if (File.Exists(exe))
            {
                try
                {
                    // Any failure to start the process is ignored, and the wait and second probe
                    // still decide the result.
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory,
                        WindowStyle = ProcessWindowStyle.Minimized
                    });
                }
                catch
                {
                }

                // Gives the freshly started server four seconds to come up before probing again
                // with a longer two-second window.
                await Task.Delay(4000);
                dziala = await Obecny(TimeSpan.FromSeconds(2));
            }
        }

        // Okno mogło zostać zamknięte w trakcie oczekiwania.
        if (IsDisposed)
        {
            return;
        }

        _serwer.ForeColor = dziala ? System.Drawing.Color.DarkGreen : System.Drawing.Color.Firebrick;
        _serwer.Text = dziala
            ? "✓ Serwer telefonów działa – nowy komputer znajdzie ten komputer w sieci."
            : "Serwer telefonów (beldaLorSerwer.exe) nie działa na tym komputerze – bez niego nowy komputer " +
              "nie dostanie ustawień. Uruchom go z menu Start (beldaLor – serwer telefonów).";
    }
}
