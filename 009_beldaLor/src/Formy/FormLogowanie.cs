/*
 * A login dialog that reads a password or card number from a text box, typed directly or through
 * an on-screen numeric keypad, and resolves it to an employee. Sprawdz runs on the Zaloguj button
 * or Enter. It first intercepts two service codes, then normalises card-reader input through
 * HasloZBufora, then calls _k.Pracownicy.Zaloguj inside Wspolne.Ui.Bezpiecznie. Success stores
 * Pracownik and closes with OK. Failures show a message that a timer clears after 2.5 seconds, and
 * the fifth failure closes with Cancel. In password mode the Baza… button, which closes with Retry
 * and sets ZmienPolaczenie, is left off.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;

namespace beldaLor.Formy;

/// <summary>
/// Logowanie (hasło lub karta) i ekran wprowadzania hasła w raportach. Specjalne kody: 888888 – aktualizacja bazy,
/// 999999 – naprawa (ta ostatnia: tylko w wersji VFP).
/// </summary>
public sealed class FormLogowanie : Form
{
    private readonly Kontekst _k;
    private readonly TextBox _haslo = new() { UseSystemPasswordChar = true, Font = new Font("Segoe UI", 20), Dock = DockStyle.Top, TextAlign = HorizontalAlignment.Center };
    private readonly Label _komunikat = new() { Dock = DockStyle.Top, Height = 30, ForeColor = Color.Firebrick, TextAlign = ContentAlignment.MiddleCenter, Font = Wspolne.Ui.CzcionkaPogrubiona };
    private readonly System.Windows.Forms.Timer _ukryj = new() { Interval = 2500 };
    /// <summary>
    /// Counts rejected passwords; it is pre-incremented before the "&gt; 4" test, so the fifth
    /// rejection closes the dialog.
    /// </summary>
    private int _proby;
    /// <summary>Format ramki kart: znak nagłówka odczytu.</summary>
    public string RamkaNaglowek { get; init; } = "9";
    /// <summary>
    /// These lengths, with the header and terminator strings, describe a fixed card frame; with the
    /// defaults it is 6 characters, header "9", four data digits, terminator "9".
    /// </summary>
    public int RamkaNaglowekDl { get; init; } = 1;
    public int RamkaDaneDl { get; init; } = 4;
    public string RamkaKoniec { get; init; } = "9";
    public int RamkaKoniecDl { get; init; } = 1;

    /// <summary>Zalogowany pracownik; ustawiony po pozytywnym logowaniu.</summary>
    public Pracownik? Pracownik { get; private set; }

    /// <summary>„Baza…” – użytkownik chce zmienić połączenie.</summary>
    public bool ZmienPolaczenie { get; private set; }

    public FormLogowanie(Kontekst k, bool trybHasla = false)
    {
        _k = k;
        Wspolne.Ui.UstawFormularz(this, trybHasla ? "Wprowadzanie hasła" : "beldaLor – logowanie do programu", new Size(380, 560), true);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        var tytul = new Label { Text = "beldaLor", Font = new Font("Segoe UI Light", 26), ForeColor = Wspolne.Ui.Akcent, Dock = DockStyle.Top, Height = 64, TextAlign = ContentAlignment.MiddleCenter };
        var stopka = new Label { Text = $"baza: {k.Baza.Ustawienia.Baza}@{k.Baza.Ustawienia.Host}   •   stanowisko {k.Ustawienia.Stanowisko}", Dock = DockStyle.Top, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleCenter };
        var instr = new Label { Text = "Wpisz hasło lub przyłóż kartę", Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.BottomCenter };

        // klawiatura numeryczna (hasło + OK)
        var klawisze = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(24, 8, 24, 8) };
        for (int i = 0; i < 3; i++) klawisze.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        for (int i = 0; i < 5; i++) klawisze.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        string[] etykiety = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫" };
        for (int i = 0; i < etykiety.Length; i++)
        {
            string t = etykiety[i];
            var b = new Button { Text = t, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16), Margin = new Padding(4), TabStop = false };
            b.Click += (_, _) => Klawisz(t);
            // Places the 12 keys row by row in three columns, e.g. index 10 ("0") goes to column
            // 1, row 3; row 4 stays free for the Zaloguj button.
            klawisze.Controls.Add(b, i % 3, i / 3);
        }
        var ok = new Button { Text = "Zaloguj", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 14), Margin = new Padding(4), BackColor = Wspolne.Ui.Akcent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) => Sprawdz();
        klawisze.Controls.Add(ok, 0, 4);
        klawisze.SetColumnSpan(ok, 3);

        Button zakoncz = Wspolne.Ui.Przycisk("Zakończ", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 100);
        Button baza = Wspolne.Ui.Przycisk("Baza…", (_, _) => { ZmienPolaczenie = true; DialogResult = DialogResult.Retry; Close(); }, 80);
        FlowLayoutPanel dol = trybHasla ? Wspolne.Ui.PasekPrzyciskow(zakoncz) : Wspolne.Ui.PasekPrzyciskow(zakoncz, baza);
        if (trybHasla) ShowInTaskbar = false;
        CancelButton = zakoncz;

        // Top-docked controls added later are docked first and sit higher, so the top-down order
        // is title, footer, instruction, password box, message; the keypad, added first, fills
        // what remains.
        Controls.Add(klawisze);
        Controls.Add(_komunikat);
        Controls.Add(_haslo);
        Controls.Add(instr);
        Controls.Add(stopka);
        Controls.Add(tytul);
        Controls.Add(dol);

        // Suppressing the key press keeps Enter from being handled as input by the text box after
        // Sprawdz runs.
        _haslo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Sprawdz(); e.SuppressKeyPress = true; } };
        _ukryj.Tick += (_, _) => { _ukryj.Stop(); _komunikat.Text = ""; };
        Shown += (_, _) => _haslo.Focus();
    }

    private void Klawisz(string t)
    {
        switch (t)
        {
            case "C": _haslo.Clear(); break;
            case "⌫": if (_haslo.Text.Length > 0) _haslo.Text = _haslo.Text[..^1]; break;
            default: _haslo.AppendText(t); break;
        }
        _haslo.Focus();
        // Moves the caret to the end so the next keypad digit is appended after refocusing.
        _haslo.SelectionStart = _haslo.Text.Length;
    }

    /// <summary>
    /// Hasło/numer karty z bufora urządzenia (klawiatura/czytnik kart): ramka „9NNNN9”,
    /// „%numer?”, czysty numer lub hasło.
    /// </summary>
    public string HasloZBufora(string bufor)
    {
        // Frame test, e.g. "912349": length 6 ≥ 1+4+1, starts with "9", the character at index 5
        // is "9", and "1234" parses, giving "1234". Only the minimum length is checked, so extra
        // trailing characters are ignored. Leading zeros are lost in the long round-trip: "900429"
        // gives "42".
        if (RamkaNaglowek.Length > 0 && bufor.Length >= RamkaNaglowekDl + RamkaDaneDl + RamkaKoniecDl
            && bufor.StartsWith(RamkaNaglowek[..Math.Min(RamkaNaglowek.Length, RamkaNaglowekDl)], StringComparison.Ordinal)
            && bufor.Substring(RamkaNaglowekDl + RamkaDaneDl, RamkaKoniecDl) == RamkaKoniec[..Math.Min(RamkaKoniec.Length, RamkaKoniecDl)]
            && long.TryParse(bufor.Substring(RamkaNaglowekDl, RamkaDaneDl), out long karta))
            return karta.ToString();
        // Percent-prefixed input returns the text between "%" and the first "?", e.g. "%1234?"
        // gives "1234". Without "?" it returns everything after "%", and "%?" gives an empty
        // string.
        if (bufor.StartsWith('%'))
        {
            int k = bufor.IndexOf('?');
            return k > 0 ? bufor[1..k] : bufor[1..];
        }
        return bufor;
    }

    private void Komunikat(string tekst)
    {
        _komunikat.Text = tekst;
        // Restarting the timer gives each new message the full 2.5 seconds, even if an earlier one
        // was still showing.
        _ukryj.Stop();
        _ukryj.Start();
    }

    private void Sprawdz()
    {
        string haslo = _haslo.Text;

        // kody serwisowe (zachowane z wersji VFP)
        if (haslo == "888888")
        {
            _haslo.Clear();
            using var akt = new FormAktualizacjaBazy(_k.Baza, false, null);
            akt.ShowDialog(this);
            return;
        }
        if (haslo == "999999")
        {
            Wspolne.Ui.Info(this, "Naprawa bazy (kod serwisowy 999999) jest dostępna w wersji VFP programu.", "beldaLor");
            _haslo.Clear();
            return;
        }

        // hasło ewentualnie ze zeskanowanej karty
        haslo = HasloZBufora(haslo);
        // Empty or whitespace-only input only refocuses the box and does not count as a failed
        // attempt.
        if (haslo.Trim().Length == 0)
        {
            _haslo.Focus();
            return;
        }

        Pracownik? p = null;
        int ilu = 0;
        // If the guarded call returns false, the method stops without clearing the box or counting
        // an attempt.
        if (!Wspolne.Ui.Bezpiecznie(this, () => { p = _k.Pracownicy.Zaloguj(haslo, out ilu); }, "Logowanie"))
            return;
        if (p is null)
        {
            _haslo.Clear();
            // ilu above 1 means the password matched several employees, which gets a distinct
            // message instead of "wrong password".
            Komunikat(ilu > 1 ? "Wezwij serwis – więcej niż jeden pracownik ma to samo hasło" : "Błędne hasło");
            if (++_proby > 4) { DialogResult = DialogResult.Cancel; Close(); }
            return;
        }
        Pracownik = p;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in Controls, so the base disposal does not reach it and it is disposed
        // here.
        if (disposing) _ukryj.Dispose();
        base.Dispose(disposing);
    }
}
