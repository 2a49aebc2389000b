/*
 * Collects the program's shared look and helpers. It holds shared fonts and colours, message box
 * wrappers, and wrappers that catch exceptions from database actions and show them in a message.
 * It also provides form setup, factories for buttons, bars, labels and date pickers, and decimal
 * parsing and money formatting. The fonts and colours are single static instances used by every
 * form and control that takes them.
 */
using System.Globalization;
using System.Windows.Forms;

namespace beldaLor.Wspolne;

/// <summary>
/// Wspólny wygląd programu: jednolita czcionka, przyciski, paski, komunikaty.
/// </summary>
public static class Ui
{
    /// <summary>
    /// These Font objects are static and shared by every control that uses them, so no control
    /// should dispose them.
    /// </summary>
    public static readonly Font Czcionka = new("Segoe UI", 9f);
    public static readonly Font CzcionkaPogrubiona = new("Segoe UI", 9f, FontStyle.Bold);
    public static readonly Font CzcionkaNaglowka = new("Segoe UI Semibold", 12f);
    public static readonly Color Akcent = Color.FromArgb(0, 99, 177);
    public static readonly Color TloPaska = Color.FromArgb(243, 246, 250);

    public static void Info(IWin32Window? w, string tekst, string tytul = "beldaLor") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Uwaga(IWin32Window? w, string tekst, string tytul = "beldaLor") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Error boxes get their own default title, unlike Info and Uwaga.
    /// </summary>
    public static void Blad(IWin32Window? w, string tekst, string tytul = "beldaLor – błąd") =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// With domyslnieNie set, Button2 ("No") is the default button, so pressing Enter declines; the
    /// method returns true only for Yes.
    /// </summary>
    public static bool Pytanie(IWin32Window? w, string tekst, string tytul = "beldaLor", bool domyslnieNie = true) =>
        MessageBox.Show(w, tekst, tytul, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            domyslnieNie ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;

    /// <summary>Wykonuje zapis do bazy i pokazuje ewentualny błąd zamiast zamykać program z wyjątkiem.</summary>
    public static bool Bezpiecznie(IWin32Window? w, Action akcja, string kontekst = "Operacja na bazie danych")
    {
        try
        {
            // The wait cursor is reset in finally, so it is cleared whether the action succeeds or
            // throws.
            Cursor.Current = Cursors.WaitCursor;
            akcja();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is caught and shown with the context text in front, for example
            // "Operacja na bazie danych nie powiodła się:" followed by the message, and the method
            // returns false.
            Blad(w, kontekst + " nie powiodła się:\n\n" + ex.Message);
            return false;
        }
        finally { Cursor.Current = Cursors.Default; }
    }

    /// <summary>Wykonuje odczyt z bazy i pokazuje ewentualny błąd zamiast zamykać program z wyjątkiem.</summary>
    public static T? Bezpiecznie<T>(IWin32Window? w, Func<T> f, string kontekst = "Odczyt danych")
    {
        // On failure the result stays default(T), which is null for references and 0 for numbers,
        // so a failed read looks the same as a read that returned the default.
        var wynik = default(T);
        Bezpiecznie(w, () => { wynik = f(); }, kontekst);
        return wynik;
    }

    /// <summary>Ujednolicony wygląd okna dialogowego/nieokiennego.</summary>
    public static void UstawFormularz(Form f, string tytul, Size rozmiar, bool dialog = false)
    {
        f.Text = tytul;
        f.Font = Czcionka;
        f.AutoScaleMode = AutoScaleMode.Dpi;
        // Dialogs are centred on their parent form, and other windows on the screen.
        f.StartPosition = dialog ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        f.ClientSize = rozmiar;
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
            // The minimum size is the requested size capped at 640×420: for 900×300 it is 640×300.
            f.MinimumSize = new Size(Math.Min(rozmiar.Width, 640), Math.Min(rozmiar.Height, 420));
        }
        f.KeyDown += (_, e) =>
        {
            // KeyPreview lets the form see Escape before the focused control. Escape closes the
            // form only when it has no CancelButton, which handles Escape itself.
            if (e.KeyCode == Keys.Escape && f.CancelButton == null)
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
        if (klik != null) b.Click += klik;
        return b;
    }

    public static Button PrzyciskGlowny(string tekst, EventHandler? klik = null, int szer = 110)
    {
        var b = Przycisk(tekst, klik, szer);
        b.BackColor = Akcent;
        b.ForeColor = Color.White;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // BackColor takes effect only when UseVisualStyleBackColor is false, which undoes the
        // setting made in Przycisk.
        b.UseVisualStyleBackColor = false;
        return b;
    }

    /// <summary>Pasek przycisków u dołu formularza (od prawej: podstawowe akcje).</summary>
    public static FlowLayoutPanel PasekPrzyciskow(params Control[] przyciski)
    {
        var p = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = TloPaska
        };
        // With RightToLeft flow, the first control passed sits at the right edge and the others
        // follow to its left.
        p.Controls.AddRange(przyciski);
        return p;
    }

    /// <summary>Zamiana tekstu na liczbę dziesiętną akceptując przecinek i kropkę (wpisywane ilości, ceny).</summary>
    public static decimal Liczba(string? s)
    {
        // Ordinary spaces are removed, so digits grouped with spaces still parse.
        s = (s ?? "").Trim().Replace(" ", "");
        // The current culture is tried first (pl-PL, set in Program, uses a comma); if that fails,
        // a comma is replaced with a dot and the text is parsed invariantly. So "12.5" and "12,5"
        // both give 12.5, and empty or unparseable text gives 0.
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var d)) return d;
        if (decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
        return 0;
    }

    /// <summary>Kwota w jednolitym formacie – dwa miejsca po przecinku (separator wg kultury Windows).</summary>
    public static string Kwota(decimal d) => d.ToString("N2", CultureInfo.CurrentCulture);

    public static Label Etykieta(string tekst) => new()
    {
        Text = tekst,
        AutoSize = true,
        Padding = new Padding(0, 6, 0, 0),
        Margin = new Padding(3, 0, 3, 0)
    };

    /// <summary>Pole data+godzina (wartość DateTime jak dotąd, format ujednolicony).</summary>
    public static DateTimePicker DataGodzina(int szer = 140) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd  HH:mm",
        Width = szer
    };

    /// <summary>
    /// Gives a date-only display; the value is still a full DateTime.
    /// </summary>
    public static DateTimePicker Data(int szer = 110) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        Width = szer
    };
}
