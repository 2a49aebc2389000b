/*
 * Shows a yearly GUS report in two tabbed grids: totals per month, and guests per country with one
 * column per month. Wykonaj reads the year from _rok and fetches both tables from the context's
 * Zestawienia. It sets the print headers and data sources only when both fetches succeed. It runs
 * once when the form is first shown and again on Pokaż. Drukuj and Excel act on the grid of the
 * selected tab.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Sprawozdanie GUS w przekroju miesięcy i państw.</summary>
public sealed class FormRaportGus : Form
{
    readonly Kontekst _k;
    readonly CustomDataGridView _gMiesiace, _gPanstwa;
    /// <summary>
    /// The initial assignment of Value must fall within 1990–2100, or it throws.
    /// </summary>
    readonly NumericUpDown _rok = new() { Minimum = 1990, Maximum = 2100, Width = 70 };

    public FormRaportGus(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Sprawozdanie GUS", new Size(1100, 680), false);

        _gMiesiace = Gridy.Nowy("grdRapGusMiesiace", "GUS – miesiące",
            new Kol("nazwa", "Miesiąc", 110), new Kol("korzystajacy", "Korzystający", 90),
            new Kol("korzystajacy_zagr", "w tym zagr.", 85), new Kol("noclegi", "Udzielone noclegi", 110),
            new Kol("noclegi_zagr", "w tym zagr.", 85), new Kol("pokoje", "Wynajęte pokoje", 105),
            new Kol("pokoje_zagr", "w tym zagr.", 85), new Kol("pokojonoce", "Pokojonoce", 90));

        var kolPanstw = new System.Collections.Generic.List<Kol> { new("panstwo", "Państwo", 160),
            new("korzystajacy", "Korzystający", 90), new("noclegi", "Noclegi", 80) };
        // Month headers always come from pl-PL, whatever the system culture. The column keys use
        // two digits, so month 3 becomes m03.
        var kultura = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        for (int m = 1; m <= 12; m++)
            kolPanstw.Add(new Kol($"m{m:00}", kultura.DateTimeFormat.GetAbbreviatedMonthName(m), 45));
        _gPanstwa = Gridy.Nowy("grdRapGusPanstwa", "GUS – państwa", kolPanstw.ToArray());

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var kartaM = new TabPage("Miesiące"); kartaM.Controls.Add(_gMiesiace);
        var kartaP = new TabPage("Wg państw (korzystający)"); kartaP.Controls.Add(_gPanstwa);
        tabs.TabPages.Add(kartaM);
        tabs.TabPages.Add(kartaP);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(8, 8, 8, 4), BackColor = Ui.TloPaska
        };
        panel.Controls.Add(new Label { Text = "Rok:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        panel.Controls.Add(_rok);
        panel.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => Wykonaj(), 90));
        // Tab index 0 is the Miesiące page, so any other index prints the country grid.
        panel.Controls.Add(Ui.Przycisk("Drukuj", (_, _) => (tabs.SelectedIndex == 0 ? _gMiesiace : _gPanstwa).Drukuj(), 80));
        panel.Controls.Add(Ui.Przycisk("Excel", (_, _) => (tabs.SelectedIndex == 0 ? _gMiesiace : _gPanstwa).SaveGridToExcel(true), 80));
        panel.Controls.Add(new Label
        {
            Text = "Liczone z meldunków (Z); zagraniczny = państwo gościa inne niż Polska. Noclegi = osobonoce w miesiącu.",
            AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(12, 6, 0, 0)
        });

        Controls.Add(tabs);
        Controls.Add(panel);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100)));

        // In January the default is the previous year, since that year's report is then the likely
        // one; in any other month it is the current year.
        _rok.Value = DateTime.Today.Month == 1 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
        // Loading on Shown lets the window appear first and gives any error message a visible
        // owner.
        Shown += (_, _) => Wykonaj();
    }

    void Wykonaj()
    {
        int rok = (int)_rok.Value;
        System.Data.DataTable? m = null, p = null;
        // Both tables are fetched in one wrapped call; if either fails, neither grid is updated
        // and both keep their previous data.
        if (!Ui.Bezpiecznie(this, () => { m = _k.Zestawienia.GusMiesiace(rok); p = _k.Zestawienia.GusPanstwa(rok); },
                "Sprawozdanie GUS"))
            return;
        _gMiesiace.PrintHeader = $"Sprawozdanie GUS {rok} – miesiące";
        _gPanstwa.PrintHeader = $"Sprawozdanie GUS {rok} – wg państw";
        _gMiesiace.DataSource = m;
        _gPanstwa.DataSource = p;
    }
}
