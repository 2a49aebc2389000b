/*
 * Login dialog that checks the typed name and password against the context's user service and
 * reports the outcome through DialogResult. A successful login returns OK with Uzytkownik set. The
 * Zakończ button, or a fifth failed attempt, returns Cancel. The Baza… button returns Retry with
 * ZmienPolaczenie set. Zaloguj runs from the main button and, through AcceptButton, from Enter,
 * and it counts failures in _proby for as long as the form lives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Logowanie pracownika.
/// Udane logowanie zwraca DialogResult.OK; 5 nieudanych prób zamyka okno.
/// Przycisk "Baza…" pozwala zmienić ustawienia połączenia bez przerywania logowania.</summary>
public sealed class FormLogowanie : Form
{
    readonly Kontekst _k;
    readonly TextBox _login = new() { Width = 220 }, _haslo = new() { Width = 220, UseSystemPasswordChar = true };
    /// <summary>
    /// Failed logins in this form instance. It is only ever incremented, so failures add up until
    /// the fifth one closes the dialog.
    /// </summary>
    int _proby;

    /// <summary>
    /// Stays null unless Zaloguj succeeds, so callers should read it only after DialogResult.OK.
    /// </summary>
    public Uzytkownik? Uzytkownik { get; private set; }
    /// <summary>true, gdy użytkownik poprosił o zmianę ustawień połączenia (formularz zamyka się z DialogResult.Retry).</summary>
    public bool ZmienPolaczenie { get; private set; }

    public FormLogowanie(Kontekst k, string? ostatniLogin)
    {
        _k = k;
        Ui.UstawFormularz(this, "weldaZa – logowanie", new Size(400, 250), dialog: false);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        var logo = new Label
        {
            Text = "weldaZa", Font = new Font("Segoe UI Light", 22F), ForeColor = Ui.Akcent,
            Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter
        };

        var form = new FormularzPol();
        form.Panel.Padding = new Padding(30, 6, 30, 6);
        form.Dodaj("Pracownik:", _login);
        form.Dodaj("Hasło:", _haslo);
        form.Zakoncz();

        var zaloguj = Ui.PrzyciskGlowny("Zaloguj", (_, _) => Zaloguj(), 110);
        var zakoncz = Ui.Przycisk("Zakończ", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 100);
        // Retry is used so the caller can tell a request for connection settings apart from
        // Zakończ, which returns Cancel.
        var bazy = Ui.Przycisk("Baza…", (_, _) => { ZmienPolaczenie = true; DialogResult = DialogResult.Retry; Close(); }, 70);

        AcceptButton = zaloguj;
        CancelButton = zakoncz;

        var pasek = Ui.PasekPrzyciskow(zakoncz, zaloguj);
        pasek.Controls.Add(bazy);
        bazy.Margin = new Padding(4, 4, 80, 4);

        Controls.Add(form.Panel);
        Controls.Add(logo);
        Controls.Add(pasek);

        _login.Text = ostatniLogin ?? "";
        // Focus is set on Shown because a control cannot take focus before the form is visible.
        // When a previous login is prefilled, the cursor goes straight to the password.
        Shown += (_, _) => { (_login.Text.Length > 0 ? (Control)_haslo : _login).Focus(); };
    }

    void Zaloguj()
    {
        // A blank or whitespace-only name is rejected without counting an attempt. Only this check
        // trims; the untrimmed text is what gets passed on.
        if (_login.Text.Trim().Length == 0)
        {
            Ui.Uwaga(this, "Podaj nazwisko użytkownika.", "weldaZa");
            _login.Focus();
            return;
        }
        Uzytkownik? u = null;
        bool istnieje = false;
        // If the wrapped call returns false, the method stops here, leaving _proby unchanged and
        // the dialog open.
        if (!Ui.Bezpiecznie(this, () =>
        {
            u = _k.Uzytkownicy.Zaloguj(_login.Text, _haslo.Text);
            // A second lookup happens only after a failed login; it decides between the
            // wrong-password and unknown-user messages.
            istnieje = u is not null || _k.Uzytkownicy.Istnieje(_login.Text);
        }, "Logowanie")) return;

        if (u is null)
        {
            _proby++;
            Ui.Uwaga(this, istnieje ? "Nieprawidłowe hasło – wpisz ponownie, pamiętając o wielkości liter." : "Użytkownik o podanym nazwisku nie istnieje.", "weldaZa");
            // Example: four earlier failures plus this one make _proby 5, so the dialog closes
            // with Cancel, the same result as pressing Zakończ.
            if (_proby >= 5)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            (istnieje ? (Control)_haslo : _login).Focus();
            _haslo.SelectAll();
            return;
        }
        Uzytkownik = u;
        DialogResult = DialogResult.OK;
        Close();
    }
}
