/*
 * Draws a touch-screen key: background and text colours and font sizes come from the Klawisz
 * record, while the owner sets the texts, image and occupied and reservation flags after
 * construction. The control paints everything itself with double buffering. Mouse down, up and
 * leave only toggle _wcisniety and repaint, which darkens the background and sinks the border.
 * Setting the properties does not repaint, so new values appear on the next paint. Layout is
 * worked out on each paint from font heights: the bottom strip first, the header above it, and the
 * middle area above that.
 */
using beldaLor.Core.Io;

namespace beldaLor.Sala;

/// <summary>Klawisz menu. Kolory i fonty z Klawisze.Dbf.</summary>
public sealed class KlawiszControl : Control
{
    public Core.Sala.Klawisz Klawisz { get; }
    public Image? Obrazek { get; set; }
    public bool Zajety { get; set; }      // stolik kelner_id>0 → zaznaczony (Sala.Scx)
    public string Opis { get; set; } = "";
    public string Wartosc { get; set; } = "";
    public string Dol { get; set; } = "";
    public string Napis { get; set; } = "";
    public string Rezerwacja { get; set; } = "";
    private bool _wcisniety;
    /// <summary>
    /// Used only to thicken the occupied and reservation frames, which are never thinner than 3
    /// pixels.
    /// </summary>
    private readonly float _skala;

    public KlawiszControl(Core.Sala.Klawisz k, float skala)
    {
        Klawisz = k; _skala = skala;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        Dol = k.Nazwa;
        // Napis falls back to placeholder text when the name is empty, while Dol then stays empty.
        Napis = k.Nazwa.Length > 0 ? k.Nazwa : "Klawisz bez opisu";
    }

    /// <summary>
    /// Reads a packed integer with red in the low byte, green in the middle byte and blue in the
    /// high byte. For 0x0080FF this gives R=255, G=128, B=0. Negative values and values above
    /// 0xFFFFFF return the default.
    /// </summary>
    public static Color KolorVfp(int c, Color domyslny) => c is >= 0 and <= 0xFFFFFF
        ? Color.FromArgb(c & 255, c >> 8 & 255, c >> 16 & 255) : domyslny;

    protected override void OnMouseDown(MouseEventArgs e) { _wcisniety = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _wcisniety = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Leaving the control clears the pressed look, so dragging off a key does not leave it dark.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _wcisniety = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var tlo = KolorVfp(Klawisz.Tlo, Color.FromArgb(0, 0, 255));
        if (_wcisniety) tlo = ControlPaint.Dark(tlo, 0.15f);
        using (var b = new SolidBrush(tlo)) g.FillRectangle(b, ClientRectangle);
        var c1 = KolorVfp(Klawisz.Kolor1, Color.White);
        var c2 = KolorVfp(Klawisz.Kolor2, Color.White);
        // Both sizes are raised to at least 6 points. The bottom font is bold when Czcionka3
        // starts with 'B'.
        using var fOpis = new Font(Czcionka.Rodzina("Fonts1"), Math.Max(6, Klawisz.Czcionka1));
        using var fDol = new Font(Czcionka.Rodzina("Fonts2"), Math.Max(6, Klawisz.Czcionka2), Klawisz.Czcionka3.StartsWith('B') ? FontStyle.Bold : FontStyle.Regular);
        int w = Width, h = Height;
        // układ jak w RquestForm: dół (jawny rozmiar) u dołu, opis/wartość u góry, obrazek/napis z Dock=Fill między nimi
        int hDol = (int)(fDol.GetHeight(g) + 4), hOpis = (int)(fOpis.GetHeight(g) + 4);
        var rDol = new Rectangle(3, h - hDol - 2, w - 6, hDol);
        var rHdr = new Rectangle(2, rDol.Top - hOpis - 1, w - 4, hOpis);
        // The middle area reaches down to the header when Opis or Wartosc has text, and otherwise
        // to the bottom strip.
        var rMid = new Rectangle(2, 2, w - 4, (Opis.Length > 0 || Wartosc.Length > 0 ? rHdr.Top : rDol.Top) - 3);
        if (Obrazek is not null)
        {
            // The image covers both the middle and header areas and is drawn first, so Opis and
            // Wartosc are painted over it and Napis is skipped.
            var rPics = new Rectangle(1, 1, w - 2, rDol.Top - 2); // obszar MID + HDR: plik ikony dopasowany do tego obszaru
            g.DrawImage(Obrazek, rPics);
        }
        else if (Napis.Length > 0) TextRenderer.DrawText(g, Napis, fDol, rMid, c2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        if (Opis.Length > 0) TextRenderer.DrawText(g, Opis, fOpis, rHdr, c1, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        // Opis and Wartosc share one rectangle, left- and right-aligned, so long texts can
        // overlap.
        if (Wartosc.Length > 0) TextRenderer.DrawText(g, Wartosc, fOpis, rHdr, c1, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        if (Dol.Length > 0) TextRenderer.DrawText(g, Dol, fDol, rDol, c2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // The border is drawn after the texts, and the reservation banner is painted over it.
        ControlPaint.DrawBorder3D(g, ClientRectangle, _wcisniety ? Border3DStyle.SunkenOuter : Border3DStyle.RaisedOuter);
        if (Rezerwacja.Length > 0)
        {
            using var fRez = new Font(Czcionka.Rodzina("Fonts1"), Math.Max(7, Klawisz.Czcionka1), FontStyle.Bold);
            var tloR = Color.FromArgb(128, 52, 160);
            var rR = new Rectangle(2, 2, w - 4, (int)(fRez.GetHeight(g) + 4));
            using (var b = new SolidBrush(tloR)) g.FillRectangle(b, rR);
            TextRenderer.DrawText(g, Dotyk.Tekst("RezerwacjaKomunikat", Rezerwacja), fRez, rR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // A purple frame is drawn only when the key is not occupied. An occupied key gets the
            // gold frame over the same rectangle instead.
            if (!Zajety) using (var p = new Pen(tloR, Math.Max(3, 3 * _skala))) g.DrawRectangle(p, 2, 2, w - 5, h - 5); // ta sama ramka aktywnego klawisza Zajety=1 (żółta)
        }
        if (Zajety) using (var p = new Pen(Color.Gold, Math.Max(3, 3 * _skala))) g.DrawRectangle(p, 2, 2, w - 5, h - 5); // Sala.Scx: zajęty stolik zaznaczony żółtą ramką
    }
}
