/*
 * Lists dishes with their calculation data and lets the user tick some of them. The ticked dishes'
 * index codes go to the Narzedzia print builder, and the resulting lines are shown in a print
 * preview. Ticks live in an added bool column of the loaded table. Searching and filtering work on
 * its DefaultView, so they hide rows without losing their ticks.
 */
namespace beldaLor.Formy;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;

/// <summary>Wydruk kalkulacji wybranych potraw (ekran / drukarka).</summary>
public sealed class FormWydrukKalkulacji : Form
{
  public FormWydrukKalkulacji(Kontekst k)
  {
    Ui.UstawFormularz(this, "Wydruk kalkulacji", new System.Drawing.Size(900, 600), false);
    // A failed read gives an empty table, so the form still opens, with no rows.
    DataTable dt = Ui.Bezpiecznie(this, () => k.Narzedzia.PotrawyZKalkulacja(), "Odczyt danych") ?? new DataTable();
    dt.Columns.Add("zaznacz", typeof(bool)).DefaultValue = false;
    // Existing rows need an explicit false, because DefaultValue only applies to rows added later.
    foreach (DataRow r in dt.Rows) r["zaznacz"] = false;

    var g = new DataGridView
    {
      Dock = DockStyle.Fill,
      AutoGenerateColumns = false,
      AllowUserToAddRows = false,
      AllowUserToDeleteRows = false,
      RowHeadersWidth = 24,
      SelectionMode = DataGridViewSelectionMode.FullRowSelect,
      BackgroundColor = System.Drawing.SystemColors.Window,
      BorderStyle = BorderStyle.None,
    };
    g.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "zaznacz", HeaderText = "✓", Width = 34 });
    void kol(string pole, string nagl, int szer, string fmt = "")
    {
      g.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = pole, HeaderText = nagl, Width = szer, ReadOnly = true, DefaultCellStyle = { Format = fmt } });
    }
    kol("ind_typ", "Indeks", 70);
    kol("nazw_mat", "Potrawa", 260);
    kol("grupa", "Grupa", 60);
    kol("wydaj", "Wydajność", 80, "0.###");
    kol("gram", "Gramatura", 80, "0.###");
    kol("jm", "J.m.", 45);
    kol("cena", "Cena", 80, "N2");
    kol("cenagas", "Cena gastr.", 85, "N2");
    kol("skladnikow", "Składników", 80);
    g.DataSource = dt;
    // Commits a checkbox click at once, so the row's value changes immediately.
    g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
    g.KeyDown += (_, e) =>
    {
      if (e.KeyCode == Keys.Space && g.CurrentRow?.DataBoundItem is DataRowView rv)
      {
        // Space toggles the current row; a null or non-bool value counts as unticked and becomes
        // true.
        rv["zaznacz"] = !(rv["zaznacz"] is bool b && b);
        e.Handled = true;
      }
    };

    var szukaj = new TextBox { Width = 220, PlaceholderText = "szukaj potrawy" };
    szukaj.TextChanged += (_, _) =>
    {
      // Quotes are doubled, and bracket and wildcard characters are removed, so user text cannot
      // break the LIKE expression; for example ab'c becomes ab''c.
      string filtr = szukaj.Text.Trim().Replace("'", "''").Replace("[", "").Replace("]", "").Replace("%", "").Replace("*", "");
      dt.DefaultView.RowFilter = filtr.Length == 0 ? "" : $"ind_typ LIKE '%{filtr}%' OR nazw_mat LIKE '%{filtr}%'";
    };
    var tylko = new CheckBox { Text = "tylko z kalkulacją", AutoSize = true, Padding = new Padding(10, 4, 0, 0) };
    tylko.CheckedChanged += (_, _) => dt.DefaultView.RowFilter = tylko.Checked ? "skladnikow > 0" : "";
    var panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 7, 8, 0), BackColor = Ui.TloPaska };
    panel.Controls.Add(Ui.Etykieta("Szukaj:"));
    panel.Controls.Add(szukaj);
    panel.Controls.Add(tylko);

    Controls.Add(g);
    Controls.Add(panel);
    Controls.Add(Ui.PasekPrzyciskow(
      Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
      Ui.PrzyciskGlowny("Drukuj", (_, _) =>
      {
        g.EndEdit();
        // Ticked rows are gathered from the whole table, including rows hidden by the current
        // filter.
        List<string> ind = dt.Rows.Cast<DataRow>().Where(r => r["zaznacz"] is bool b && b).Select(r => r.Str("ind_typ")).ToList();
        if (ind.Count == 0) { Ui.Uwaga(this, "Nie wybrano kalkulacji do wydruku (zaznacz potrawy).", "Wydruk kalkulacji"); return; }
        List<string>? wiersze = Ui.Bezpiecznie(this, () => k.Narzedzia.WydrukKalkulacji(ind, k.Ustawienia.Naglowek), "Odczyt danych");
        if (wiersze is null) return;
        // Output no longer than the header plus three lines counts as empty: with a 4-line header,
        // 7 lines or fewer means there is nothing to print.
        if (wiersze.Count <= k.Ustawienia.Naglowek.Length + 3)
        {
          Ui.Uwaga(this, "Wybrane potrawy nie mają kalkulacji (albo wydajność = 0).", "Wydruk kalkulacji");
          return;
        }
        FormPodgladBonu.PokazZDrukiem(this, "Kalkulacje potraw", wiersze);
      }, 110),
      Ui.Przycisk("Zaznacz / odznacz wszystkie", (_, _) =>
      {
        // Works on visible rows only: if all of them are ticked they are all cleared, otherwise
        // all of them are ticked.
        List<DataRowView> widok = dt.DefaultView.Cast<DataRowView>().ToList();
        bool nowa = !widok.All(v => v["zaznacz"] is bool b && b);
        foreach (DataRowView v in widok) v["zaznacz"] = nowa;
      }, 180)));
  }
}
