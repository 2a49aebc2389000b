/*
 * Runs a touch-screen dining room: the user picks a table, then adds dishes and runs actions on
 * that table's open order. One form switches between a tables mode and a dishes mode. `Rysuj`
 * rebuilds every key on the current screen from the room data. Each key click goes through
 * `Wykonaj` into the `Klik` dispatcher, which calls one of the order operations. Those operations
 * read and write the shared fields `_zam`, `_tryb`, `_poziom`, `_ilosc` and `_kolejnosc`, then
 * refresh the order panel through `PokazZamowienie`. An edit mode reuses the same key controls for
 * dragging, adding and editing keys, and an inactivity timer closes the form after printing the
 * open order's tickets.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Media;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Formy;
using beldaLor.Raporty;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>
/// A maximised form with two screen modes: tables and dishes. Whenever the form leaves the dishes
/// mode with an order open, it prints kitchen tickets for that order and deletes it if it has no
/// items. This happens when returning to tables, when switching to another order, on timeout and on
/// close.
/// </summary>
public sealed class FormStoliki : Form
{
    /// <summary>
    /// Exposes whoever is currently logged in at the form. This can change during the form's life
    /// through `UstawPracownika`, either by a re-login or by a table key named "Kel.&lt;nr&gt;".
    /// </summary>
    public Pracownik Pracownik => _prac;
    private readonly Kontekst _k;
    private Pracownik _prac;
    /// <summary>
    /// Selects which kind of screen `Rysuj` builds and how `Klik` treats a key. Starts on tables,
    /// switches to dishes only in `OtworzZamowienie` or `PrzelaczTrybEdycji`, and returns in
    /// `DoStolikow`.
    /// </summary>
    private TrybEkranu _tryb = TrybEkranu.Stoliki;
    /// <summary>
    /// Current screen number as text. It is parsed with `int.Parse` by the screen-stepping buttons
    /// and keys, so it must stay numeric.
    /// </summary>
    private string _poziom = "01";
    /// <summary>
    /// Key size 90 and left margin 150, as the two constructor arguments are read back in
    /// `ZmienUklad`. Only used until `ZmienEkran` loads the real layout for the first screen.
    /// </summary>
    private UkladEkranu _uklad = new(90, 150);
    /// <summary>
    /// The open order in dishes mode, or null on the tables screen. Most dish-screen actions check
    /// it through `mam` in `Klik` before running.
    /// </summary>
    private Zamowienie? _zam;
    /// <summary>
    /// Quantity used for the next dish added. A value of 0 blocks adding dishes in `Klik`.
    /// `DodajPotrawe` resets it to 1 when the worker's `ZerujIloscPoPotrawie` setting is on.
    /// </summary>
    private decimal _ilosc = 1m;
    /// <summary>
    /// One-based index into `_nazwyDan` for the serving course. 0 means no course is set, and the
    /// labels then show "bez kolejności wydawania".
    /// </summary>
    private int _kolejnosc;
    /// <summary>
    /// Reentrancy flag set by `Wykonaj` for the length of one action. The room refresh timer, the
    /// idle check and `OnFormClosing` also read it, so they do nothing while an action or dialog is
    /// running.
    /// </summary>
    private bool _zajety;
    /// <summary>
    /// Course names loaded once in the constructor. `_kolejnosc - 1` indexes into this list, and
    /// the list is passed on to tickets and the order-header dialog.
    /// </summary>
    private readonly List<string> _nazwyDan;
    /// <summary>
    /// Ratio of screen DPI to 96. It multiplies every layout unit when keys are placed and when the
    /// grid is drawn, and divides pixel positions in `Kratka`.
    /// </summary>
    private readonly float _skala;
    /// <summary>
    /// Cache of key images by file name, ignoring case. Missing files are stored as null so the
    /// lookup is not repeated. `Dispose` frees every cached image.
    /// </summary>
    private readonly Dictionary<string, Image?> _obrazki = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolTip _podpowiedz = new();
    private readonly Panel _klawisze = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Dotyk.Tlo };
    private readonly Panel _panelZamowienia = new()
    {
        Dock = DockStyle.Left, Width = 330, BackColor = Color.White, Visible = false, Padding = new Padding(4)
    };

    private readonly Label _lblKelner = new()
    {
        AutoSize = true, ForeColor = Color.White, Font = Dotyk.Pogrubiona, Padding = new Padding(8, 10, 16, 0)
    };

    private readonly Label _lblEkran = new()
    {
        AutoSize = true, ForeColor = Color.Gainsboro, Font = Dotyk.Srednia, Padding = new Padding(0, 10, 16, 0)
    };

    private readonly Label _lblDanie = new()
    {
        AutoSize = true, ForeColor = Color.Khaki, Font = Dotyk.Srednia, Padding = new Padding(0, 10, 16, 0)
    };

    private readonly Label _lblZegar = new()
    {
        AutoSize = true, ForeColor = Color.Gainsboro, Font = Dotyk.Srednia, Padding = new Padding(0, 10, 8, 0)
    };

    private readonly Button _btnStoliki;
    private readonly Button _btnEdycja;
    /// <summary>
    /// True while screen editing is on. In edit mode, key clicks are not dispatched to `Klik`;
    /// mouse handlers move or edit the keys instead, and timed refresh and idle logout are skipped.
    /// </summary>
    private bool _edycja;
    /// <summary>
    /// Set when size or margin was changed on the edit bar and not yet saved. Leaving edit mode,
    /// switching edit mode or closing the form asks whether to save.
    /// </summary>
    private bool _zmienionyUklad;
    private readonly FlowLayoutPanel _pasekEdycji = new()
    {
        Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(120, 72, 0), WrapContents = false,
        Visible = false
    };

    private readonly NumericUpDown _edEkran = new() { Minimum = 1, Maximum = 99, Width = 60, Font = Dotyk.Srednia };

    private readonly NumericUpDown _edRozmiar = new()
    { Minimum = 30, Maximum = 400, Width = 70, Font = Dotyk.Srednia };

    private readonly NumericUpDown _edMargines = new()
    { Minimum = 0, Maximum = 2000, Width = 80, Font = Dotyk.Srednia };

    private readonly Button _edTryb = new();
    private readonly Button _edDodaj = new();
    /// <summary>
    /// Guard raised while `OdswiezPasekEdycji` writes values into the numeric fields, so their
    /// `ValueChanged` handlers do not treat the programmatic update as a user change.
    /// </summary>
    private bool _ustawianieEdycji;
    /// <summary>
    /// Drag bookkeeping: the cursor position in screen coordinates at mouse-down, and the key's
    /// location at that moment. The key's new position is the start location plus the cursor delta.
    /// </summary>
    private Point _startPrzeciagania;
    private Point _startKlawisza;
    /// <summary>
    /// Becomes true once the cursor has moved at least 6 pixels (sum of horizontal and vertical
    /// movement). Mouse-up uses it to tell a drag that repositions the key from a plain click that
    /// opens its properties.
    /// </summary>
    private bool _przeciagniety;
    private readonly System.Windows.Forms.Timer _zegar = new() { Interval = 1000 };
    /// <summary>
    /// Redraws the tables every 20 seconds so occupancy set from other stations shows up.
    /// </summary>
    private readonly System.Windows.Forms.Timer _odswiezSale = new() { Interval = 20000 };

    /// <summary>
    /// Header labels of the order panel. `PokazZamowienie` fills them; clicking any of them opens
    /// the order header editor.
    /// </summary>
    private readonly Label _zKelner = Etyk(),
        _zNumer = Etyk(),
        _zGosc = Etyk(),
        _zData = Etyk(),
        _zOpis = Etyk(pogrubiona: false);

    /// <summary>
    /// Totals row: gross sum, discount percent, and the amount after discount plus deposits.
    /// </summary>
    private readonly Label _zRazem = Suma(),
        _zUpust = Suma(),
        _zPoUpuscie = Suma();

    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = Color.White,
        BorderStyle = BorderStyle.None, Font = new Font("Segoe UI Semibold", 11)
    };

    /// <summary>
    /// Screen number of the last table screen shown. It stays set while the dishes screen is
    /// active, so the "orders of this room" key (1032) can list orders for that room.
    /// </summary>
    private string _ekranStolikow = "01";
    /// <summary>
    /// Idle limit in milliseconds, set from the worker's `Czasomierz` times 6000. Zero or less
    /// turns the idle close off.
    /// </summary>
    private long _bezczynnoscMs;
    /// <summary>
    /// Tick count of the last worker change. The idle check uses whichever is later, this value or
    /// the last input seen by the message filter.
    /// </summary>
    private long _ostatniaAktywnosc = Environment.TickCount64;
    private readonly FiltrAktywnosci _aktywnosc = new();

    public FormStoliki(Kontekst k, Pracownik prac)
    {
        // The constructor only builds controls and hooks events. The first screen is loaded in the
        // `Load` handler, after the form has a handle.
        _k = k;
        _prac = prac;
        Ui.UstawFormularz(this, "Wybór stolika", new Size(1024, 768));
        BackColor = Dotyk.Tlo;
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        // Layout units are designed for 96 DPI. At 120 DPI the scale is 1.25 and a 90-unit key is
        // 112 px wide.
        // DPI z Graphics: Mono nie ma Control.DeviceDpi.
        using (var g = CreateGraphics()) _skala = g.DpiX / 96f;
        // Course names are read once here. Course cycling and labels all depend on this list.
        _nazwyDan = k.Parametry.NazwyDan();

        var pasek = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(24, 28, 36), WrapContents = false
        };

        // Local factory for top-bar buttons. It sets `TabStop` to false so keyboard focus does not
        // land on a touch button and take Enter or Space.
        static Button Pasek(string t, EventHandler e)
        {
            var b = new Button
            {
                Text = t, Height = 40, AutoSize = true, MinimumSize = new Size(90, 40),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = Dotyk.Srednia,
                Margin = new Padding(3, 4, 3, 0), TabStop = false
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 120);
            b.Click += e;
            return b;
        }

        // Wrapped in `Wykonaj` so a double tap cannot start a second return-to-tables while the
        // first is still printing tickets.
        _btnStoliki = Pasek("◄ Stoliki", (_, _) => Wykonaj(() => DoStolikow(true)));
        // Toggles edit mode. The button is hidden in `UstawPracownika` for workers without
        // screen-edit rights, and `UstawEdycje` checks the right again.
        _btnEdycja = Pasek("✎ Edycja ekranów", (_, _) => Wykonaj(() => UstawEdycje(!_edycja)));
        pasek.Controls.Add(Pasek("✕ Zamknij", (_, _) => Close()));
        pasek.Controls.Add(Pasek("Zmień kelnera", (_, _) => Wykonaj(ZmienKelnera)));
        pasek.Controls.Add(_btnStoliki);
        // Steps to the previous screen, clamped at 1. In normal mode, `ZmienEkran` may replace the
        // target with a screen the worker is allowed to see.
        pasek.Controls.Add(Pasek("◄ Ekran",
            (_, _) => Wykonaj(() =>
                ZmienEkran(UprawnieniaEkranow.Poziom(Math.Max(1, int.Parse(_poziom) - 1))))));
        // Steps to the next screen, clamped at 99. It goes through the same permission resolution
        // in `ZmienEkran`.
        pasek.Controls.Add(Pasek("Ekran ►",
            (_, _) => Wykonaj(() => ZmienEkran(UprawnieniaEkranow.Poziom(Math.Min(99, int.Parse(_poziom) + 1))))));
        pasek.Controls.Add(_btnEdycja);
        // The table screen is redrawn after the reservations dialog closes, because reservation
        // labels on the tables come from `RezerwacjeUi.Najblizsze`.
        pasek.Controls.Add(Pasek("Rezerwacje",
            (_, _) => Wykonaj(() => { using var w = new FormRezerwacje(_k, _prac); w.ShowDialog(this); Rysuj(); })));
        pasek.Controls.Add(_lblKelner);
        pasek.Controls.Add(_lblEkran);
        pasek.Controls.Add(_lblDanie);
        pasek.Controls.Add(_lblZegar);

        // The order panel and the edit bar are built before the controls are added. WinForms docks
        // controls from the last added to the first, so the top bar added last takes the top edge
        // first, then the edit bar, then the order panel on the left, and the key area fills what
        // remains.
        BudujPanelZamowienia();
        BudujPasekEdycji();
        _klawisze.Paint += RysujSiatke;
        Controls.Add(_klawisze);
        Controls.Add(_panelZamowienia);
        Controls.Add(_pasekEdycji);
        Controls.Add(pasek);

        // Once a second, the clock ticks and the inactivity timeout is checked.
        _zegar.Tick += (_, _) =>
        {
            _lblZegar.Text = DateTime.Now.ToString("HH:mm:ss");
            SprawdzBezczynnosc();
        };
        _odswiezSale.Tick += (_, _) =>
        {
            // Redraws only on an idle tables screen that has focus. This avoids rebuilding keys
            // under an open dialog, during editing, or while an action runs.
            if (_tryb == TrybEkranu.Stoliki && !_zajety && !_edycja && ContainsFocus)
            {
                Rysuj();
            }
        };

        // The message filter sees input for the whole application, including modal dialogs, so
        // activity inside dialogs also counts against the idle timeout. `Dispose` removes the
        // filter again.
        Application.AddMessageFilter(_aktywnosc);
        Load += (_, _) =>
        {
            UstawPracownika(_prac);
            // The first screen is loaded through `Ui.Bezpiecznie` because it reads the database
            // inside `Load`.
            Ui.Bezpiecznie(this, () => ZmienEkran("01"), "Ekran stolików");
            _zegar.Start();
            _odswiezSale.Start();
        };

        // Esc – koniec edycji, powrót do stolików albo zamknięcie
        var bufor = new Button { Size = Size.Empty, TabStop = false };
        // The zero-size button is registered as `CancelButton`, so Esc raises this Click. In edit
        // mode Esc ends editing, on a dishes screen it returns to the tables, and otherwise it
        // closes the form.
        bufor.Click += (_, _) =>
        {
            if (_edycja)
            {
                Wykonaj(() => UstawEdycje(false));
                return;
            }

            if (_tryb == TrybEkranu.Potrawy)
            {
                Wykonaj(() => DoStolikow(true));
            }
            else
            {
                Close();
            }
        };
        Controls.Add(bufor);
        CancelButton = bufor;

        // `KeyPreview` is on, so PageUp and PageDown reach this handler before the focused
        // control. They step screens the same way as the top-bar arrows.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.PageDown)
            {
                Wykonaj(() => ZmienEkran(UprawnieniaEkranow.Poziom(Math.Min(99, int.Parse(_poziom) + 1))));
                e.Handled = true;
            }

            if (e.KeyCode == Keys.PageUp)
            {
                Wykonaj(() => ZmienEkran(UprawnieniaEkranow.Poziom(Math.Max(1, int.Parse(_poziom) - 1))));
                e.Handled = true;
            }
        };
    }

    /// <summary>Po zalogowaniu – startStoliki decyduje, czy od razu pokazać salę.</summary>
    public static FormStoliki? Otworz(IWin32Window w, Kontekst k)
    {
        // Workers whose `StartZeStolikow` is false must log in again with a password first. The
        // newly logged worker replaces the context's worker. Cancelling the login returns null,
        // and no form is created.
        var prac = k.Pracownik;
        if (!prac.StartZeStolikow)
        {
            using var l = new FormLogowanie(k, trybHasla: true);
            if (l.ShowDialog(w) != DialogResult.OK || l.Pracownik == null) return null;
            prac = l.Pracownik;
            k.UstawPracownika(prac);
        }

        return new FormStoliki(k, prac);
    }

    /// <summary>
    /// Label factory for the order-header lines. Bold labels are 22 high; the non-bold label used
    /// for the description is 36 high so it has room for a second line.
    /// </summary>
    private static Label Etyk(bool pogrubiona = true) =>
        new()
        {
            Dock = DockStyle.Top, Height = pogrubiona ? 22 : 36, AutoEllipsis = true,
            Font = pogrubiona ? new Font("Segoe UI Semibold", 10) : new Font("Segoe UI", 8.5f)
        };

    /// <summary>
    /// Label factory for the totals row. Each label fills its table cell and is right-aligned.
    /// </summary>
    private static Label Suma() =>
        new()
        {
            AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.Blue
        };

    /// <summary>
    /// Builds the order panel: the items grid bound by column name, a header block that opens the
    /// header editor when clicked, and an arrow row for moving the grid selection.
    /// </summary>
    private void BudujPanelZamowienia()
    {
        // Columns are bound through `DataPropertyName` because `AutoGenerateColumns` is off. Each
        // name must match a column returned by `_k.Sala.Pozycje`.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "usluga", HeaderText = "Usługa", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "ilosc", HeaderText = "Ilość", Width = 58,
            DefaultCellStyle = { Format = "0.###", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "cena", HeaderText = "Cena", Width = 70,
            DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "upust", HeaderText = "Up.", Width = 40,
            DefaultCellStyle = { Format = "0.#", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "magazyn", HeaderText = "M", Width = 26 });
        _grid.RowTemplate.Height = 32;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9);
        // Formatting runs per cell on the row's `DataRowView`. Rows with `doskas` "T" are coloured
        // red; otherwise rows whose `wydruk` is "0" or blank get green text. The colours apply to
        // every cell in the row.
        _grid.CellFormatting += (_, e) =>
        {
            // pozycje skasowane – na czerwono, bez wydruku – na zielono
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not DataRowView v) return;
            // `Trim` runs on the value's text, so a DBNull value gives an empty string and is
            // treated as not "T".
            if (v["doskas"]?.ToString()?.Trim() == "T")
            {
                e.CellStyle!.BackColor = Color.FromArgb(255, 128, 128);
                e.CellStyle.SelectionBackColor = Color.Firebrick;
            }
            else if (v["wydruk"]?.ToString()?.Trim() is "0" or "")
            {
                e.CellStyle!.ForeColor = Color.DarkGreen;
            }

            // opis pozycji (np. "bez pomidorów") dopisany przy usłudze
            if (e.ColumnIndex == 0 && v["opsi"]?.ToString()?.Trim() is { Length: > 0 } opis)
            {
                // Only column 0 gets the description appended in brackets. The underlying cell
                // value is left unchanged.
                e.Value = $"{e.Value}  ({opis})";
            }
        };

        var suma = new Panel { Dock = DockStyle.Top, Height = 170, Padding = new Padding(4) };
        suma.Controls.Add(_zOpis);
        suma.Controls.Add(_zData);
        suma.Controls.Add(_zGosc);
        suma.Controls.Add(_zNumer);
        suma.Controls.Add(_zKelner);
        var tabela = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 28, ColumnCount = 3 };
        // Three equal percentage columns for the gross, discount and after-discount labels.
        for (var i = 0; i < 3; i++) tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        tabela.Controls.Add(_zRazem, 0, 0);
        tabela.Controls.Add(_zUpust, 1, 0);
        tabela.Controls.Add(_zPoUpuscie, 2, 0);
        suma.Controls.Add(tabela);
        // Both the panel background and every header label open the header editor, so a touch
        // anywhere in the header area works.
        suma.Click += (_, _) => Wykonaj(EdytujOpisZamowienia);
        foreach (var l in new[] { _zKelner, _zNumer, _zGosc, _zData, _zOpis })
        {
            l.Click += (_, _) => Wykonaj(EdytujOpisZamowienia);
            l.Cursor = Cursors.Hand;
        }

        var strzalki = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 76, ColumnCount = 3 };
        for (var i = 0; i < 3; i++) strzalki.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        strzalki.Controls.Add(Dotyk.Przycisk("▲", (_, _) => Przesun(-1)), 0, 0);
        strzalki.Controls.Add(Dotyk.Przycisk("▼", (_, _) => Przesun(1)), 1, 0);
        // Goes to screen "01", the same as the other screen jumps. `ZmienEkran` may still redirect
        // it according to dish-screen permissions.
        strzalki.Controls.Add(Dotyk.Przycisk("↶ Potrawy", (_, _) => Wykonaj(() => ZmienEkran("01"))), 2, 0);

        _panelZamowienia.Controls.Add(_grid);
        _panelZamowienia.Controls.Add(suma);
        _panelZamowienia.Controls.Add(strzalki);
    }

    /// <summary>
    /// Installs a worker for this form. It updates the label and edit button, ends edit mode if the
    /// new worker lacks the right, resets the idle limit and clock, and syncs the context's worker
    /// only when the id differs.
    /// </summary>
    private void UstawPracownika(Pracownik p)
    {
        _prac = p;
        _lblKelner.Text = $"{p.Id} - {p.NazwaPelna}";
        _btnEdycja.Visible = p.MozeEdytowacEkrany;
        if (_edycja && !p.MozeEdytowacEkrany) UstawEdycje(false);
        // Example: `Czasomierz` 10 gives 60000 ms. A zero value gives 0, which turns the idle
        // close off.
        _bezczynnoscMs = p.Czasomierz * 6000;
        // Counts the worker change as activity, so a new worker starts with a full idle period.
        _ostatniaAktywnosc = Environment.TickCount64;
        if (_k.Pracownik?.Id != p.Id) _k.UstawPracownika(p);
    }

    /// <summary>
    /// Uses the worker's preferred dish screen when it is positive, otherwise screen "01".
    /// </summary>
    private string PierwszyEkranPotraw() =>
        _prac.StartPotraw > 0 ? UprawnieniaEkranow.Poziom(_prac.StartPotraw) : "01";

    /// <summary>
    /// Resolves and shows a screen. In edit mode any number from 1 to 99 is allowed. Otherwise
    /// `UprawnieniaEkranow.Ustal` picks from the worker's table or dish permissions, using the
    /// current and requested screens. The layout for that mode and screen is then loaded, and every
    /// key is rebuilt.
    /// </summary>
    private void ZmienEkran(string docelowy)
    {
        var dozwolony = _tryb == TrybEkranu.Stoliki ? _prac.PermStoliki : _prac.PermPotrawy;
        // In edit mode the target is parsed with `ParametryRepo.Val` and clamped. Example: "150"
        // becomes 99 and "0" becomes 1, so editors can reach screens the worker cannot normally
        // open.
        _poziom = _edycja
            ? UprawnieniaEkranow.Poziom(Math.Clamp((int)ParametryRepo.Val(docelowy), 1, 99))
            : UprawnieniaEkranow.Ustal(dozwolony, _poziom, docelowy);
        _uklad = _k.Sala.Uklad(_tryb, _poziom);
        // Remembers only table screens, so the room filter used by key 1032 still points at the
        // room after switching to dishes.
        if (_tryb == TrybEkranu.Stoliki) _ekranStolikow = _poziom;
        Rysuj();
    }

    /// <summary>
    /// Returns the cached image for a key's bitmap name. Blank names return null without touching
    /// the cache. A name seen before returns its cached result even if that was null.
    /// </summary>
    private Image? Obrazek(string plik)
    {
        if (plik.Trim().Length == 0) return null;
        if (_obrazki.TryGetValue(plik, out var jest)) return jest;
        var plik2 = ObrazkiKlawiszy.Znajdz(_k, plik);
        _obrazki[plik] = plik2 == null ? null : ObrazkiKlawiszy.Wczytaj(plik2); // i brak pliku pamiętamy
        return _obrazki[plik];
    }

    /// <summary>
    /// Rebuilds the key area from scratch. It loads the keys for the current mode and screen,
    /// fetches table occupancy and reservations on table screens, disposes the old key controls,
    /// positions new ones, then updates the screen label, course label, the "Stoliki" button and
    /// the window title.
    /// </summary>
    private void Rysuj()
    {
        var klawisze = _k.Sala.Klawisze(_tryb, _poziom);
        // Occupancy is asked only for keys that are tables, and only on table screens. The dishes
        // mode uses an empty dictionary, so no table key looks occupied there.
        var zajetosc = _tryb == TrybEkranu.Stoliki
            ? _k.Sala.StanStolikow(klawisze.Where(x => x.JestStolikiem).Select(x => x.Indeks), _k.Ustawienia.FiliaStanowiska)
            : new Dictionary<string, StanStolika>();
        // Station parameter 14 set to "1" makes this method show a guest count on occupied tables
        // and "Pusty" on free ones. `OtworzZamowienie` and `LiczbaOsob` use the same parameter to
        // allow asking for a person count.
        var parPusty = _k.Parametry.ParStan(_k.Ustawienia.Stanowisko, 14) == "1";
        var rezerw = _tryb == TrybEkranu.Stoliki ? RezerwacjeUi.Najblizsze(_k) : new Dictionary<string, Rezerwacja>();
        // Layout is suspended while all old controls are removed and disposed, so the panel does
        // not relayout after each removal.
        _klawisze.SuspendLayout();
        foreach (var c in _klawisze.Controls.Cast<Control>().ToList())
        {
            _klawisze.Controls.Remove(c);
            c.Dispose();
        }

        var odstep = _uklad.Odstep;
        // `Margines` shrinks the layout margin by the order panel's width on dish screens.
        // Example: layout margin 450 with the 330-wide panel gives 120; a margin of 200 gives 0.
        var margines = Margines;
        foreach (var kl in klawisze)
        {
            // Pixel position is (margin + X × step) × scale, plus the scroll offset. Top is ((Y −
            // 1) × step + 3) × scale. Example with scale 1, margin 150 and step 100: X 2 → Left
            // 350, Y 3 → Top 203. `Kratka` reverses this.
            var ctl = new KlawiszControl(kl, _skala)
            {
                Left = (int)((margines + kl.X * odstep) * _skala) + _klawisze.AutoScrollPosition.X,
                Top = (int)((kl.Y * odstep - odstep - 1 + 4) * _skala) + _klawisze.AutoScrollPosition.Y,
                Width = (int)(_uklad.Rozmiar * _skala), Height = (int)(_uklad.Rozmiar * _skala),
                Obrazek = Obrazek(kl.Bitmapa)
            };
            // In edit mode, a key whose bitmap name is set but not found gets a tooltip listing
            // the folders that were searched.
            if (_edycja && kl.Bitmapa.Trim().Length > 0 && ctl.Obrazek == null)
            {
                _podpowiedz.SetToolTip(ctl, "Nie znaleziono obrazka „" + kl.Bitmapa + "” w: " +
                    string.Join("; ", ObrazkiKlawiszy.Katalogi(_k)));
            }

            if (_tryb == TrybEkranu.Stoliki && kl.JestStolikiem)
            {
                ctl.Opis = "Stolik:";
                ctl.Wartosc = kl.Indeks;
                if (zajetosc.TryGetValue(kl.Indeks, out var stan))
                {
                    // An occupied table hides its picture, so the label shows either the person
                    // count or the order count with order descriptions, one per line.
                    ctl.Obrazek = null; // stolik zajęty – widać dane zamówienia
                    ctl.Zajety = true;
                    ctl.Napis = parPusty
                        ? $"{stan.Osob,3} osób"
                        : $"{stan.Zamowien} zamówień" + (stan.Opisy.Count > 0 ? "\n" + string.Join("\n", stan.Opisy) : "");
                }
                else if (parPusty)
                {
                    ctl.Obrazek = null; // pusty stolik
                    ctl.Napis = "Pusty";
                }

                // A reservation label is added whether or not the table is occupied.
                if (rezerw.TryGetValue(kl.Indeks, out var r))
                {
                    ctl.Rezerwacja = $"{r.Od:HH:mm} {r.Nazwisko} ({r.Osob})";
                }
            }
            else if (_tryb == TrybEkranu.Potrawy)
            {
                OpiszKlawiszPotraw(ctl);
            }

            // `Klik` can lead to `Rysuj`, which disposes every key control, including the one
            // raising this event. Posting the call with `BeginInvoke` lets the handler return
            // before that happens. Right and middle clicks, and all clicks in edit mode, are
            // ignored here.
            ctl.MouseClick += (_, e) =>
            {
                if (_edycja || e.Button != MouseButtons.Left) return;
                BeginInvoke(new Action(() => Wykonaj(() => Klik(ctl)))); // wykonanie poza zdarzeniem myszy
            };
            // Mouse-down, move and up are always attached but return at once outside edit mode.
            // They carry the drag and edit behaviour.
            ctl.MouseDown += KlawiszMouseDown;
            ctl.MouseMove += KlawiszMouseMove;
            ctl.MouseUp += KlawiszMouseUp;
            _klawisze.Controls.Add(ctl);
        }

        _klawisze.ResumeLayout();
        // "[EDYCJA]" in the screen label marks edit mode.
        _lblEkran.Text = (_tryb == TrybEkranu.Stoliki ? "Stoliki" : "Potrawy") + " – ekran " + _poziom + (_edycja ? "  [EDYCJA]" : "");
        // The edit bar's fields are resynced after each rebuild, because screen and layout may
        // have changed.
        if (_edycja) OdswiezPasekEdycji();
        // Invalidate makes the grid lines from `RysujSiatke` repaint for the new layout.
        _klawisze.Invalidate();
        // Course label shows only when `_kolejnosc` is a valid one-based index into `_nazwyDan`.
        _lblDanie.Text = _kolejnosc > 0 && _kolejnosc <= _nazwyDan.Count ? "Danie: " + _nazwyDan[_kolejnosc - 1] : "";
        _btnStoliki.Visible = _tryb == TrybEkranu.Potrawy; // „Stoliki” widoczne tylko pod ekranem potraw
        Text = (_tryb == TrybEkranu.Stoliki ? "Wybór stolika" : "Wybór potrawy") + " - "
               + (_kolejnosc > 0 && _kolejnosc <= _nazwyDan.Count ? _nazwyDan[_kolejnosc - 1] : "bez kolejności wydawania");
    }

    /// <summary>
    /// Sets the text parts of a dish-screen key. Special procedure keys show the current quantity,
    /// a fixed quantity from 1 to 5, the person count, a discount, a service value or the current
    /// course, then return. Other dish keys show their price.
    /// </summary>
    private void OpiszKlawiszPotraw(KlawiszControl c)
    {
        var kl = c.Klawisz;
        switch (kl.Procedura)
        {
            case "1009":
                c.Napis = "";
                c.Opis = "";
                // Shows the current quantity with at most two decimals. Example: 1.5 shows "1.5"
                // and 2 shows "2".
                c.Wartosc = _ilosc.ToString("0.##");
                c.Dol = "Ilość";
                return;
            case "1034":
                c.Napis = "";
                // The key name is used as the fixed quantity only when it is "1" to "5"; any other
                // name shows "1". `Klik` parses this value back for procedure 1034.
                c.Wartosc = kl.Nazwa is "1" or "2" or "3" or "4" or "5" ? kl.Nazwa : "1";
                c.Dol = "Ilość";
                return;
            case "1033":
                c.Napis = "";
                // With no open order, the person count shows 0.
                c.Wartosc = (_zam?.Osob ?? 0).ToString();
                return;
            case "1038":
                c.Napis = "";
                c.Wartosc = kl.Nazwa;
                c.Dol = "Rabat";
                return;
            case "1048":
                c.Napis = "";
                c.Wartosc = kl.Nazwa;
                c.Dol = "Serwis";
                return;
            case "1022":
                c.Dol = "kolejność wydawania";
                if (_kolejnosc > 0 && _kolejnosc <= _nazwyDan.Count) c.Napis = _nazwyDan[_kolejnosc - 1];
                return;
        }

        if (kl.JestPotrawa) // podgląd ceny na klawiszu
        {
            c.Opis = "Cena";
            // Shows the second price when the worker sells at that price, so the key matches what
            // `RegulyPotrawy` will charge.
            decimal cena = _prac.SprzedazPoCenie2 ? kl.Cena2 : kl.Cena;
            c.Wartosc = cena.ToString("N2");
            if (_k.Ustawienia.PokazujIndeksy) c.Dol = kl.Indeks;
        }
    }

    /// <summary>Odświeża nalepki na klawiszach ilości, kolejności i liczby osób (stan ilości zmienił się z poziomu sali).</summary>
    private void OdswiezKlawiszeIlosci()
    {
        // Only the quantity, person-count and course keys depend on changing state, so only those
        // are relabelled and repainted. This avoids a full `Rysuj` and its database reads.
        foreach (var c in _klawisze.Controls.OfType<KlawiszControl>()
                     .Where(c => c.Klawisz.Procedura is "1009" or "1033" or "1022"))
        {
            OpiszKlawiszPotraw(c);
            c.Invalidate();
        }

        _lblDanie.Text = _kolejnosc > 0 && _kolejnosc <= _nazwyDan.Count ? "Danie: " + _nazwyDan[_kolejnosc - 1] : "";
    }

    // ---- obsługa klawiszy ----

    /// <summary>Akcja na klawiszu. Akcja zgłoszona w trakcie poprzedniej jest odrzucana (sygnał dźwiękowy) –
    /// ochrona przed wielokrotnym kliknięciem dotykowym.</summary>
    private void Wykonaj(Action a)
    {
        // A second tap while an action runs only beeps. Actions that open modal dialogs keep the
        // flag set until the dialog closes.
        if (_zajety)
        {
            SystemSounds.Beep.Play();
            return;
        }

        _zajety = true;
        try
        {
            // The flag is cleared in `finally`, so an exception from the action cannot leave the
            // form locked against every later action.
            Ui.Bezpiecznie(this, a, "Operacja");
        }
        finally
        {
            _zajety = false;
        }
    }

    /// <summary>
    /// Dispatches a key click. A table key on the tables screen opens that table. A dish key on a
    /// dish screen adds the dish when the quantity is non-zero. Every other key is handled by its
    /// procedure code; unknown codes jump to the key's target screen.
    /// </summary>
    private void Klik(KlawiszControl c)
    {
        var kl = c.Klawisz;
        if (_tryb == TrybEkranu.Stoliki && kl.JestStolikiem)
        {
            OtworzStolik(kl);
            return;
        }

        if (_tryb == TrybEkranu.Potrawy && kl.JestPotrawa)
        {
            // A quantity of 0 makes dish keys do nothing. That happens when the quantity dialog
            // returned 0.
            if (_ilosc != 0) DodajPotrawe(kl.Indeks, kl.Idt, kl.Nazwa, _k.Sala.Potrawa(kl.Indeks));
            return;
        }

        // `mam` is true only on a dish screen with an open order. Keys that act on the order are
        // ignored without it.
        var mam = _tryb == TrybEkranu.Potrawy && _zam != null;
        switch (kl.Procedura)
        {
            case "1001":
                // Next screen, only below 99.
                if (int.Parse(_poziom) < 99) ZmienEkran(UprawnieniaEkranow.Poziom(int.Parse(_poziom) + 1));
                break;
            case "1002":
                // Previous screen, only when the current screen is above 2.
                if (int.Parse(_poziom) > 2) ZmienEkran(UprawnieniaEkranow.Poziom(int.Parse(_poziom) - 1));
                break;
            case "1003":
                ZmienEkran(kl.PoziomDocelowy);
                break;
            case "1006":
                // Prints tickets, returns to the tables and closes the form. `DoStolikow` has
                // already cleared `_zam`, so `OnFormClosing` does not print again.
                DoStolikow(drukuj: true);
                Close();
                break;
            case "1007":
                DoStolikow(drukuj: true);
                break;
            case "1009":
                if (FormLiczby.Pobierz(this, 'I') is { } iv)
                {
                    _ilosc = iv;
                    OdswiezKlawiszeIlosci();
                }

                break;
            case "1034":
                // Takes the fixed quantity that `OpiszKlawiszPotraw` put on the key. An empty
                // value falls back to 1.
                _ilosc = string.IsNullOrEmpty(c.Wartosc) ? 1m : decimal.Parse(c.Wartosc); // ikonki 1–5
                OdswiezKlawiszeIlosci();
                break;
            case "1011":
                // Procedures 1011–1014 move the grid selection by 8 or 1 rows in either direction.
                // `Przesun` clamps to the first and last rows.
                Przesun(-8);
                break;
            case "1012":
                Przesun(8);
                break;
            case "1013":
                Przesun(-1);
                break;
            case "1014":
                Przesun(1);
                break;
            case "1021":
                if (mam && _prac.MozeZmieniacCene) ZmienCene();
                break;
            case "1022":
                // Cycles the course through 1..N and wraps from the last back to 1. Example with
                // three names: 0 → 1 → 2 → 3 → 1.
                _kolejnosc = _kolejnosc >= _nazwyDan.Count ? 1 : _kolejnosc + 1;
                OdswiezKlawiszeIlosci();
                Text = (_tryb == TrybEkranu.Stoliki ? "Wybór stolika" : "Wybór potrawy") + " - "
                       + _nazwyDan[_kolejnosc - 1];
                break;
            case "1018":
                if (mam) UsunPozycje();
                break;
            case "1019":
                if (mam) KasujZamowienie();
                break;
            case "1020":
                ZmienKelnera();
                break;
            case "1024":
                if (mam) RachunekProbny();
                break;
            case "1025":
                new FormRaport(_k, KatalogRaportow.RaportKelnera(true)).Show(this);
                break;
            case "1027":
                if (mam && _ilosc != 0) SzukajPotrawy();
                break;
            case "1033":
                if (mam) LiczbaOsob();
                break;
            case "1035":
                if (mam) PrzeniesStolik();
                break;
            case "1037":
                if (mam) KartaKlienta();
                break;
            case "1038":
                if (mam) Rabat(kl.Nazwa);
                break;
            case "1040":
                ListaZamowien();
                break;
            case "1041":
                if (mam) UpustKwotowy();
                break;
            case "1044":
                if (mam) OpisPozycji();
                break;
            case "1045":
                if (mam) KwotaZamowienia();
                break;
            case "1048":
                if (mam) Serwis(kl.Nazwa);
                break;
            case "1016":
                if (mam) Podziel();
                break;
            case "1026":
                Zlacz();
                break;
            case "1015":
                if (mam) Rachunek();
                break;
            case "1029":
                if (mam) SzybkiParagon("G");
                break;
            case "1031":
                if (mam) SzybkiParagon("K");
                break;
            case "1039":
                // Quick receipt using the order's own payment form rather than a fixed one.
                if (mam) SzybkiParagon(_zam!.FormaPlatnosci);
                break;
            case "1046":
                if (mam) SzybkiParagon("P");
                break;
            case "1047":
                if (mam) SzybkiParagon("A");
                break;
            case "1023":
                // Reprint of the last fiscal document. It works without an open order.
                DrukFiskalny.PonowOstatni(this, _k, _prac);
                break;
            case "1030":
                Szuflada();
                break;
            case "1017":
                // The permission is checked here as well, because the key itself can sit on any
                // screen.
                if (_prac.MozeEdytowacEkrany) UstawEdycje(!_edycja);
                break;
            case "1008":
                WybierzZamowienie(otworz: false, tylkoTenEkran: false);
                break;
            case "1036":
                WybierzZamowienie(otworz: true, tylkoTenEkran: false);
                break;
            case "1032":
                WybierzZamowienie(otworz: true, tylkoTenEkran: true);
                break;
            case "1028":
                PrzejmijZamowienie();
                break;
            // The braces give the `using` declaration its own scope, so the report dialog is
            // disposed at the end of this case.
            case "1042":
            {
                using var f = new FormRaportZmiany(_k, _prac.Grupa);
                f.ShowDialog(this);
                break;
            }
            case "1043":
                ZamknijZmiane();
                break;
            case "1010":
                Ui.Info(this, "Słownik magazynów to klawisze typu M na ekranach potraw – zmieniaj je w trybie edycji ekranów (klawisz 1017).");
                break;
            default:
                ZmienEkran(kl.PoziomDocelowy);
                break;
        }
    }

    /// <summary>Otwieranie stolika z wyborem zamówienia (lista zamówień danego stolika).</summary>
    private void OtworzStolik(Klawisz kl)
    {
        // A table key whose name starts with "Kel." also switches the worker. The text after the
        // prefix is trimmed and parsed as the worker id. Example: "Kel. 12" selects worker 12. An
        // unparsable or unknown id returns without opening anything.
        if (kl.Nazwa.StartsWith("Kel.", StringComparison.OrdinalIgnoreCase)) // klawisz „Kel.<nr>” przełącza kelnera
        {
            if (!long.TryParse(kl.Nazwa[4..].Trim(), out var idk) || _k.Pracownicy.Pobierz(idk) is not { } p) return;
            UstawPracownika(p);
        }

        // Lists the table's open orders for this branch and the current worker. An empty list goes
        // straight to a new order (id 0).
        var dt = _k.Sala.ZamowieniaStolika(kl.Indeks, _k.Ustawienia.Filia, _prac);
        long id = 0;
        if (dt.Rows.Count > 0) // już są otwarte zamówienia – wybór: istniejące lub nowe
        {
            // The first tile carries value 0, which `OtworzZamowienie` treats as "create a new
            // order". Every other tile carries its order id.
            var kafle = new List<(string, object?)> { ("＋  Nowe zamówienie", 0L) };
            foreach (DataRow r in dt.Rows)
            {
                var opis = r.Str("opis").Trim();
                var gosc = r.Str("gosc").Trim();
                // Each tile shows number, time, waiter, optional guest, then the order description
                // or the item summary when the description is blank, and the total.
                kafle.Add((
                    $"Nr {r.Long("id")}   godz. {r["data"]:HH:mm}\nKelner: {r.Long("kelner")} {r.Str("kelner_nazwa")}"
                    + (gosc.Length > 0 ? "\nGość: " + gosc : "") + "\n"
                    + (opis.Length > 0 ? opis : r.Str("pozycje")) + $"\nRazem: {r.Dec("wartosc"):N2}", r.Long("id")));
            }

            using var w = new FormWybor("Stolik " + kl.Indeks + " – wybierz zamówienie", kafle, 260, 120,
                "Anuluj", new Font("Segoe UI", 10.5f));
            if (w.ShowDialog(this) != DialogResult.OK) return;
            id = (long)w.Wybrane!;
        }

        OtworzZamowienie(id, kl.Indeks);
    }

    /// <summary>
    /// Opens an order into dishes mode. Id 0 first creates a new order: reservation check, optional
    /// person count, then the insert. The order is then reloaded; if it no longer exists, the
    /// tables are redrawn and nothing opens.
    /// </summary>
    private void OtworzZamowienie(long id, string stolik)
    {
        if (id == 0) // nowe zamówienie
        {
            // stolik zarezerwowany? – pytanie, czy to goście z rezerwacji
            Rezerwacja? goscie = null;
            // Only for new orders. A reserved table asks whether these are the reservation guests
            // (value 1) or other guests (value 2). Cancelling stops the opening entirely.
            if (RezerwacjeUi.Najblizsze(_k).TryGetValue(stolik, out var zarez))
            {
                var l = $"Stolik {stolik} jest zarezerwowany: {zarez.Od:HH:mm}–{zarez.Do:HH:mm}";
                using var w = new FormWybor(l, [
                    ($"To goście z rezerwacji\n{zarez.Nazwisko}, {zarez.Osob} os." +
                     (zarez.Uwagi.Length > 0 ? "\n" + zarez.Uwagi : ""), 1),
                    ("Inni goście\n(rezerwacja zostaje)", 2)
                ], 280, 110);
                if (w.ShowDialog(this) != DialogResult.OK) return;
                if ((int)w.Wybrane! == 1) goscie = zarez;
            }

            // The person count defaults to the reservation's count when the guests belong to it,
            // otherwise 1.
            var osob = goscie?.Osob ?? 1;
            // wymagana liczba osób (parametr stanowiska 14)
            if (_k.Parametry.ParStan(_k.Ustawienia.Stanowisko, 14) == "1")
            {
                // The reservation's count pre-fills the dialog. Cancel aborts the new order.
                // Values outside 1..1000 become 1 after a warning.
                if (FormLiczby.Pobierz(this, 'O', goscie?.Osob) is not { } o) return;
                osob = (int)o;
                if (osob < 1 || osob > 1000)
                {
                    Ui.Uwaga(this, "Niepoprawna ilość osób, przyjęto 1 osobę.");
                    osob = 1;
                }
            }

            id = _k.Sala.NoweZamowienie(stolik, _prac.Id, _k.Ustawienia.FiliaStanowiska, osob);
            if (goscie != null)
            {
                // The id is copied into a local before the lambda captures it. The reservation
                // state change runs in its own `Bezpiecznie`, so a failure there does not stop the
                // order from opening.
                var nr = id;
                Ui.Bezpiecznie(this,
                    () => _k.Rezerwacje.ZmienStan(goscie.Id, "P", _prac.Id,
                        RezerwacjeUi.Skad(_k), nr),
                    "Rezerwacja – goście przyszli");
            }
        }

        // The order is re-read even when the id came from a list, because another station may have
        // deleted it in the meantime.
        _zam = _k.Sala.Pobierz(id);
        if (_zam == null)
        {
            Ui.Uwaga(this, "Zamówienie zostało usunięte na innym stanowisku.");
            Rysuj();
            return;
        }

        _tryb = TrybEkranu.Potrawy;
        _panelZamowienia.Visible = true;
        // Every opened order starts with quantity 1, so a quantity left from the previous order
        // does not carry over.
        _ilosc = 1;
        // The grid is filled before the screen is drawn, so `Margines` already sees the panel as
        // visible.
        PokazZamowienie(naKoniec: true);
        ZmienEkran(PierwszyEkranPotraw());
    }

    /// <summary>
    /// Reloads the order's items into the grid and recomputes the header and totals. Without
    /// `naKoniec`, it keeps the previous row selection, clamped to the new row count; with
    /// `naKoniec`, it selects the last row.
    /// </summary>
    private void PokazZamowienie(bool naKoniec = false)
    {
        if (_zam == null) return;
        var dt = _k.Sala.Pozycje(_zam.Id);
        // The row index is read before rebinding, because setting `DataSource` resets the current
        // row.
        var wiersz = _grid.CurrentRow?.Index ?? -1;
        _grid.DataSource = dt;
        if (_grid.Rows.Count > 0)
        {
            var idx = naKoniec || wiersz < 0 ? _grid.Rows.Count - 1 : Math.Min(wiersz, _grid.Rows.Count - 1);
            _grid.CurrentCell = _grid.Rows[idx].Cells[0];
        }

        _zKelner.Text = "Kelner: " + _zam.KelnerNazwa;
        _zNumer.Text = $"Numer: {_zam.Id}-{_zam.Numer}   Stolik: {_zam.Stolik}"
                       + (_zam.Rola == "W" ? "  (wywóz)" : _zam.Rola == "O" ? "  (odbiór)" : "");
        _zGosc.Text = "Gość: " + _zam.Gosc;
        _zData.Text = $"Złożone: {_zam.Data:yyyy-MM-dd HH:mm}   ost.: {_zam.DataOperacji:HH:mm}";
        _zOpis.Text = _zam.Opis;
        var razem = 0m;
        var poUpuscie = 0m;
        var kaucja = 0m;
        foreach (DataRow r in dt.Rows)
        {
            // Gross is price × quantity per row. The after-discount value applies each row's own
            // percent. Example: 10 × 2 at 0% and 30 × 1 at 10% give 50 gross and 47 net. Deposits
            // are summed separately.
            razem += r.Dec("cena") * r.Dec("ilosc");
            poUpuscie += r.Dec("cena") * r.Dec("ilosc") * (100 - r.Dec("upust")) / 100;
            kaucja += r.Dec("kaucja");
        }

        // Any row with a non-zero discount makes the order use per-row discounts. Otherwise the
        // guest's discount applies. `Serwis` and `SzybkiParagon` branch on this flag.
        _zam.UpustSpecjalny = dt.Rows.Cast<DataRow>().Any(r => r.Dec("upust") != 0);
        _zRazem.Text = razem.ToString("N2");
        if (_zam.UpustSpecjalny)
        {
            // Shows the effective percent with a star. With the numbers above, (50 − 47) / 50 ×
            // 100 gives "*6%". A zero gross shows "*0%" and avoids dividing by zero.
            _zUpust.Text = razem == 0 ? "*0%" : $"*{(razem - poUpuscie) / razem * 100:0}%";
            _zPoUpuscie.Text = (poUpuscie + kaucja).ToString("N2");
        }
        else
        {
            _zUpust.Text = $"{_zam.UpustGoscia:0.##}%";
            // The guest discount applies to the whole gross. Example: gross 50 at 10% plus deposit
            // 2 gives 47.00.
            _zPoUpuscie.Text = (razem * (100 - _zam.UpustGoscia) / 100 + kaucja).ToString("N2");
        }
    }

    /// <summary>
    /// The data row under the grid's current row, or null when the grid is empty or unbound.
    /// </summary>
    private DataRow? BiezacaPozycja => (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;

    /// <summary>Przewijanie listy pozycji o podaną liczbę wierszy.</summary>
    private void Przesun(int o)
    {
        // Moves the selection by `o` rows from the current one, starting at row 0 if none is
        // current, and clamps to the first and last rows.
        if (_grid.Rows.Count == 0) return;
        var idx = Math.Clamp((_grid.CurrentRow?.Index ?? 0) + o, 0, _grid.Rows.Count - 1);
        _grid.CurrentCell = _grid.Rows[idx].Cells[0];
    }

    /// <summary>
    /// Leaves dishes mode. When an order is open, it optionally prints tickets and deletes the
    /// order if it has no items. It then hides the panel, unbinds the grid and shows table screen
    /// "01", subject to permissions.
    /// </summary>
    private void DoStolikow(bool drukuj)
    {
        if (_tryb == TrybEkranu.Potrawy && _zam != null)
        {
            if (drukuj) DrukujBony();
            _k.Sala.UsunJesliPuste(_zam.Id);
        }

        _zam = null;
        _tryb = TrybEkranu.Stoliki;
        _panelZamowienia.Visible = false;
        _grid.DataSource = null;
        ZmienEkran("01");
    }

    /// <summary>Drukuje bony na wszystkie stanowiska (kuchnia/bar/inne) i odświeża listę.</summary>
    private void DrukujBony()
    {
        // `PokazZamowienie` runs after printing so the grid shows the printed rows without the
        // green "not printed" colour.
        if (_zam == null) return;
        BonyKuchenne.Drukuj(this, _k, _prac, _zam, _nazwyDan);
        PokazZamowienie();
    }

    // ---- dodawanie potrawy ----

    private void DodajPotrawe(string indeks, long idt, string nazwaKlawisza, DataRow? p)
    {
        // Runs `RegulyPotrawy.Ustal` in a loop. Each pass may report one missing input: price,
        // quantity, store or description. That input is asked for and the loop runs again with it
        // filled in. Cancelling any prompt except the description aborts. An error message ending
        // in "równa 0." is dropped without a warning.
        if (_zam == null) return;
        decimal? cena = null;
        decimal? ilosc = null;
        string? magazyn = null;
        string? opis = null;
        // Bonus points are looked up only for dishes with negative `punkty` and a guest code of 2
        // or more; otherwise 0 is passed.
        var rabatPunktow = p?.Int("punkty") < 0 && _zam.KodGoscia >= 2 ? _k.Sala.PunktyBonusoweGoscia(_zam.KodGoscia) : 0m;
        DecyzjaPotrawy d;
        while (true)
        {
            d = RegulyPotrawy.Ustal(p, new ZadaniePotrawy
            {
                Indeks = indeks, Idt = idt, NazwaKlawisza = nazwaKlawisza, Ilosc = _ilosc, Kolejnosc = _kolejnosc,
                CenaPodana = cena, IloscPodana = ilosc, MagazynPodany = magazyn, OpisPodany = opis,
            }, _zam, _prac, rabatPunktow, _k.Ustawienia.MagazynDomyslny);
            if (d.Blad != null)
            {
                if (!d.Blad.EndsWith("równa 0.")) Ui.Uwaga(this, d.Blad);
                return;
            }

            switch (d.Wymaga)
            {
                case BrakDanychPotrawy.Cena:
                    if (FormLiczby.Pobierz(this, 'C') is not { } cv) return;
                    cena = cv;
                    continue;
                case BrakDanychPotrawy.Ilosc:
                    if (FormLiczby.Pobierz(this, 'I', d.IloscDomyslna) is not { } iv) return;
                    ilosc = iv;
                    continue;
                case BrakDanychPotrawy.Magazyn:
                    magazyn = FormWybor.Wybierz(
                        this, "Wybierz magazyn, z którego ma być wydana potrawa",
                        d.Magazyny.Select(m => (_k.Parametry.PelnaNazwaMagazynu(m), m)), 200, 90);
                    if (magazyn == null) return;
                    continue;
                case BrakDanychPotrawy.Opis:
                    // Cancelling the description dialog supplies an empty string rather than
                    // aborting.
                    using (var f = new FormOpis(_k.Parametry.OpisyPotraw()))
                    {
                        opis = f.ShowDialog(this) == DialogResult.OK ? f.Opis : "";
                    }

                    continue;
            }

            break;
        }

        if (d.Informacja != null) Ui.Info(this, d.Informacja);
        // The item is saved with the course currently set and the fixed value "4" that every item
        // insert in this form uses.
        _k.Sala.DodajPozycje(_zam.Id, d.Indeks, d.Idt, d.Nazwa, d.Ilosc, d.Cena, d.Magazyn, d.Opis,
            _kolejnosc, "4");
        PokazZamowienie(naKoniec: true);
        // Quantity resets to 1 only when the worker setting asks for it and the quantity was
        // different. The quantity keys are then relabelled.
        if (_prac.ZerujIloscPoPotrawie && _ilosc != 1)
        {
            _ilosc = 1;
            OdswiezKlawiszeIlosci();
        }
    }

    private void SzukajPotrawy()
    {
        // Picks a dish from the dictionary and adds it through the same rules as a dish key, using
        // that dish's index, id and name.
        using var f = FormSlownik.Potrawy(_k, wybor: true);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (_k.Sala.PotrawaPoId(f.WybraneId) is { } p)
        {
            DodajPotrawe(p.Str("ind_typ").Trim(), p.Long("id"), p.Str("nazw_mat").Trim(), p);
        }
    }

    // ---- operacje na pozycjach i zamówieniu ----

    private void UsunPozycje()
    {
        // The current grid row is removed or corrected by its id. Which of the two happens is
        // decided by `UsunLubKoryguj`.
        if (BiezacaPozycja is not { } r) return;
        _k.Sala.UsunLubKoryguj(r.Long("id"));
        PokazZamowienie();
    }

    /// <summary>
    /// Deletion order matters: mark the items for cancelling, print tickets so the kitchen receives
    /// the cancellation, then delete the order and log it.
    /// </summary>
    private void KasujZamowienie()
    {
        if (_zam == null) return;
        if (!FormPotwierdz.Zapytaj(this, "Kasuję zamówienie –\njestem pewien", "Pomyłka,\nrezygnacja z kasowania")) return;
        _k.Sala.OznaczKasowanie(_zam.Id);
        DrukujBony();
        _k.Sala.UsunZamowienie(_zam.Id);
        _k.Dziennik.Zapisz(_prac.Id, Kontekst.Zdarzenia.UsuniecieZamowienia, _zam.Id, $"Usunięcie zamówienia nr:{_zam.Id}");
        _zam = null;
        // `_zam` is cleared first, so `DoStolikow` neither prints again nor tries to delete the
        // removed order.
        DoStolikow(drukuj: false);
    }

    /// <summary>
    /// Sets a new unit price on the current row. It needs both a selected row and a confirmed
    /// number.
    /// </summary>
    private void ZmienCene()
    {
        if (BiezacaPozycja is not { } r || FormLiczby.Pobierz(this, 'C') is not { } cena) return;
        _k.Sala.UstawCene(r.Long("id"), cena);
        PokazZamowienie();
    }

    /// <summary>
    /// Lowers the current row's price by an amount. Example: price 25 and amount 5 give 20. It is
    /// refused when the guest has an individual discount.
    /// </summary>
    private void UpustKwotowy()
    {
        if (BiezacaPozycja is not { } r) return;
        if (_zam!.UpustGoscia != 0)
        {
            Ui.Uwaga(this, "Klient ma przydzielony indywidualny upust, dodanie upustu niemożliwe.");
            return;
        }

        if (FormLiczby.Pobierz(this, 'U') is not { } upust) return;
        _k.Sala.UstawCene(r.Long("id"), r.Dec("cena") - upust);
        PokazZamowienie();
    }

    /// <summary>
    /// Order-wide percent discount. A key name that parses to a positive number is used directly.
    /// Otherwise the percent is asked for; a negative entry stops, and 0 is applied.
    /// </summary>
    private void Rabat(string nazwaKlawisza)
    {
        if (_zam!.UpustGoscia != 0)
        {
            Ui.Uwaga(this, "Klient ma przydzielony indywidualny upust, dodanie upustu niemożliwe.");
            return;
        }

        var upust = ParametryRepo.Val(nazwaKlawisza); // klawisz z ustaloną procentową wysokością upustu
        if (upust <= 0)
        {
            if (FormLiczby.Pobierz(this, 'U') is not { } uv) return;
            upust = uv;
        }

        if (upust < 0) return;
        _k.Sala.UstawRabat(_zam.Id, upust);
        PokazZamowienie();
    }

    /// <summary>
    /// Adds a service charge as a new item. Its value is the percent of the net order value. With
    /// per-row discounts the net is the sum of discounted rows; otherwise it is the gross reduced
    /// by the guest's discount. Example: net 200 at 10% gives a 20.00 "Serwis" item.
    /// </summary>
    private void Serwis(string nazwaKlawisza)
    {
        var pr = ParametryRepo.Val(nazwaKlawisza);
        if (pr <= 0)
        {
            if (FormLiczby.Pobierz(this, 'S') is not { } pv) return;
            pr = pv;
        }

        if (pr <= 0) return;
        var pozycje = _k.Sala.Pozycje(_zam!.Id).Rows.Cast<DataRow>().ToList();
        var wartosc = pozycje.Sum(r => r.Dec("cena") * r.Dec("ilosc"));
        var dane = _zam.UpustSpecjalny
            ? pozycje.Sum(r => r.Dec("cena") * r.Dec("ilosc") * (100 - r.Dec("upust")) / 100)
            : wartosc * (100 - _zam.UpustGoscia) / 100;
        // Rounded to 2 decimal places, so the stored price has cent precision.
        var suma = Math.Round(dane * pr / 100, 2);
        _k.Sala.DodajPozycje(_zam.Id, "Serwis", 0, "Serwis", 1, suma, "K", "", _kolejnosc, "4");
        PokazZamowienie(naKoniec: true);
    }

    private void OpisPozycji()
    {
        if (BiezacaPozycja is not { } r) return;
        // The dialog starts from the row's current description. Cancelling leaves it unchanged.
        using var f = new FormOpis(_k.Parametry.OpisyPotraw(), r.Str("opsi").Trim());
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _k.Sala.UstawOpisPozycji(r.Long("id"), f.Opis);
        PokazZamowienie();
    }

    /// <summary>
    /// Stores the amount the customer is to pay for the order. Cancelling leaves it unchanged.
    /// </summary>
    private void KwotaZamowienia()
    {
        if (FormLiczby.Pobierz(this, 'R') is not { } kwota) return; // ile klient ma zapłacić rachunek
        _k.Sala.UstawKwoteZamowienia(_zam!.Id, kwota);
        PokazZamowienie();
    }

    /// <summary>
    /// Changes the person count only when station parameter 14 is "1". Out-of-range values become
    /// 1. The count is written to both the database and the cached order, so the key label
    /// refreshes without a reload.
    /// </summary>
    private void LiczbaOsob()
    {
        if (_k.Parametry.ParStan(_k.Ustawienia.Stanowisko, 14) != "1")
        {
            Ui.Info(this, "Opcja niedostępna, nie ustawiona w parametrach programu.");
            return;
        }

        if (FormLiczby.Pobierz(this, 'O', _zam!.Osob) is not { } o) return;
        var osob = (int)o;
        if (osob < 1 || osob > 1000)
        {
            Ui.Uwaga(this, "Niepoprawna ilość osób, przyjęto 1 osobę.");
            osob = 1;
        }

        _k.Sala.UstawOsoby(_zam.Id, osob);
        _zam.Osob = osob;
        OdswiezKlawiszeIlosci();
    }

    /// <summary>
    /// Assigns a guest card to the order, then reloads the order so the guest's discount and code
    /// take effect before the totals are recomputed.
    /// </summary>
    private void KartaKlienta()
    {
        using var f = FormSlownik.Goscie(_k, wybor: true);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (_k.Slowniki.Pobierz(SlownikiRepo.Goscie, f.WybraneId) is not { } r) return;
        _k.Sala.UstawGoscia(_zam!.Id, r.Long("kod"));
        _zam = _k.Sala.Pobierz(_zam.Id);
        PokazZamowienie();
        Ui.Info(this, $"Klient ma {r.Int("punkty")} punktów.");
    }

    /// <summary>
    /// Offers every table key on table screens 1–99 that the worker may open, except the current
    /// table. Tables that appear on several screens are listed once.
    /// </summary>
    private void PrzeniesStolik()
    {
        var kafle = new List<(string, string)>();
        for (var p = 1; p <= 99; p++)
        {
            if (!_prac.MaEkran(true, p)) continue;
            foreach (var kl in _k.Sala.Klawisze(TrybEkranu.Stoliki, UprawnieniaEkranow.Poziom(p))
                         .Where(x => x.JestStolikiem && x.Indeks != _zam!.Stolik))
            {
                kafle.Add((kl.Indeks + "\n" + kl.Nazwa, kl.Indeks));
            }
        }

        if (kafle.Count == 0)
        {
            Ui.Info(this, "Brak innych stolików na dostępnych ekranach.");
            return;
        }

        var nowy = FormWybor.Wybierz(this, $"Przenieś zamówienie {_zam!.Id} ze stolika {_zam.Stolik} na…",
            kafle.DistinctBy(s => s.Item2), 130, 80);
        if (nowy == null) return;
        _k.Sala.PrzeniesNaStolik(_zam.Id, nowy);
        // The cached order is updated directly so the header shows the new table without a reload.
        _zam.Stolik = nowy;
        PokazZamowienie();
    }

    /// <summary>Edycja nagłówka zamówienia.</summary>
    private void EdytujOpisZamowienia()
    {
        // After the header dialog closes, the order is reloaded. If it no longer exists, the old
        // cached copy is kept.
        if (_zam == null) return;
        using (var f = new FormZamowienieNaglowek(_k, _zam, _nazwyDan))
        {
            f.ShowDialog(this);
        }

        _zam = _k.Sala.Pobierz(_zam.Id) ?? _zam;
        PokazZamowienie();
    }

    /// <summary>Wybór istniejącego zamówienia – do otwarcia albo do podglądu pozycji.</summary>
    private void WybierzZamowienie(bool otworz, bool tylkoTenEkran)
    {
        // Lists either the orders of the last table screen or all orders of the branch. Each
        // tile's value is an (id, table) pair built by `KafleZamowien`.
        var dt = tylkoTenEkran
            ? _k.Sala.ZamowieniaEkranu(_ekranStolikow, _k.Ustawienia.FiliaStanowiska)
            : _k.Sala.ZamowieniaFilii(_k.Ustawienia.FiliaStanowiska);
        if (dt.Rows.Count == 0)
        {
            Ui.Info(this, tylkoTenEkran ? "Brak zamówień na stolikach tej sali." : "Brak otwartych zamówień.");
            return;
        }

        using var w = new FormWybor(
            otworz ? (tylkoTenEkran ? "Zamówienia tej sali – wybierz zamówienie" : "Wybierz zamówienie") : "Podgląd zamówień",
            KafleZamowien(dt), 260, 120, "Anuluj", new Font("Segoe UI", 10.5f));
        if (w.ShowDialog(this) != DialogResult.OK) return;
        var (id, stolik) = ((long, string))w.Wybrane!;
        if (!otworz)
        {
            // Preview lines: name cut to 24 characters, quantity in 6 columns and value in 9.
            var linie = _k.Sala.Pozycje(id).Rows.Cast<DataRow>()
                .Select(r => $"{TrescBonu.Utnij(r.Str("usluga").Trim(), 24)} {r.Dec("ilosc"),6:0.##} {r.Dec("wartosc"),9:N2}")
                .ToList();
            using var f = new FormPodgladBonu($"Zamówienie {id} – stolik {stolik}", linie);
            f.ShowDialog(this);
        }
        else
        {
            // Before opening another order, the current one is handled the same way as in
            // `DoStolikow`: print tickets and delete it if empty.
            if (_tryb == TrybEkranu.Potrawy && _zam != null)
            {
                DrukujBony();
                _k.Sala.UsunJesliPuste(_zam.Id);
            }

            OtworzZamowienie(id, stolik);
        }
    }

    /// <summary>Kafle listy zamówień (numer, stolik, godzina, kelner, opis, pozycje, wartość) – wspólne dla wyboru, podglądu i przejmowania.</summary>
    private static List<(string, object?)> KafleZamowien(DataTable dt) =>
        dt.Rows.Cast<DataRow>().Select(r =>
        {
            // Builds one tile per order, with the description line only when it is not blank. The
            // value is an (id, table) tuple; callers cast `Wybrane` back to `(long, string)`.
            var opis = r.Str("opis").Trim();
            return ($"Nr {r.Long("id")}   stolik {r.Str("stolik").Trim()}   {r["data"]:HH:mm}\n"
                             + $"Kelner: {r.Long("kelner")} {r.Str("kelner_nazwa")}\n"
                             + (opis.Length > 0 ? opis + "\n" : "") + r.Str("pozycje")
                             + $"\nRazem: {r.Dec("wartosc"):N2}",
                (object?)(r.Long("id"), r.Str("stolik").Trim()));
        }).ToList();

    /// <summary>Przejęcie zamówienia innego kelnera.</summary>
    private void PrzejmijZamowienie()
    {
        // Lists the branch's orders owned by other waiters. `Clone` copies only the column schema,
        // and `ImportRow` copies each matching row into it.
        var dt = _k.Sala.ZamowieniaFilii(_k.Ustawienia.FiliaStanowiska);
        var inni = dt.Clone();
        foreach (DataRow r in dt.Rows)
        {
            if (r.Long("kelner") != _prac.Id) inni.ImportRow(r);
        }

        if (inni.Rows.Count == 0)
        {
            Ui.Info(this, "Brak zamówień innych kelnerów do przejęcia.");
            return;
        }

        using var w = new FormWybor("Wybierz rachunek do przejęcia", KafleZamowien(inni), 260, 120, "Anuluj", new Font("Segoe UI", 10.5f));
        if (w.ShowDialog(this) != DialogResult.OK) return;
        var (id, _) = ((long, string))w.Wybrane!;
        _k.Sala.PrzejmijZamowienie(id, _prac.Id);
        // If the taken-over order is the one open here, it is reloaded so the header shows the new
        // waiter. On the tables screen the keys are redrawn.
        if (_zam?.Id == id)
        {
            _zam = _k.Sala.Pobierz(id);
            PokazZamowienie();
        }
        else if (_tryb == TrybEkranu.Stoliki)
        {
            Rysuj();
        }

        Ui.Info(this, $"Zamówienie nr {id} przejęte przez {_prac.NazwaPelna}.");
    }

    /// <summary>
    /// Asks for confirmation, closes the shift for the worker's group, then shows the report for
    /// the sales range that the shift close returns.
    /// </summary>
    private void ZamknijZmiane()
    {
        if (!Ui.Pytanie(this, "Robić zamknięcie zmiany?", "Zamknięcie zmiany", true)) return;
        var (sprzedazOd, sprzedazDo) = _k.Zmiana.ZamknijZmiane(_prac.Grupa);
        using var f = new FormRaportZmiany(_k, _prac.Grupa, sprzedazOd, sprzedazDo); // od razu raport kończonej zmiany
        f.ShowDialog(this);
    }

    /// <summary>Podział zamówienia – wybrane ilości pozycji przechodzą do nowego zamówienia.</summary>
    private void Podziel()
    {
        // Splits the current order. Tickets are printed first. Cancelled rows are dropped from the
        // local table only, so they are not offered. After the split, tickets are printed again
        // for both orders. If the source order is left empty it is deleted and the new order
        // opens; otherwise the user may switch to it.
        if (_zam == null) return;
        DrukujBony();
        var dt = _k.Sala.Pozycje(_zam.Id);
        foreach (var r in dt.Rows.Cast<DataRow>().Where(r => r.Str("doskas").Trim() == "T").ToList())
        {
            dt.Rows.Remove(r); // skasowane nie podlegają podziałowi
        }

        if (dt.Rows.Count == 0)
        {
            Ui.Info(this, "Zamówienie nie ma pozycji do podziału.");
            return;
        }

        using var f = new FormPodzial(dt, $"Podział zamówienia {_zam.Id} – stolik {_zam.Stolik}");
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var nowyId = _k.Sala.PodzielZamowienie(_zam.Id, f.DoNowego, _prac.Id, _k.Ustawienia.FiliaStanowiska);
        _k.Dziennik.Zapisz(_prac.Id, Kontekst.Zdarzenia.PodzialZamowienia, _zam.Id, $"Podział zamówienia nr:{_zam.Id} → nowe nr:{nowyId}");
        DrukujBony();
        if (_k.Sala.IlePozycji(_zam.Id) == 0)
        {
            _k.Sala.UsunJesliPuste(_zam.Id);
            OtworzZamowienie(nowyId, _zam.Stolik);
        }
        else
        {
            PokazZamowienie();
            if (Ui.Pytanie(this, $"Utworzono zamówienie nr {nowyId} na stoliku {_zam.Stolik}.\n\nPrzejść do nowego zamówienia?", "beldaLor", true))
            {
                OtworzZamowienie(nowyId, _zam.Stolik);
            }
        }
    }

    /// <summary>Złączenie zamówień – pozycje jednego zamówienia przechodzą do drugiego.</summary>
    private void Zlacz()
    {
        // Merges two orders from the list of orders with items. An open order that appears on that
        // list becomes the target, and only the source is asked for. Otherwise both are chosen,
        // and the first choice's id is excluded from the second list so an order cannot be merged
        // with itself.
        if (_tryb == TrybEkranu.Potrawy && _zam != null) DrukujBony();
        var dt = _k.Sala.ZamowieniaDoZlaczenia(_k.Ustawienia.FiliaStanowiska);
        if (dt.Rows.Count < 2)
        {
            Ui.Info(this, "Do złączenia potrzebne są co najmniej dwa zamówienia z pozycjami.");
            return;
        }

        List<(string, object?)> Kafle(long pomin) =>
            dt.Rows.Cast<DataRow>().Where(r => r.Long("id") != pomin).Select(r =>
            {
                var opis = r.Str("opis").Trim();
                return ($"Nr {r.Long("id")}   stolik {r.Str("stolik").Trim()}   {r["data"]:HH:mm}\n"
                                 + $"Kelner: {r.Long("kelner")} {r.Str("kelner_nazwa")}\n"
                                 + (opis.Length > 0 ? opis + "\n" : "") + r.Str("pozycje")
                                 + $"\nRazem: {r.Dec("wartosc"):N2}", (object?)r.Long("id"));
            }).ToList();

        long docelowe;
        // Only an open order that is itself on the merge list can be the automatic target.
        if (_tryb == TrybEkranu.Potrawy && _zam != null && dt.Rows.Cast<DataRow>().Any(r => r.Long("id") == _zam.Id))
        {
            docelowe = _zam.Id; // bierzące zamówienie jest na liście – pozostaje ono, reszta dochodzi do niego
        }
        else
        {
            // 0 is passed as the id to skip for the first choice.
            using var w1 = new FormWybor("Wybierz pierwsze zamówienie (do niego zostaną dołączone pozycje)",
                Kafle(0), 260, 120, "Anuluj", new Font("Segoe UI", 10.5f));
            if (w1.ShowDialog(this) != DialogResult.OK) return;
            docelowe = (long)w1.Wybrane!;
        }

        using var w2 = new FormWybor($"Wybierz zamówienie do dołączenia do nr {docelowe}",
            Kafle(docelowe), 260, 120, "Anuluj", new Font("Segoe UI", 10.5f));
        if (w2.ShowDialog(this) != DialogResult.OK) return;
        var zrodlo = (long)w2.Wybrane!;
        if (!Ui.Pytanie(this, $"Dołączyć pozycje zamówienia nr {zrodlo} do zamówienia nr {docelowe}?\n" +
                              $"Zamówienie nr {zrodlo} zostanie usunięte.", "beldaLor", false))
        {
            return;
        }

        _k.Sala.ZlaczZamowienia(docelowe, zrodlo);
        _k.Dziennik.Zapisz(_prac.Id, Kontekst.Zdarzenia.ZlaczenieZamowien, docelowe, $"Złączenie zamówień: nr {zrodlo} → nr {docelowe}");
        if (_tryb == TrybEkranu.Potrawy && _zam != null)
        {
            // When the open order took part in the merge, the merged target is opened. Its table
            // is re-read, falling back to the current table.
            if (_zam.Id == zrodlo || _zam.Id == docelowe) OtworzZamowienie(docelowe, _k.Sala.Pobierz(docelowe)?.Stolik ?? _zam.Stolik);
        }
        else
        {
            Rysuj(); // na stoliku jest jedno scalone zamówienie
        }
    }

    /// <summary>Lista otwartych zamówień pracownika.</summary>
    private void ListaZamowien()
    {
        // Lists the worker's open orders in the station's branch. Delivery orders ("W") show phone
        // and street, pickup orders ("O") show a label, and others show the table.
        var dt = _k.Sala.ZamowieniaPracownika(_prac, _k.Ustawienia.Filia);
        if (dt.Rows.Count == 0)
        {
            Ui.Info(this, "Brak otwartych zamówień.");
            return;
        }

        IEnumerable<(string, object?)> Kafle() => dt.Rows.Cast<DataRow>().Select(r =>
        {
            var jedno = $"{r["data"]:HH:mm}  {r.Str("gosc")}\n= {r.Dec("wartosc"):N2}";
            var opis = r.Str("rola").Trim() switch
            {
                "W" => r.Str("telefon") + "\n" + r.Str("ulica") + "\n" + jedno,
                "O" => "Odbiór osobisty" + "\n" + jedno,
                _ => "Stolik " + r.Str("stolik") + "\n" + jedno
            };
            return (opis, (object?)(r.Long("id"), r.Str("stolik").Trim()));
        });

        using var w = new FormWybor("Otwarte zamówienia", Kafle(), 240, 110, "Anuluj", new Font("Segoe UI", 10.5f));
        if (w.ShowDialog(this) != DialogResult.OK) return;
        var (id, stolik) = ((long, string))w.Wybrane!;
        // Before opening the chosen order, the current order gets the same
        // print-and-delete-if-empty step as on leaving the dishes screen.
        if (_tryb == TrybEkranu.Potrawy && _zam != null)
        {
            DrukujBony();
            _k.Sala.UsunJesliPuste(_zam.Id);
        }

        OtworzZamowienie(id, stolik);
    }

    /// <summary>Rachunek próbny dla klienta – bez rozliczenia z kasą.</summary>
    private void RachunekProbny()
    {
        // Builds a 40-column pro-forma bill. Each item takes two lines: the name, then quantity ×
        // price, an optional discount and the line value. The total is copied from the
        // after-discount label, so it matches the last `PokazZamowienie` rather than being
        // recomputed.
        if (_zam == null) return;
        var poz = _k.Sala.Pozycje(_zam.Id).Rows.Cast<DataRow>().ToList();
        var linie = new List<string>();
        linie.AddRange(_k.Ustawienia.Naglowek);
        linie.Add("");
        linie.Add(_k.Parametry.NazwaRachunkuProbnego());
        linie.Add($"Stolik: {_zam.Stolik}   zam. {_zam.Id}   {DateTime.Now:yyyy-MM-dd HH:mm}");
        linie.Add(new string('-', 40));
        foreach (var r in poz)
        {
            linie.Add(TrescBonu.Utnij(r.Str("usluga").Trim(), 40).TrimEnd());
            // Line value after the row's own discount. Example: 2 × 15.00 at 10% gives 27.00.
            var ileW = r.Dec("ilosc") * r.Dec("cena") * (100 - r.Dec("upust")) / 100;
            linie.Add($"{r.Dec("ilosc"),8:0.###} x {r.Dec("cena"),9:N2}" +
                      $"{(r.Dec("upust") != 0 ? $" -{r.Dec("upust"):0}%" : ""),6}" + $" {ileW,12:N2}");
        }

        linie.Add(new string('-', 40));
        linie.Add($"RAZEM:{_zPoUpuscie.Text,34}"); // po upuście – kwota klienta
        linie.Add($"Kelner: {_prac.Id} {_prac.NazwaPelna}");
        void Drukuj()
        {
            BonyKuchenne.Graficznie("", linie, "Rachunek próbny");
        }

        using var f = new FormPodgladBonu("Rachunek próbny", linie);
        // A print button is added to the first `FlowLayoutPanel` of the preview form. Printing
        // closes the preview.
        var bp = Ui.Przycisk("Drukuj", (_, _) =>
        {
            Ui.Bezpiecznie(f, Drukuj, "Wydruk rachunku");
            f.Close();
        }, 100);
        f.Controls.OfType<FlowLayoutPanel>().First().Controls.Add(bp);
        f.ShowDialog(this);
        // Logged after the preview closes, whether or not it was printed.
        _k.Dziennik.Zapisz(_prac.Id, Kontekst.Zdarzenia.RachunekProbny, _zam.Id, $"Rach. próbny, upust:{_zam.UpustGoscia:0.00}%");
    }

    // ---- rozliczenie: rachunek i szybki paragon ----

    private bool IlosciPoprawne()
    {
        // Returns false and warns at the first item with quantity 0. `Rachunek` and
        // `SzybkiParagon` both stop in that case.
        var z = _k.Sala.Pozycje(_zam!.Id).Rows.Cast<DataRow>().FirstOrDefault(r => r.Dec("ilosc") == 0);
        if (z == null) return true;
        Ui.Uwaga(this, "Pozycja: " + z.Str("usluga").Trim() + " ma ilość = 0.");
        return false;
    }

    /// <summary>
    /// Full settlement. It validates quantities, prints pending tickets, refuses an empty order,
    /// and opens the bill dialog. Afterwards it returns to the tables.
    /// </summary>
    private void Rachunek()
    {
        if (_zam == null || !IlosciPoprawne()) return; // pozycja z ilością 0 blokuje rozliczenie
        DrukujBony();
        if (_k.Sala.IlePozycji(_zam.Id) == 0)
        {
            Ui.Info(this, "Zamówienie nie ma pozycji.");
            return;
        }

        using (var f = new FormRachunek(_k, _prac, _zam))
        {
            f.ShowDialog(this);
        }

        // If the bill dialog removed the order, `_zam` is cleared so `DoStolikow` does not try to
        // delete it again.
        if (_k.Sala.Pobierz(_zam.Id) == null) _zam = null; // rachunek zamknął zamówienie
        DoStolikow(drukuj: false);
    }

    /// <summary>
    /// Issues a receipt straight away. `forma` is cut to its first character, and an empty form
    /// becomes "G". The guest discount is passed on only when per-row discounts are not in use. The
    /// receipt is issued inside `Bezpiecznie`; any failure, or a missing result or sale kind, stops
    /// before fiscal printing.
    /// </summary>
    private void SzybkiParagon(string forma)
    {
        if (_zam == null || !IlosciPoprawne()) return;
        DrukujBony(); // produkty mogły dojść przed rozliczeniem
        if (_k.Sala.IlePozycji(_zam.Id) == 0)
        {
            Ui.Info(this, "Zamówienie nie ma pozycji.");
            return;
        }

        // The confirmation dialog appears only when the worker's check 21 passes. Declining stops
        // before anything is issued.
        if (_prac.Moze(21) && !FormPotwierdz.Zapytaj(this, "Wystawiam dokument", "Rezygnuję z wystawienia")) return;
        var stan = _k.Ustawienia.Stanowisko;
        WynikRachunku? wynik = null;
        RodzajSprzedazy? rodzaj = null;
        if (!Ui.Bezpiecznie(this, () =>
            {
                rodzaj = _k.Rozliczenie.Paragon();
                if (!_zam.UpustSpecjalny && _zam.UpustGoscia != 0) _k.Rozliczenie.UstawUpustGoscia(_zam.Id, _zam.UpustGoscia);
                wynik = _k.Rozliczenie.Wystaw(new DaneRachunku
                {
                    IdZamowienia = _zam.Id, Rodzaj = rodzaj, KodGoscia = _zam.KodGoscia,
                    FormaPlatnosci = forma.Length > 0 ? forma[..1] : "G", DataSprzedazy = DateTime.Now, Termin = DateTime.Now,
                    Pracownik = _prac.Id, Stanowisko = stan, Filia = _k.Ustawienia.FiliaStanowiska,
                    FiliaNumeru = _k.Ustawienia.Filia, Osob = _zam.Osob, Rola = _zam.Rola,
                    DokumentKasowy = _k.Parametry.ParStan(stan, 18) != "1",
                });
            }, "Wystawienie paragonu") || wynik == null || rodzaj == null)
        {
            return;
        }

        DrukFiskalny.Dokument(this, _k, _prac, wynik.IdDokumentu, rodzaj);
        // For form "G" with station parameter 17 set to "1", the payment is asked for and the
        // change is shown. Example: 87.50 due and 100 paid shows 12.50. A payment of 0 or a cancel
        // shows nothing.
        if (forma == "G" && _k.Parametry.ParStan(stan, 17) == "1")
        {
            var doZaplaty = wynik.Sumy.DoZaplaty;
            if (FormLiczby.Pobierz(this, 'R', null, $"Do zapłaty: {doZaplaty:N2} zł – wpłata klienta") is { } wplata
                && wplata != 0)
            {
                Ui.Info(this, $"Do zapłaty: {doZaplaty:N2} zł\nWpłata: {wplata:N2} zł\n\nRESZTA: {wplata - doZaplaty:N2} zł", "Reszta");
            }
        }

        // po paragonie: powrót do stolików albo nowe zamówienie na tym samym stoliku
        var stolik = _zam!.Stolik;
        // The table is saved before clearing `_zam`, because the order is settled. `DoStolikow`
        // therefore does not print or delete it. The alternative opens a fresh one-person order on
        // the same table.
        _zam = null;
        if (_prac.PoParagonieDoStolikow)
        {
            DoStolikow(drukuj: false);
        }
        else
        {
            var id = _k.Sala.NoweZamowienie(stolik, _prac.Id, _k.Ustawienia.FiliaStanowiska, 1);
            _zam = _k.Sala.Pobierz(id);
            PokazZamowienie(naKoniec: true);
        }
    }

    /// <summary>Otwarcie szuflady kasowej i wpis do dziennika.</summary>
    private void Szuflada()
    {
        // The drawer is logged with the open order id, or 0 when no order is open.
        DrukFiskalny.Szuflada(this, _k);
        _k.Dziennik.Zapisz(_prac.Id, Kontekst.Zdarzenia.Szuflada, _zam?.Id ?? 0, $"Otwarcie szuflady, zamówienie nr: {_zam?.Id ?? 0}");
    }

    /// <summary>Zmiana kelnera – klawisz 1020 – logowanie pracownika</summary>
    private void ZmienKelnera()
    {
        // A dish screen is left first, so the old worker's tickets are printed under that worker.
        if (_tryb == TrybEkranu.Potrawy) DoStolikow(drukuj: true); // drukuje bony, wraca do sali
        using var f = new FormLogowanie(_k, trybHasla: true);
        // Cancelling the re-login closes the whole form rather than leaving the previous worker
        // active.
        if (f.ShowDialog(this) != DialogResult.OK || f.Pracownik == null)
        {
            Close();
            return;
        }

        UstawPracownika(f.Pracownik);
        // Re-resolves the current screen, because the new worker's permissions may exclude it.
        ZmienEkran(_poziom); // widoczność klawiszy zależy od uprawnień nowego kelnera
    }

    /// <summary>Lewy margines klawiszy; na ekranie potraw pomniejszony o szerokość panelu zamówienia.</summary>
    private int Margines =>
        _tryb == TrybEkranu.Potrawy && _panelZamowienia.Visible
            ? Math.Max(0, _uklad.Margines - _panelZamowienia.Width)
            : _uklad.Margines;


    // ---------------- edycja ekranów ----------------

    /// <summary>Pasek edycji ekranów – układ kratki, tryb Stoliki/Potrawy, dodawanie klawiszy.</summary>
    private void BudujPasekEdycji()
    {
        // Label factory for the edit bar's captions.
        static Label L(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = Color.White,
            Font = Dotyk.Srednia, Padding = new Padding(8, 12, 2, 0)
        };
        // Styles a button that already exists, so the `_edTryb` and `_edDodaj` fields can be
        // relabelled later by `OdswiezPasekEdycji`.
        static Button B(Button b, string t, EventHandler f)
        {
            b.Text = t;
            b.Height = 42;
            b.AutoSize = true;
            b.MinimumSize = new Size(80, 42);
            b.FlatStyle = FlatStyle.Flat;
            b.ForeColor = Color.White;
            b.Font = Dotyk.Srednia;
            b.Margin = new Padding(3, 5, 3, 0);
            b.TabStop = false;
            b.FlatAppearance.BorderColor = Color.FromArgb(220, 170, 90);
            b.Click += f;
            return b;
        }

        foreach (var ud in new[] { _edEkran, _edRozmiar, _edMargines })
        {
            ud.Margin = new Padding(2, 11, 2, 0);
        }

        _pasekEdycji.Controls.Add(L("Ekran:"));
        _pasekEdycji.Controls.Add(_edEkran);
        _pasekEdycji.Controls.Add(B(_edTryb, "Stoliki/Potrawy", (_, _) => Wykonaj(PrzelaczTrybEdycji)));
        _pasekEdycji.Controls.Add(L("Kratka:"));
        _pasekEdycji.Controls.Add(_edRozmiar);
        _pasekEdycji.Controls.Add(L("Margines:"));
        _pasekEdycji.Controls.Add(_edMargines);
        _pasekEdycji.Controls.Add(B(new Button(), "Zapisz układ", (_, _) => Wykonaj(ZapiszUklad)));
        // "Dodaj stolik" adds type "S" on table screens and "P" (a dish picked from the
        // dictionary) on dish screens. Its text is switched to match in `OdswiezPasekEdycji`.
        _pasekEdycji.Controls.Add(B(_edDodaj, "Dodaj stolik", (_, _) => Wykonaj(() => DodajKlawisz(_tryb == TrybEkranu.Stoliki ? "S" : "P"))));
        // The plain key types are "T" on table screens and "K" on dish screens.
        _pasekEdycji.Controls.Add(B(new Button(), "Dodaj klawisz", (_, _) => Wykonaj(() => DodajKlawisz(_tryb == TrybEkranu.Stoliki ? "T" : "K"))));
        _pasekEdycji.Controls.Add(B(new Button(), "Zakończ edycję", (_, _) => Wykonaj(() => UstawEdycje(false))));
        _pasekEdycji.Controls.Add(new Label
        {
            Text = "przeciągnij klawisz – nowe miejsce, kliknij – właściwości, prawy przycisk – menu", AutoSize = true,
            ForeColor = Color.FromArgb(255, 225, 170), Padding = new Padding(10, 15, 0, 0)
        });

        // Typing a screen number jumps there, unless `OdswiezPasekEdycji` is the one writing the
        // value.
        _edEkran.ValueChanged += (_, _) => { if (!_ustawianieEdycji) Wykonaj(() => ZmienEkran(UprawnieniaEkranow.Poziom((int)_edEkran.Value))); };
        _edRozmiar.ValueChanged += (_, _) => ZmienUklad();
        _edMargines.ValueChanged += (_, _) => ZmienUklad();
    }

    /// <summary>
    /// Applies the size and margin fields as a new layout in memory and marks it unsaved. Nothing
    /// is written until a save or a confirmation prompt.
    /// </summary>
    private void ZmienUklad()
    {
        if (_ustawianieEdycji) return;
        _uklad = new UkladEkranu((int)_edRozmiar.Value, (int)_edMargines.Value);
        _zmienionyUklad = true;
        Rysuj();
    }

    /// <summary>
    /// Pushes the current screen, layout and mode into the edit bar. The values are clamped to each
    /// field's range, so an out-of-range stored layout cannot throw here.
    /// </summary>
    private void OdswiezPasekEdycji()
    {
        _ustawianieEdycji = true;
        _edEkran.Value = Math.Clamp(int.Parse(_poziom), 1, 99);
        _edRozmiar.Value = Math.Clamp(_uklad.Rozmiar, 30, 400);
        _edMargines.Value = Math.Clamp(_uklad.Margines, 0, 2000);
        _edTryb.Text = _tryb == TrybEkranu.Stoliki ? "► ekrany potraw" : "► ekrany stolików";
        _edDodaj.Text = _tryb == TrybEkranu.Stoliki ? "Dodaj stolik" : "Dodaj potrawę";
        _ustawianieEdycji = false;
    }

    /// <summary>Włączenie/wyłączenie trybu edycji – pamięta tryb i poziom; poza edycją ekran stolików.</summary>
    private void UstawEdycje(bool wlacz)
    {
        // When edit mode ends with unsaved layout changes, Yes saves, No discards and Cancel keeps
        // editing. If leaving would stay on a dish screen without an order, it returns to table
        // screen "01". The layout is then reloaded, and the screen is resolved again with the
        // worker's permissions.
        if (wlacz && !_prac.MozeEdytowacEkrany)
        {
            Ui.Uwaga(this, "Brak uprawnienia do edycji ekranów (perm_prac poz. 35).");
            return;
        }

        if (!wlacz && _zmienionyUklad)
        {
            var odp = MessageBox.Show(this, "Zapisać zmieniony rozmiar kratki i margines ekranu?", "Edycja ekranów",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (odp == DialogResult.Cancel) return;
            if (odp == DialogResult.Yes) _k.Sala.ZapiszUklad(_tryb, _poziom, _uklad);
            _zmienionyUklad = false;
        }

        _edycja = wlacz;
        _pasekEdycji.Visible = wlacz;
        _btnEdycja.Text = wlacz ? "✎ Koniec edycji" : "✎ Edycja ekranów";
        if (!wlacz)
        {
            if (_tryb == TrybEkranu.Potrawy && _zam == null) { _tryb = TrybEkranu.Stoliki; _poziom = "01"; }
            _uklad = _k.Sala.Uklad(_tryb, _poziom);
            ZmienEkran(_poziom);
        }
        else
        {
            Rysuj(); // w edycji widać wszystkie klawisze ekranu
        }
    }

    /// <summary>Przełączenie edycji między ekranami stolików i potraw – przy otwartym zamówieniu drukuje bony i wraca do stolików.</summary>
    private void PrzelaczTrybEdycji()
    {
        // Offers to save the current layout before the switch. With an order open, it returns to
        // the tables, printing tickets. Otherwise it flips the mode, hides the panel and shows
        // screen "01" of the other mode directly, without the permission check of `ZmienEkran`.
        if (_zmienionyUklad)
        {
            if (Ui.Pytanie(this, "Zapisać zmieniony rozmiar kratki i margines tego ekranu?", "beldaLor", false))
                _k.Sala.ZapiszUklad(_tryb, _poziom, _uklad);
            _zmienionyUklad = false;
        }

        if (_tryb == TrybEkranu.Potrawy && _zam != null)
        {
            DoStolikow(drukuj: true); // na stolik zostaje wydrukowane
            // nie wraca na ekran potraw z pozycjami – DoStolikow zrobił ekran stolików nr 1
        }
        else
        {
            _tryb = _tryb == TrybEkranu.Stoliki ? TrybEkranu.Potrawy : TrybEkranu.Stoliki;
            _panelZamowienia.Visible = false;
            _poziom = "01";
            _uklad = _k.Sala.Uklad(_tryb, _poziom);
            Rysuj();
        }
    }

    /// <summary>
    /// Saves the layout shown for the current mode and screen, and clears the unsaved flag.
    /// </summary>
    private void ZapiszUklad()
    {
        _k.Sala.ZapiszUklad(_tryb, _poziom, _uklad);
        _zmienionyUklad = false;
        Ui.Info(this, $"Zapisano układ ekranu {_poziom}: kratka {_uklad.Rozmiar}, margines {_uklad.Margines}.");
    }

    /// <summary>Linie siatki kratek w trybie edycji</summary>
    private void RysujSiatke(object? sender, PaintEventArgs e)
    {
        // Dashed lines one step apart, starting one scaled unit left of the margin horizontally
        // and 2 units from the top vertically. The drawing is shifted by the scroll position so
        // the lines stay aligned with scrolled keys. A solid orange line marks the margin itself.
        if (!_edycja) return;
        var odstep = _uklad.Odstep;
        using var pen = new Pen(Color.FromArgb(90, 255, 255, 255)) { DashStyle = DashStyle.Dash };
        var g = e.Graphics;
        g.TranslateTransform(_klawisze.AutoScrollPosition.X, _klawisze.AutoScrollPosition.Y);
        var szer = Math.Max(_klawisze.DisplayRectangle.Width, _klawisze.ClientSize.Width);
        var wys = Math.Max(_klawisze.DisplayRectangle.Height, _klawisze.ClientSize.Height);
        for (var x = Margines * _skala - _skala; x < szer; x += odstep * _skala)
        {
            g.DrawLine(pen, x, 0, x, wys);
        }

        for (var y = 2 * _skala; y < wys; y += odstep * _skala)
        {
            g.DrawLine(pen, 0, y, szer, y);
        }

        using var margin = new Pen(Color.Orange, 2);
        g.DrawLine(margin, Margines * _skala, 0, Margines * _skala, wys); // linia marginesu
    }

    /// <summary>Pozycja klawisza w kratkach</summary>
    private (int x, int y) Kratka(Point p)
    {
        // Converts a pixel location back to grid cells by undoing the placement formula in
        // `Rysuj`. X is clamped to −1..99 and Y to 1..99. Example with scale 1, margin 150 and
        // step 100: location (350, 203) gives cell (2, 3).
        var odstep = _uklad.Odstep;
        var x = (p.X - _klawisze.AutoScrollPosition.X) / _skala;
        var y = (p.Y - _klawisze.AutoScrollPosition.Y) / _skala;
        return (Math.Clamp((int)Math.Round((x - Margines) / odstep), -1, 99),
            Math.Clamp((int)Math.Round((y - 3) / odstep) + 1, 1, 99));
    }

    /// <summary>
    /// A right button opens the key's menu. A left button records where the drag started and raises
    /// the key above the others.
    /// </summary>
    private void KlawiszMouseDown(object? sender, MouseEventArgs e)
    {
        if (!_edycja || sender is not KlawiszControl c) return;
        if (e.Button == MouseButtons.Right)
        {
            MenuKlawisza(c, e.Location);
            return;
        }

        if (e.Button != MouseButtons.Left) return;
        _startPrzeciagania = Cursor.Position;
        _startKlawisza = c.Location;
        _przeciagniety = false;
        c.BringToFront();
    }

    /// <summary>
    /// Moves the key with the cursor once the drag passes 6 pixels. Screen coordinates are used, so
    /// moving the control under the cursor does not change the measured delta.
    /// </summary>
    private void KlawiszMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_edycja || e.Button != MouseButtons.Left || sender is not KlawiszControl c) return;
        var dx = Cursor.Position.X - _startPrzeciagania.X;
        var dy = Cursor.Position.Y - _startPrzeciagania.Y;
        if (!_przeciagniety && Math.Abs(dx) + Math.Abs(dy) < 6) return;
        _przeciagniety = true;
        c.Location = _startKlawisza + new Size(dx, dy);
    }

    /// <summary>
    /// On release, a drag is snapped to the nearest cell and saved, and the key area is redrawn. A
    /// release without movement opens the key's properties. Both actions are posted, because
    /// `Rysuj` disposes the control raising this event.
    /// </summary>
    private void KlawiszMouseUp(object? sender, MouseEventArgs e)
    {
        if (!_edycja || e.Button != MouseButtons.Left || sender is not KlawiszControl c) return;
        if (_przeciagniety) // upuszczenie w nowym miejscu
        {
            _przeciagniety = false;
            var (x, y) = Kratka(c.Location);
            var kl = c.Klawisz;
            BeginInvoke(new Action(() => Wykonaj(() =>
            {
                // The new cell is written to the in-memory key as well as to the database.
                kl.X = x;
                kl.Y = y;
                _k.Sala.ZapiszPolozenie(kl.Id, x, y);
                Rysuj();
            })));
        }
        else // kliknięcie – właściwości klawisza
        {
            var kl = c.Klawisz;
            BeginInvoke(new Action(() => Wykonaj(() => EdytujKlawisz(kl))));
        }
    }

    /// <summary>Menu klawisza pod prawym przyciskiem: właściwości, powielenie, kopia obok, usunięcie.</summary>
    private void MenuKlawisza(KlawiszControl c, Point p)
    {
        // The menu is disposed through `BeginInvoke` after it closes, so it is not freed while its
        // own `Closed` event is still running.
        var m = new ContextMenuStrip { Font = Dotyk.Srednia };
        m.Items.Add("Właściwości…", null, (_, _) => Wykonaj(() => EdytujKlawisz(c.Klawisz)));
        m.Items.Add("Powiel na ekrany…", null, (_, _) => Wykonaj(() =>
        {
            if (FormEdycjaKlawisza.Powiel(this, _k, c.Klawisz)) Rysuj();
        }));
        m.Items.Add("Kopiuj obok", null, (_, _) => Wykonaj(() => KopiujObok(c.Klawisz)));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Usuń klawisz", null, (_, _) => Wykonaj(() =>
        {
            // Deletion needs confirmation and then redraws the screen.
            if (!Ui.Pytanie(this, $"Usunąć klawisz „{c.Klawisz.Nazwa}” z ekranu {_poziom}?", "beldaLor", true)) return;
            _k.Sala.UsunKlawisz(c.Klawisz.Id);
            Rysuj();
        }));
        m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
        m.Show(c, p);
    }

    /// <summary>
    /// The property dialog gets a preview size of 1.4 times the key size. Example: 90 gives 126.
    /// </summary>
    private void EdytujKlawisz(Klawisz kl)
    {
        using var f = new FormEdycjaKlawisza(_k, kl, (int)(_uklad.Rozmiar * 1.4));
        if (f.ShowDialog(this) == DialogResult.OK) Rysuj();
    }

    /// <summary>
    /// Finds the first free cell, scanning row by row from the top. The number of columns is the
    /// panel width left of the layout, divided by the step. Example: 1200 px width, scale 1, margin
    /// 150 and step 100 give 10 columns. Returns (−1, 1) when all 99 rows are full.
    /// </summary>
    private (int x, int y) WolnaKratka()
    {
        var zajete = _klawisze.Controls.OfType<KlawiszControl>().Select(c => (c.Klawisz.X, c.Klawisz.Y)).ToHashSet();
        var szer = Math.Max(1, (int)((_klawisze.ClientSize.Width / _skala - Margines) / _uklad.Odstep));
        for (var y = 1; y <= 99; y++)
        {
            for (var x = 0; x < szer; x++)
            {
                if (!zajete.Contains((x, y))) return (x, y);
            }
        }

        return (-1, 1); // ekran pełny
    }

    /// <summary>
    /// Creates a key of the given type in the first free cell and opens its property dialog. Keys
    /// of type "P" first pick a dish, whose name (cut to 20 characters), index, id and bitmap fill
    /// the key. Cancelling the dish pick adds nothing.
    /// </summary>
    private void DodajKlawisz(string typ)
    {
        var (x, y) = WolnaKratka();
        var kl = new Klawisz
        {
            Typ = typ, Poziom = _poziom, X = x, Y = y,
            PoziomDocelowy = typ is "S" or "P" ? "00" : "01",
            Indeks = typ == "P" ? "" : _k.Sala.NastepnyIndeks(typ),
            Nazwa = typ == "S" ? "Nowy stolik" : typ == "P" ? "" : "Nowy klawisz",
            Bitmapa = "", Tlo = 0xFF0000, Kolor1 = 0x00FDE8, Kolor2 = 0x00FDE8, Czcionka1 = 9, Czcionka2 = 9
        };
        // New table keys are named after the index just reserved by `NastepnyIndeks`.
        if (typ == "S") kl.Nazwa = "Stół " + kl.Indeks;
        if (typ == "P") // nowy klawisz potrawy – od razu wybór potrawy ze słownika
        {
            using var w = FormSlownik.Potrawy(_k, wybor: true);
            if (w.ShowDialog(this) != DialogResult.OK) return;
            if (_k.Sala.PotrawaPoId(w.WybraneId) is not { } p) return;
            kl.Indeks = p.Str("ind_typ").Trim();
            kl.Idt = p.Long("id");
            kl.NazwaPotrawy = p.Str("nazw_mat").Trim();
            kl.Nazwa = kl.NazwaPotrawy.Length > 20 ? kl.NazwaPotrawy[..20] : kl.NazwaPotrawy;
            kl.Bitmapa = p.Str("bitmapa").Trim();
            kl.Tlo = 0x008000;
        }

        using var f = new FormEdycjaKlawisza(_k, kl, (int)(_uklad.Rozmiar * 1.4));
        if (f.ShowDialog(this) == DialogResult.OK) Rysuj();
    }

    /// <summary>
    /// Duplicates a key into the first free cell. `Id` is set to 0, so the copy does not keep the
    /// source key's id. Table copies get a fresh index and name, so the same table number does not
    /// appear twice.
    /// </summary>
    private void KopiujObok(Klawisz kl)
    {
        var (x, y) = WolnaKratka();
        var kopia = kl.Kopia();
        kopia.Id = 0;
        kopia.X = x;
        kopia.Y = y;
        if (kopia.JestStolikiem)
        {
            kopia.Indeks = _k.Sala.NastepnyIndeks("S");
            kopia.Nazwa = "Stół " + kopia.Indeks;
        }

        using var f = new FormEdycjaKlawisza(_k, kopia, (int)(_uklad.Rozmiar * 1.4));
        if (f.ShowDialog(this) == DialogResult.OK) Rysuj();
    }

    // ---------------- blokada sali ----------------

    /// <summary>Po czasie bezczynności kelnera drukuje bony otwartego zamówienia i zamyka salę.</summary>
    private void SprawdzBezczynnosc()
    {
        // Runs every second. It skips when the limit is off, an action is running, edit mode is on
        // or the form is hidden. Otherwise it compares the later of the last worker change and the
        // last input seen by the filter against the limit.
        if (_bezczynnoscMs <= 0 || _zajety || _edycja || !Visible) return;
        var ostatnia = Math.Max(_ostatniaAktywnosc, _aktywnosc.Ostatnia);
        if (Environment.TickCount64 - ostatnia < _bezczynnoscMs) return;
        // `_zajety` is left set before closing, so `OnFormClosing` skips its own ticket printing
        // and the order is not printed twice.
        _zajety = true;
        try
        {
            if (_tryb == TrybEkranu.Potrawy && _zam != null)
            {
                DrukujBony();
                _k.Sala.UsunJesliPuste(_zam.Id);
            }
        }
        catch
        {
        }

        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close asks about unsaved layout changes, and Cancel keeps the form open.
        // Other close reasons skip the question.
        if (_edycja && _zmienionyUklad && e.CloseReason == CloseReason.UserClosing)
        {
            var odp = MessageBox.Show(this, "Zapisać zmieniony rozmiar kratki i margines ekranu?", "Edycja ekranów",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (odp == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (odp == DialogResult.Yes) Ui.Bezpiecznie(this, () => _k.Sala.ZapiszUklad(_tryb, _poziom, _uklad), "Zapis układu");
            _zmienionyUklad = false;
        }

        // A close with an order open prints its tickets and deletes the order if it is empty. This
        // is skipped while `_zajety` is set, where the running action or the idle check has
        // already handled it.
        if (_tryb == TrybEkranu.Potrawy && _zam != null && !_zajety)
        {
            try
            {
                DrukujBony();
                _k.Sala.UsunJesliPuste(_zam.Id);
            }
            catch
            {
            }
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The application keeps a reference to the filter, so it must be removed here. The
            // timers, tooltip and cached images are disposed here because the form's designer
            // container does not own them.
            Application.RemoveMessageFilter(_aktywnosc);
            _zegar.Dispose();
            _odswiezSale.Dispose();
            _podpowiedz.Dispose();
            foreach (var o in _obrazki.Values)
            {
                o?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Application-wide message filter that records the tick count of the last input message of the
    /// three listed kinds. `SprawdzBezczynnosc` reads it.
    /// </summary>
    private sealed class FiltrAktywnosci : IMessageFilter
    {
        public long Ostatnia = Environment.TickCount64;

        public bool PreFilterMessage(ref Message m)
        {
            // Always returns false, so every message still reaches its target control; the filter
            // only observes.
            if (m.Msg is 0x100 or 0x200 or 0x201) Ostatnia = Environment.TickCount64;
            return false;
        }
    }
}
