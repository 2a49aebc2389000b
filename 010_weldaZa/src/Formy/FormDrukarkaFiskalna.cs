/*
 * Settings window for a POSNET fiscal printer reached over TCP/IP, which also runs a connection
 * test, the daily report and the cancelling of an open transaction. The constructor builds a field
 * form docked on the right and a result box with action buttons, then fills the fields on Load
 * from the settings the context currently uses. Wczytaj maps settings to controls and Odczytaj
 * maps them back. Saving writes Odczytaj's result to the station's ini file and refreshes the
 * context. Every printer action goes through Wykonaj, which builds a Fiskalizacja from the values
 * on screen and prints results or exception messages into the result box.
 */
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;
using static weldaZa.Wspolne.Ui;

namespace weldaZa.Formy;

/// <summary>
/// Konfiguracja drukarki fiskalnej POSNET (TCP/IP) zapisywana w weldaza.ini stanowiska.
/// Dodatkowo wykonanie raportu dobowego, anulowania transakcji i test połączenia.
/// </summary>
public sealed class FormDrukarkaFiskalna : Form
{
    /// <summary>Strony kodowe protokołu POSNET (właściwość StronaKodowa parametrów drukarki).</summary>
    private static readonly (int Kod, string Nazwa)[] Kodowania =
    {
        (1250, "WIN1250 (domyślna)"), (620, "MAZOVIA"), (28592, "LATIN2"),
    };

    /// <summary>
    /// Shared context that supplies the active fiscal settings, the ini file, the database, program
    /// parameters, the activity journal and the logged-in employee id.
    /// </summary>
    private readonly Kontekst _k;
    private readonly CheckBox _wlaczona;
    private readonly TextBox _adres;
    private readonly NumericUpDown _port;
    private readonly ComboBox _kodowanie;
    private readonly NumericUpDown _timeout;
    private readonly CheckBox _symbol;
    private readonly NumericUpDown _dlNazwy;
    private readonly CheckBox _nip;
    private readonly TextBox _rozkazNip;
    private readonly CheckBox _zaliczki;
    private readonly CheckBox _platnosci;
    private readonly TextBox _formy;
    private readonly NumericUpDown _typPozostale;
    private readonly ComboBox _separator;
    private readonly CheckBox _log;
    private readonly TextBox _wynik;
    private readonly ToolTip _tip = new();

