/*
 * Shows a one-time pairing code for adding another workstation, counts down its validity every
 * second, and checks whether the local workstation server answers. On load it requests a code from
 * ParowanieStanowisk and starts the server check without awaiting it. The "Nowy kod" button
 * replaces the code and restarts the countdown. The timer drives Odliczaj until the code expires
 * or the form closes.
 */
using System.Diagnostics;
using System.Net;
using beldaLor.Kontrakt;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Kreatory;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Dodawanie drugiego stanowiska w firmie: kod parowania i kontrola serwera stanowisk.</summary>
public sealed class FormKodStanowiska : Form
{
    private readonly Kontekst _k;
    private readonly Label _kod = new()
    {
        Dock = DockStyle.Top,
        Height = 110,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 54f, FontStyle.Bold),
        ForeColor = Color.FromArgb(0, 99, 177),
    };
    private readonly Label _wazny = new()
    {
        Dock = DockStyle.Top,
        Height = 28,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.DimGray,
    };
    private readonly Label _serwer = new()
    {
        Dock = DockStyle.Top,
        Height = 46,
        Padding = new Padding(16, 6, 16, 0),
        ForeColor = Color.DimGray,
    };
    private readonly System.Windows.Forms.Timer _zegar = new() { Interval = 1000 };
    /// <summary>
    /// Expiry time of the current code. Odliczaj measures the remaining time against the local
    /// clock.
    /// </summary>
    private DateTime _waznyDo;

    public FormKodStanowiska(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Dodaj stanowisko", new Size(560, 420), dialog: true);

        var opis = new Label
        {
            Dock = DockStyle.Top,
            Height = 96,
            Padding = new Padding(16, 14, 16, 0),
            Font = new Font("Segoe UI", 10.5f),
            Text = "Na nowym komputerze pobierz i uruchom instalator weldaZa (weldaZaSetup.exe ze strony pobieranie.example/weldaza).\n" +
                   "Instalator sam znajdzie ten komputer i poprosi o kod – wpisz go:",
        };
        // Dock=Top controls added later sit above earlier ones. This order therefore stacks the
        // description first, then the code, its validity line and the server status.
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
            Nowy();
            // The task is discarded, so the check runs while the form is already usable and
            // reports through _serwer.
            _ = SprawdzSerwer();
        };
        FormClosed += (_, _) => _zegar.Stop();
    }

    private void Nowy()
    {
        var nowy = Ui.Bezpiecznie(this, () =>
            new ParowanieStanowisk(_k.Baza).NowyKod(), "Odczyt danych");
        // Both fields at their defaults means no code was obtained. The previous code and timer
        // are then left as they were.
        if (nowy.Kod == null && nowy.WaznyDo == default)
            return;
        // Shown in two groups split after the third character, e.g. 123456 becomes 123 456.
        _kod.Text = nowy.Kod[..3] + " " + nowy.Kod[3..];
        _waznyDo = nowy.WaznyDo;
        Odliczaj();
        _zegar.Start();
    }

    private void Odliczaj()
    {
        var zostalo = _waznyDo - DateTime.Now;
        // Once the code expires it is greyed out and the timer stopped. It stays that way until a
        // new code is requested.
        if (zostalo <= TimeSpan.Zero)
        {
            _wazny.Text = "Kod wygasł – kliknij „Nowy kod”.";
            _kod.ForeColor = Color.Silver;
            _zegar.Stop();
            return;
        }
        _kod.ForeColor = Color.FromArgb(0, 99, 177);
        // Whole minutes are truncated and seconds padded. For example, 4 min 7.9 s left shows as
        // 4:07.
        _wazny.Text = $"Kod jednorazowy, ważny jeszcze {(int)zostalo.TotalMinutes}:{zostalo.Seconds:00} min";
    }

    private async Task SprawdzSerwer()
    {
        // Instalator znajdzie ten komputer tylko, gdy działa aplikacja dla pokojowych
        // (serwer stanowisk). Sprawdza ją i w razie potrzeby uruchamia.
        _serwer.Text = "Sprawdzam aplikację dla pokojowych (serwer stanowisk) na tym komputerze…";
        // Only this computer is probed, on port 5091.
        IPAddress[] lokalne = [IPAddress.Loopback];
        var dziala = (await WyszukiwanieSerwera.Szukaj(TimeSpan.FromSeconds(1.5),
                         adresy: lokalne, port: 5091)).Count > 0;
        if (!dziala)
        {
            var sciezka = Path.Combine(AppContext.BaseDirectory, "weldaZaPokojowe.exe");
            // If the executable is absent, no start or second probe is attempted and the failure
            // message is shown.
            if (File.Exists(sciezka))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(sciezka)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = AppContext.BaseDirectory,
                        WindowStyle = ProcessWindowStyle.Minimized,
                    });
                }
                catch { }
                // A failed start is ignored. After a 4-second pause for the app to come up, a
                // second probe with a 2-second timeout decides the result.
                await Task.Delay(4000);
                dziala = (await WyszukiwanieSerwera.Szukaj(TimeSpan.FromSeconds(2),
                             adresy: lokalne, port: 5091)).Count > 0;
            }
        }
        // The form may have closed during the awaits, in which case its labels are left untouched.
        if (IsDisposed) return;
        _serwer.ForeColor = dziala ? Color.DarkGreen : Color.Firebrick;
        _serwer.Text = dziala
            ? "✓ Serwer działa – nowy komputer znajdzie ten komputer w sieci."
            : "Aplikacja dla pokojowych (weldaZaPokojowe.exe) nie działa na tym komputerze – bez niej nowy komputer nie dostanie ustawień. Uruchom ją z menu Start (weldaZa – aplikacja dla pokojowych).";
    }
}
