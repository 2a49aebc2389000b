/*
 * Builds read-only CustomDataGridView tables from Kol column definitions and keeps each table's
 * column layout as a JSON file named after the table under the user's AppData\beldaLor\gridy
 * folder. On creation, a saved layout is merged with the current default columns, and the column
 * menu events save the layout, reapply the defaults or delete the file. The helpers below read the
 * "id" of the current bound row and rebind a grid while putting the cursor back on the same
 * record.
 */
using System.Data;
using System.Windows.Forms;
using CustomGrid;
using Newtonsoft.Json;

namespace beldaLor.Wspolne;

/// <summary>Pojedyncza kolumna biblioteki (CustomDataGridView).</summary>
public sealed record Kol(string Pole, string Naglowek, int Szerokosc = 100, string Format = "", bool Widoczna = true);

/// <summary>
/// Jednolite tabele (CustomDataGridView): menu kolumn – Zapisz układ / Przywróć widok domyślny / Wyzeruj układ,
/// układ zapisywany w pliku pod nazwą tabeli.
/// </summary>
public static class Gridy
{
    /// <summary>
    /// The folder is created on every access, so writing a layout never fails because the directory
    /// is missing; CreateDirectory does nothing if it already exists.
    /// </summary>
    private static string Folder
    {
        get
        {
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "beldaLor", "gridy");
            Directory.CreateDirectory(f);
            return f;
        }
    }

    /// <summary>Tworzy tabelę wyłącznie do odczytu z menu kontekstowym (CustomDataGridView).</summary>
    public static CustomDataGridView Nowy(string nazwa, string naglowekWydruku, params Kol[] kolumny)
    {
        var g = new CustomDataGridView
        {
            Name = nazwa, Dock = DockStyle.Fill,
            AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            RowHeadersWidth = 24, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
            PrintHeader = naglowekWydruku, PreventEnterNextRow = true
        };
        g.RowTemplate.Height = 24;
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 249, 252);
        g.ColumnHeadersDefaultCellStyle.Font = Ui.CzcionkaPogrubiona;
        g.EnableHeadersVisualStyles = true;

        // Name and DataMember both come from Pole, and Wczytaj matches saved columns to these
        // defaults by Name. DisplayIndex follows the order of the arguments.
        var domyslne = kolumny.Select((k, i) => new CustomGridColumnDO
        {
            DisplayIndex = i, Name = k.Pole, Header = k.Naglowek, DataMember = k.Pole,
            Width = k.Szerokosc, Visible = k.Widoczna, Type = "DataGridViewTextBoxColumn",
            ReadOnly = true, Format = k.Format
        }).ToList();

        // Every layout change goes through this function, so the column menu is switched on again
        // after each change.
        void UstawUklad(List<CustomGridColumnDO> kol) { g.ColumnsSet(kol, true); g.MenuEnabled = true; }

        UstawUklad(Wczytaj(nazwa, domyslne) ?? domyslne);
        g.SaveColumnsMenuClicked += (_, e) =>
        {
            try
            {
                // Saves the column list supplied by the event and overwrites any earlier file; a
                // failed write is reported in a message box and not thrown.
                File.WriteAllText(Plik(nazwa), JsonConvert.SerializeObject(e.ColumnList.ToList(), Formatting.Indented));
                Ui.Info(g.FindForm(), "Układ tabeli został zapisany.");
            }
            catch (Exception ex) { Ui.Blad(g.FindForm(), "Nie udało się zapisać układu: " + ex.Message); }
        };
        // Reapplies the defaults but keeps the file, so the saved layout returns the next time the
        // table is created.
        g.UkladDomyslnyClicked += (_, _) => UstawUklad(domyslne);
        // Deleting the file, with any error ignored, makes the next creation use the defaults as
        // well.
        g.UkladZerujClicked += (_, _) => { try { File.Delete(Plik(nazwa)); } catch { } UstawUklad(domyslne); };
        return g;
    }

    private static string Plik(string nazwa) => Path.Combine(Folder, nazwa + ".json");

    /// <summary>Zapisany układ + nowe kolumny programu, które nie istniały w plikach starszych wersji.</summary>
    private static List<CustomGridColumnDO>? Wczytaj(string nazwa, List<CustomGridColumnDO> domyslne)
    {
        try
        {
            var plik = Plik(nazwa);
            // Returning null for a missing, empty or unreadable file makes the caller fall back to
            // the defaults.
            if (!File.Exists(plik)) return null;
            var zapisane = JsonConvert.DeserializeObject<List<CustomGridColumnDO>>(File.ReadAllText(plik));
            if (zapisane == null || zapisane.Count == 0) return null;
            // Default columns absent from the file are added at the end: with 5 saved columns, a
            // new column gets DisplayIndex 5 and the list grows to 6.
            foreach (var d in domyslne.Where(d => zapisane.All(z => z.Name != d.Name)))
            {
                d.DisplayIndex = zapisane.Count;
                zapisane.Add(d);
            }
            // Saved columns that are no longer among the defaults are dropped; the saved order of
            // the rest is kept.
            return zapisane.Where(z => domyslne.Any(d => d.Name == z.Name)).ToList();
        }
        catch { return null; }
    }

    public static long IdBiezacego(this DataGridView g)
    {
        // Returns 0 when there is no current row, the row is not bound to a DataRowView, the table
        // has no "id" column or the value is DBNull, so 0 means no record.
        return g.CurrentRow?.DataBoundItem is DataRowView drv && drv.Row.Table.Columns.Contains("id")
                  && drv["id"] != DBNull.Value
            ? Convert.ToInt64(drv["id"])
            : 0;
    }

    /// <summary>Wiersz bieżący w postaci obiektu DataRow (dla delegatów – kol/nkol niezależnie od sortowania).</summary>
    public static DataRow? WierszBiezacy(DataGridView g)
    {
        // Null when there is no current row or it is not bound to a DataRowView. The DataRow
        // itself does not depend on how the view is sorted.
        return (g.CurrentRow?.DataBoundItem as DataRowView)?.Row;
    }

    /// <summary>Zasila tabelę i wraca do rekordu o podanym id (lub bieżącego), w pierwszej widocznej kolumnie.</summary>
    public static void Zasil(DataGridView g, DataTable dane, long zaznaczId = 0)
    {
        // The id is read before DataSource is replaced, because rebinding resets the current row.
        var id = zaznaczId != 0 ? zaznaczId : IdBiezacego(g);
        g.DataSource = dane;
        if (id == 0 || !dane.Columns.Contains("id")) return;
        foreach (DataGridViewRow row in g.Rows)
        {
            if (row.DataBoundItem is DataRowView drv && drv["id"] != DBNull.Value && Convert.ToInt64(drv["id"]) == id)
            {
                // Looks for the first visible column in Columns collection order, because a hidden
                // cell cannot become CurrentCell. If the id is not found, the grid keeps whatever
                // current row the binding gave it.
                var col = g.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
                if (col == null) break;
                g.CurrentCell = row.Cells[col.Index];
                return;
            }
        }
    }
}
