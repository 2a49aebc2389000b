/*
 * A WinForms control that draws a template as a grid of fixed-width character cells, one row per
 * template line, and lets the user edit it with mouse, keyboard, drag and drop and the clipboard.
 * Odswiez rebuilds two lookup tables from the model, one for element rectangles and one for
 * element line indexes, and painting, hit testing, moving and copying all read those tables. Each
 * editing operation calls ZglosPrzedZmiana before it touches the model and PoZmianie afterwards,
 * which rebuilds the tables and raises Zmieniono. Mouse gestures form a small state machine in
 * _tryb: OnMouseDown starts it, OnMouseMove updates a preview and OnMouseUp commits the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor
{
    /// <summary>
    /// Płótno edytora. Model jest listingiem: jeden element = jeden obszar kolumn.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class WzorCanvas : Control
    {
        //  ---  stan
        private Wzor _wzor = new Wzor();
        /// <summary>
        /// The cell size (_kw, _kh) is measured from this font in the constructor, so every pixel
        /// coordinate in the control depends on it.
        /// </summary>
        private readonly System.Drawing.Font _font = new Font("Courier New", 9.75f);
        private readonly System.Drawing.Font _fontBold = new Font("Courier New", 9.75f, FontStyle.Bold);
        private readonly System.Drawing.Font _fontMaly = new Font("Arial", 6.75f, FontStyle.Bold);
        private readonly System.Drawing.Font _fontMargines = new Font("Arial", 7.5f);
        private readonly System.Windows.Forms.ToolTip _tip = new ToolTip();
        /// <summary>
        /// The value 8 is only a default; the constructor replaces it with the measured glyph
        /// width.
        /// </summary>
        private int _kw = 8;        //  kwant poziomy w px
        private int _kh = 15;       //  wysokość wiersza tekstu w px
        /// <summary>
        /// Also used in the constructor as the number of 'M' characters measured, so changing the
        /// margin also changes how the cell width is sampled.
        /// </summary>
        private const int SzerokoscMarginesu = 100;

        /// <summary>Dół linijki kolumn; pod nią siatka</summary>
        private const int WysokoscLinijki = 18;

        /// <summary>Wysokość plakietki linii (Pętla … w marginesie) nad wierszem</summary>
        private const int WysokoscPlakietek = 12;

        /// <summary>
        /// Wiersz edytora = plakietki (PĘTLA, SEKCJA…) nad wierszem tekstu.
        /// </summary>
        private int WysokoscWiersza => _kh + WysokoscPlakietek + 1;

        /// <summary>Góra wiersza danej linii</summary>
        private int Y(int linia) => WysokoscLinijki + linia * WysokoscWiersza;

        /// <summary>Wiersz tekstu danej linii (poniżej jej plakietek)</summary>
        private int YTekstu(int linia) => Y(linia) + WysokoscPlakietek;

        /// <summary>
        /// Filled only by Odswiez and keyed by element reference. Painting and NaUchwycie index it
        /// directly, so an element added to the model must go through Odswiez before it is drawn or
        /// hit, or the lookup throws. Elements that are not visible get a badge rectangle in the
        /// strip above the text row.
        /// </summary>
        private readonly Dictionary<ElementWzoru, Rectangle> _prostokaty = new Dictionary<ElementWzoru, Rectangle>();
        /// <summary>
        /// Line index of every element, visible or not, as of the last Odswiez. Przesun relies on
        /// it still holding the old line until PoZmianie refreshes it.
        /// </summary>
        private readonly Dictionary<ElementWzoru, int> _linieElementow = new Dictionary<ElementWzoru, int>();

        /// <summary>
        /// Left edge of a column in pixels. For example, with _kw = 8, column 10 starts at 100 + 80
        /// = 180.
        /// </summary>
        private int X(int kolumna) => SzerokoscMarginesu + kolumna * _kw;

        /// <summary>Kolumna najbliżej pozycji poziomej (zaokrąglenie do kwantu)</summary>
        private int Kolumna(int x) => Math.Max(0, (x - SzerokoscMarginesu + _kw / 2) / _kw);

        /// <summary>Kolumna komórki pod pozycją poziomą</summary>
        private int KolumnaPod(int x) => Math.Max(0, (x - SzerokoscMarginesu) / _kw);

        /// <summary>
        /// Maps a pixel y to a line index, clamped to the existing lines. For example, with _kh =
        /// 16 a row is 29 px high, so y = 100 gives (100 - 18) / 29 = 2. With no lines, Min gives
        /// -1 and Max lifts it to 0, so callers check Linie.Count first.
        /// </summary>
        private int Linia(int y)
        {
            return Math.Max(0, Math.Min(_wzor.Linie.Count - 1, (y - WysokoscLinijki) / Math.Max(1, WysokoscWiersza)));
        }

        /// <summary>
        /// Caret position. The caret is drawn at the left edge of column KursorKolumna and may sit
        /// past the last element.
        /// </summary>
        public int KursorLinia { get; private set; }
        public int KursorKolumna { get; private set; }
        /// <summary>
        /// -1 means no line is selected through the margin. BiezacaLinia prefers this value over
        /// the caret line.
        /// </summary>
        public int ZaznaczonaLinia { get; private set; }

        /// <summary>Szerokość strony wyróżniona pionową linią</summary>
        public int SzerokoscStrony { get; set; }

        /// <summary>
        /// A read-only view of the live list, so later selection changes show through it.
        /// </summary>
        public IList<ElementWzoru> Zaznaczone => _zaznaczone.AsReadOnly();
        private readonly List<ElementWzoru> _zaznaczone = new List<ElementWzoru>();

        /// <summary>Zdarzenie wywoływane przed zmianą wzoru</summary>
        public event EventHandler PrzedZmiana;
        /// <summary>
        /// Raised by PoZmianie after every completed edit, after the tables have been rebuilt.
        /// </summary>
        public event EventHandler Zmieniono;
        /// <summary>
        /// Raised on caret moves and after edits as well as on real selection changes.
        /// </summary>
        public event EventHandler ZmianaZaznaczenia;
        /// <summary>
        /// Raised by a double click on a hit element. Editing the element is left to the handler,
        /// which can call ZamienElement.
        /// </summary>
        public event EventHandler<ElementWzoru> EdytujElement;

        /// <summary>
        /// Sets default state, then measures the real glyph size of the monospace font so that
        /// cells match the drawn characters.
        /// </summary>
        public WzorCanvas()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker. Selectable lets the
            // control take focus, which keyboard editing and the caret need.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.White;
            AllowDrop = true;
            SzerokoscStrony = 130;
            ZaznaczonaLinia = -1;
            //  kwant z FAKTYCZNEJ szerokości znaku (Courier — co do piksela), inaczej litery
            //  nakładają się
            var pom = TextRenderer.MeasureText(new string('M', SzerokoscMarginesu),
                _font, new Size(10000, SzerokoscMarginesu), TextFormatFlags.NoPadding);
            // Averages the width of 100 measured glyphs. For example, 803 px becomes round(8.03) =
            // 8, and the result never falls below 5.
            _kw = Math.Max(5, (int)Math.Round(pom.Width / (double)SzerokoscMarginesu));
            // One pixel is added to the measured text height to give each text row its height.
            _kh = pom.Height + 1;
        }

        public Wzor Wzor
        {
            get => _wzor;
            set
            {
                // A null value is replaced by an empty template, so _wzor is never null.
                _wzor = value ?? new Wzor();
                _zaznaczone.Clear();
                ZaznaczonaLinia = -1;
                // Keeps the caret line inside the new model. The column is not clamped because a
                // caret past the text is allowed.
                KursorLinia = Math.Min(KursorLinia, Math.Max(0, _wzor.Linie.Count - 1));
                Odswiez();
                OnZmianaZaznaczenia();
            }
        }

        /// <summary>
        /// Disposes the fonts and the tooltip created by this control before the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _font.Dispose(); _fontBold.Dispose(); _fontMaly.Dispose();
                _fontMargines.Dispose(); _tip.Dispose();
            }
            base.Dispose(disposing);
        }

        //  ---  odświeżenie prostokątów i rozmiaru

        public void Odswiez()
        {
            // Analizuj runs on the model before any rectangle is computed, so the layout below
            // reads its results.
            _wzor.Analizuj();
            _prostokaty.Clear();
            _linieElementow.Clear();
            // Starting from the page width plus 10 keeps the page boundary and some room after it
            // visible even when every line is short.
            int maxKonc = SzerokoscStrony + 10;
            for (int i = 0; i < _wzor.Linie.Count; i++)
            {
                var linia = _wzor.Linie[i];
                // Per line, the pixel offset already used by badges that start at the same column,
                // so badges side by side do not overlap. For example, two badges at column 5 that
                // are 30 and 20 px wide are placed at X(5) and X(5) + 31.
                var przeniesione = new Dictionary<int, int>();
                // Sorting by column, then by Kolejnosc, fixes the left-to-right stacking order of
                // badges that share a column.
                foreach (var e in linia.Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc))
                {
                    _linieElementow[e] = i;
                    if (e.Widoczny)
                    {
                        // A visible element gets at least one cell, even when its width is zero.
                        _prostokaty[e] = new Rectangle(X(e.Kolumna), YTekstu(i),
                            Math.Max(1, e.Szerokosc) * _kw, _kh);
                        maxKonc = Math.Max(maxKonc, e.Koniec + 5);
                    }
                    else
                    {
                        int dod = przeniesione.ContainsKey(e.Kolumna) ? przeniesione[e.Kolumna] : 0;
                        // The badge width is the measured label width plus 4 px of padding,
                        // matching the 2 px text inset used in RysujPlakietke.
                        int sz = TextRenderer.MeasureText(e.Skrot, _fontMaly, new Size(500, 50),
                            TextFormatFlags.NoPadding).Width + 4;
                        _prostokaty[e] = new Rectangle(X(e.Kolumna) + dod, Y(i) + 1, sz, WysokoscPlakietek - 1);
                        przeniesione[e.Kolumna] = dod + sz + 1;
                    }
                }
            }
            // The control sizes itself to its content, with room for three empty rows at the
            // bottom and 20 px on the right.
            Size = new Size(X(maxKonc) + 20, Y(_wzor.Linie.Count + 3));
            Invalidate();
        }

        //  ---  trafienia

        private ElementWzoru Trafiony(Point p)
        {
            // Zero-width (badge) elements are checked first, then visible ones in reverse
            // enumeration order. Elements that are neither are never hit.
            foreach (var d in _prostokaty)
                if (d.Key.Zerowy && d.Value.Contains(p))
                    return d.Key;
            foreach (var d in _prostokaty.Reverse())
                if (d.Key.Widoczny && d.Value.Contains(p))
                    return d.Key;
            return null;
        }

        /// <summary>
        /// The resize handle exists only on selected elements whose width can change. The grab zone
        /// runs from 4 px inside the right edge to 3 px outside it.
        /// </summary>
        private bool NaUchwycie(ElementWzoru e, Point p)
        {
            if (e == null || !e.ZmiennaSzerokosc || !_zaznaczone.Contains(e))
                return false;
            var r = _prostokaty[e];
            return p.X >= r.Right - 4 && p.X <= r.Right + 3 && p.Y >= r.Top && p.Y <= r.Bottom;
        }

        //  ---  rysowanie

        //  kolory tła sekcji wzoru
        private static readonly Dictionary<SekcjaWzoru, Color> KoloryTla = new Dictionary<SekcjaWzoru, Color>
        {
            [SekcjaWzoru.Naglowek] = Color.White,
            [SekcjaWzoru.PetlaStart] = Color.FromArgb(240, 240, 240),
            [SekcjaWzoru.NaglowekGrupy] = Color.FromArgb(255, 249, 210),
            [SekcjaWzoru.Wiersz] = Color.FromArgb(222, 244, 222),
            [SekcjaWzoru.StopkaGrupy] = Color.FromArgb(255, 232, 210),
            [SekcjaWzoru.Wszystkie] = Color.FromArgb(222, 238, 255),
            [SekcjaWzoru.PoPetli] = Color.FromArgb(251, 251, 255),
            [SekcjaWzoru.Ignorowane] = Color.FromArgb(222, 222, 222)
        };

        /// <summary>
        /// Paints only the lines touched by the clip rectangle. It draws row backgrounds and the
        /// margin first, then the ruler and guide lines, then elements and badges, and finally the
        /// preview for the current gesture and the caret.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            var g = pe.Graphics;
            var clip = pe.ClipRectangle;
            g.Clear(Color.White);

            // Adds one line of slack on each side of the clip. With an empty model iDo is -1, so
            // both line loops are skipped.
            int iOd = Math.Max(0, (clip.Top - WysokoscLinijki) / WysokoscWiersza - 1);
            int iDo = Math.Min(_wzor.Linie.Count - 1, (clip.Bottom - WysokoscLinijki) / WysokoscWiersza + 1);

            for (int li = iOd; li <= iDo; li++)
            {
                var linia = _wzor.Linie[li];
                int yl = Y(li);

                //  tło sekcji od każdej plakietki pętli, sekcji i końca wzoru
                var sekcja = linia.SekcjaNaPoczatku;
                // Walks the loop, section and end markers from left to right. Each marker fills
                // the row from the previous boundary up to its own column with the section colour
                // in force, then switches to its own Sekcja. For example, a line that starts in
                // Naglowek and has a Sekcja marker at column 20 is white up to column 20 and takes
                // the marker's colour after it.
                int biezaca = X(0);
                foreach (var e in linia.Elementy
                    .Where(x => x.Rodzaj == RodzajElementu.Petla || x.Rodzaj == RodzajElementu.Sekcja ||
                        x.Rodzaj == RodzajElementu.KoniecWzoru)
                    .OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc))
                {
                    int xl = X(e.Kolumna);
                    if (xl > biezaca)
                        using (var pedz = new SolidBrush(KoloryTla[sekcja]))
                            g.FillRectangle(pedz, biezaca, yl, xl - biezaca, WysokoscWiersza);
                    sekcja = e.Sekcja;
                    // Max keeps the fill position moving only to the right when markers share a
                    // column.
                    biezaca = Math.Max(biezaca, xl);
                }
                // Fills the rest of the row with the section in force after the last marker.
                using (var pedz = new SolidBrush(KoloryTla[sekcja]))
                    g.FillRectangle(pedz, biezaca, yl, Width - biezaca, WysokoscWiersza);

                //  margines: oznaczenie aktywnej, numer linii, sekcja i znacznik zmiany
                bool aktywna = li == ZaznaczonaLinia;
                // The highlight is 98 px wide, which leaves a small gap before the grid starts at
                // 100.
                g.FillRectangle(aktywna ? Brushes.LightSkyBlue : Brushes.WhiteSmoke, 0, yl, 98, WysokoscWiersza);
                if (linia.NaglowekStrony)
                    g.FillRectangle(Brushes.RoyalBlue, 0, yl, 4, WysokoscWiersza);
                TextRenderer.DrawText(g, (li + 1).ToString(), _fontMargines,
                    new Point(6, yl + 3), Color.Gray, TextFormatFlags.NoPadding);
                // The margin shows the section in force at the end of the line, taken from the
                // last element in column order, or from SekcjaNaPoczatku when the line is empty.
                var poZ = linia.Elementy.Count > 0
                    ? linia.Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc).Last().Sekcja
                    : linia.SekcjaNaPoczatku;
                TextRenderer.DrawText(g, Wzor.NazwaSekcji(poZ), _fontMargines,
                    new Point(30, yl + 3), Color.DimGray, TextFormatFlags.NoPadding);
                // An orange bar marks lines flagged as changed, just left of the grid.
                if (linia.Zmieniona)
                    g.FillRectangle(Brushes.Orange, 95, yl + 2, 3, WysokoscWiersza - 4);

                //  pozioma linia oddzielająca wiersze
                g.DrawLine(Pens.Gainsboro, SzerokoscMarginesu, yl + WysokoscWiersza - 1,
                    Width, yl + WysokoscWiersza - 1);
            }

            //  linijka kolumn u góry
            g.FillRectangle(Brushes.WhiteSmoke, 0, 0, Width, WysokoscLinijki);
            // Each column gets a tick. Every fifth tick is longer, and every tenth is longer still
            // and labelled with its number.
            int ileK = (Width - SzerokoscMarginesu) / _kw;
            for (int k = 0; k <= ileK; k++)
            {
                int xk = X(k);
                if (k % 10 == 0)
                {
                    g.DrawLine(Pens.Gray, xk, 8, xk, WysokoscLinijki);
                    TextRenderer.DrawText(g, k.ToString(), _fontMargines,
                        new Point(xk + 1, 0), Color.Gray, TextFormatFlags.NoPadding);
                }
                else if (k % 5 == 0)
                    g.DrawLine(Pens.Silver, xk, WysokoscPlakietek, xk, WysokoscLinijki);
                else
                    g.DrawLine(Pens.Gainsboro, xk, WysokoscPlakietek + 3, xk, WysokoscLinijki);
            }

            //  granica szerokości strony
            using (var pen = new Pen(Color.IndianRed) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(pen, X(SzerokoscStrony), WysokoscLinijki, X(SzerokoscStrony), Height);
            //  granica bezpieczna (80 kolumn)
            using (var pen = new Pen(Color.FromArgb(230, 230, 230)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                g.DrawLine(pen, X(80), WysokoscLinijki, X(80), Height);

            //  elementy widzialne w widocznych liniach
            for (int li = iOd; li <= iDo; li++)
            {
                var linia = _wzor.Linie[li];
                // Elements are sorted by column, and only neighbours are compared. An element is
                // flagged when it starts before the previous element's Koniec, or when the next
                // element starts before its own Koniec. For example, an element at column 3 that
                // follows one whose Koniec is 5 marks both.
                var lista = linia.Elementy.Where(x => x.Widoczny).OrderBy(x => x.Kolumna).ToList();
                for (int i = 0; i < lista.Count; i++)
                {
                    //  elementy nakładające się rysowane czerwoną ramką
                    bool nakladanie = i > 0 && lista[i].Kolumna < lista[i - 1].Koniec ||
                        i < lista.Count - 1 && lista[i + 1].Kolumna < lista[i].Koniec;
                    RysujElement(g, lista[i], nakladanie);
                }
                // Badges are drawn after the visible elements, so they stay on top.
                foreach (var e in linia.Elementy.Where(x => x.Zerowy))
                    RysujPlakietke(g, e);
            }

            //  przesuwany obrys zaznaczenia
            if (_tryb == Tryb.Przesuwanie && (_dx != 0 || _dy != 0))
            {
                // Shows where the selection would land. The model is not changed until the mouse
                // is released.
                using (var pen = new Pen(Color.RoyalBlue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    foreach (var e in _zaznaczone)
                    {
                        var r = _prostokaty[e];
                        r.Offset(_dx * _kw, _dy * WysokoscWiersza);
                        g.DrawRectangle(pen, r);
                    }
            }

            //  fantomowa ramka zmiany szerokości
            if (_tryb == Tryb.ZmianaSzerokosci && _zmieniany != null)
            {
                // The ghost frame keeps the element's left edge and uses the width being dragged,
                // with the number of cells written to its right.
                var r = _prostokaty[_zmieniany];
                r.Width = _nowaSzerokosc * _kw;
                using (var pen = new Pen(Color.RoyalBlue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, r);
                TextRenderer.DrawText(g, _nowaSzerokosc.ToString(), _fontMaly,
                    new Point(r.Right + 3, r.Top), Color.RoyalBlue);
            }

            // The rubber band exists only while Tryb.Zaznaczanie is active. A plain click also
            // enters this mode, with a zero-size frame.
            if (_tryb == Tryb.Zaznaczanie)
                using (var pen = new Pen(Color.RoyalBlue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                    g.DrawRectangle(pen, _ramka);

            //  kursor (pionowa belka) — tylko gdy canvas ma fokus
            if (Focused && _wzor.Linie.Count > 0 && _tryb == Tryb.Brak)
            {
                // The caret is drawn only when idle and focused, so it does not clutter the
                // gesture previews.
                int x = X(KursorKolumna), y = YTekstu(KursorLinia);
                using (var pen = new Pen(Color.Black, 2))
                    g.DrawLine(pen, x, y, x, y + _kh - 1);
            }
        }

        /// <summary>
        /// Fills by element kind, then draws the text one character per cell, then the frames. The
        /// selection frame is drawn after the overlap frame, so it covers it.
        /// </summary>
        private void RysujElement(Graphics g, ElementWzoru e, bool naklada)
        {
            var r = _prostokaty[e];
            // An empty colour means the element has no fill and, unless it is selected or hovered,
            // no frame.
            var kolorT = KolorWypelnienia(e.Rodzaj);
            if (!kolorT.IsEmpty)
                using (var pedz = new SolidBrush(kolorT))
                    g.FillRectangle(pedz, r);

            //  Courier New: każdy znak przypięty do własnej komórki
            string tekst = e.TekstWyswietlany;
            // Each character is drawn at r.X + i * _kw, so glyphs stay on the grid whatever the
            // font's own spacing.
            var czcionka = e.Pogrubiony ? _fontBold : _font;
            var kolorTekstu = e.Rodzaj == RodzajElementu.Tekst ? Color.Black : KolorObramowania(e.Rodzaj);
            int ileZn = Math.Max(1, e.Szerokosc);
            //  liczby wyrównane do prawej w szerokości pola
            bool liczbowe = e.Rodzaj == RodzajElementu.Suma ||
                e.Rodzaj == RodzajElementu.Pole && ElementLiczbowy(e);
            // Text longer than the field is cut to its width. Shorter numeric text is
            // right-aligned; for example, "12" in a width of 5 becomes "   12".
            if (tekst.Length > ileZn)
                tekst = tekst.Substring(0, ileZn);
            else if (liczbowe)
                tekst = tekst.PadLeft(ileZn);
            //  spacji nie rysujemy
            for (int i = 0; i < tekst.Length; i++)
                if (tekst[i] != ' ')
                    TextRenderer.DrawText(g, tekst[i].ToString(), czcionka,
                        new Point(r.X + i * _kw, r.Y), kolorTekstu, TextFormatFlags.NoPadding);

            bool zaznaczony = _zaznaczone.Contains(e);

            if (naklada)
                using (var pen = new Pen(Color.Red, 2))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            if (zaznaczony)
            {
                using (var pen = new Pen(Color.RoyalBlue, 2))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                // The small square on the right edge shows the resize handle that NaUchwycie
                // detects.
                if (e.ZmiennaSzerokosc)
                    g.FillRectangle(Brushes.RoyalBlue, r.Right - 3, r.Y + r.Height / 2 - 3, 5, 6);
            }
            else if (!kolorT.IsEmpty || e == _podMysza)
                using (var pen = new Pen(e == _podMysza ? Color.RoyalBlue : KolorObramowania(e.Rodzaj)))
                {
                    // The frame is dashed when the width is only approximate, and solid otherwise.
                    pen.DashStyle = e.SzerokoscPrzyblizona
                        ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid;
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                }
        }

        /// <summary>Pole liczbowe: długość i liczba miejsc podane w źródle</summary>
        private static bool ElementLiczbowy(ElementWzoru e)
        {
            // Strips surrounding brackets and splits on '|', then needs fields 2 and 3 to be
            // integers with the first not less than the second. For example, "[A|B|10|2]" counts
            // as numeric and "[A|B|2|3]" does not.
            var czesci = e.Zrodlo.Trim('[', ']').Split('|');
            return czesci.Length >= 4 &&
                int.TryParse(czesci[2], out int dl) && int.TryParse(czesci[3], out int miej) && dl >= miej;
        }

        /// <summary>
        /// The fill colour by element kind. Kinds not listed return Color.Empty and are drawn
        /// without a fill.
        /// </summary>
        private static Color KolorWypelnienia(RodzajElementu r)
        {
            switch (r)
            {
                case RodzajElementu.Pole: return Color.FromArgb(205, 226, 255);
                case RodzajElementu.Zmienna: return Color.FromArgb(212, 242, 212);
                case RodzajElementu.DaneFirmy: return Color.FromArgb(205, 240, 240);
                case RodzajElementu.Suma: return Color.FromArgb(255, 226, 192);
                case RodzajElementu.Licznik:
                case RodzajElementu.Strona: return Color.FromArgb(232, 222, 250);
                default: return Color.Empty;
            }
        }

        /// <summary>
        /// The frame colour, which is also the text colour for every kind except plain text.
        /// </summary>
        private static Color KolorObramowania(RodzajElementu r)
        {
            switch (r)
            {
                case RodzajElementu.Pole: return Color.SteelBlue;
                case RodzajElementu.Zmienna: return Color.SeaGreen;
                case RodzajElementu.DaneFirmy: return Color.Teal;
                case RodzajElementu.Suma: return Color.DarkOrange;
                case RodzajElementu.Licznik:
                case RodzajElementu.Strona: return Color.MediumPurple;
                default: return Color.Silver;
            }
        }

        //  plakietki linii nad tekstem (PĘTLA, SEKCJA, KONIEC)
        private void RysujPlakietke(Graphics g, ElementWzoru e)
        {
            // The vertical tick is drawn at the element's own column, not at the shifted badge
            // position, so it marks where the marker sits in the text row.
            var r = _prostokaty[e];
            using (var pedz = new SolidBrush(KolorPlakietki(e)))
                g.FillRectangle(pedz, r);
            TextRenderer.DrawText(g, e.Skrot, _fontMaly, new Point(r.X + 2, r.Y),
                Color.White, TextFormatFlags.NoPadding);
            using (var pen = new Pen(KolorPlakietki(e)))
                g.DrawLine(pen, X(e.Kolumna), r.Bottom, X(e.Kolumna), r.Bottom + _kh);
            if (_zaznaczone.Contains(e))
                using (var pen = new Pen(Color.Yellow, 2))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        /// <summary>
        /// Badge colour by kind. Section markers are coloured by their exact source string, and any
        /// other section source falls back to SteelBlue.
        /// </summary>
        private static Color KolorPlakietki(ElementWzoru e)
        {
            switch (e.Rodzaj)
            {
                case RodzajElementu.Petla: return Color.DarkRed;
                case RodzajElementu.Grupa: return Color.Firebrick;
                case RodzajElementu.Sekcja:
                    return e.Zrodlo == "[#1]" ? Color.Goldenrod
                        : e.Zrodlo == "[#2]" ? Color.ForestGreen
                        : e.Zrodlo == "[#3]" ? Color.Chocolate : Color.SteelBlue;
                case RodzajElementu.KoniecWzoru: return Color.Black;
                case RodzajElementu.Czcionka: return Color.DimGray;
                case RodzajElementu.Akumulacja: return Color.DarkOrange;
                case RodzajElementu.Grafika: return Color.DarkGreen;
                default: return Color.SlateGray;
            }
        }

        //  ---  mysz

        private enum Tryb { Brak, Przesuwanie, ZmianaSzerokosci, Zaznaczanie }
        /// <summary>
        /// Current mouse gesture. It stays Brak between gestures; OnMouseUp resets it before
        /// committing.
        /// </summary>
        private Tryb _tryb;
        /// <summary>
        /// Press point in pixels, used as the fixed corner of the rubber band.
        /// </summary>
        private Point _start;
        /// <summary>
        /// Cell under the press point. Move deltas are measured from it in whole columns and lines.
        /// </summary>
        private int _startLinia, _startKolumna;
        private int _dx, _dy;
        private int _nowaSzerokosc;
        private Rectangle _ramka;
        /// <summary>
        /// True while the user types a run of characters. Only the first edit of a run raises
        /// PrzedZmiana, so a run counts as one change. Caret moves and completed edits end the run.
        /// </summary>
        private bool _pisanie;
        /// <summary>
        /// Element under the pointer, used for hover framing and the tooltip. It is compared by
        /// reference, so the tooltip is reset only when the target changes.
        /// </summary>
        private ElementWzoru _podMysza;
        private ElementWzoru _zmieniany;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on every click lets key presses reach this control.
            Focus();
            if (e.Button != MouseButtons.Left || _wzor.Linie.Count == 0)
                return;
            _start = e.Location;
            _dx = _dy = 0;
            _pisanie = false;

            // Clicks on the column ruler do nothing beyond taking focus.
            if (e.Y < WysokoscLinijki)
                return;
            //  kliknięcie w margines = zaznaczenie linii (zaznaczonaLinia), nie przesunięcie kursora
            int li = Linia(e.Y);
            // A margin click clears the element selection and selects the whole line. The caret
            // goes to column 0.
            if (e.X < SzerokoscMarginesu)
            {
                ZaznaczonaLinia = li;
                _zaznaczone.Clear();
                UstawKursor(li, 0);
                return;
            }
            ZaznaczonaLinia = -1;
            var trafiony = Trafiony(e.Location);

            // The resize handle is checked before selection, so dragging a selected element's
            // right edge resizes it instead of moving it.
            if (trafiony != null && NaUchwycie(trafiony, e.Location))
            {
                _tryb = Tryb.ZmianaSzerokosci;
                _zmieniany = trafiony;
                _nowaSzerokosc = trafiony.Szerokosc;
                Capture = true;
                return;
            }

            if (trafiony != null)
            {
                // Ctrl toggles the hit element. Without Ctrl, a click on an element that is
                // already selected keeps the whole selection, so a group can be dragged together.
                if ((ModifierKeys & Keys.Control) != 0)
                    if (_zaznaczone.Contains(trafiony))
                        _zaznaczone.Remove(trafiony);
                    else
                        _zaznaczone.Add(trafiony);
                else if (!_zaznaczone.Contains(trafiony))
                {
                    _zaznaczone.Clear();
                    _zaznaczone.Add(trafiony);
                }
                _tryb = Tryb.Przesuwanie;
                _startLinia = li;
                // The floor cell is used here, while a caret click rounds. This keeps the move
                // delta consistent with the cell that was grabbed.
                _startKolumna = KolumnaPod(e.X);
                Capture = true;
                // The caret jumps to the grabbed element's start.
                KursorLinia = _linieElementow[trafiony];
                KursorKolumna = trafiony.Kolumna;
                OnZmianaZaznaczenia();
                Invalidate();
                return;
            }

            //  pusta przestrzeń: zaznaczanie gumką lub postawienie kursora
            if ((ModifierKeys & Keys.Control) == 0)
                _zaznaczone.Clear();
            // Empty space starts a rubber band. Without Ctrl the selection was cleared just
            // before, so the band builds a new selection.
            _tryb = Tryb.Zaznaczanie;
            _ramka = new Rectangle(e.Location, Size.Empty);
            Capture = true;
            // Kolumna rounds to the nearest cell boundary. For example, with _kw = 8, x = 113
            // gives (113 - 100 + 4) / 8 = 2.
            UstawKursor(li, Kolumna(e.X));
        }

        /// <summary>
        /// Outside a gesture, this only updates the cursor shape, hover and tooltip. During a
        /// gesture it recomputes the preview and repaints.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            switch (_tryb)
            {
                case Tryb.Przesuwanie:
                    _dx = KolumnaPod(e.X) - _startKolumna;
                    _dy = Linia(e.Y) - _startLinia;
                    //  nie ucieknij w minus
                    foreach (var el in _zaznaczone)
                    {
                        _dx = Math.Max(_dx, -el.Kolumna);
                        int ol = _linieElementow[el] + _dy;
                        if (ol < 0) _dy -= ol;
                        if (ol >= _wzor.Linie.Count) _dy -= (ol - _wzor.Linie.Count + 1);
                    }
                    Invalidate();
                    break;
                case Tryb.ZmianaSzerokosci:
                    // The new width runs from the element's column to the nearest boundary under
                    // the pointer and is at least one cell.
                    _nowaSzerokosc = Math.Max(1, Kolumna(e.X) - _zmieniany.Kolumna);
                    Invalidate();
                    break;
                case Tryb.Zaznaczanie:
                    // Normalises the band, so dragging up or left still gives a positive size.
                    _ramka = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y),
                        Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
                    Invalidate();
                    break;
                default:
                    // The cursor shape shows the action a press would start: resize, move or caret
                    // placement.
                    var nad = Trafiony(e.Location);
                    Cursor = nad != null && NaUchwycie(nad, e.Location) ? Cursors.SizeWE
                        : nad != null ? Cursors.SizeAll : Cursors.IBeam;
                    if (nad != _podMysza)
                    {
                        _podMysza = nad;
                        // The tooltip shows the element's Opis and source on separate lines; an
                        // empty string clears it.
                        _tip.SetToolTip(this, nad == null ? "" : nad.Opis + Environment.NewLine + nad.Zrodlo);
                        Invalidate();
                    }
                    break;
            }
        }

        /// <summary>
        /// Commits the gesture started in OnMouseDown. Capture is released first, so the pointer is
        /// free even when the commit throws.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Capture = false;
            // The mode is reset before committing, so the repaint triggered by the commit no
            // longer draws the preview.
            var tryb = _tryb;
            _tryb = Tryb.Brak;
            switch (tryb)
            {
                case Tryb.Przesuwanie:
                    // A zero delta means a plain click, so the model is left untouched. The
                    // selection is passed as a snapshot.
                    if (_dx != 0 || _dy != 0)
                        Przesun(_zaznaczone.ToList(), _dx, _dy);
                    break;
                case Tryb.ZmianaSzerokosci:
                    var el = _zmieniany;
                    // Wzor.ZmienSzerokosc supplies the new source, and ZamienElement puts its
                    // tokens in place of the old element.
                    if (_nowaSzerokosc != el.Szerokosc)
                        ZamienElement(el, Wzor.ZmienSzerokosc(el, _nowaSzerokosc));
                    break;
                case Tryb.Zaznaczanie:
                    // A band of 3 px or less in both directions counts as a click, which only
                    // placed the caret. Larger bands add every intersecting rectangle, badges
                    // included, to the selection.
                    if (_ramka.Width > 3 || _ramka.Height > 3)
                    {
                        foreach (var d in _prostokaty)
                            if (d.Value.IntersectsWith(_ramka) && !_zaznaczone.Contains(d.Key))
                                _zaznaczone.Add(d.Key);
                        OnZmianaZaznaczenia();
                    }
                    break;
            }
            _dx = _dy = 0;
            Invalidate();
        }

        /// <summary>
        /// Both click events arrive first, so the element is already selected when the edit event
        /// fires.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var el = Trafiony(e.Location);
            if (el != null)
                EdytujElement?.Invoke(this, el);
        }

        /// <summary>
        /// Repaints on focus changes, because the caret is drawn only while focused.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        //  ---  upuszczanie z palety

        protected override void OnDragOver(DragEventArgs e)
        {
            // Only text drops are accepted, and only when the template has a line to drop on.
            base.OnDragOver(e);
            if (!e.Data.GetDataPresent(DataFormats.Text) || _wzor.Linie.Count == 0)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            e.Effect = DragDropEffects.Copy;
            // Drag coordinates arrive in screen space.
            var p = PointToClient(new Point(e.X, e.Y));
            int li = Linia(p.Y);
            int k = KolumnaPod(p.X);
            // The caret follows the pointer as a drop preview, and the control repaints only when
            // the target cell changes.
            if (li != KursorLinia || k != KursorKolumna)
            {
                KursorLinia = li;
                KursorKolumna = k;
                Invalidate();
            }
        }

        /// <summary>
        /// Pasted palette text is placed at the cell under the pointer through Wstaw, which also
        /// selects the new elements.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            var tekst = e.Data.GetData(DataFormats.Text) as string;
            if (string.IsNullOrEmpty(tekst))
                return;
            var p = PointToClient(new Point(e.X, e.Y));
            Focus();
            Wstaw(tekst, Linia(p.Y), KolumnaPod(p.X));
        }

        //  ---  klawiatura

        protected override bool IsInputKey(Keys keyData)
        {
            //  strzałki, Tab i Enter muszą dojść do kursora, a nie przeskoczyć do innej kontrolki
            switch (keyData & Keys.KeyCode)
            {
                // Marks arrows, Tab and Enter as input keys for this control.
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                case Keys.Tab: case Keys.Enter:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Arrow keys move the selection, or the caret when nothing is selected or Ctrl is held.
        /// Shift makes horizontal steps 10 columns. The other keys edit, or work the selection and
        /// clipboard.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_wzor.Linie.Count == 0)
                return;
            int krok = e.Shift ? 10 : 1;
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    int dx = e.KeyCode == Keys.Left ? -krok : e.KeyCode == Keys.Right ? krok : 0;
                    int dy = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
                    // A vertical move that would push any selected element off the lines is
                    // cancelled entirely, while a horizontal move is clamped. For example, when
                    // the leftmost element is at column 3, Shift+Left gives dx = max(-10, -3) =
                    // -3.
                    if (_zaznaczone.Count > 0 && !e.Control)
                    {
                        dx = Math.Max(dx, -_zaznaczone.Min(x => x.Kolumna));
                        int najwyzsza = _zaznaczone.Min(x => _linieElementow[x]);
                        int najnizsza = _zaznaczone.Max(x => _linieElementow[x]);
                        if (najwyzsza + dy < 0 || najnizsza + dy >= _wzor.Linie.Count)
                            dy = 0;
                        if (dx != 0 || dy != 0)
                            Przesun(_zaznaczone.ToList(), dx, dy);
                    }
                    else
                    {
                        _pisanie = false;
                        // UstawKursor clamps the line. Only the column is floored here.
                        UstawKursor(KursorLinia + dy, Math.Max(0, KursorKolumna + dx));
                    }
                    e.Handled = true;
                    break;
                case Keys.Home:
                    UstawKursor(KursorLinia, 0);
                    e.Handled = true;
                    break;
                case Keys.End:
                    // End puts the caret at the largest Koniec on the line, or at 0 when the line
                    // is empty.
                    var linia = _wzor.Linie[KursorLinia];
                    UstawKursor(KursorLinia, linia.Elementy.Count == 0 ? 0
                        : linia.Elementy.Max(x => x.Koniec));
                    e.Handled = true;
                    break;
                case Keys.Delete:
                    // Delete acts on the selected elements first, then on a margin-selected line,
                    // and otherwise on the character under the caret.
                    if (_zaznaczone.Count > 0)
                        UsunZaznaczone();
                    else if (ZaznaczonaLinia >= 0)
                        UsunLinie();
                    else
                        UsunZnak(KursorKolumna);
                    e.Handled = true;
                    break;
                case Keys.Back:
                    // When a character left of the caret is removed, the caret moves without
                    // ending the typing run, so consecutive deletions count as one change.
                    // Otherwise the caret just steps left.
                    if (_zaznaczone.Count > 0)
                        UsunZaznaczone();
                    else if (KursorKolumna > 0 && UsunZnak(KursorKolumna - 1))
                        UstawKursor(KursorLinia, KursorKolumna - 1, false);
                    else if (KursorKolumna > 0)
                        UstawKursor(KursorLinia, KursorKolumna - 1);
                    e.Handled = true;
                    break;
                case Keys.Enter:
                    // Ctrl+Enter inserts a line below. Plain Enter only moves to column 0 of the
                    // next line and does not add a line after the last one.
                    if (e.Control)
                        WstawLinie(true);
                    else
                        UstawKursor(KursorLinia + 1, 0);
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    _zaznaczone.Clear();
                    ZaznaczonaLinia = -1;
                    OnZmianaZaznaczenia();
                    Invalidate();
                    break;
                // Ctrl+A selects only the elements on the caret line, visible or not.
                case Keys.A:
                    if (e.Control)
                    {
                        _zaznaczone.Clear();
                        _zaznaczone.AddRange(_wzor.Linie[KursorLinia].Elementy);
                        OnZmianaZaznaczenia();
                        Invalidate();
                        e.Handled = true;
                    }
                    break;
                case Keys.C:
                    if (e.Control)
                    {
                        Kopiuj();
                        e.Handled = true;
                    }
                    break;
                // Cut copies first, because UsunZaznaczone clears the selection that Kopiuj reads.
                case Keys.X:
                    if (e.Control)
                    {
                        Kopiuj();
                        UsunZaznaczone();
                        e.Handled = true;
                    }
                    break;
                case Keys.V:
                    if (e.Control)
                    {
                        Wklej();
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Control characters and Ctrl combinations are skipped, so shortcuts handled in OnKeyDown
        /// do not also type a letter.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (char.IsControl(e.KeyChar) || _wzor.Linie.Count == 0 ||
                (ModifierKeys & Keys.Control) == Keys.Control)
                return;
            WpiszZnak(e.KeyChar);
            e.Handled = true;
        }

        /// <summary>Wpisanie znaku w miejscu kursora</summary>
        private void WpiszZnak(char ch)
        {
            // A character inside or right after a text element is inserted into it. One gap after
            // a text element is bridged with a space. Any other non-space character starts a new
            // one-character text element, and a space in free space only moves the caret.
            var linia = _wzor.Linie[KursorLinia];
            int k = KursorKolumna;
            if (!_pisanie)
                ZglosPrzedZmiana();
            _pisanie = true;
            // Includes k equal to Koniec, so typing directly after a text element extends it. The
            // insert index is k - Kolumna; for example, an element at column 4 holding "abc" with
            // k = 6 becomes "abXc".
            var nachodzacy = linia.Elementy.FirstOrDefault(x => x.Rodzaj == RodzajElementu.Tekst &&
                x.Kolumna <= k && k <= x.Koniec);
            //  znak po jednej wolnej kolumnie za tekstem dopisywany do niego ze spacją
            var poprzedni = linia.Elementy.FirstOrDefault(x => x.Rodzaj == RodzajElementu.Tekst && x.Koniec == k - 1);
            if (nachodzacy != null)
            {
                nachodzacy.Zrodlo = nachodzacy.Zrodlo.Insert(k - nachodzacy.Kolumna, ch.ToString());
                nachodzacy.Szerokosc = nachodzacy.Zrodlo.Length;
            }
            else if (poprzedni != null && ch != ' ' &&
                !linia.Elementy.Any(x => x.Widoczny && x.Kolumna == k - 1))
            {
                // For example, "ab" followed by 'c' typed one column later becomes "ab c", so the
                // element stays contiguous.
                poprzedni.Zrodlo += " " + ch;
                poprzedni.Szerokosc = poprzedni.Zrodlo.Length;
            }
            else if (ch != ' ')
            {
                // A large Kolejnosc sorts the new element after existing elements in the same
                // column.
                linia.Elementy.Add(new ElementWzoru
                {
                    Rodzaj = RodzajElementu.Tekst, Zrodlo = ch.ToString(),
                    Kolumna = k, Szerokosc = 1, Kolejnosc = int.MaxValue / 2
                });
                linia.Uporzadkuj();
            }
            // Marks the line, so PoZmianie calls Rozsun on it.
            linia.Zmieniona = true;
            KursorKolumna = k + 1;
            // Passing false keeps the typing run open, so the next character does not raise
            // PrzedZmiana again.
            PoZmianie(false);
        }

        /// <summary>
        /// Removes one character from the text element covering column k, where k must be strictly
        /// before its Koniec. It returns false when there is none, which lets Backspace fall back
        /// to moving the caret.
        /// </summary>
        private bool UsunZnak(int k)
        {
            var linia = _wzor.Linie[KursorLinia];
            var el = linia.Elementy.FirstOrDefault(x => x.Rodzaj == RodzajElementu.Tekst &&
                x.Kolumna <= k && k < x.Koniec);
            if (el == null)
                return false;
            if (!_pisanie)
                ZglosPrzedZmiana();
            _pisanie = true;
            el.Zrodlo = el.Zrodlo.Remove(k - el.Kolumna, 1);
            el.Szerokosc = el.Zrodlo.Length;
            // An element left with only spaces is removed. Leading spaces are trimmed and the
            // column shifted, so the remaining text stays where it was drawn. For example,
            // deleting 'a' from "a bc" at column 10 leaves "bc" at column 11.
            if (el.Zrodlo.Trim().Length == 0)
                linia.Elementy.Remove(el);
            else if (el.Zrodlo.StartsWith(" "))
            {
                int wsz = el.Zrodlo.Length - el.Zrodlo.TrimStart(' ').Length;
                el.Zrodlo = el.Zrodlo.TrimStart(' ');
                el.Kolumna += wsz;
                el.Szerokosc = el.Zrodlo.Length;
            }
            linia.Zmieniona = true;
            PoZmianie(false);
            return true;
        }

        private void ZglosPrzedZmiana()
        {
            PrzedZmiana?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Calls Rozsun on every line flagged Zmieniona, then rebuilds the tables through Odswiez,
        /// then raises the change and selection events. The Zmieniona flags are not cleared here.
        /// </summary>
        private void PoZmianie(bool koniecPisania = true)
        {
            if (koniecPisania)
                _pisanie = false;
            foreach (var linia in _wzor.Linie.Where(x => x.Zmieniona))
                linia.Rozsun();
            Odswiez();
            Zmieniono?.Invoke(this, System.EventArgs.Empty);
            OnZmianaZaznaczenia();
        }

        private void OnZmianaZaznaczenia()
        {
            ZmianaZaznaczenia?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Clamps the line to the model and the column to zero or more. It then scrolls the caret
        /// into view and notifies listeners. koniecPisania = false keeps a typing run open.
        /// </summary>
        private void UstawKursor(int linia, int kolumna, bool koniecPisania = true)
        {
            if (koniecPisania)
                _pisanie = false;
            KursorLinia = Math.Max(0, Math.Min(_wzor.Linie.Count - 1, linia));
            KursorKolumna = Math.Max(0, kolumna);
            PokazKursor();
            OnZmianaZaznaczenia();
            Invalidate();
        }

        /// <summary>Przewija widok tak, by kursor był widoczny</summary>
        public void PokazKursor()
        {
            // Scrolls only when the parent is a ScrollableControl. The target area spans 40 px
            // either side of the caret and the row plus 10 px above and below. AutoScrollPosition
            // reads back as negative offsets, hence the negation, and it is set with positive
            // values.
            var pw = Parent as ScrollableControl;
            if (pw == null)
                return;
            var widoczna = new Rectangle(X(KursorKolumna) - 40, Y(KursorLinia) - 10,
                80, WysokoscWiersza + 20);
            var okno = new Rectangle(-pw.AutoScrollPosition.X, -pw.AutoScrollPosition.Y,
                pw.ClientSize.Width, pw.ClientSize.Height);
            int px = okno.X, py = okno.Y;
            if (widoczna.Left < okno.Left) px = widoczna.Left;
            else if (widoczna.Right > okno.Right) px = widoczna.Right - okno.Width;
            if (widoczna.Top < okno.Top) py = widoczna.Top;
            else if (widoczna.Bottom > okno.Bottom) py = widoczna.Bottom - okno.Height;
            if (px != okno.X || py != okno.Y)
                pw.AutoScrollPosition = new Point(Math.Max(0, px), Math.Max(0, py));
        }

        //  ---  operacje na elementach

        public void Przesun(List<ElementWzoru> elementy, int dx, int dy)
        {
            // Moves elements between lines by reference, clamping the target line and column, then
            // rebuilds ordering and tables. An empty list returns before PrzedZmiana is raised.
            if (elementy.Count == 0)
                return;
            ZglosPrzedZmiana();
            foreach (var el in elementy)
            {
                // Read from the table before the move. The table is not updated until PoZmianie,
                // so later lookups in this method still see the old line.
                int staraLinia = _linieElementow[el];
                int nowaLinia = Math.Max(0, Math.Min(_wzor.Linie.Count - 1, staraLinia + dy));
                _wzor.Linie[staraLinia].Elementy.Remove(el);
                _wzor.Linie[staraLinia].Zmieniona = true;
                el.Kolumna = Math.Max(0, el.Kolumna + dx);
                // Zero-width elements get a large negative offset and others a large positive one,
                // so in column-then-Kolejnosc sorts moved badges come before and moved cells after
                // the elements already in that column.
                el.Kolejnosc = (el.Zerowy ? -1000000 : 1000000) + el.Kolejnosc;
                _wzor.Linie[nowaLinia].Elementy.Add(el);
                _wzor.Linie[nowaLinia].Zmieniona = true;
            }
            foreach (var linia in _wzor.Linie.Where(x => x.Zmieniona))
                linia.Uporzadkuj();
            if (elementy.Count > 0)
            {
                // The caret follows the first moved element. Its table entry still holds the old
                // line, so adding dy, clamped, gives its new line.
                KursorKolumna = elementy[0].Kolumna;
                KursorLinia = Math.Max(0, Math.Min(_wzor.Linie.Count - 1,
                    _linieElementow[elementy[0]] + dy));
            }
            PoZmianie();
        }

        /// <summary>Wstawia źródło wzoru (wklejanie, paleta) od (linia, kolumna)</summary>
        public void Wstaw(string zrodlo, int linia, int kolumna)
        {
            if (_wzor.Linie.Count == 0)
                _wzor.Linie.Add(new LiniaWzoru());
            linia = Math.Max(0, Math.Min(_wzor.Linie.Count - 1, linia));
            // Line breaks are normalised, and each source line is tokenised into consecutive
            // template lines from the same start column. Lines are appended when the text runs
            // past the end.
            var linie = zrodlo.Replace("\r\n", "\n").Split('\n');
            ZglosPrzedZmiana();
            _zaznaczone.Clear();
            for (int i = 0; i < linie.Length; i++)
            {
                int l = linia + i;
                while (l >= _wzor.Linie.Count)
                    _wzor.Linie.Add(new LiniaWzoru { Zmieniona = true });
                var lw = _wzor.Linie[l];
                // Tokenizuj receives the start column. The new elements become the selection,
                // replacing whatever was selected.
                foreach (var el in Wzor.Tokenizuj(linie[i], kolumna))
                {
                    el.Kolejnosc = (el.Zerowy ? -1000000 : 1000000) + el.Kolejnosc;
                    lw.Elementy.Add(el);
                    _zaznaczone.Add(el);
                }
                lw.Zmieniona = true;
                lw.Uporzadkuj();
            }
            KursorLinia = linia;
            KursorKolumna = kolumna;
            PoZmianie();
        }

        public void Wstaw(string zrodlo)
        {
            Wstaw(zrodlo, KursorLinia, KursorKolumna);
        }

        /// <summary>Podmienia element na nowe źródło (dialogi właściwości), zaznacza wynik</summary>
        public void ZamienElement(ElementWzoru el, string noweZrodlo)
        {
            // An element that was not laid out is ignored, and no PrzedZmiana is raised for it.
            if (!_linieElementow.TryGetValue(el, out int nr))
                return;
            ZglosPrzedZmiana();
            var linia = _wzor.Linie[nr];
            int k = el.Kolumna;
            int kolejnosc = el.Kolejnosc;
            linia.Elementy.Remove(el);
            _zaznaczone.Clear();
            int i = 0;
            foreach (var nowy in Wzor.Tokenizuj(noweZrodlo ?? "", k))
            {
                // The replacement tokens take consecutive Kolejnosc values from the original, so
                // they keep its place among elements in the same column.
                nowy.Kolejnosc = kolejnosc + i++;
                linia.Elementy.Add(nowy);
                _zaznaczone.Add(nowy);
            }
            linia.Zmieniona = true;
            linia.Uporzadkuj();
            PoZmianie();
        }

        /// <summary>
        /// Elements no longer in the table are skipped. The selection is cleared afterwards, with a
        /// single change reported.
        /// </summary>
        public void UsunZaznaczone()
        {
            if (_zaznaczone.Count == 0)
                return;
            ZglosPrzedZmiana();
            foreach (var e in _zaznaczone)
                if (_linieElementow.TryGetValue(e, out int nr))
                {
                    _wzor.Linie[nr].Elementy.Remove(e);
                    _wzor.Linie[nr].Zmieniona = true;
                }
            _zaznaczone.Clear();
            PoZmianie();
        }

        //  ---  linie

        /// <summary>Docelowy indeks linii: zaznaczona (margines), inaczej kursor</summary>
        private int BiezacaLinia => ZaznaczonaLinia >= 0 ? ZaznaczonaLinia : KursorLinia;

        public void WstawLinie(bool ponizej)
        {
            ZglosPrzedZmiana();
            int docelowa = _wzor.Linie.Count == 0 ? 0 : BiezacaLinia + (ponizej ? 1 : 0);
            _wzor.Linie.Insert(Math.Min(docelowa, _wzor.Linie.Count), new LiniaWzoru { Zmieniona = true });
            ZaznaczonaLinia = -1;
            KursorLinia = docelowa;
            KursorKolumna = 0;
            PoZmianie();
        }

        /// <summary>
        /// Removes the margin-selected line, or the caret line. An empty line is added back when
        /// the last one goes, so the model never ends up empty.
        /// </summary>
        public void UsunLinie()
        {
            if (_wzor.Linie.Count == 0)
                return;
            ZglosPrzedZmiana();
            int nr = BiezacaLinia;
            _wzor.Linie.RemoveAt(nr);
            if (_wzor.Linie.Count == 0)
                _wzor.Linie.Add(new LiniaWzoru { Zmieniona = true });
            ZaznaczonaLinia = -1;
            _zaznaczone.Clear();
            KursorLinia = Math.Min(nr, _wzor.Linie.Count - 1);
            PoZmianie();
        }

        /// <summary>
        /// Inserts a copy of the target line below it, with cloned elements and its text as
        /// Oryginal. A margin selection follows the copy.
        /// </summary>
        public void DuplikujLinie()
        {
            if (_wzor.Linie.Count == 0)
                return;
            ZglosPrzedZmiana();
            int nr = BiezacaLinia;
            var org = _wzor.Linie[nr];
            var kopia = new LiniaWzoru
            {
                Oryginal = org.Tekst,
                Zmieniona = org.Zmieniona
            };
            kopia.Elementy = org.Elementy.Select(x => x.Kopia()).ToList();
            _wzor.Linie.Insert(nr + 1, kopia);
            KursorLinia = nr + 1;
            if (ZaznaczonaLinia >= 0) ZaznaczonaLinia = nr + 1;
            PoZmianie();
        }

        /// <summary>
        /// Swaps the target line by kierunek positions. Targets outside the model are ignored
        /// before PrzedZmiana is raised.
        /// </summary>
        public void PrzesunLinie(int kierunek)
        {
            int nr = BiezacaLinia;
            int cel = nr + kierunek;
            if (cel < 0 || cel >= _wzor.Linie.Count)
                return;
            ZglosPrzedZmiana();
            var lw = _wzor.Linie[nr];
            _wzor.Linie.RemoveAt(nr);
            _wzor.Linie.Insert(cel, lw);
            if (ZaznaczonaLinia >= 0)
                ZaznaczonaLinia = cel;
            KursorLinia = cel;
            PoZmianie();
        }

        /// <summary>Zaznacza całą linię (kliknięcie w margines)</summary>
        public void ZaznaczLinie(int nr)
        {
            // Does the same as a margin click, for callers outside the control. Invalid indexes
            // are ignored.
            if (nr < 0 || nr >= _wzor.Linie.Count)
                return;
            _zaznaczone.Clear();
            ZaznaczonaLinia = nr;
            UstawKursor(nr, 0);
        }

        //  ---  schowek

        private List<Tuple<int, int, string>> _schowek;

        private void Kopiuj()
        {
            if (_zaznaczone.Count == 0)
                return;
            int minL = _zaznaczone.Min(x => _linieElementow[x]);
            int minK = _zaznaczone.Min(x => x.Kolumna);
            _schowek = _zaznaczone.OrderBy(x => _linieElementow[x]).ThenBy(x => x.Kolumna)
                .ThenBy(x => x.Kolejnosc)
                .Select(x => Tuple.Create(_linieElementow[x] - minL, x.Kolumna - minK, x.Zrodlo)).ToList();
            //  kopia także do schowka systemowego
            try
            {
                // The system clipboard gets one text line per stored line offset, each rebuilt
                // from the stored elements through LiniaWzoru.Zbuduj. Clipboard errors are
                // swallowed, so the internal copy still works.
                Clipboard.SetText(string.Join(Environment.NewLine,
                    _schowek.GroupBy(x => x.Item1).Select(g =>
                    {
                        var linia = new LiniaWzoru();
                        foreach (var el in g.OrderBy(x => x.Item2))
                        {
                            var e = Wzor.Utworz(el.Item3);
                            e.Kolumna = el.Item2;
                            e.Kolejnosc = linia.Elementy.Count;
                            linia.Elementy.Add(e);
                        }
                        return linia.Zbuduj();
                    })));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Once the internal buffer holds something, it is pasted in preference to the system
        /// clipboard. System text is used only when the buffer is empty, and it goes through Wstaw.
        /// </summary>
        private void Wklej()
        {
            if (_schowek == null || _schowek.Count == 0)
            {
                //  schowek z innej aplikacji / sesji — wstaw tokenizowany tekst
                string tekst = null;
                try { tekst = Clipboard.GetText(); } catch { }
                if (!string.IsNullOrEmpty(tekst))
                    Wstaw(tekst);
                return;
            }
            ZglosPrzedZmiana();
            _zaznaczone.Clear();
            foreach (var el in _schowek)
            {
                int l = KursorLinia + el.Item1;
                while (l >= _wzor.Linie.Count)
                    _wzor.Linie.Add(new LiniaWzoru { Zmieniona = true });
                var e = Wzor.Utworz(el.Item3);
                e.Kolumna = KursorKolumna + el.Item2;
                // Kolejnosc continues from the paste count, keeping pasted elements after existing
                // ones in the same column in their copy order.
                e.Kolejnosc = 1000000 + _zaznaczone.Count;
                _wzor.Linie[l].Elementy.Add(e);
                _wzor.Linie[l].Zmieniona = true;
                // Each line is reordered as each element is added, so a line is ordered even if a
                // later step fails.
                _wzor.Linie[l].Uporzadkuj();
                _zaznaczone.Add(e);
            }
            PoZmianie();
        }

        /// <summary>
        /// Returns -1 for an element that is not in the model as of the last layout.
        /// </summary>
        public int LiniaElementu(ElementWzoru e)
        {
            return _linieElementow.TryGetValue(e, out int nr) ? nr : -1;
        }
    }
}
