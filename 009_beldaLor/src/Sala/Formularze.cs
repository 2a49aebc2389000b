/*
 * Provides touch-screen dialogs for the hall. Dotyk holds the shared fonts, colours and
 * large-button factory, plus INI text overrides cached per key. FormLiczby is a numeric keypad
 * that edits a text buffer and returns a rounded decimal. FormWybor shows its options as a grid of
 * tiles and returns the value of the tile that was pressed. Callers open these forms through the
 * static helpers Pobierz and Wybierz, which show them modally and return null on cancel. FormWybor
 * sizes its tiles and its window only in OnLoad, once the monitor DPI and working area are known.
 */
using beldaLor.Wspolne;

namespace beldaLor.Sala;

// ---------------------------------------------------------------------------
// Przycisk i formularz dotykowy (duże elementy pod palec).
// ---------------------------------------------------------------------------
internal static class Dotyk
{
    public static readonly Font Duza = new("Segoe UI", 16f);
    public static readonly Font Srednia = new("Segoe UI", 12f);
    public static readonly Font Pogrubiona = new("Segoe UI Semibold", 12f);
    public static readonly Color Tlo = Color.FromArgb(38, 44, 56);
    public static readonly Color Panel = Color.FromArgb(52, 60, 76);

    /// <summary>
    /// Each button fills its layout cell. Passing kolor gives white text on that colour; without it
    /// the button is black on light grey. TabStop is false so keyboard focus never lands on these
    /// keys.
    /// </summary>
    public static Button Przycisk(string tekst, EventHandler klik, Color? kolor = null)
    {
        var b = new Button
        {
            Text = tekst, Dock = DockStyle.Fill, Font = Duza, Margin = new Padding(4), FlatStyle = FlatStyle.Flat,
            BackColor = kolor ?? Color.FromArgb(235, 238, 243), ForeColor = kolor != null ? Color.White : Color.Black, TabStop = false
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(180, 186, 196);
        b.Click += klik;
        return b;
    }

    /// <summary>
    /// Cache of override texts keyed by INI key; empty results are stored as well, so a missing key
    /// is not read from the file again.
    /// </summary>
    private static readonly Dictionary<string, string> _teksty = new();

    /// <summary>
    /// Tekst na ekranie dotykowym do podmiany w oblavik.ini ([NET] klucz=tekst); bez wpisu – domyślny.
    /// Plik czytany raz na klucz.
    /// </summary>
    public static string Tekst(string klucz, string domyslny)
    {
        if (!_teksty.TryGetValue(klucz, out var tekst))
        {
            tekst = new Core.Konfiguracja.IniFile(Program.SciezkaIni).Czytaj("NET", klucz, "").Trim();
            _teksty[klucz] = tekst;
        }
        // A value that is empty or only whitespace in the INI counts as missing and yields
        // domyslny.
        return tekst.Length > 0 ? tekst : domyslny;
    }

    public static void Ustaw(Form f, string tytul, Size rozmiar)
    {
        Ui.UstawFormularz(f, tytul, rozmiar, true);
        f.Font = Srednia;
        f.StartPosition = FormStartPosition.CenterScreen;
    }
}

// ---------------------------------------------------------------------------
// FormLiczby — klawiatura numeryczna dotykowa. Rodzaj: C cena, U upust
// procentowy, I ilość, O ilość osób, E numer ekranu, R kwota, S serwis %.
// ---------------------------------------------------------------------------
public sealed class FormLiczby : Form
{
    /// <summary>
    /// Set only in Zatwierdz, so it stays 0 when the dialog is cancelled.
    /// </summary>
    public decimal Wartosc { get; private set; }
    /// <summary>
    /// Number of decimal places: 0 for kinds E and O, 3 for I, 2 for every other kind. It drives
    /// rounding and whether the comma and minus are accepted.
    /// </summary>
    private readonly int _miejsca;
    private readonly Label _wartosc = new()
    {
        Dock = DockStyle.Top, Height = 64, Font = new Font("Segoe UI", 26f), TextAlign = ContentAlignment.MiddleRight,
        BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(0, 0, 10, 0)
    };
    /// <summary>
    /// Holds the typed number in invariant form with '.' as separator, e.g. "-12.5"; only the label
    /// converts it to the current culture.
    /// </summary>
    private string _bufor = "";

