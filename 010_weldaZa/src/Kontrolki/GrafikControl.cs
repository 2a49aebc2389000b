/*
 * Draws a room-by-day booking schedule: rooms in a left column, dates on a ruler across the top,
 * and one bar per schedule item. The form passes in rooms and items through UstawDane, and the
 * control only reads them. Mouse and keyboard input is turned into events (a new booking, a moved
 * or resized stay, context menus, plan changes), so the form decides what happens to the data.
 * Start, day width, row height and the scroll value set the geometry, and painting and hit-testing
 * both use it through XDnia, YWiersza, WierszW and DzienW. Drag state is set on mouse down,
 * updated on move, and read and cleared on mouse up; OnPaint draws the drag preview from that same
 * state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Kontrolki;

/// <summary>
/// Grafik rezerwacji rysowany samodzielnie: wiersz = pokój, kolumna = dzień, pasek = pozycja grafiku
/// (od połowy dnia przyjazdu do połowy dnia wyjazdu). Obsługa myszy i klawiatury zgłasza zdarzenia
/// z <c>GrafikZdarzen.cs</c>; dane i akcje należą do formularza.
/// </summary>
public sealed class GrafikControl : Control
{
    // ---- kolory legendy ----
    public static readonly Color KolorRezerwacji = Color.FromArgb(255, 224, 130);
    /// <summary>
    /// KolorPozycji picks one of these for each bar; bars that do not match the phrase get a fixed
    /// light grey instead.
    /// </summary>
    public static readonly Color KolorPotwierdzonej = Color.FromArgb(255, 167, 38);
    public static readonly Color KolorPrzedplaty = Color.FromArgb(186, 104, 200);
    public static readonly Color KolorMeldunku = Color.FromArgb(100, 181, 246);
    public static readonly Color KolorRozliczonej = Color.FromArgb(129, 199, 132);
    public static readonly Color KolorGwarantowanej = Color.FromArgb(240, 98, 146);
    public static readonly Color KolorZwolnionego = Color.FromArgb(189, 189, 189);
    /// <summary>
    /// Backgrounds: free-room cells and the ruler band of an active plan, weekend columns, and
    /// today's column.
    /// </summary>
    private static readonly Color KolorPlanu = Color.FromArgb(200, 240, 200);
    private static readonly Color KolorWeekendu = Color.FromArgb(245, 240, 232);
    private static readonly Color KolorDzisiaj = Color.FromArgb(255, 250, 205);

    /// <summary>
    /// Ruler height and room-column width in pixels; every pixel-to-cell conversion subtracts these
    /// offsets.
    /// </summary>
    private const int WysokoscLinijki = 40;
    private const int SzerokoscPokoi = 120;
    /// <summary>Odległość od końca paska (px), w której chwyt zmienia długość pobytu zamiast przesuwać.</summary>
    private const int Uchwyt = 6;

    /// <summary>
    /// Raised whenever the visible date range may have changed: from Start, SzerokoscDnia and
    /// WysokoscWiersza when their value really changes, and from every resize.
    /// </summary>
    public event EventHandler? ZakresZmieniony;
    public event EventHandler<ZaznaczenieEventArgs>? NowaRezerwacja;
    public event EventHandler<PozycjaEventArgs>? OtworzPozycje;
    public event EventHandler<PozycjaEventArgs>? MenuPozycji;
    public event EventHandler<PokojEventArgs>? MenuPokoju;
    /// <summary>
    /// Also raised when a plan is removed, with zero days and empty text.
    /// </summary>
    public event EventHandler<PlanEventArgs>? PlanRezerwacji;
    public event EventHandler<DzienEventArgs>? MenuDnia;
    public event EventHandler<ZmianaTerminuEventArgs>? ZmianaTerminu;
    public event EventHandler? FiltrZmieniony;

    /// <summary>
    /// The scroll value is the index of the first visible room row; painting reads it through
    /// PierwszyWiersz.
    /// </summary>
    private readonly VScrollBar _przewijanie = new() { Dock = DockStyle.Right };
    private readonly ToolTip _podpowiedz = new() { InitialDelay = 400, ReshowDelay = 100 };
    /// <summary>
    /// Target of the current tooltip, compared by reference, so the text is rebuilt only when the
    /// pointer reaches a different bar or room.
    /// </summary>
    private object? _podpowiedzDla;
    /// <summary>
    /// Both lists keep the references given to UstawDane; the control never changes them.
    /// </summary>
    private List<Pokoj> _pokoje = [];
    private List<PozycjaGrafiku> _pozycje = [];
    /// <summary>
    /// Indexed in parallel with Pokoj.Wyposazenie flags in OpisPokoju.
    /// </summary>
    private string[] _nazwyWyposazenia = [];
    /// <summary>
    /// Holds only a date with no time part, because the Start setter stores value.Date.
    /// </summary>
    private DateTime _start = DateTime.Today;
    /// <summary>
    /// Defaults in pixels; the setters clamp day width to 10–240 and row height to 14–80.
    /// </summary>
    private int _szerokoscDnia = 34;
    private int _wysokoscWiersza = 22;

    /// <summary>Zaznaczenie na linijce dat (plan wolnych terminów).</summary>
    private (DateTime Od, int Doby)? _plan;
    /// <summary>
    /// Ids of the rooms that are free for the whole plan; rebuilt by PrzeliczPlan and emptied by
    /// UsunPlan.
    /// </summary>
    private HashSet<long> _wolneWPlanie = [];

    // ---- stan przeciągania ----
    private enum Tryb { Brak, Zaznaczanie, Plan, Przesuwanie, Rozciaganie }
    /// <summary>
    /// Chosen in OnMouseDown from what was pressed, and always set back to Brak in OnMouseUp.
    /// </summary>
    private Tryb _tryb;
    /// <summary>
    /// A press counts as a drag only after the pointer moves more than 3 px; until then a release
    /// is treated as a click.
    /// </summary>
    private Point _punktStartu;
    private bool _ruszono;
    /// <summary>
    /// Day indices are relative to Start and can be negative or past the view; row indices point
    /// into _pokoje and are -1 off the rows.
    /// </summary>
    private int _wierszStartu, _dzienStartu, _dzienBiezacy, _wierszBiezacy;
    /// <summary>
    /// The bar being moved or stretched; null in the other modes.
    /// </summary>
    private PozycjaGrafiku? _przeciagana;

    public GrafikControl()
    {
        // Buffered owner painting avoids flicker, and Selectable lets the control take focus for
        // key input.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = SystemColors.Window;
        Font = Ui.Czcionka;
        Controls.Add(_przewijanie);
        _przewijanie.ValueChanged += (_, _) => Invalidate();
    }

    // ======================= właściwości =======================

    /// <summary>Pierwszy widoczny dzień.</summary>
    public DateTime Start
    {
        get => _start;
        set
        {
            // The comparison uses the date only, so setting another time on the same day raises no
            // event.
            if (value.Date == _start) return;
            _start = value.Date;
            Invalidate();
            ZakresZmieniony?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Ostatni widoczny dzień.</summary>
    public DateTime Koniec => _start.AddDays(IloscDni - 1);

    public int SzerokoscDnia
    {
        get => _szerokoscDnia;
        set
        {
            // Clamping happens before the comparison, so repeated wheel steps at a limit raise
            // nothing.
            value = Math.Clamp(value, 10, 240);
            if (value == _szerokoscDnia) return;
            _szerokoscDnia = value;
            Invalidate();
            ZakresZmieniony?.Invoke(this, EventArgs.Empty);
        }
    }

    public int WysokoscWiersza
    {
        get => _wysokoscWiersza;
        set
        {
            value = Math.Clamp(value, 14, 80);
            if (value == _wysokoscWiersza) return;
            _wysokoscWiersza = value;
            // Row height changes how many rows fit, so the scroll range and top limit are
            // recalculated.
            UstawPrzewijanie();
            Invalidate();
            ZakresZmieniony?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Fraza wpisywana na grafiku – niepasujące pozycje są wyszarzane.</summary>
    public string Fraza { get; private set; } = "";

    /// <summary>Liczba pozycji pasujących do frazy.</summary>
    public int IloscPasujacych => _pozycje.Count(p => p.PasujeDo(Fraza));

    public bool PlanAktywny => _plan != null;

    /// <summary>Zakres zaznaczony na linijce dat albo null.</summary>
    public (DateTime Od, int Doby)? ZaznaczonyZakres => _plan;

    /// <summary>
    /// Rounds up so a partly visible last column still counts: an area 400 px wide with 34 px days
    /// gives 433/34 = 12 days. It is never below 1.
    /// </summary>
    private int IloscDni => Math.Max(1, (SzerokoscObszaru + _szerokoscDnia - 1) / _szerokoscDnia);
    /// <summary>
    /// The drawable width for days excludes the room column and the scroll bar.
    /// </summary>
    private int SzerokoscObszaru => Math.Max(0, ClientSize.Width - SzerokoscPokoi - _przewijanie.Width);
    /// <summary>
    /// Counts only whole rows below the ruler: a height of 300 with 22 px rows gives (300-40)/22 =
    /// 11.
    /// </summary>
    private int WidoczneWiersze => Math.Max(1, (ClientSize.Height - WysokoscLinijki) / _wysokoscWiersza);
    private int PierwszyWiersz => _przewijanie.Value;

    // ======================= dane =======================

    public void UstawNazwyWyposazenia(string[] nazwy) => _nazwyWyposazenia = nazwy;

    /// <summary>
    /// An active plan is recalculated against the new data before repainting, and the scroll value
    /// is clamped in case the room count shrank.
    /// </summary>
    public void UstawDane(List<Pokoj> pokoje, List<PozycjaGrafiku> pozycje)
    {
        _pokoje = pokoje;
        _pozycje = pozycje;
        if (_plan != null) PrzeliczPlan();
        UstawPrzewijanie();
        Invalidate();
    }

    /// <summary>
    /// Does nothing when no plan exists, so it raises no event in that case.
    /// </summary>
    public void UsunPlan()
    {
        if (_plan == null) return;
        _plan = null;
        _wolneWPlanie = [];
        Invalidate();
        // Zero days, zero rooms and empty text tell listeners that no plan is active; the date is
        // only a placeholder.
        PlanRezerwacji?.Invoke(this, new PlanEventArgs(DateTime.Today, 0, 0, ""));
    }

    private void UstawPlan(DateTime od, int doby)
    {
        _plan = (od, doby);
        // Free rooms are counted before the event, so the message carries the count; a plan from
        // 10.03 for 3 days reads 10.03–13.03.
        PrzeliczPlan();
        Invalidate();
        PlanRezerwacji?.Invoke(this, new PlanEventArgs(od, doby, _wolneWPlanie.Count,
            $"Plan {od:dd.MM}–{od.AddDays(doby):dd.MM} ({doby} d.): wolnych pokoi {_wolneWPlanie.Count}"));
    }

    /// <summary>Pokoje (niewyłączone) bez żadnej pozycji w zakresie planu.</summary>
    private void PrzeliczPlan()
    {
        // Callers call this only while a plan exists. A stay occupies [Data, DataDo), so it
        // overlaps the plan when it starts before the plan ends and ends after it starts. A stay
        // arriving on the plan's end day does not block the room.
        var (od, doby) = _plan!.Value;
        var koniec = od.AddDays(doby);
        var zajete = _pozycje.Where(p => p.Rezerwacja.Data < koniec && DataDo(p) > od)
            .Select(p => p.Rezerwacja.PokojId).ToHashSet();
        // Rooms marked Wylaczony are never offered as free.
        _wolneWPlanie = _pokoje.Where(p => !p.Wylaczony && !zajete.Contains(p.Id)).Select(p => p.Id).ToHashSet();
    }

    private void UstawFraze(string fraza)
    {
        // No repaint or event when the phrase is unchanged.
        if (fraza == Fraza) return;
        Fraza = fraza;
        Invalidate();
        FiltrZmieniony?.Invoke(this, EventArgs.Empty);
    }

    private void UstawPrzewijanie()
    {
        // With Maximum at count-1 and LargeChange at the visible rows, a WinForms scroll bar lets
        // the user reach count-visible. For example, 30 rooms with 11 visible gives a top value of
        // 19, so rows 19–29 are shown.
        var max = Math.Max(0, _pokoje.Count - 1);
        _przewijanie.Minimum = 0;
        _przewijanie.Maximum = max;
        _przewijanie.LargeChange = Math.Max(1, WidoczneWiersze);
        _przewijanie.SmallChange = 1;
        var najwyzej = Math.Max(0, _pokoje.Count - WidoczneWiersze);
        // Clamped by hand, because a value set from code can go past the limit the user can reach.
        if (_przewijanie.Value > najwyzej) _przewijanie.Value = najwyzej;
    }

    private void Przewin(int wierszy)
    {
        // Uses the same top limit as UstawPrzewijanie, so scrolling by keys or wheel never leaves
        // blank rows at the bottom.
        var najwyzej = Math.Max(0, _pokoje.Count - WidoczneWiersze);
        _przewijanie.Value = Math.Clamp(_przewijanie.Value + wierszy, 0, najwyzej);
    }

    // ======================= geometria =======================

    /// <summary>Dzień wyjazdu pozycji; pozycja godzinowa zajmuje jeden dzień.</summary>
    private static DateTime DataDo(PozycjaGrafiku p) =>
        p.Rezerwacja.JestGodzinowa ? p.Rezerwacja.Data.AddDays(1) : p.Rezerwacja.DataDo;

    /// <summary>
    /// Adds whole days since Start times the day width: with Start on the 1st, the 4th at 34 px
    /// lands at 120+3*34 = 222. Dates before Start fall left of the area and are clipped in
    /// OnPaint.
    /// </summary>
    private int XDnia(DateTime d) => SzerokoscPokoi + (int)(d.Date - _start).TotalDays * _szerokoscDnia;

    /// <summary>
    /// Rows above the scroll position get a y above the ruler, where painting clips them.
    /// </summary>
    private int YWiersza(int wiersz) => WysokoscLinijki + (wiersz - PierwszyWiersz) * _wysokoscWiersza;

    /// <summary>Prostokąt paska: nocleg od połowy dnia przyjazdu do połowy dnia wyjazdu, godzinowa – w obrębie dnia.</summary>
    private Rectangle Prostokat(int wiersz, DateTime od, DateTime doDnia, bool godzinowa)
    {
        // Overnight example at 34 px, from day 0 to day 2: x0 = 120+17 = 137 and x1 = 120+68+17-1
        // = 204, giving a width of 67. An hourly bar fills its one column minus 3 px on each side.
        int x0, x1;
        if (godzinowa)
        {
            x0 = XDnia(od) + 3;
            x1 = XDnia(od) + _szerokoscDnia - 3;
        }
        else
        {
            x0 = XDnia(od) + _szerokoscDnia / 2;
            x1 = XDnia(doDnia) + _szerokoscDnia / 2 - 1;
        }
        // Width is at least 4 px, so a bar stays visible and clickable; the 2 px vertical inset
        // separates bars in neighbouring rows.
        return new Rectangle(x0, YWiersza(wiersz) + 2, Math.Max(4, x1 - x0), _wysokoscWiersza - 4);
    }

    private Rectangle ProstokatPozycji(PozycjaGrafiku p, int wiersz) =>
        Prostokat(wiersz, p.Rezerwacja.Data, p.Rezerwacja.DataDo, p.Rezerwacja.JestGodzinowa);

    /// <summary>
    /// Linear search; it returns -1 for a room missing from the list, and painting then skips that
    /// item.
    /// </summary>
    private int WierszPokoju(long pokojId) => _pokoje.FindIndex(p => p.Id == pokojId);

    /// <summary>Wiersz pod punktem lub -1.</summary>
    private int WierszW(int y)
    {
        // The ruler and the space below the last room both give -1.
        if (y < WysokoscLinijki) return -1;
        var w = PierwszyWiersz + (y - WysokoscLinijki) / _wysokoscWiersza;
        return w < _pokoje.Count ? w : -1;
    }

    /// <summary>Indeks dnia (od Start) pod punktem; może wyjść poza widok przy przeciąganiu.</summary>
    private int DzienW(int x) => (int)Math.Floor((x - SzerokoscPokoi) / (double)_szerokoscDnia);

    /// <summary>
    /// Returns null on the ruler, in the room column and below the last room.
    /// </summary>
    private PozycjaGrafiku? PozycjaW(Point pt)
    {
        var wiersz = WierszW(pt.Y);
        if (wiersz < 0 || pt.X < SzerokoscPokoi) return null;
        // Only items of this row's room are tested, so bars of other rooms never catch the click.
        var pokojId = _pokoje[wiersz].Id;
        // Ostatnio narysowana (na wierzchu) wygrywa.
        return _pozycje.LastOrDefault(p => p.Rezerwacja.PokojId == pokojId && ProstokatPozycji(p, wiersz).Contains(pt));
    }

    // ======================= rysowanie =======================

    private static Color KolorPozycji(Rezerwacja r)
    {
        // Checked-in stays come first: a released room is grey, a settled one green, otherwise
        // blue. For the other items the order is settled, nonzero Rekasy, guaranteed, confirmed.
        // So an item that is both guaranteed and has nonzero Rekasy gets KolorPrzedplaty.
        if (r.JestMeldunkiem)
            return r.PokojZwolniony ? KolorZwolnionego : r.Rozliczona ? KolorRozliczonej : KolorMeldunku;
        if (r.Rozliczona) return KolorRozliczonej;
        if (r.Rekasy != 0) return KolorPrzedplaty;
        if (r.Gwarantowana) return KolorGwarantowanej;
        return r.Potwierdzona ? KolorPotwierdzonej : KolorRezerwacji;
    }

    /// <summary>
    /// The grid, bars and drag preview are painted first, then the ruler and the room column are
    /// filled over them, so content scrolled under those strips is covered.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Painting width excludes the scroll bar docked on the right.
        var szer = ClientSize.Width - _przewijanie.Width;
        var dni = IloscDni;
        var dzis = DateTime.Today;
        using var linia = new Pen(Color.FromArgb(225, 225, 225));
        using var liniaMocna = new Pen(Color.FromArgb(170, 170, 170));
        using var pedzelWeekend = new SolidBrush(KolorWeekendu);
        using var pedzelDzis = new SolidBrush(KolorDzisiaj);
        using var pedzelPlan = new SolidBrush(KolorPlanu);
        using var pedzelNaglowek = new SolidBrush(Ui.TloPaska);
        // A smaller font for bars and the ruler, never below 6 pt.
        using var maly = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1.5f));
        var srodek = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None, FormatFlags = StringFormatFlags.NoWrap };
        var lewo = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

        // tło kolumn dni: weekend i dzień dzisiejszy
        g.SetClip(new Rectangle(SzerokoscPokoi, 0, Math.Max(0, szer - SzerokoscPokoi), ClientSize.Height));
        for (var i = 0; i < dni; i++)
        {
            var d = _start.AddDays(i);
            var x = XDnia(d);
            // Today's column is filled from the top, while weekend columns start below the ruler.
            if (d == dzis) g.FillRectangle(pedzelDzis, x, 0, _szerokoscDnia, ClientSize.Height);
            else if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) g.FillRectangle(pedzelWeekend, x, WysokoscLinijki, _szerokoscDnia, ClientSize.Height);
        }

        // wiersze pokoi
        var ostatni = Math.Min(_pokoje.Count, PierwszyWiersz + WidoczneWiersze + 1);
        // ostatni adds one more row, so a partly visible bottom row is still drawn.
        for (var w = PierwszyWiersz; w < ostatni; w++)
        {
            var y = YWiersza(w);
            var pokoj = _pokoje[w];
            if (pokoj.Wylaczony)
                using (var b = new HatchBrush(HatchStyle.BackwardDiagonal, Color.Gainsboro, Color.Transparent))
                    g.FillRectangle(b, SzerokoscPokoi, y, szer - SzerokoscPokoi, _wysokoscWiersza);
            // A free room gets a green strip shaped like an overnight bar across the plan days.
            if (_plan is { } plan && _wolneWPlanie.Contains(pokoj.Id))
                g.FillRectangle(pedzelPlan, Prostokat(w, plan.Od, plan.Od.AddDays(plan.Doby), false));
            g.DrawLine(linia, SzerokoscPokoi, y + _wysokoscWiersza - 1, szer, y + _wysokoscWiersza - 1);
        }
        // Runs to i == dni to draw the closing line of the last column; lines before Mondays are
        // darker to mark weeks.
        for (var i = 0; i <= dni; i++)
        {
            var x = XDnia(_start.AddDays(i));
            g.DrawLine(_start.AddDays(i).DayOfWeek == DayOfWeek.Monday ? liniaMocna : linia, x, WysokoscLinijki, x, ClientSize.Height);
        }

        // paski pozycji
        foreach (var p in _pozycje)
        {
            // Items in rows that are not visible, including rooms missing from the list (-1), are
            // skipped.
            var w = WierszPokoju(p.Rezerwacja.PokojId);
            if (w < PierwszyWiersz || w >= ostatni) continue;
            var r = ProstokatPozycji(p, w);
            // Bars entirely outside the day area are not drawn.
            if (r.Right < SzerokoscPokoi || r.Left > szer) continue;
            var pasuje = p.PasujeDo(Fraza);
            var kolor = KolorPozycji(p.Rezerwacja);
            if (!pasuje) kolor = Color.FromArgb(235, 235, 235);
            using (var b = new SolidBrush(kolor)) g.FillRectangle(b, r);
            // While a phrase is typed, matching bars get a black outline so they stand out from
            // the greyed ones.
            g.DrawRectangle(pasuje && Fraza.Length > 0 ? Pens.Black : Pens.DimGray, r);
            // Shows the guest name, or the payer when the guest is empty.
            var opis = p.Gosc.Length > 0 ? p.Gosc : p.Platnik;
            // Text is drawn only when the bar is wider than 16 px.
            if (r.Width > 16)
                using (var b = new SolidBrush(pasuje ? Color.Black : Color.DarkGray))
                    g.DrawString(opis, maly, b, new RectangleF(r.X + 2, r.Y, r.Width - 3, r.Height), lewo);
        }

        // pasek przeciągany lub zaznaczenie w wierszu
        if (_ruszono && _tryb == Tryb.Zaznaczanie)
        {
            // The selection preview stays in the starting row even if the pointer moves to other
            // rows.
            var (od, doby) = ZakresPrzeciagania();
            var r = Prostokat(_wierszStartu, _start.AddDays(od), _start.AddDays(od + doby), false);
            using var b = new SolidBrush(Color.FromArgb(120, Ui.Akcent));
            g.FillRectangle(b, r);
            g.DrawRectangle(Pens.Navy, r);
        }
        else if (_ruszono && _przeciagana != null && _tryb is Tryb.Przesuwanie or Tryb.Rozciaganie && _wierszBiezacy >= 0)
        {
            // Uses the same NowyTermin as the drop handler, so the dashed outline shows exactly
            // what the ZmianaTerminu event will report.
            var (pokoj, data, doby) = NowyTermin(_tryb);
            var r = Prostokat(WierszPokoju(pokoj.Id), data, data.AddDays(doby), _przeciagana.Rezerwacja.JestGodzinowa);
            using var pioro = new Pen(Color.Black, 2) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(pioro, r);
        }
        g.ResetClip();

        // linijka dat
        g.FillRectangle(pedzelNaglowek, 0, 0, szer, WysokoscLinijki);
        // The ruler is clipped to the day area, so the first label can't spill into the corner
        // above the rooms.
        g.SetClip(new Rectangle(SzerokoscPokoi, 0, Math.Max(0, szer - SzerokoscPokoi), WysokoscLinijki));
        for (var i = 0; i < dni; i++)
        {
            var d = _start.AddDays(i);
            var x = XDnia(d);
            if (d == dzis) g.FillRectangle(pedzelDzis, x, 0, _szerokoscDnia, WysokoscLinijki);
            // Plan days are marked by an 8 px band along the bottom of the ruler.
            if (_plan is { } plan && d >= plan.Od && d < plan.Od.AddDays(plan.Doby))
                g.FillRectangle(pedzelPlan, x, WysokoscLinijki - 8, _szerokoscDnia, 8);
            // A month label appears over the first visible column and over each 1st of the month.
            if (i == 0 || d.Day == 1)
                g.DrawString(d.ToString("MMM yyyy"), maly, Brushes.DimGray, x + 2, 1);
            var weekend = d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            // At 26 px or more a column shows the weekday name above the day number; narrower
            // columns show only the number.
            g.DrawString(_szerokoscDnia >= 26 ? $"{d:ddd}\n{d.Day}" : d.Day.ToString(), maly, weekend ? Brushes.Firebrick : Brushes.Black,
                new RectangleF(x, 12, _szerokoscDnia, WysokoscLinijki - 12), srodek);
            // In the ruler the darker line marks month starts, while in the grid it marks Mondays.
            g.DrawLine(d.Day == 1 ? liniaMocna : linia, x, 0, x, WysokoscLinijki);
        }
        if (_ruszono && _tryb == Tryb.Plan)
        {
            var (od, doby) = ZakresPrzeciagania();
            using var b = new SolidBrush(Color.FromArgb(140, Color.ForestGreen));
            // Starts mid-column, like an overnight bar, and runs for doby columns.
            g.FillRectangle(b, XDnia(_start.AddDays(od)) + _szerokoscDnia / 2, WysokoscLinijki - 8, doby * _szerokoscDnia, 8);
        }
        g.ResetClip();
        g.DrawLine(liniaMocna, 0, WysokoscLinijki - 1, szer, WysokoscLinijki - 1);

        // kolumna pokoi
        g.FillRectangle(pedzelNaglowek, 0, WysokoscLinijki, SzerokoscPokoi, ClientSize.Height - WysokoscLinijki);
        // The room column is clipped to its own strip, so long names and the marker stay inside
        // it.
        g.SetClip(new Rectangle(0, WysokoscLinijki, SzerokoscPokoi, ClientSize.Height - WysokoscLinijki));
        for (var w = PierwszyWiersz; w < ostatni; w++)
        {
            var y = YWiersza(w);
            var pokoj = _pokoje[w];
            // The room type is appended only when it is not blank after trimming.
            var tekst = pokoj.Numer + (pokoj.Typ.Trim().Length > 0 ? "  " + pokoj.Typ.Trim() : "");
            using (var b = new SolidBrush(pokoj.Wylaczony ? SystemColors.GrayText : Color.Black))
                g.DrawString(tekst, Font, b, new RectangleF(14, y, SzerokoscPokoi - 16, _wysokoscWiersza), lewo);
            // znacznik sprzątania: czerwony – do sprzątania
            if (!pokoj.Posprzatany && !pokoj.Wylaczony)
                g.FillEllipse(Brushes.IndianRed, 4, y + _wysokoscWiersza / 2 - 3, 6, 6);
            // Row lines are drawn again here, because the column fill covered the grid lines drawn
            // earlier.
            g.DrawLine(linia, 0, y + _wysokoscWiersza - 1, SzerokoscPokoi, y + _wysokoscWiersza - 1);
        }
        g.ResetClip();
        g.DrawLine(liniaMocna, SzerokoscPokoi - 1, 0, SzerokoscPokoi - 1, ClientSize.Height);
        // The whole area left of the scroll bar gets the focus rectangle.
        if (Focused)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, szer, ClientSize.Height));
    }

    // ======================= mysz =======================

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus here lets typed characters and arrow keys reach the control after a click.
        Focus();
        if (e.Button != MouseButtons.Left) return;
        _punktStartu = e.Location;
        _ruszono = false;
        // DzienW uses Math.Floor, so x positions left of the day area give negative day indices
        // instead of 0.
        _dzienStartu = _dzienBiezacy = DzienW(e.X);
        _wierszStartu = _wierszBiezacy = WierszW(e.Y);
        _przeciagana = null;
        _tryb = Tryb.Brak;
        // A press on the ruler always starts plan mode; an empty row area starts a selection; a
        // bar starts a move or a stretch.
        if (e.Y < WysokoscLinijki && e.X >= SzerokoscPokoi) { _tryb = Tryb.Plan; return; }
        if (_wierszStartu < 0 || e.X < SzerokoscPokoi) return;
        var p = PozycjaW(e.Location);
        if (p != null)
        {
            _przeciagana = p;
            var r = ProstokatPozycji(p, _wierszStartu);
            // A press within 6 px of the right edge stretches the stay: with r.Right at 204, x of
            // 198 or more stretches. Hourly items can only be moved.
            _tryb = !p.Rezerwacja.JestGodzinowa && e.X >= r.Right - Uchwyt ? Tryb.Rozciaganie : Tryb.Przesuwanie;
        }
        else _tryb = Tryb.Zaznaczanie;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_tryb != Tryb.Brak && e.Button == MouseButtons.Left)
        {
            // The 3 px threshold keeps a slightly shaky click from counting as a drag.
            if (!_ruszono && (Math.Abs(e.X - _punktStartu.X) > 3 || Math.Abs(e.Y - _punktStartu.Y) > 3)) _ruszono = true;
            if (!_ruszono) return;
            _dzienBiezacy = DzienW(e.X);
            // Above the ruler y is raised to the first visible row; below the last room w is -1,
            // so the last valid row is kept.
            var w = WierszW(Math.Max(e.Y, WysokoscLinijki));
            if (w >= 0) _wierszBiezacy = w;
            Invalidate();
            return;
        }
        // kursor i podpowiedź
        var p = PozycjaW(e.Location);
        // With no button held, the pointer shows a resize cursor over the stretch zone of
        // overnight bars.
        Cursor = p != null && !p.Rezerwacja.JestGodzinowa && e.X >= ProstokatPozycji(p, WierszW(e.Y)).Right - Uchwyt
            ? Cursors.SizeWE : Cursors.Default;
        // The tooltip target is the bar under the pointer, else the room when over the left
        // column, else nothing.
        object? cel = (object?)p ?? (e.X < SzerokoscPokoi && WierszW(e.Y) is >= 0 and var w2 ? _pokoje[w2] : null);
        if (!ReferenceEquals(cel, _podpowiedzDla))
        {
            _podpowiedzDla = cel;
            _podpowiedz.SetToolTip(this, cel switch
            {
                PozycjaGrafiku pg => OpisPozycji(pg),
                Pokoj pk => OpisPokoju(pk),
                _ => "",
            });
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Right-click menus open on release, without touching the drag state.
        if (e.Button == MouseButtons.Right) { MenuPodreczne(e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        // State is copied and cleared before the events below, so the control is already idle when
        // event handlers run.
        var tryb = _tryb;
        var ruszono = _ruszono;
        _tryb = Tryb.Brak;
        _ruszono = false;
        Invalidate();
        switch (tryb)
        {
            case Tryb.Plan:
                // A click on the ruler without dragging sets no plan.
                if (ruszono)
                {
                    var (od, doby) = ZakresPrzeciagania();
                    UstawPlan(_start.AddDays(od), doby);
                }
                break;
            case Tryb.Zaznaczanie:
                // Selection mode is entered only with a valid start row, so indexing _pokoje with
                // _wierszStartu is in range.
                if (ruszono)
                {
                    var (od, doby) = ZakresPrzeciagania();
                    NowaRezerwacja?.Invoke(this, new ZaznaczenieEventArgs(_pokoje[_wierszStartu], _start.AddDays(od), doby));
                }
                // kliknięcie zielonego terminu planu
                else if (_plan is { } plan && _wolneWPlanie.Contains(_pokoje[_wierszStartu].Id)
                         && Prostokat(_wierszStartu, plan.Od, plan.Od.AddDays(plan.Doby), false).Contains(e.Location))
                    NowaRezerwacja?.Invoke(this, new ZaznaczenieEventArgs(_pokoje[_wierszStartu], plan.Od, plan.Doby));
                // A click without dragging inside a free room's green plan strip asks for a
                // booking with the plan's dates.
                break;
            case Tryb.Przesuwanie or Tryb.Rozciaganie when ruszono && _przeciagana != null:
                var (pokoj, data, noweDni) = NowyTermin(tryb);
                var r = _przeciagana.Rezerwacja;
                // Dropping on the same room, arrival and length raises nothing.
                if (pokoj.Id != r.PokojId || data != r.Data || noweDni != r.IloscDni)
                    ZmianaTerminu?.Invoke(this, new ZmianaTerminuEventArgs(_przeciagana, pokoj, data, noweDni));
                break;
        }
        // Cleared in every case, so a later hover never sees a stale bar.
        _przeciagana = null;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // A left double-click on a bar asks the form to open that item.
        if (e.Button == MouseButtons.Left && PozycjaW(e.Location) is { } p)
            OtworzPozycje?.Invoke(this, new PozycjaEventArgs(p));
    }

    private void MenuPodreczne(Point pt)
    {
        if (pt.Y < WysokoscLinijki)
        {
            // On the ruler only the day area opens a day menu; the corner above the rooms does
            // nothing.
            if (pt.X >= SzerokoscPokoi) MenuDnia?.Invoke(this, new DzienEventArgs(_start.AddDays(DzienW(pt.X))));
            return;
        }
        var wiersz = WierszW(pt.Y);
        if (wiersz < 0) return;
        // The room column gives a room menu with no date, while an empty cell passes the clicked
        // day.
        if (pt.X < SzerokoscPokoi) { MenuPokoju?.Invoke(this, new PokojEventArgs(_pokoje[wiersz], null)); return; }
        if (PozycjaW(pt) is { } p) MenuPozycji?.Invoke(this, new PozycjaEventArgs(p));
        else MenuPokoju?.Invoke(this, new PokojEventArgs(_pokoje[wiersz], _start.AddDays(DzienW(pt.X))));
    }

    /// <summary>Zakres przeciągania (indeks dnia od Start, doby): od dnia przyjazdu do dnia wyjazdu, co najmniej 1 doba.</summary>
    private (int Od, int Doby) ZakresPrzeciagania() =>
        (Math.Min(_dzienStartu, _dzienBiezacy), Math.Max(1, Math.Abs(_dzienBiezacy - _dzienStartu)));

    /// <summary>Termin przeciąganej pozycji po upuszczeniu: pokój z wiersza pod kursorem i przesunięcie o pełne dni.</summary>
    private (Pokoj Pokoj, DateTime Data, int Doby) NowyTermin(Tryb tryb)
    {
        // Stretching keeps the room and arrival and adds the day offset to the length, never below
        // 1: a 3-night stay dragged 2 columns left becomes 1, and 4 columns left also 1. Moving
        // keeps the length and shifts arrival into the row under the pointer.
        var r = _przeciagana!.Rezerwacja;
        var przesuniecie = _dzienBiezacy - _dzienStartu;
        if (tryb == Tryb.Rozciaganie)
            return (_pokoje[_wierszStartu], r.Data, Math.Max(1, r.IloscDni + przesuniecie));
        var wiersz = _wierszBiezacy >= 0 ? _wierszBiezacy : _wierszStartu;
        return (_pokoje[wiersz], r.Data.AddDays(przesuniecie), r.IloscDni);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Only the sign of Delta is used, so each wheel event is one step whatever its size.
        var krok = e.Delta > 0 ? 1 : -1;
        var klawisze = ModifierKeys;
        // Ctrl+Shift changes row height by 2 px, Ctrl changes day width by 4 px, Shift shifts
        // Start one day (wheel up goes earlier), and no modifier scrolls 3 rows.
        if (klawisze == (Keys.Control | Keys.Shift)) WysokoscWiersza += 2 * krok;
        else if (klawisze == Keys.Control) SzerokoscDnia += 4 * krok;
        else if (klawisze == Keys.Shift) Start = Start.AddDays(-krok);
        else Przewin(-3 * krok);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _podpowiedzDla = null;
        // Clearing the target means the tooltip text is rebuilt when the pointer comes back.
        _podpowiedz.SetToolTip(this, "");
    }

    // ======================= klawiatura =======================

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown
            or Keys.Home or Keys.Escape || base.IsInputKey(keyData);

    /// <summary>
    /// Keys with any modifier are ignored; arrows, paging, Home and Escape arrive here because
    /// IsInputKey claims them.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Modifiers != Keys.None) return;
        switch (e.KeyCode)
        {
            case Keys.Left: Start = Start.AddDays(-1); break;
            case Keys.Right: Start = Start.AddDays(1); break;
            case Keys.PageUp: Start = Start.AddDays(-7); break;
            case Keys.PageDown: Start = Start.AddDays(7); break;
            // Home shows today with two days before it.
            case Keys.Home: Start = DateTime.Today.AddDays(-2); break;
            case Keys.Up: Przewin(-1); break;
            case Keys.Down: Przewin(1); break;
            // Backspace removes the last character of the phrase.
            case Keys.Back: if (Fraza.Length > 0) UstawFraze(Fraza[..^1]); break;
            case Keys.Escape:
                // Esc czyści najpierw frazę, potem plan.
                if (Fraza.Length > 0) UstawFraze("");
                else UsunPlan();
                break;
            // Other keys return without Handled, so they pass on unchanged.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters are handled in OnKeyDown; a space is ignored while the phrase is
        // empty, so a phrase cannot start with a space.
        if (char.IsControl(e.KeyChar) || (e.KeyChar == ' ' && Fraza.Length == 0)) return;
        UstawFraze(Fraza + e.KeyChar);
        e.Handled = true;
    }

    /// <summary>
    /// Repaints to draw or remove the focus rectangle.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The number of visible rows depends on the height, so the scroll range is recalculated.
        UstawPrzewijanie();
        // zmiana szerokości zmienia ostatni widoczny dzień
        ZakresZmieniony?.Invoke(this, EventArgs.Empty);
    }

    // ======================= opisy =======================

    private static string OpisPozycji(PozycjaGrafiku p)
    {
        var r = p.Rezerwacja;
        // Hourly items show their date and hour; overnight items show arrival, departure and night
        // count.
        var opis = $"{RodzajRezerwacji.Opis(r.Rodzaj)} – pokój {p.NrPokoju}\n{p.Gosc}"
            + (p.Miasto.Length > 0 ? ", " + p.Miasto : "")
            + (r.JestGodzinowa ? $"\n{r.Data:yyyy-MM-dd} godz. {r.Godzina}" : $"\n{r.Data:yyyy-MM-dd} – {r.DataDo:yyyy-MM-dd} ({r.IloscDni} d.)");
        // The payer is listed only when it differs from the guest.
        if (p.Platnik.Length > 0 && p.Platnik != p.Gosc) opis += "\nPłatnik: " + p.Platnik;
        if (p.OpisGrupy.Length > 0) opis += "\nGrupa: " + p.OpisGrupy;
        if (p.Opis.Length > 0) opis += "\n" + p.Opis;
        if (r.Info.Length > 0) opis += "\n" + r.Info;
        return opis;
    }

    private string OpisPokoju(Pokoj p)
    {
        // Walks only up to the shorter of the names array and the flags array, listing names whose
        // flag is set and whose trimmed text is not blank.
        var wyposazenie = Enumerable.Range(0, Math.Min(_nazwyWyposazenia.Length, p.Wyposazenie.Length))
            .Where(i => p.Wyposazenie[i] && _nazwyWyposazenia[i].Trim().Length > 0).Select(i => _nazwyWyposazenia[i].Trim());
        return $"Pokój {p.Numer} ({p.LiczbaMiejsc} os.)" + (p.Grupa.Length > 0 ? ", grupa " + p.Grupa : "")
            + (p.Opis.Trim().Length > 0 ? "\n" + p.Opis.Trim() : "")
            + (wyposazenie.Any() ? "\n" + string.Join(", ", wyposazenie) : "");
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not a child control, so it is disposed here; the scroll bar is disposed
        // by the base class as one of the child controls.
        if (disposing) _podpowiedz.Dispose();
        base.Dispose(disposing);
    }
}