    public FormDrukarkaFiskalna(Kontekst k)
    {
        _k = k;
        UstawFormularz(this, "Drukarka fiskalna (POSNET, TCP/IP)", new Size(980, 680), false);

        _wlaczona = new CheckBox { Text = "Drukarka fiskalna podłączona do tego stanowiska", AutoSize = true };
        _adres = new TextBox { MaxLength = 100 };
        // Range 1–65535 is the valid TCP port range. Wczytaj clamps to the same bounds, because
        // assigning a NumericUpDown value outside Minimum/Maximum throws
        // ArgumentOutOfRangeException.
        _port = FormularzPol.Liczba(1, 65535, 0);
        _kodowanie = FormularzPol.Lista();
        // Items are added in Kodowania order, so a list index equals an array index. Wczytaj and
        // Odczytaj both rely on this.
        foreach (var (kod, nazwa) in Kodowania)
        {
            _kodowanie.Items.Add($"{kod} – {nazwa}");
        }

        // Timeout is edited in whole seconds (1–120) but stored in milliseconds.
        _timeout = FormularzPol.Liczba(1, 120, 0);
        _symbol = new CheckBox
        { Text = "symbol usługi przed nazwą (jak w VFP: „PARK-Parking”)", AutoSize = true };
        _dlNazwy = FormularzPol.Liczba(10, 80, 0);
        _nip = new CheckBox
        { Text = "drukuj NIP nabywcy na paragonie (gdy płatnik ma NIP)", AutoSize = true };
        _rozkazNip = new TextBox { MaxLength = 20 };
        _zaliczki = new CheckBox
        { Text = "odejmuj zaliczki od pozycji z tą samą stawką VAT", AutoSize = true };
        _separator = FormularzPol.Lista();
        // Only these two strings exist. Wczytaj selects by string value, so both sides must use
        // the same characters.
        _separator.Items.AddRange(new object[] { ",", "." });

        _platnosci = new CheckBox { Text = "wysyłaj formy płatności (trpayment)", AutoSize = true };
        _formy = new TextBox();
        _typPozostale = FormularzPol.Liczba(0, 99, 0);
        _log = new CheckBox { Text = "zapisuj dziennik wymiany z drukarką", AutoSize = true };

        var f = new FormularzPol(1);
        f.Naglowek("Połączenie");
        f.Dodaj("", _wlaczona);
        f.Dodaj("Adres IP drukarki", _adres);
        f.Dodaj("Port TCP", _port);
        f.Dodaj("Czas odpowiedzi (s)", _timeout);
        f.Dodaj("Strona kodowa", _kodowanie);
        f.Naglowek("Paragon");
        f.Dodaj("", _symbol);
        f.Dodaj("Długość nazwy", _dlNazwy);
        f.Dodaj("", _nip);
        f.Dodaj("Rozkaz NIP", _rozkazNip);
        f.Dodaj("", _zaliczki);
        f.Dodaj("Separator ilości", _separator);
        f.Naglowek("Formy płatności");
        f.Dodaj("", _platnosci);
        f.Dodaj("Kod programu:typ", _formy);
        f.Dodaj("Typ dla reszty", _typPozostale);
        f.Dodaj("", _log);
        f.Zakoncz();
        f.Panel.Dock = DockStyle.Right;
        f.Panel.Width = 520;

        _tip.SetToolTip(_formy,
            "Kod formy płatności z programu : typ POSNET – 0 gotówka, 2 karta, 3 czek, 4 bon, 5 kredyt, " +
            "6 inna, 7 voucher, 8 przelew. Np. G:0;K:2;C:3;P:8;H:5");
        _tip.SetToolTip(_typPozostale,
            "Typ płatności dla kwoty niepokrytej wpłatami (przedpłata, kredyt hotelowy).");
        _tip.SetToolTip(_rozkazNip, "Rozkaz drukarki ustawiający NIP nabywcy (w drukarkach online POSNET: trnipset).");

        var panelLog = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        _wynik = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 9F), BackColor = SystemColors.Window,
        };
        var przyciski = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        przyciski.Controls.Add(PrzyciskGlowny("Test połączenia", (_, _) => Test(), 140));
        przyciski.Controls.Add(Przycisk("Raport dobowy…", (_, _) => RaportDobowy(), 130));
        przyciski.Controls.Add(Przycisk("Anuluj transakcję", (_, _) => Anuluj(), 130));
        przyciski.Controls.Add(Przycisk("Dziennik", (_, _) => PokazLog(), 90));
        panelLog.Controls.Add(_wynik);
        panelLog.Controls.Add(przyciski);

        Controls.Add(panelLog);
        Controls.Add(f.Panel);
        Controls.Add(PasekPrzyciskow(
            Przycisk("Zamknij", (_, _) => Close(), 100),
            PrzyciskGlowny("Zapisz", (_, _) => Zapisz(true), 110)));

        // The fields are filled on Load from the settings currently in use, not from the ini file
        // directly.
        Load += (_, _) => Wczytaj(_k.Fiskalna.Ustawienia);
    }

    private void Wczytaj(UstawieniaFiskalne u)
    {
        _wlaczona.Checked = u.Wlaczona;
        _adres.Text = u.Adres;
        _port.Value = Math.Clamp(u.Port, 1, 65535);
        // Integer division drops the sub-second part. For example, 2500 ms shows as 2 s and is
        // saved back as 2000, while 500 ms becomes 0 and is clamped to 1.
        _timeout.Value = Math.Clamp(u.TimeoutMs / 1000, 1, 120);
        var idxKod = Array.FindIndex(Kodowania, x => x.Kod == u.StronaKodowa);
        // A code page that is not in Kodowania falls back to index 0, which is 1250.
        _kodowanie.SelectedIndex = idxKod < 0 ? 0 : idxKod;
        _symbol.Checked = u.SymbolWNazwie;
        _dlNazwy.Value = Math.Clamp(u.DlugoscNazwy, 10, 80);
        _nip.Checked = u.NipNaParagonie;
        _rozkazNip.Text = u.RozkazNip;
        _zaliczki.Checked = u.UsuwajZaliczki;
        // Any stored value other than "." is shown as ",".
        _separator.SelectedItem = u.SeparatorIlosci == "." ? "." : ",";
        _platnosci.Checked = u.Platnosci;
        // FormyTekst renders the payment mapping as editable text. Odczytaj turns it back into a
        // mapping with ParsujFormy.
        _formy.Text = u.FormyTekst();
        _typPozostale.Value = Math.Clamp(u.TypPozostale, 0, 99);
        _log.Checked = u.Log;
    }

    /// <summary>
    /// Builds a fresh settings object from the controls and substitutes defaults rather than
    /// rejecting input. Math.Max turns an unselected index of -1 into 0, a blank NIP command
    /// becomes "trnipset", and a missing separator becomes ",".
    /// </summary>
    private UstawieniaFiskalne Odczytaj() => new()
    {
        Wlaczona = _wlaczona.Checked,
        Adres = _adres.Text.Trim(),
        Port = (int)_port.Value,
        TimeoutMs = (int)_timeout.Value * 1000,
        StronaKodowa = Kodowania[Math.Max(0, _kodowanie.SelectedIndex)].Kod,
        SymbolWNazwie = _symbol.Checked,
        DlugoscNazwy = (int)_dlNazwy.Value,
        NipNaParagonie = _nip.Checked,
        RozkazNip = _rozkazNip.Text.Trim().Length > 0 ? _rozkazNip.Text.Trim() : "trnipset",
        UsuwajZaliczki = _zaliczki.Checked,
        SeparatorIlosci = _separator.SelectedItem?.ToString() ?? ",",
        Platnosci = _platnosci.Checked,
        FormyPlatnosci = UstawieniaFiskalne.ParsujFormy(_formy.Text),
        TypPozostale = (int)_typPozostale.Value,
        Log = _log.Checked,
    };

    /// <summary>Zapis do weldaza.ini; komunikat tylko gdy prosto z przycisku „Zapisz”.</summary>
    private bool Zapisz(bool komunikat)
    {
        // Without a loaded ini file there is nowhere to write, so the method returns before
        // reading any fields.
        if (_k.Ini is null)
        {
            Uwaga(this, "Brak pliku weldaza.ini – ustawień nie można zapisać.");
            return false;
        }

        // The address is required for saving even when the printer checkbox is cleared. Biezaca
        // does not make this check, so a test can run with a blank address.
        if (_adres.Text.Trim().Length == 0)
        {
            Uwaga(this, "Podaj adres IP drukarki.");
            return false;
        }

        // A false result from Bezpiecznie stops here, so the context is not refreshed after a
        // failed write.
        if (!Bezpiecznie(this, () => Odczytaj().ZapiszDoIni(_k.Ini!), "Zapis ustawień"))
        {
            return false;
        }

        // After a successful write the context reloads its fiscal object, so later receipts use
        // the new values.
        _k.OdswiezFiskalna();
        if (komunikat)
        {
            Info(this, "Ustawienia drukarki fiskalnej zapisane w weldaza.ini tego stanowiska.");
        }

        return true;
    }

    /// <summary>
    /// Built from the unsaved values on screen, so test, report and cancel use what is typed, not
    /// what is in weldaza.ini.
    /// </summary>
    private Fiskalizacja Biezaca() => new(_k.Baza, Odczytaj());

    /// <summary>Uruchamia operację na drukarce; wynik i błąd pokazuje w oknie, bez wyjątków na pulpit.</summary>
    private void Wykonaj(string tytul, Action<Fiskalizacja> akcja)
    {
        // Replacing the text clears the output of the previous action. Refresh repaints it before
        // the action blocks the UI thread.
        _wynik.Text = tytul + "…\r\n";
        Refresh();
        // The previous cursor is restored in finally, so it comes back even when the action
        // throws.
        var kursor = Cursor.Current;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            akcja(Biezaca());
        }
        catch (Exception ex)
        {
            // Only the exception message is shown and nothing is rethrown, so a failing printer
            // never closes the window.
            _wynik.AppendText("BŁĄD: " + ex.Message + "\r\n");
        }
        finally
        {
            Cursor.Current = kursor;
        }
    }

    private void Test() => Wykonaj("Test połączenia z " + _adres.Text.Trim(), f =>
    {
        foreach (var wiersz in f.Test())
        {
            _wynik.AppendText(wiersz + "\r\n");
        }

        // Lists the rate assignments reported through the printer connection as key→value pairs
        // separated by two spaces.
        _wynik.AppendText("\r\nPrzypisanie stawek programu (111112): " +
            string.Join("  ", f.PrzypisaniaStawek().Select(x => $"{x.Key}→{x.Value}")) + "\r\n");
        // The program's own VAT rates, skipping keys "0" and "Z". The 0.## format prints 23 as
        // "23%" and 8.5 as "8.5%".
        _wynik.AppendText("Stawki programu (111111): " +
            string.Join("  ", _k.Parametry.StawkiVat().Where(x => x.Key != "0" && x.Key != "Z")
                .Select(x => $"{x.Key}={x.Value:0.##}%")) + "\r\n");
    });

    private void RaportDobowy()
    {
        // A confirmation is required because the report is written to fiscal memory and cannot be
        // undone.
        if (!Pytanie(this,
            $"Wykonać RAPORT DOBOWY fiskalny z dnia {DateTime.Today:yyyy-MM-dd}?\n\n" +
            "Raport zapisuje się w pamięci fiskalnej i nie można go cofnąć."))
        {
            return;
        }

        Wykonaj("Raport dobowy", f =>
        {
            f.RaportDobowy();
            _wynik.AppendText("Raport dobowy wykonany.\r\n");
            // The journal entry is written only if RaportDobowy returned. An exception jumps to
            // Wykonaj's catch and skips both lines.
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, "Raport dobowy fiskalny|net");
        });
    }

    private void Anuluj()
    {
        if (!Pytanie(this, "Anulować otwartą (przerwaną) transakcję na drukarce?"))
        {
            return;
        }

        Wykonaj("Anulowanie transakcji", f =>
        {
            // A printer error comes back as a result with KodBledu instead of an exception, so it
            // is reported here as text.
            var wynik = f.AnulujTransakcje();
            _wynik.AppendText(wynik.Ok
                ? "Transakcja anulowana.\r\n"
                : $"Drukarka odpowiedziała błędem {wynik.KodBledu} (prawdopodobnie nie było otwartej transakcji).\r\n");
        });
    }

    /// <summary>Dziennik komunikacji z drukarką – ostatnie 300 wierszy pliku logu.</summary>
    private void PokazLog()
    {
        var plik = Fiskalizacja.PlikLogu;
        if (!File.Exists(plik))
        {
            _wynik.Text = "Dziennik jest pusty.\r\n";
            return;
        }

        var linie = File.ReadAllLines(plik);
        // Shows at most the last 300 lines. For a 120-line file Math.Max gives Skip(0), and for
        // 1000 lines it skips 700.
        _wynik.Text = string.Join("\r\n", linie.Skip(Math.Max(0, linie.Length - 300))) + "\r\n";
        // Moving the caret to the end and scrolling keeps the newest log entries in view.
        _wynik.SelectionStart = _wynik.TextLength;
        _wynik.ScrollToCaret();
    }
}
