/*
 * Edits the group headings of a menu card and prints the card through a preview. Each configured
 * group gets a heading text box keyed by its group code. Printing first saves those headings, then
 * reads the dishes and draws them page by page. A row index and the last drawn group carry over
 * between PrintPage calls. The title and the price, unit, heading and blocked-dish options only
 * change what is read and drawn.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Wspolne;

namespace beldaLor.Formy
{
    public sealed class FormKartaMenu : Form
    {
        private readonly Kontekst _k;
        /// <summary>
        /// Heading text boxes keyed by group code; Zapisz sends exactly these keys with their
        /// current texts.
        /// </summary>
        private readonly Dictionary<int, TextBox> _naglowki = new();
        private readonly TextBox _tytul = new() { Text = "MENU", Width = 300 };
        private readonly CheckBox _ceny = new() { Text = "Ceny", Checked = true, AutoSize = true };
        private readonly CheckBox _jm = new() { Text = "Jednostki miary / gramatura", AutoSize = true };
        private readonly CheckBox _nagl = new() { Text = "Nagłówki grup", Checked = true, AutoSize = true };
        private readonly CheckBox _zabl = new() { Text = "Zablokowane potrawy", AutoSize = true };

        public FormKartaMenu(Kontekst k)
        {
            _k = k;
            Ui.UstawFormularz(this, "Karta menu", new Size(880, 470), false);

            // Labels and text boxes are added in pairs, so eight columns hold four groups per row.
            var siatka = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Padding = new Padding(10), AutoScroll = true };
            foreach (var (kod, nazwa, naglowek) in _k.Parametry.GrupyKartyMenu())
            {
                siatka.Controls.Add(new Label { Text = nazwa, AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(0, 5, 0, 0) });
                var t = new TextBox { Text = naglowek, Width = 170, MaxLength = 30 };
                _naglowki[kod] = t;
                siatka.Controls.Add(t);
            }

            var opcje = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 6, 8, 0), BackColor = Ui.TloPaska };
            opcje.Controls.Add(Ui.Etykieta("Tytuł:")); opcje.Controls.Add(_tytul);
            foreach (var c in new[] { _ceny, _jm, _nagl, _zabl }) { c.Padding = new Padding(8, 4, 0, 0); opcje.Controls.Add(c); }
            Controls.Add(siatka);
            Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(10, 6, 0, 0), ForeColor = Color.DimGray,
                Text = "Nagłówki grup karty – potrawy z grupy (1. znak grupy potrawy), której nagłówek jest pusty, nie trafiają do karty." });
            Controls.Add(opcje);
            Controls.Add(Ui.PasekPrzyciskow(
                Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
                Ui.PrzyciskGlowny("Drukuj…", (_, _) => Drukuj(), 110),
                Ui.Przycisk("Zapisz", (_, _) => Zapisz(), 100)));
        }

        /// <summary>
        /// Returns the result of Ui.Bezpiecznie, which Drukuj uses to stop when saving the headings
        /// did not succeed.
        /// </summary>
        private bool Zapisz() => Ui.Bezpiecznie(this, () => _k.Parametry.ZapiszGrupyKartyMenu(_naglowki.ToDictionary(p => p.Key, p => p.Value.Text)), "Zapis nagłówków");

        private void Drukuj()
        {
            // Headings are saved before reading the card because groups with an empty heading are
            // left out of it.
            if (!Zapisz()) return;
            var karta = Ui.Bezpiecznie(this, () => _k.Parametry.KartaMenu(_zabl.Checked), "Odczyt danych");
            if (karta == null) return;
            if (karta.Rows.Count == 0) { Ui.Uwaga(this, "Brak potraw w grupach z nagłówkiem."); return; }
            var wiersze = karta.Rows.Cast<DataRow>().ToList();
            int i = 0; string? grupa = null;   // stan paginacji przenoszony do kolejnych stron wydruku
            using var d = new System.Drawing.Printing.PrintDocument { DocumentName = "Karta menu" };
            using var fTytul = new Font("Georgia", 22, FontStyle.Bold); using var fGrupa = new Font("Georgia", 14, FontStyle.Italic); using var fPoz = new Font("Georgia", 11);
            d.BeginPrint += (_, _) => { i = 0; grupa = null; };   // nowy dokument – od zera (preview i druk są niezależne)
            d.PrintPage += (_, e) =>
            {
                var g = e.Graphics; var m = e.MarginBounds; float y = m.Top;
                // The title appears only on the first page, centred at left + (width - text width)
                // / 2. For example, margin left 100, width 650 and a title 250 wide give x = 300.
                if (i == 0 && _tytul.Text.Trim().Length > 0)
                {
                    var sz = g.MeasureString(_tytul.Text.Trim(), fTytul);
                    g.DrawString(_tytul.Text.Trim(), fTytul, Brushes.Black, m.Left + (m.Width - sz.Width) / 2, y); y += sz.Height + 16;
                }
                while (i < wiersze.Count)
                {
                    var r = wiersze[i];
                    // A group change is detected by comparing with the last group drawn, so the
                    // rows must arrive ordered by group or a heading would repeat.
                    bool nowaGrupa = r.Str("grupa") != grupa;
                    // When a new group starts, the needed height includes its heading plus 14 for
                    // the 8 and 6 point gaps, so a heading is never left alone at the bottom of a
                    // page.
                    float h = fPoz.GetHeight(g) + (nowaGrupa && _nagl.Checked ? fGrupa.GetHeight(g) + 14 : 0);
                    // When the row does not fit, the page ends with i unchanged. Because grupa has
                    // not been updated yet, the next page redraws the heading before the same row.
                    if (y + h > m.Bottom) { e.HasMorePages = true; return; }
                    if (nowaGrupa)
                    {
                        grupa = r.Str("grupa");
                        if (_nagl.Checked)
                        {
                            y += 8;
                            g.DrawString(r.Str("naglowek"), fGrupa, Brushes.Black, m.Left, y); y += fGrupa.GetHeight(g) + 6;
                        }
                    }
                    // With units on, gram 250 and jm ml give "name   250 ml". When gram is 0, only
                    // the unit follows the name.
                    string linia = r.Str("nazw_mat").Trim() + (_jm.Checked
                        ? "   " + (r.Dec("gram") > 0 ? $"{r.Dec("gram"):0.##} " : "") + r.Str("jm").Trim() : "");
                    // The name is clipped to the margin width minus 120 to leave room for the
                    // right-aligned price.
                    g.DrawString(linia, fPoz, Brushes.Black, new RectangleF(m.Left + 12, y, m.Width - 120, fPoz.GetHeight(g)));
                    if (_ceny.Checked)
                    {
                        string cena = r.Dec("cena").ToString("N2");
                        // The price is right-aligned by subtracting its measured width from the
                        // right margin.
                        g.DrawString(cena, fPoz, Brushes.Black, m.Right - g.MeasureString(cena, fPoz).Width, y);
                    }
                    y += fPoz.GetHeight(g) + 2; i++;
                }
                e.HasMorePages = false;
            };
            using var podglad = new PrintPreviewDialog { Document = d, Width = 900, Height = 1000, UseAntiAlias = true };   // podgląd PRZED wydrukiem
            podglad.ShowDialog(this);
        }
    }
}