    public FormLiczby(char rodzaj, decimal? poczatkowa = null, string tytulOkna = null)
    {
        string tytul = tytulOkna ?? rodzaj switch
        {
            'E' => "Numer ekranu", 'C' => "Wpisywanie ceny", 'U' => "Wpisywanie upustu",
            'O' => "Wpisywanie ilości osób", 'R' => "Wpisz kwotę", 'S' => "Wpisz serwis %", _ => "Wpisywanie ilości"
        };
        _miejsca = rodzaj is 'E' or 'O' ? 0 : rodzaj == 'I' ? 3 : 2;
        Dotyk.Ustaw(this, tytul, new Size(360, 470));
        if (poczatkowa != null)
        {
            // Formatted with the invariant culture so the separator is '.', matching Klawisz and
            // Wylicz; e.g. 12.50m becomes "12.50".
            _bufor = poczatkowa.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(8) };
        for (int i = 0; i < 3; i++)
        {
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        }

        for (int i = 0; i < 5; i++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        }

        // Fourteen keys fill the grid three per row: index i goes to column i%3 and row i/3. This
        // puts "C" at (0,4) and "±" at (1,4), leaving (2,4) for OK.
        string[] z = { "7", "8", "9", "4", "5", "6", "1", "2", "3", ",", "0", "⌫", "C", "±" };
        for (int i = 0; i < z.Length; i++)
        {
            string k = z[i];
            Button b = Dotyk.Przycisk(k, (_, _) => Klawisz(k));
            // Whole-number kinds disable the comma and sign keys; the keyboard handler blocks them
            // the same way through _miejsca > 0.
            if ((rodzaj is 'E' or 'O') && k is "," or "±")
            {
                b.Enabled = false;
            }

            panel.Controls.Add(b, i % 3, i / 3);
        }

        Button bOk = Dotyk.Przycisk("OK", (_, _) => Zatwierdz(), Ui.Akcent);
        panel.Controls.Add(bOk, 2, 4);
        // przycisk Anuluj (poza widokiem) — dla Escape
        var anuluj = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false };
        Controls.Add(anuluj);
        CancelButton = anuluj;
        Controls.Add(panel);
        Controls.Add(_wartosc);
        AcceptButton = bOk;
        // KeyPreview lets the form see physical keys before the focused control. Digits, ',' or
        // '.', backspace and '-' go through the same Klawisz path as the on-screen keys. Any other
        // key is left unhandled, so Enter still reaches AcceptButton.
        KeyPreview = true;
        KeyPress += (_, e) =>
        {
            if (char.IsDigit(e.KeyChar))
            {
                Klawisz(e.KeyChar.ToString());
            }
            else if (e.KeyChar is ',' or '.' && _miejsca > 0)
            {
                Klawisz(",");
            }
            else if (e.KeyChar == '\b')
            {
                Klawisz("⌫");
            }
            else if (e.KeyChar == '-' && _miejsca > 0)
            {
                Klawisz("±");
            }
            else
            {
                return;
            }

            e.Handled = true;
        };
        PokazWartosc();
    }

    private void Klawisz(string z)
    {
        switch (z)
        {
            case "C": _bufor = ""; break;
            case "⌫":
                if (_bufor.Length > 0)
                {
                    _bufor = _bufor[..^1];
                }

                break;
            // Toggles a leading minus. On an empty buffer this gives "-", which Wylicz reads as 0.
            case "±": _bufor = _bufor.StartsWith('-') ? _bufor[1..] : "-" + _bufor; break;
            case ",":
                // A second separator is ignored. An empty or sign-only buffer gets a leading zero,
                // e.g. "-" becomes "-0.".
                if (!_bufor.Contains('.'))
                {
                    _bufor = _bufor.TrimStart('-').Length == 0 ? _bufor + "0." : _bufor + ".";
                }

                break;
            default:
                // A digit is appended only while the current value is below 999999. For example,
                // "99999" still accepts another digit, but "999999" does not.
                if (Wylicz() < 999999m)
                {
                    _bufor += z;
                }

                break;
        }

        PokazWartosc();
    }

