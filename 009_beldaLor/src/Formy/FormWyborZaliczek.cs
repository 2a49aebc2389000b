/*
 * Lets the user pick which advance invoices the current invoice settles. The caller's table gets a
 * writable zaznacz column with every row preselected, the grid edits that column, and Zatwierdź
 * turns the ticked rows into the ids in Wybrane. After Cancel, Wybrane stays an empty list.
 */
namespace beldaLor.Formy;

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Wspolne;

/// <summary>Wybór faktur zaliczkowych rozliczanych daną fakturą – wymagane w KSeF.</summary>
internal sealed class FormWyborZaliczek : Form
{
  private readonly CustomDataGridView _grid;
  private readonly DataTable _dt;

  public List<long> Wybrane { get; private set; } = new();

  public FormWyborZaliczek(DataTable zaliczki)
  {
    _dt = zaliczki;
    // The caller's table is changed in place; its columns are unlocked so the grid can write the
    // tick.
    if (!_dt.Columns.Contains("zaznacz")) _dt.Columns.Add("zaznacz", typeof(int));
    foreach (DataColumn kol in _dt.Columns) kol.ReadOnly = false;
    foreach (DataRow r in _dt.Rows) r["zaznacz"] = 1;

    Ui.UstawFormularz(this, "Faktury zaliczkowe rozliczane tą fakturą", new Size(620, 400));
    _grid = Gridy.Nowy("ksef_zaliczki", "Faktury zaliczkowe", new[]
    {
      new Kol("zaznacz", "", 28, ""),
      new Kol("sdow", "Faktura zaliczkowa", 140, ""),
      new Kol("data", "Data", 110, "yyyy-MM-dd"),
      new Kol("kwota", "Kwota", 90, "N2"),
      new Kol("zaplata", "Zapłata", 90, "N2"),
      new Kol("id", "Id", 55, "", false),
    });
    _grid.ReadOnly = false;
    // Commits a tick immediately, so the DataRow sees the change without the user leaving the
    // cell.
    _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
    _grid.DataSource = _dt;
    Controls.Add(_grid);
    Controls.Add(new Label
    {
      Dock = DockStyle.Top,
      Height = 34,
      Padding = new Padding(8, 8, 8, 0),
      Text = "Faktura rozlicza zaliczki – zaznacz faktury zaliczkowe, które rozlicza (wymagane w KSeF).",
    });
    Controls.Add(Ui.PasekPrzyciskow(
      Ui.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 90),
      Ui.PrzyciskGlowny("Zatwierdź", (_, _) =>
      {
        _grid.EndEdit();
        // Returns only rows whose zaznacz equals 1, taking each one's id column.
        Wybrane = _dt.Rows.Cast<DataRow>()
          .Where(r => Convert.ToInt32(r["zaznacz"]) == 1)
          .Select(r => r.Long("id")).ToList();
        DialogResult = DialogResult.OK;
        Close();
      }, 110)));
  }
}
