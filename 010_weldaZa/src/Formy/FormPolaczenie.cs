/*
 * Edits a UstawieniaPolaczenia object in place and saves it to the INI file. The constructor fills
 * the controls from the object, and Przepisz copies them back before each action, so Testuj,
 * Zapisz and NowaBaza all use the current field values. Once Testuj or NowaBaza has run, the
 * object holds the edited values even if the form is then cancelled. After a successful NowaBaza,
 * the fields switch to the new database and Zapisz saves them and closes the form with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using weldaZa.Core.Dane;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Konfiguracja;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Parametry połączenia z bazą danych (z możliwością testu i założenia nowej bazy).</summary>
public sealed class FormPolaczenie : Form
{
    readonly IniFile _ini;
    /// <summary>
    /// The instance passed in by the caller, not a copy; Przepisz writes straight into it.
    /// </summary>
    public UstawieniaPolaczenia Ustawienia { get; }

    readonly ComboBox _sterownik = FormularzPol.Lista(false);
    readonly TextBox _host = FormularzPol.Tekst(), _baza = FormularzPol.Tekst(), _user = FormularzPol.Tekst(),
        _haslo = new TextBox { UseSystemPasswordChar = true }, _odbc = FormularzPol.Tekst(), _charset = FormularzPol.Tekst();
    /// <summary>
    /// u.Port must lie in this range, because assigning a NumericUpDown a Value outside
    /// Minimum–Maximum throws.
    /// </summary>
    readonly NumericUpDown _port = FormularzPol.Liczba(1, 65535);
    readonly CheckBox _kompresja = new() { Text = "kompresja", AutoSize = true },
        _przekoduj = new() { Text = "polskie znaki z VFP (cp1250 w kolumnach latin1)", AutoSize = true };

    public FormPolaczenie(IniFile ini, UstawieniaPolaczenia u)
    {
        _ini = ini;
        Ustawienia = u;
        Ui.UstawFormularz(this, "Połączenie z bazą danych", new Size(520, 420), true);

        // Item order is relied on elsewhere: index 0 means MySql.Data and index 1 means ODBC, both
        // when reading and when writing the setting.
        _sterownik.Items.AddRange(["MySql.Data (zalecany)", "ODBC (jak w wersji VFP)"]);

        var form = new FormularzPol();
        form.Dodaj("Sterownik:", _sterownik);
        form.Dodaj("Serwer:", _host);
        form.Dodaj("Port:", _port);
        form.Dodaj("Baza danych:", _baza);
        form.Dodaj("Użytkownik:", _user);
        form.Dodaj("Hasło:", _haslo);
        form.Dodaj("Sterownik ODBC:", _odbc);
        form.Dodaj("Kodowanie:", _charset);
        form.Dodaj("", _przekoduj);
        form.Dodaj("", _kompresja);
        form.Zakoncz();

        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        CancelButton = anuluj;

        Controls.Add(form.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj,
            Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110),
            Ui.Przycisk("Testuj", (_, _) => Testuj(), 100),
            Ui.Przycisk("Nowa baza…", (_, _) => NowaBaza(), 110)));

        // The handler is attached before SelectedIndex is set, so the initial selection already
        // enables or disables the ODBC driver field.
        _sterownik.SelectedIndexChanged += (_, _) => _odbc.Enabled = _sterownik.SelectedIndex == 1;
        _sterownik.SelectedIndex = u.Sterownik == RodzajSterownika.Odbc ? 1 : 0;
        _host.Text = u.Host;
        _port.Value = u.Port;
        _baza.Text = u.Baza;
        _user.Text = u.Uzytkownik;
        _haslo.Text = u.Haslo;
        _odbc.Text = u.OdbcDriverName;
        _charset.Text = u.CharSet;
        _przekoduj.Checked = u.PrzekodujLatin1NaCp1250;
        _kompresja.Checked = u.Kompresja;
    }

    void Przepisz()
    {
        // Every text field except the password is trimmed, so spaces in a password are kept.
        var u = Ustawienia;
        u.Sterownik = _sterownik.SelectedIndex == 1 ? RodzajSterownika.Odbc : RodzajSterownika.MySqlData;
        u.Host = _host.Text.Trim();
        u.Port = (int)_port.Value;
        u.Baza = _baza.Text.Trim();
        u.Uzytkownik = _user.Text.Trim();
        u.Haslo = _haslo.Text;
        u.OdbcDriverName = _odbc.Text.Trim();
        u.CharSet = _charset.Text.Trim();
        u.PrzekodujLatin1NaCp1250 = _przekoduj.Checked;
        u.Kompresja = _kompresja.Checked;
    }

    void Testuj()
    {
        Przepisz();
        // The test runs synchronously on the UI thread, so the form does not respond until
        // Baza.Testuj returns. A null result means success; otherwise it is the error text.
        Cursor = Cursors.WaitCursor;
        string? blad = new Baza(Ustawienia).Testuj();
        Cursor = Cursors.Default;
        if (blad is null)
            Ui.Info(this, "Połączenie działa.", "weldaZa");
        else
            Ui.Blad(this, "Nie udało się połączyć z bazą:\n\n" + blad, "weldaZa – błąd");
    }

    void Zapisz()
    {
        Przepisz();
        // If saving fails, the form stays open and Ustawienia already holds the edited values.
        try { Ustawienia.ZapiszDoIni(_ini); }
        catch (Exception ex)
        {
            Ui.Blad(this, "Nie udało się zapisać pliku " + _ini.Sciezka + ":\n" + ex.Message, "weldaZa – błąd");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    void NowaBaza()
    {
        Przepisz();
        // Only the host is checked here, even though the message also asks for the user and
        // password.
        if (Ustawienia.Host.Length == 0)
        {
            Ui.Uwaga(this, "Podaj serwer (host), użytkownika i hasło MySQL.", "weldaZa");
            return;
        }
        string? skrypt = InstalacjaBazy.ZnajdzSkrypt();
        if (skrypt is null)
        {
            Ui.Blad(this, "Brak pliku instalacja\\weldaza_instalacja.sql obok programu – zainstaluj program ponownie.",
                "weldaZa – błąd");
            return;
        }
        string nazwa = _baza.Text.Trim();
        // An empty name or the name "hotel" is replaced by the suggested default "weldaza".
        using var dialog = new FormNowaBaza(Ustawienia, skrypt, nazwa.Length > 0 && nazwa != "hotel" ? nazwa : "weldaza");
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // After success, the name, driver (index 0) and recoding option are set to match the new
        // database. Zapisz then copies and saves them; if that save fails, the form stays open
        // with these values.
        _baza.Text = dialog.Nazwa;
        _sterownik.SelectedIndex = 0;
        _przekoduj.Checked = true;
        Ui.Info(this, "Baza „" + dialog.Nazwa + "” została założona.\n\nLogowanie: login admin, hasło 1234 (zmień je: Narzędzia → Parametry programu → pracownicy).\nTeraz zapisz ustawienia połączenia.",
            "Nowa baza");
        Zapisz();
    }
}
