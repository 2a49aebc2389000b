/*
 * Shows a printable confirmation that one invoice row reached KSeF: its fields, its KSeF number
 * and the stored verification QR code. The same Rysuj routine paints the on-screen panel and each
 * printed page, so screen and paper show the same layout. Pola supplies the label/value pairs that
 * Rysuj draws. The QR image is decoded once in the constructor and released in Dispose.
 */
namespace beldaLor.Formy;

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Ksef;
using beldaLor.Wspolne;

/// <summary>Potwierdzenie przesłania faktury do KSeF: dane faktury, numer KSeF i kod QR weryfikacji (do wydruku).</summary>
internal sealed class FormPotwierdzenieKsef : Form
{
  private readonly DataRow _r;
  private readonly Image? _qr;

  public FormPotwierdzenieKsef(DataRow r)
  {
    _r = r;
    byte[]? kod = KsefRepo.KodQr(r);
    if (kod is not null)
    {
      // A missing or undecodable QR leaves _qr null, and Rysuj then prints a red note instead. The
      // stream is left open because a GDI+ image may read from its source stream for its whole
      // lifetime.
      try { _qr = Image.FromStream(new MemoryStream(kod)); } catch { _qr = null; }
    }

    Ui.UstawFormularz(this, "Potwierdzenie KSeF – " + r.Str("sdow").Trim(), new Size(620, 560));
    var podglad = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
    // Draws inside a 20-pixel margin; the Resize handler forces a repaint because the layout
    // depends on the panel size.
    podglad.Paint += (_, e) => Rysuj(e.Graphics, new Rectangle(20, 20, podglad.Width - 40, podglad.Height - 40));
    podglad.Resize += (_, _) => podglad.Invalidate();
    Controls.Add(podglad);

    Controls.Add(Ui.PasekPrzyciskow(
      Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
      Ui.Przycisk("Kopiuj numer KSeF", (_, _) => Clipboard.SetText(r.Str("ksefenumber").Trim()), 140),
      Ui.PrzyciskGlowny("Drukuj…", (_, _) => Drukuj(), 100)));
  }

  private IEnumerable<(string Pole, string Wartosc)> Pola()
  {
    string kontrahent = (_r.Str("kto").Trim() + " " + _r.Str("kto1").Trim()).Trim();
    // Trimming spaces and commas drops the separators when fields are blank: with all three fields
    // empty the text is ", ", which trims to empty, so no address line is yielded.
    string adres = $"{_r.Str("ulica").Trim()}, {_r.Str("kodpocz").Trim()} {_r.Str("miasto").Trim()}".Trim(' ', ',');
    yield return ("Faktura", _r.Str("sdow").Trim());
    yield return ("Data wystawienia", (_r.Data("data") ?? DateTime.Today).ToString("yyyy-MM-dd"));
    yield return ("Kwota brutto", Ui.Kwota(_r.Dec("kwota")));
    yield return ("Nabywca", kontrahent);
    if (adres.Length > 0) yield return ("", adres);
    if (_r.Str("nip").Trim().Length > 0) yield return ("NIP", _r.Str("nip").Trim());
    yield return ("Numer KSeF", _r.Str("ksefenumber").Trim());
    // Only dates with a year above 2000 are shown; null values, non-date values and earlier dates
    // yield no line.
    DateTime? kdt = _r["ksef_data"] as DateTime?;
    if (kdt is { Year: > 2000 } wyslano) yield return ("Przesłano do KSeF", wyslano.ToString("yyyy-MM-dd HH:mm"));
  }

  private void Rysuj(Graphics g, Rectangle obszar)
  {
    using var tytulF = new Font("Segoe UI", 14f, FontStyle.Bold);
    using var etykietaF = new Font("Segoe UI", 9.5f);
    using var wartoscF = new Font("Segoe UI", 10.5f, FontStyle.Bold);
    float y = obszar.Top;
    g.DrawString("Potwierdzenie przesłania faktury do KSeF", tytulF, Brushes.Black, obszar.Left, y);
    y += tytulF.GetHeight(g) + 14;
    foreach ((string etykieta, string wartosc) in Pola())
    {
      g.DrawString(etykieta, etykietaF, Brushes.DimGray, obszar.Left, y + 1);
      // Values wrap in a column that starts 150 units from the left. Each row advances by the
      // taller of the value and the label, plus 6.
      SizeF rozmiar = g.MeasureString(wartosc, wartoscF, obszar.Width - 150);
      g.DrawString(wartosc, wartoscF, Brushes.Black, new RectangleF(obszar.Left + 150, y, obszar.Width - 150, rozmiar.Height + 2));
      y += Math.Max(rozmiar.Height, etykietaF.GetHeight(g)) + 6;
    }
    y += 10;
    if (_qr is not null)
    {
      // The QR side is at most 220 and never wider than the area or taller than the space left; at
      // 40 or less it is skipped. Nearest-neighbour scaling keeps the code's squares sharp.
      float bok = Math.Min(220f, Math.Min(obszar.Width, obszar.Bottom - y));
      if (bok > 40)
      {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.DrawImage(_qr, obszar.Left, y, bok, bok);
        g.DrawString("Kod QR weryfikacji faktury w KSeF", etykietaF, Brushes.DimGray, obszar.Left + bok + 12, y + bok / 2 - 8);
      }
    }
    else
    {
      g.DrawString("(brak kodu QR w tabeli ksef)", etykietaF, Brushes.Firebrick, obszar.Left, y);
    }
  }

  private void Drukuj()
  {
    using var dokument = new PrintDocument { DocumentName = "Potwierdzenie KSeF " + _r.Str("sdow").Trim() };
    // Prints exactly one page, laid out within the printer's margins.
    dokument.PrintPage += (_, e) => { Rysuj(e.Graphics!, e.MarginBounds); e.HasMorePages = false; };
    using var podglad = new PrintPreviewDialog { Document = dokument, Width = 900, Height = 700 };
    Ui.Bezpiecznie(this, () => { podglad.ShowDialog(this); }, "Wydruk potwierdzenia");
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing) _qr?.Dispose();
    base.Dispose(disposing);
  }
}
