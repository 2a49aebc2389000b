/*
 * A dialog for splitting an order: it copies the given item table, adds current and new quantity
 * columns to the copy, and lets the user move quantities between them by clicking the grid's
 * quantity cells or the arrow buttons. Every move goes through Przenies, which shifts quantity
 * within the selected row, repaints that row and recomputes both totals through Sumuj. On
 * confirmation, Zatwierdz fills DoNowego with each row's nonzero new quantity, keyed by item id,
 * and closes with OK. A split where nothing was moved closes as Cancel, and the caller reads
 * DoNowego after the dialog returns.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Podział zamówienia: pozycje przenosi się między bieżące zamówienie a nowe.
/// Zwraca słownik id pozycji zamówienia → liczba przeniesiona do nowego zamówienia.</summary>
public sealed class FormPodzial : Form
{
    private readonly DataTable _poz;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        RowHeadersVisible = false, AutoGenerateColumns = false,
        BackgroundColor = Color.White, Font = new("Segoe UI Semibold", 11f)
    };
    private readonly Label _sumaBiezace = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Dotyk.Pogrubiona };
    private readonly Label _sumaNowe = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                                               Font = Dotyk.Pogrubiona, ForeColor = Color.DarkGreen };

    public Dictionary<long, decimal> DoNowego { get; } = new();

    public FormPodzial(DataTable pozycje, string tytul)
    {
        Dotyk.Ustaw(this, tytul, new Size(860, 600));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimumSize = new Size(700, 450);
        // The dialog works on a copy, so the caller's table stays untouched and the two added
        // columns exist only in the copy.
        _poz = pozycje.Copy();
        _poz.Columns.Add("biezace", typeof(decimal));
        _poz.Columns.Add("nowe", typeof(decimal));
        foreach (DataRow r in _poz.Rows)
        {
            // Every item starts fully in the current order: a row with ilosc 3 starts as biezace 3
            // and nowe 0.
            r["biezace"] = r.Dec("ilosc");
            r["nowe"] = 0m;
        }

        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "usluga", HeaderText = "Potrawa", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "cena", HeaderText = "Cena", Width = 80,
                                                          DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "biezace", HeaderText = "Bieżące zamówienie", Width = 150,
                                                          DefaultCellStyle = { Format = "0.###", Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "nowe", HeaderText = "Nowe zamówienie", Width = 150,
            DefaultCellStyle = { Format = "0.###", Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = Color.DarkGreen }
        });
        _grid.RowTemplate.Height = 36;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10f);
        _grid.DataSource = _poz;
        // Column indices follow the order in which columns are added above, so index 2 is the
        // current quantity and index 3 is the new one. Header clicks have RowIndex -1 and are
        // ignored.
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex == 2) Przenies(+1);          // „→" – do nowego
            else if (e.ColumnIndex == 3) Przenies(-1);     // „←" – z powrotem
        };

        var strzalki = new TableLayoutPanel { Dock = DockStyle.Right, Width = 120, RowCount = 6, Padding = new Padding(6) };
        // Six equal rows stack the navigation arrows around the four transfer buttons.
        for (var i = 0; i < 6; i++) strzalki.RowStyles.Add(new RowStyle(SizeType.Percent, 16.6f));
        strzalki.Controls.Add(Dotyk.Przycisk("▲", (_, _) => Przesun(-1)), 0, 0);
        strzalki.Controls.Add(Dotyk.Przycisk("→", (_, _) => Przenies(+1)), 0, 1);
        strzalki.Controls.Add(Dotyk.Przycisk("⇉", (_, _) => Przenies(+1, calosc: true)), 0, 2);
        strzalki.Controls.Add(Dotyk.Przycisk("←", (_, _) => Przenies(-1)), 0, 3);
        strzalki.Controls.Add(Dotyk.Przycisk("⇇", (_, _) => Przenies(-1, calosc: true)), 0, 4);
        strzalki.Controls.Add(Dotyk.Przycisk("▼", (_, _) => Przesun(+1)), 0, 5);

        var sumy = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 34, ColumnCount = 2, Padding = new Padding(8, 0, 8, 0) };
        sumy.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        sumy.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        sumy.Controls.Add(_sumaBiezace, 0, 0);
        sumy.Controls.Add(_sumaNowe, 1, 0);

        var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 74, ColumnCount = 2, Padding = new Padding(6) };
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        dol.Controls.Add(Dotyk.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }), 0, 0);
        dol.Controls.Add(Dotyk.Przycisk("Podziel zamówienie", (_, _) => Zatwierdz(), beldaLor.Wspolne.Ui.Akcent), 1, 0);

        Controls.Add(_grid);
        Controls.Add(strzalki);
        Controls.Add(sumy);
        Controls.Add(dol);
        Sumuj();
    }

    /// <summary>
    /// This is the data row behind the selected grid row, or null when nothing is selected;
    /// Przenies reads and writes quantities through it.
    /// </summary>
    private DataRow? Biezacy => (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;

    private void Przesun(int o)
    {
        if (_grid.Rows.Count == 0) return;
        // The index is clamped so that ▲ on the first row or ▼ on the last row stays put. With no
        // current row the move starts from index 0, so ▼ selects row 1.
        var i = Math.Clamp((_grid.CurrentRow?.Index ?? 0) + o, 0, _grid.Rows.Count - 1);
        _grid.CurrentCell = _grid.Rows[i].Cells[0];
    }

    /// <summary>kierunek: +1 – do nowego zamówienia, −1 – z powrotem. calosc: cała liczba pozycji
    /// (inaczej – jedna sztuka; przy liczbie nie większej niż jedna – całość).</summary>
    private void Przenies(int kierunek, bool calosc = false)
    {
        var r = Biezacy;
        if (r == null) return;
        var zrodlo = kierunek > 0 ? "biezace" : "nowe";
        var cel = kierunek > 0 ? "nowe" : "biezace";
        var liczba = r.Dec(zrodlo);
        if (liczba <= 0) return;
        // A single move takes one unit unless at most one remains, and then everything left moves.
        // For example, with 2.5 in the source, → leaves 1.5, then 0.5, and the next press moves
        // the final 0.5. With calosc set, the whole remaining source amount always moves.
        var krok = !calosc && liczba > 1 ? 1m : liczba;
        r[zrodlo] = liczba - krok;
        r[cel] = r.Dec(cel) + krok;
        // The current row is repainted so the grid shows the changed quantities right away.
        _grid.InvalidateRow(_grid.CurrentRow!.Index);
        Sumuj();
    }

    private void Sumuj()
    {
        decimal s1 = 0m, s2 = 0m;
        foreach (DataRow r in _poz.Rows)
        {
            // Unit price after the percentage discount: cena 20 with upust 10 gives 18, so 2 units
            // on the new side add 36 to that side's total.
            var brutto = r.Dec("cena") * (100m - r.Dec("upust")) / 100m;
            s1 += r.Dec("biezace") * brutto;
            s2 += r.Dec("nowe") * brutto;
        }
        _sumaBiezace.Text = "Zostaje: " + s1.ToString("N2", CultureInfo.CurrentCulture);
        _sumaNowe.Text = "Nowe zamówienie: " + s2.ToString("N2", CultureInfo.CurrentCulture);
    }

    private void Zatwierdz()
    {
        // The dictionary is rebuilt on each confirm, so an attempt that was abandoned at the
        // question below leaves no stale entries.
        DoNowego.Clear();
        foreach (DataRow r in _poz.Rows)
            if (r.Dec("nowe") != 0m) DoNowego[r.Long("id")] = r.Dec("nowe");
        // If nothing was moved there is no split, so the dialog reports Cancel, just like the
        // Anuluj button.
        if (DoNowego.Count == 0) { DialogResult = DialogResult.Cancel; Close(); return; }
        // When every row's current quantity is zero, the user must confirm leaving the original
        // order empty. Declining keeps the dialog open with the split unchanged.
        if (_poz.Rows.Cast<DataRow>().All(r => r.Dec("biezace") == 0m)
            && !Ui.Pytanie(this, "Do nowego zamówienia przeniesiono wszystkie pozycje – bieżące zamówienie zostanie puste. Kontynuować?")) return;
        DialogResult = DialogResult.OK;
        Close();
    }
}
