/*
 * Presents the result of comparing a stocktake count with the book stock as a grid and lets the
 * user save it as an INW document or print it. Every position in w.Wszystkie becomes a row in a
 * DataTable. A boolean "dok" column marks the positions that also belong to w.Roznice, which are
 * the ones going into the document. A checkbox filters the view on that column. Saving goes
 * through k.Inwentaryzacja.Zapisz after two confirmations, and printing uses only the differences.
 */
using System.Data;
using CustomGrid;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Raport różnic inwentaryzacyjnych: wynik porównania spisu z naturą,
/// „Zapisz inwentaryzację” → dokument INW-{mag}.
/// </summary>
public sealed class FormWynikInwentaryzacji : Form
{
    public FormWynikInwentaryzacji(Kontekst k, WynikInwentaryzacji w, string magazyn)
    {
        Ui.UstawFormularz(this, $"Raport różnic inwentaryzacyjnych – {magazyn}, na dzień {w.NaDzien:yyyy-MM-dd HH:mm}" +
                                (w.Czesciowa ? " (częściowa)" : ""), new System.Drawing.Size(1100, 620), false);

        CustomDataGridView g = Gridy.Nowy("inwent_wynik", "Raport różnic inwentaryzacyjnych", new[]
        {
            new Kol("ind_mat", "Indeks", 65), new Kol("nazwasur", "Surowiec", 200), new Kol("jm", "J.m.", 40),
            new Kol("stanis", "Spis surowca", 90, "N3"), new Kol("stanip", "W potrawach", 90, "N3"),
            new Kol("stani", "Stan z natury", 95, "N3"), new Kol("stank", "Stan kartot.", 95, "N3"),
            new Kol("roznica", "Różnica", 90, "N3"),
            new Kol("cenazak", "Cena zak.", 75, "N2"), new Kol("wartosc_zak", "Wart. zak.", 90, "N2"),
            new Kol("wartosc_gas", "Wart. gastr.", 90, "N2"), new Kol("vat", "Vat", 35)
        });
        // Columns are added as strings first, then decimals, then the flag, and the values in
        // Rows.Add below must follow exactly this order.
        DataTable dt = new();
        foreach (string c in new[] { "ind_mat", "nazwasur", "jm", "vat" })
        {
            dt.Columns.Add(c, typeof(string));
        }

        foreach (string c in new[] { "stanis", "stanip", "stani", "stank", "roznica", "cenazak", "wartosc_zak", "wartosc_gas" })
        {
            dt.Columns.Add(c, typeof(decimal));
        }

        dt.Columns.Add("dok", typeof(bool));
        // Membership is tested with the equality of PozycjaInwentaryzacji, so each row of the full
        // list is flagged when the same position appears among the differences.
        var doDokumentu = w.Roznice.ToHashSet();
        foreach (PozycjaInwentaryzacji p in w.Wszystkie)
        {
            // Only the two value columns are rounded to 2 decimals; quantities and prices go in as
            // they are.
            dt.Rows.Add(p.Indeks, p.Nazwa, p.Jm, p.Vat, p.SpisSurowca, p.SpisWPotrawach, p.StanNatury,
                p.StanKartotekowy, p.Roznica, p.CenaZak, Math.Round(p.WartoscZak, 2), Math.Round(p.WartoscGas, 2),
                doDokumentu.Contains(p));
        }

        var tylko = new CheckBox
        {
            Text = "Tylko różnice wchodzące do dokumentu", AutoSize = true, Checked = true,
            Padding = new Padding(8, 6, 0, 0)
        };
        // The "dok = true" filter hides rows that do not enter the document, and an empty filter
        // shows every row again.
        void Filtruj() => dt.DefaultView.RowFilter = tylko.Checked ? "dok = true" : "";
        tylko.CheckedChanged += (_, _) => Filtruj();
        // Applies the initial checked state before binding, so the grid first shows only document
        // rows.
        Filtruj();
        g.DataSource = dt;
        g.CellFormatting += (_, e) =>
        {
            // Only non-zero differences in data rows are coloured, red when negative and green
            // when positive. Zero keeps the default colour.
            if (e.RowIndex >= 0 && g.Columns[e.ColumnIndex].Name == "roznica" && e.Value is decimal d && d != 0)
            {
                e.CellStyle.ForeColor = d < 0 ? Color.Firebrick : Color.ForestGreen;
            }
        };

        var pasek = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 4, 8, 0), BackColor = Ui.TloPaska
        };
        pasek.Controls.Add(tylko);
        // The count comes from the set of differences and does not change with the filter
        // checkbox.
        pasek.Controls.Add(new Label
        {
            AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(20, 8, 0, 0),
            Text = $"Pozycji w dokumencie: {doDokumentu.Count}    " +
                   $"wartość różnic (ceny zakupu): {Ui.Kwota(w.Razem)}    w cenach gastr.: {Ui.Kwota(w.RazemGas)}"
        });

        Button zapisz = Ui.PrzyciskGlowny("Zapisz inwentaryzację", (_, _) =>
        {
            // Saving requires two separate confirmations, and declining either one leaves the form
            // unchanged.
            if (!Ui.Pytanie(this, "Zapisać inwentaryzację?", "Zapis inwentaryzacji"))
            {
                return;
            }

            if (!Ui.Pytanie(this, "Jestem pewien, że chcę zakończyć inwentaryzację, w razie pomyłki wykasuję " +
                                  "dokument INW i wykonam ją ponownie.", "Zapis inwentaryzacji"))
            {
                return;
            }

            try
            {
                long id = k.Inwentaryzacja.Zapisz(w, k.IdPracownika);
                Ui.Info(this, $"Inwentaryzacja zapisana (dokument INW-{w.Magazyn}, id {id}). " +
                              "Wydrukuj stany na dzień inwentaryzacji.", "Uwaga");
                // On success the dialog result is set to OK, which closes a modally shown form. On
                // an exception the form stays open with the error.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Ui.Blad(this, "Zapis inwentaryzacji nie powiódł się:\n\n" + ex.Message);
            }
        }, 160);
        Button drukuj = Ui.Przycisk("Drukuj raport", (_, _) =>
        {
            // The printout is built from w.Roznice only, whatever the grid filter currently shows.
            Sala.FormPodgladBonu.PokazZDrukiem(this, "Raport różnic inwentaryzacyjnych",
                InwentaryzacjaRepo.WydrukRoznic(k.Ustawienia.Naglowek,
                    $"RAPORT RÓŻNIC INWENTARYZACYJNYCH   magazyn {magazyn}   " +
                    $"na dzień {w.NaDzien:yyyy-MM-dd HH:mm}" + (w.Czesciowa ? "   (częściowa)" : ""),
                    w.Roznice));
        }, 110);

        Controls.Add(g);
        Controls.Add(pasek);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            zapisz, drukuj,
            Ui.Przycisk("Excel", (_, _) => g.SaveGridToExcel(true), 70)));
    }
}
