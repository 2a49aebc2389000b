/*
 * Edits a `UstawieniaPolaczenia` object in place. The constructor loads the controls from it, and
 * `Przepisz` copies the controls back into the same object before each action: test, save, or new
 * database. `Zapisz` writes the settings to the INI file through `InstalacjaBazy.ZapiszIni` after
 * the user confirms. `NowaBaza` opens `FormNowaBaza`, which runs `InstalacjaBazy.Utworz` on a
 * background task with progress reporting and refuses to close while that runs. After the database
 * is created, the form fills in the new name, switches to the MySql.Data driver and calls
 * `Zapisz`.
 */
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Dane;
using beldaLor.Core.Instalacja;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Konfiguracja połączenia z bazą danych.</summary>
public sealed class FormPolaczenie : System.Windows.Forms.Form
{
    /// <summary>
    /// Item 0 is MySql.Data and item 1 is ODBC; the constructor and `Przepisz` rely on these
    /// positions.
    /// </summary>
    private readonly System.Windows.Forms.ComboBox _sterownik = FormularzPol.Lista(pusta: false);
    private readonly System.Windows.Forms.TextBox _host = FormularzPol.Tekst();
    private readonly System.Windows.Forms.TextBox _baza = FormularzPol.Tekst();
    private readonly System.Windows.Forms.TextBox _user = FormularzPol.Tekst();
    private readonly System.Windows.Forms.TextBox _haslo = new() { UseSystemPasswordChar = true };
    private readonly System.Windows.Forms.TextBox _odbc = FormularzPol.Tekst();
    private readonly System.Windows.Forms.TextBox _charset = FormularzPol.Tekst();
    private readonly System.Windows.Forms.NumericUpDown _port = FormularzPol.Liczba(1, 65535, 0);
    private readonly System.Windows.Forms.CheckBox _przekoduj = new() { Text = "polskie znaki z VFP (cp1250 w kolumnach latin1)", AutoSize = true };
    private readonly IniFile _ini;
    /// <summary>
    /// The same object the caller passed in, changed by `Przepisz`, so the caller reads the edited
    /// values from it after OK.
    /// </summary>
    public UstawieniaPolaczenia Ustawienia { get; }

    public FormPolaczenie(IniFile ini, UstawieniaPolaczenia u)
    {
        _ini = ini; Ustawienia = u;
        Ui.UstawFormularz(this, "Połączenie z bazą danych", new System.Drawing.Size(540, 420), dialog: false);
        _sterownik.Items.AddRange(new object[] { "MySql.Data (zalecany)", "ODBC (jak w wersji VFP)" });
        var f = new FormularzPol(kolumnyPar: 1);
        f.Naglowek("Plik: " + ini.Sciezka);
        f.Dodaj("Sterownik:", _sterownik);
        f.Dodaj("Serwer (host):", _host);
        f.Dodaj("Port:", _port);
        f.Dodaj("Baza danych:", _baza);
        f.Dodaj("Użytkownik:", _user);
        f.Dodaj("Hasło:", _haslo);
        f.Dodaj("Sterownik ODBC:", _odbc);
        f.Dodaj("Kodowanie:", _charset);
        f.Dodaj("", _przekoduj);
        f.Zakoncz();
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        CancelButton = anuluj;
        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110), Ui.Przycisk("Testuj", (_, _) => Testuj(), 100), Ui.Przycisk("Nowa baza…", (_, _) => NowaBaza(), 110)));

        // Attached before the index is set so the ODBC driver box is enabled or disabled to match
        // the initial selection.
        _sterownik.SelectedIndexChanged += (_, _) => _odbc.Enabled = _sterownik.SelectedIndex == 1;
        _sterownik.SelectedIndex = u.Sterownik == RodzajSterownika.Odbc ? 1 : 0;
        // Clamping keeps an out-of-range stored port such as 0 from throwing; it shows as 1.
        _host.Text = u.Host; _port.Value = System.Math.Clamp(u.Port, 1, 65535);
        _baza.Text = u.Baza; _user.Text = u.Uzytkownik; _haslo.Text = u.Haslo;
        _odbc.Text = u.OdbcDriverName; _charset.Text = u.CharSet; _przekoduj.Checked = u.PrzekodujLatin1NaCp1250;
        if (_host.Text.Length == 0) _host.Text = "localhost";
    }

    private void Przepisz()
    {
        var u = Ustawienia;
        u.Sterownik = _sterownik.SelectedIndex == 1 ? RodzajSterownika.Odbc : RodzajSterownika.MySqlData;
        u.Host = _host.Text.Trim(); u.Port = (int)_port.Value; u.Baza = _baza.Text.Trim();
        u.Uzytkownik = _user.Text.Trim(); u.Haslo = _haslo.Text; u.OdbcDriverName = _odbc.Text.Trim();
        u.CharSet = _charset.Text.Trim(); u.PrzekodujLatin1NaCp1250 = _przekoduj.Checked;
    }

    private void Testuj()
    {
        // Tests the values currently in the form, whether or not they were saved; `Baza.Testuj`
        // returns null on success or an error text.
        Przepisz();
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        var blad = new Baza(Ustawienia).Testuj();
        Cursor = System.Windows.Forms.Cursors.Default;
        if (blad == null) Ui.Info(this, "Połączenie działa.");
        else Ui.Blad(this, "Nie udało się połączyć z bazą:\n\n" + blad);
    }

    private void Zapisz()
    {
        Przepisz();
        if (!Ustawienia.Kompletne) { Ui.Uwaga(this, "Podaj serwer i nazwę bazy danych."); return; }
        // Answering No skips writing the file but still closes with OK, so the caller gets the
        // edited settings without them being stored.
        if (Ui.Pytanie(this, "Zapisać ustawienia w pliku " + _ini.Sciezka + "?\n\nPlik jest wspólny z wersją VFP – zmieniona zostanie tylko sekcja [Baza] (i [NET]).", "beldaLor", domyslnieNie: false))
        {
            // A write error keeps the form open so the user can retry or cancel.
            try { InstalacjaBazy.ZapiszIni(_ini, Ustawienia); }
            catch (System.Exception e) { Ui.Blad(this, "Nie udało się zapisać pliku " + _ini.Sciezka + ":\n" + e.Message); return; }
        }
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    private void NowaBaza()
    {
        Przepisz();
        // Only the host is checked here, although the message also asks for user and password.
        if (Ustawienia.Host.Length == 0)
        { Ui.Uwaga(this, "Podaj serwer (host), użytkownika i hasło MySQL."); return; }
        string? skrypt = InstalacjaBazy.ZnajdzSkrypt();
        if (skrypt == null) { Ui.Blad(this, "Brak pliku instalacja\\beldalor_instalacja.sql obok programu – zainstaluj program ponownie."); return; }
        // The current database name is suggested unless it is empty or "wrestmp", in which case
        // "beldalor" is offered.
        using var f = new FormNowaBaza(Ustawienia, skrypt, _baza.Text.Trim() is { Length: > 0 } n && n != "wrestmp" ? n : "beldalor");
        // Cancelling the creation leaves the form's fields as they were.
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // These changes are read back by `Przepisz` when `Zapisz` runs next.
        _baza.Text = f.Nazwa; _sterownik.SelectedIndex = 0; _przekoduj.Checked = true;
        Ui.Info(this, "Baza „" + f.Nazwa + "” została założona.\n\nLogowanie: administrator – hasło 1234 (zmień je: Nadzór → Parametry programu → pracownicy).\nTeraz zapisz ustawienia połączenia.", "Nowa baza");
        Zapisz();
    }
}

