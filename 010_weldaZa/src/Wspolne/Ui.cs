/*
 * Shared WinForms helpers: fonts and colours, message box wrappers, running actions under a wait
 * cursor with an error box, confirming a WynikOperacji, configuring forms, building buttons and a
 * bottom button bar, and parsing and formatting money. Bezpiecznie<T> works through the Action
 * overload, and PotwierdzOstrzezenia is built on Uwaga and Pytanie. FormularzPol uses
 * CzcionkaPogrubiona and Akcent for its section headers, and PrzyciskGlowny and PasekPrzyciskow
 * reuse Akcent and TloPaska.
 */
using System.Globalization;
using weldaZa.Core.Logika;

namespace weldaZa.Wspolne;

/// <summary>Wspólne narzędzia interfejsu: czcionki, komunikaty, obsługa błędów.</summary>
public static class Ui
{
    public static readonly Font Czcionka = new("Segoe UI", 9.0f);
    public static readonly Font CzcionkaPogrubiona = new("Segoe UI", 9.0f, FontStyle.Bold);
    public static readonly Font CzcionkaNaglowka = new("Segoe UI Semibold", 12.0f);
    public static readonly Color Akcent = Color.FromArgb(0xFF, 0x00, 0x63, 0xB1);
    public static readonly Color TloPaska = Color.FromArgb(0xFF, 0xF3, 0xF6, 0xFA);

    // ----- Komunikaty -----

    public static void Info(IWin32Window? w, string tekst, string tytul = "weldaZa") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Uwaga(IWin32Window? w, string tekst, string tytul = "weldaZa") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void Blad(IWin32Window? w, string tekst, string tytul = "weldaZa – błąd") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Returns true only for Yes; with domyslnieNie the No button is the default, so pressing Enter
    /// declines.
    /// </summary>
    public static bool Pytanie(IWin32Window? w, string tekst, string tytul = "weldaZa", bool domyslnieNie = true) =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            domyslnieNie ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;

    /// <summary>Wykonuje <paramref name="akcja"/> ujmując błędy w komunikat dla użytkownika.</summary>
    public static bool Bezpiecznie(IWin32Window? w, Action akcja, string kontekst = "Operacja na bazie danych")
    {
        try
        {
            // The wait cursor is reset in finally, so it is restored whether the action returns or
            // throws.
            Cursor.Current = Cursors.WaitCursor;
            akcja();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is reported with the context as a prefix, for example "Operacja na
            // bazie danych nie powiodła się:" followed by the exception message, and the method
            // returns false instead of rethrowing.
            Blad(w, kontekst + " nie powiodła się:\n\n" + ex.Message, "weldaZa – błąd");
            return false;
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
    }

    public static T? Bezpiecznie<T>(IWin32Window? w, Func<T> f, string kontekst = "Odczyt danych")
    {
        T? wynik = default;
        // The lambda assigns the captured local, so when the action throws, the error box is shown
        // and the caller gets default(T), which is indistinguishable from a legitimately default
        // result. The body is a block, so the Action overload is called and not this one again.
        Bezpiecznie(w, () => { wynik = f(); }, kontekst);
        return wynik;
    }

    /// <summary>
    /// Interpretuje <see cref="WynikOperacji"/>:
    /// błąd krytyczny → komunikat i <c>false</c>; ostrzeżenia → pytanie o kontynuację.
    /// </summary>
    public static bool PotwierdzOstrzezenia(IWin32Window? w, WynikOperacji wynik, string pytanie = "Czy mimo to kontynuować?")
    {
        // A failed result only shows its Komunikat as a warning. A successful result with no
        // warnings passes without asking. Otherwise all warnings, separated by blank lines, are
        // shown with the question, and the Yes/No answer is returned.
        if (!wynik.Ok)
        {
            Uwaga(w, wynik.Komunikat);
            return false;
        }
        if (wynik.Ostrzezenia.Count == 0) return true;
        return Pytanie(w, string.Join("\n\n", wynik.Ostrzezenia) + "\n\n" + pytanie);
    }

    // ----- Formularze -----

    /// <summary>Ustawia tytuł, czcionkę, rozmiar i położenie formularza; dialog bez maksymalizacji, Esc zamyka.</summary>
    public static void UstawFormularz(Form f, string tytul, Size rozmiar, bool dialog = false)
    {
        f.Text = tytul;
        f.Font = Czcionka;
        f.AutoScaleMode = AutoScaleMode.Dpi;
        f.StartPosition = dialog ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        f.ClientSize = rozmiar;
        // KeyPreview lets the form see Esc before the focused control does; the handler closes the
        // form only when no CancelButton is set, because a CancelButton otherwise handles Esc
        // itself.
        f.KeyPreview = true;
        if (dialog)
        {
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
        }
        else
        {
            // A resizable window can shrink to at most 640x420, or to the requested size if that
            // is smaller: 800x600 gives a minimum of 640x420, and 500x300 gives 500x300.
            f.MinimumSize = new Size(Math.Min(rozmiar.Width, 640), Math.Min(rozmiar.Height, 420));
        }
        f.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape && f.CancelButton is null)
            {
                f.Close();
                e.Handled = true;
            }
        };
    }

    public static Button Przycisk(string tekst, EventHandler? klik = null, int szer = 100)
    {
        var b = new Button { Text = tekst, AutoSize = false, Width = szer, Height = 30, Margin = new Padding(4) };
        b.UseVisualStyleBackColor = true;
        if (klik is not null) b.Click += klik;
        return b;
    }

    public static Button PrzyciskGlowny(string tekst, EventHandler? klik = null, int szer = 110)
    {
        var b = Przycisk(tekst, klik, szer);
        b.BackColor = Akcent;
        b.ForeColor = Color.White;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // Visual style colouring must be off, or BackColor would not be drawn.
        b.UseVisualStyleBackColor = false;
        return b;
    }

    /// <summary>Pasek przycisków u dołu, wyrównanych do prawej krawędzi.</summary>
    public static FlowLayoutPanel PasekPrzyciskow(params Control[] przyciski)
    {
        var p = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = TloPaska,
        };
        p.Controls.AddRange(przyciski);
        return p;
    }

    /// <summary>Wartość pieniężna z pola tekstowego; przy błędzie 0.</summary>
    public static decimal Liczba(string? s)
    {
        // Spaces are removed so that digit grouping typed with spaces still parses. The current
        // culture is tried first, then a comma is read as a decimal point under the invariant
        // culture. With a comma-decimal culture, "1 234,50" gives 1234.50. Empty or unparseable
        // text gives 0, which the caller cannot tell apart from a real zero.
        s = (s ?? "").Trim().Replace(" ", "");
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var d)) return d;
        if (decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
        return 0m;
    }

    /// <summary>
    /// Formats with two decimals and the current culture's group separator.
    /// </summary>
    public static string Kwota(decimal d) => d.ToString("N2", CultureInfo.CurrentCulture);
}