    private decimal Wylicz()
    {
        // A trailing '.' is cut before parsing so "12." reads as 12; an empty or unparsable buffer
        // such as "-" counts as 0.
        return decimal.TryParse(_bufor.TrimEnd('.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal w) ? w : 0m;
    }

    private void PokazWartosc()
    {
        _wartosc.Text = Wylicz().ToString(_miejsca > 0 ? "N" + Math.Min(_miejsca, 2) : "0", System.Globalization.CultureInfo.CurrentCulture)
                        + (_bufor.EndsWith('.') ? "," : "");
    }

    private void Zatwierdz()
    {
        Wartosc = Math.Round(Wylicz(), _miejsca);
        DialogResult = DialogResult.OK;
        Close();
    }

    public static decimal? Pobierz(IWin32Window w, char rodzaj, decimal? poczatkowa = null, string tytul = null)
    {
        using var f = new FormLiczby(rodzaj, poczatkowa, tytul);
        // Null when the dialog closes by Escape, the window close box or anything other than OK.
        return f.ShowDialog(w) == DialogResult.OK ? f.Wartosc : null;
    }
}

// ---------------------------------------------------------------------------
// FormWybor — wybór z siatki kafli. Wysokość kafla rośnie do fontu i tekstu
// (zawijanego do szerokości kafla), jedna liczba kolumn dla wszystkich kafli,
// przycisk anulowania przy dolnej krawędzi. Rozmiar okna liczony w pikselach
// po DPI monitora — nigdy poza ekran.
// ---------------------------------------------------------------------------
public sealed class FormWybor : Form
{
    /// <summary>
    /// The value paired with the pressed tile; it is set only together with DialogResult.OK.
    /// </summary>
    public object Wybrane { get; private set; }
    private readonly FlowLayoutPanel _kafle;
    private readonly List<Button> _przyciski;
    private readonly int _szer;
    private readonly int _wys;
    private readonly Font _font;

    public FormWybor(string tytul, IEnumerable<(string Tekst, object Wartosc)> opcje,
        int szerokoscKafla = 180, int wysokoscKafla = 110, string anuluj = "Anuluj", Font czcionka = null)
    {
        _kafle = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6) };
        _przyciski = new List<Button>();
        _szer = szerokoscKafla;
        _wys = wysokoscKafla;
        _font = czcionka ?? Dotyk.Srednia;
        Dotyk.Ustaw(this, tytul, new Size(400, 300));
        foreach ((string tekst, object wartosc) in opcje)
        {
            // UseMnemonic is false so an '&' in option text is shown literally, and TopLeft
            // alignment keeps wrapped text readable once OnLoad enlarges the tile.
            var b = new Button { Text = tekst, Margin = new Padding(4), FlatStyle = FlatStyle.Flat, Font = _font, UseMnemonic = false, BackColor = Color.FromArgb(232, 240, 250), TextAlign = ContentAlignment.TopLeft, Padding = new Padding(6), TabStop = false };
            b.FlatAppearance.BorderColor = Color.FromArgb(160, 175, 195);
            object w = wartosc;
            b.Click += (_, _) =>
            {
                Wybrane = w;
                DialogResult = DialogResult.OK;
                Close();
            };
            _przyciski.Add(b);
            _kafle.Controls.Add(b);
        }

        Controls.Add(_kafle);
        // Passing null omits the bottom bar, leaving only the window's close box to cancel;
        // Wybierz always passes the default "Anuluj".
        if (anuluj != null)
        {
            var dol = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(8) };
            var b = new Button { Text = anuluj, Dock = DockStyle.Right, Width = 200, FlatStyle = FlatStyle.Flat, Font = Dotyk.Srednia, BackColor = Color.Gainsboro, TabStop = false };
            b.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            dol.Controls.Add(b);
            Controls.Add(dol);
        }
    }

    // dobór wysokości kafli do najdłuższego tekstu i okna do liczby kafli
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Manual placement makes the form honour the Location computed at the end of this method.
        StartPosition = FormStartPosition.Manual;
        // DPI z Graphics: Mono nie ma Control.DeviceDpi.
        float dpi;
        // Scale factor relative to 96 DPI, e.g. 144 DPI gives 1.5, so a 180 px tile becomes 270
        // px.
        using (var g = CreateGraphics()) dpi = g.DpiX / 96f;
        int szer = (int)(_szer * dpi);
        int marg = (int)(16 * dpi);
        int wys = (int)(_wys * dpi);
        foreach (Button b in _przyciski)
        {
            // Text is measured wrapped to the tile width minus the margin. The tallest option sets
            // one common height, which is never below the scaled wysokoscKafla.
            Size s = TextRenderer.MeasureText(b.Text, _font, new Size(szer - marg, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            wys = Math.Max(wys, s.Height + marg + 4);
        }

        Rectangle obszar = Screen.FromControl(this).WorkingArea;
        // Height is capped so that at least 160 scaled pixels of the working area remain free for
        // the window frame and the bottom bar.
        wys = Math.Min(wys, obszar.Height - (int)(160 * dpi));
        foreach (Button b in _przyciski)
        {
            b.Size = new Size(szer, wys);
        }

        int szerK = szer + 8;            // szerokość kafla z marginesem
        int wysK = wys + 8;              // wysokość kafla z marginesem
        // Height of the first Panel other than _kafle, which is the cancel bar. A FlowLayoutPanel
        // is also a Panel, so _kafle is excluded explicitly; without a cancel bar this is 0.
        int naglowek = Controls.OfType<Panel>().FirstOrDefault(p => p != _kafle)?.Height ?? 0;
        int limit = Math.Max(1, (obszar.Width - (int)(60 * dpi)) / szerK);
        int n = Math.Max(1, _przyciski.Count);
        // Target column count grows with the tile count: 1 tile gives 2, 3 gives 3, 10 gives 5, 30
        // gives 7 and 50 gives 8. limit then caps it at how many tiles fit the screen width minus
        // 60 scaled pixels.
        int docelowo = n <= 4 ? Math.Max(2, n) : n <= 8 ? 4 : n <= 12 ? 5 : n <= 20 ? 6 : n <= 40 ? 7 : 8;
        int kolumny = Math.Min(limit, docelowo);
        // For example, 10 tiles in 5 columns take 2 rows.
        int wiersze = (int)Math.Ceiling(n / (double)kolumny);
        int pasek = SystemInformation.VerticalScrollBarWidth;
        // The scroll bar width is always reserved so the columns do not reflow when AutoScroll
        // shows the bar.
        var docelowaKlient = new Size(kolumny * szerK + _kafle.Padding.Horizontal + pasek + 4,
            wiersze * wysK + _kafle.Padding.Vertical + naglowek + 4);
        int ramkaSzer = Width - ClientSize.Width;
        int ramkaWys = Height - ClientSize.Height;
        // The client area is clipped to the working area minus the frame; any tiles that do not
        // fit are reached by scrolling.
        ClientSize = new Size(Math.Min(docelowaKlient.Width, obszar.Width - ramkaSzer), Math.Min(docelowaKlient.Height, obszar.Height - ramkaWys));
        // Centred in the working area of the monitor holding the form.
        Location = new Point(obszar.Left + (obszar.Width - Width) / 2, obszar.Top + (obszar.Height - Height) / 2);
    }

    /// <summary>
    /// The class constraint allows the "as T" cast. The result is null both on cancel and when the
    /// chosen value is not a T.
    /// </summary>
    public static T Wybierz<T>(IWin32Window w, string tytul, IEnumerable<(string Tekst, T Wartosc)> opcje, int szer = 180, int wys = 110) where T : class
    {
        using var f = new FormWybor(tytul, opcje.Select(o => (o.Tekst, (object)o.Wartosc)), szer, wys);
        return f.ShowDialog(w) == DialogResult.OK ? f.Wybrane as T : null;
    }
}