/// <summary>Zakładanie pustej bazy ze skryptu instalacyjnego.</summary>
public sealed class FormNowaBaza : System.Windows.Forms.Form
{
    private readonly UstawieniaPolaczenia _u;
    private readonly string _skrypt;
    private readonly System.Windows.Forms.TextBox _nazwa = new() { Width = 220 };
    public string Nazwa => _nazwa.Text.Trim();
    private readonly System.Windows.Forms.ProgressBar _pasek = new() { Width = 360, Height = 18 };
    private readonly System.Windows.Forms.Label _stan = new() { AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
    private readonly System.Windows.Forms.Button _utworz;
    /// <summary>
    /// True while the script runs; the `FormClosing` handler cancels any close during that time.
    /// </summary>
    private bool _praca;

    public FormNowaBaza(UstawieniaPolaczenia u, string skrypt, string nazwa)
    {
        _u = u; _skrypt = skrypt;
        Ui.UstawFormularz(this, "Nowa baza danych", new System.Drawing.Size(460, 250), dialog: false);
        _nazwa.Text = nazwa;
        var f = new FormularzPol(kolumnyPar: 1);
        f.Naglowek($"Serwer: {u.Host}:{u.Port}, użytkownik {u.Uzytkownik}");
        f.Dodaj("Nazwa nowej bazy:", _nazwa);
        f.Dodaj("", _pasek);
        f.Dodaj("", _stan);
        f.Zakoncz();
        Controls.Add(f.Panel);
        // The handler awaits `Utworz`, so the UI stays responsive while the script runs.
        _utworz = Ui.PrzyciskGlowny("Utwórz bazę", async (_, _) => await Utworz(), 120);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, _utworz));
        FormClosing += (_, e) => { if (_praca) e.Cancel = true; };
    }

    private async System.Threading.Tasks.Task Utworz()
    {
        // Captured before the background task so later edits to the text box do not affect it.
        string nazwa = Nazwa;
        _utworz.Enabled = false; _praca = true; UseWaitCursor = true;
        _stan.Text = "Zakładanie bazy…";
        // `Progress` is created on the UI thread, so its callback updates the bar there; the
        // maximum is at least 1 and the value is capped, so a report of (3, 0) shows a full bar of
        // 1.
        var postep = new System.Progress<(int gotowe, int razem)>(p =>
        { _pasek.Maximum = System.Math.Max(1, p.razem); _pasek.Value = System.Math.Min(p.gotowe, _pasek.Maximum); _stan.Text = $"Wykonywanie skryptu: {p.gotowe} z {p.razem}"; });
        string? blad = null;
        // Any exception from the background work becomes the error text shown below.
        try { await System.Threading.Tasks.Task.Run(() => InstalacjaBazy.Utworz(_u, nazwa, _skrypt, postep)); }
        catch (System.Exception e) { blad = e.Message; }
        // Cleared before the error message so the form can be closed again.
        _praca = false; UseWaitCursor = false;
        if (blad != null)
        {
            // Re-enables the button so the user can change the name and retry.
            _stan.Text = ""; _utworz.Enabled = true;
            Ui.Blad(this, "Nie udało się założyć bazy:\n\n" + blad, "Nowa baza");
            return;
        }
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }
}
