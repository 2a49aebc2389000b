/*
 * Builds configured CustomDataGridView tables whose columns come from Kol descriptions. Each table
 * keeps its column layout as a JSON file named after the table in the user's application data
 * folder. A saved layout is merged with the current default columns on load. Menu events save the
 * layout, restore the defaults or delete the saved file. An optional set of editable column names
 * makes those cells editable and yellow. Further helpers read the current bound row or id and
 * rebind a DataTable while keeping the selection on the same id.
 */
using System.Drawing.Printing;
using System.Windows.Forms;
using CustomGrid;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using Newtonsoft.Json;

namespace weldaZa.Wspolne;

/// <summary>Opis kolumny tabeli tworzonej przez <see cref="Gridy.Nowy(string, string, Kol[])"/>.</summary>
public sealed record Kol(string Pole, string Naglowek, int Szerokosc = 100, string Format = "", bool Widoczna = true);

public static class Gridy
{
    /// <summary>
    /// The directory is created on every read, so writes to Plik paths need no separate check.
    /// </summary>
    private static string Folder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "weldaZa", "gridy");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Tworzy skonfigurowaną tabelę z zapisywanym układem kolumn.</summary>
    public static CustomDataGridView Nowy(string nazwa, string naglowekWydruku, params Kol[] kolumny)
        => Nowy(nazwa, naglowekWydruku, null, kolumny);

    /// <summary>
    /// Jak wyżej – plus komórki w trybie edycji (jednoklik rozpoczyna wpisywanie). Tło edytowalnych
    /// komórek jest żółte – czytelne także przy zaznaczeniu wiersza.</summary>
    public static CustomDataGridView Nowy(string nazwa, string naglowekWydruku, ICollection<string>? edytowalne, params Kol[] kolumny)
    {
        var g = new CustomDataGridView
        {
            Name = nazwa,
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersWidth = 24,
            BackgroundColor = System.Drawing.SystemColors.Window,
            BorderStyle = BorderStyle.None,
            PrintHeader = naglowekWydruku,
            PreventEnterNextRow = true,
        };
        g.RowTemplate.Height = 24;
        g.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
        g.ColumnHeadersDefaultCellStyle.Font = Ui.CzcionkaPogrubiona;
        g.EnableHeadersVisualStyles = true;
        // The default layout numbers columns in argument order; Pole is used both as the column
        // name and as the bound data member.
        var domyslne = kolumny.Select((k, i) => new CustomGridColumnDO
        {
            DisplayIndex = i,
            Name = k.Pole,
            Header = k.Naglowek,
            DataMember = k.Pole,
            Width = k.Szerokosc,
            Visible = k.Widoczna,
            Type = "DataGridViewTextBoxColumn",
            ReadOnly = true,
            Format = k.Format,
        }).ToList();
        // It has no effect without an editable set; a column named "zaznacz" (any letter case)
        // keeps its own setting; every other column is writable only if its name is in the set.
        void UstawReadOnly(DataGridViewColumn c)
        {
            if (edytowalne is null || c.Name.Equals("zaznacz", StringComparison.OrdinalIgnoreCase)) return;
            c.ReadOnly = !edytowalne.Contains(c.Name);
        }
        if (edytowalne is not null)
        {
            g.ReadOnly = false;
            var zolty = System.Drawing.Color.FromArgb(255, 245, 157);
            var zoltyZaznaczony = System.Drawing.Color.FromArgb(255, 213, 79);
            // Only writable columns listed as editable are coloured; the negative indexes of
            // header cells are skipped.
            g.CellFormatting += (_, e) =>
            {
                if (e.CellStyle is null || e.ColumnIndex < 0 || e.RowIndex < 0) return;
                var kol = g.Columns[e.ColumnIndex];
                if (kol.ReadOnly || !edytowalne.Contains(kol.Name)) return;
                e.CellStyle.BackColor = zolty;
                e.CellStyle.SelectionBackColor = zoltyZaznaczony;
                e.CellStyle.SelectionForeColor = System.Drawing.Color.Black;
            };
            // Columns added later get the same read-only rule as existing ones.
            g.ColumnAdded += (_, e) => UstawReadOnly(e.Column);
            g.EditMode = DataGridViewEditMode.EditOnEnter;
        }
        // Read-only flags are applied again after every layout change, so defaults and reset keep
        // the editable set.
        void UstawUklad(List<CustomGridColumnDO> uklad)
        {
            g.ColumnsSet(uklad, true);
            g.MenuEnabled = true;
            foreach (DataGridViewColumn c in g.Columns)
                UstawReadOnly(c);
        }
        // When no usable saved layout exists, Wczytaj returns null and the defaults are used.
        UstawUklad(Wczytaj(nazwa, domyslne) ?? domyslne);
        g.SaveColumnsMenuClicked += (_, ev) =>
        {
            try
            {
                // The column list from the event overwrites nazwa.json; write errors are shown as
                // a message, not thrown.
                File.WriteAllText(Plik(nazwa), JsonConvert.SerializeObject(ev.ColumnList.ToList(), Formatting.Indented));
                Ui.Info(g.FindForm(), "Układ tabeli został zapisany.", "weldaZa");
            }
            catch (Exception ex) { Ui.Blad(g.FindForm(), "Nie udało się zapisać układu: " + ex.Message, "weldaZa – błąd"); }
        };
        // "Default" only applies the default layout; the saved file stays and is loaded at the
        // next start, while reset below also deletes it, ignoring errors.
        g.UkladDomyslnyClicked += (_, _) => UstawUklad(domyslne);
        g.UkladZerujClicked += (_, _) =>
        {
            try { File.Delete(Plik(nazwa)); } catch { }
            UstawUklad(domyslne);
        };
        return g;
    }

    /// <summary>
    /// For example, nazwa "towary" gives the file "towary.json" under weldaZa\gridy in the
    /// application data folder.
    /// </summary>
    private static string Plik(string nazwa) => Path.Combine(Folder, nazwa + ".json");

    private static List<CustomGridColumnDO>? Wczytaj(string nazwa, List<CustomGridColumnDO> domyslne)
    {
        try
        {
            var plik = Plik(nazwa);
            if (!File.Exists(plik)) return null;
            var zapisane = JsonConvert.DeserializeObject<List<CustomGridColumnDO>>(File.ReadAllText(plik));
            // A missing, unreadable or empty file gives null; the catch below turns any read or
            // parse error into null as well.
            if (zapisane is null or { Count: 0 }) return null;
            // Zapisane kolumny, których nie ma już w widoku, wypadają z układu; pozostałe dostają
            // kolejne numery bez luk.
            var wynik = zapisane.Where(z => domyslne.Any(d => d.Name == z.Name)).OrderBy(z => z.DisplayIndex).ToList();
            // For example, kept columns saved with DisplayIndex 0, 3 and 7 become 0, 1 and 2.
            for (var i = 0; i < wynik.Count; i++) wynik[i].DisplayIndex = i;
            // Default columns absent from the saved file are added at the end: defaults A, B, C
            // with saved B, A give B=0, A=1, C=2.
            foreach (var d in domyslne.Where(d => wynik.All(z => z.Name != d.Name)))
            {
                // The JSON round trip copies the default column, so setting DisplayIndex does not
                // change the shared default list.
                var nowa = JsonConvert.DeserializeObject<CustomGridColumnDO>(JsonConvert.SerializeObject(d))!;
                nowa.DisplayIndex = wynik.Count;
                wynik.Add(nowa);
            }
            return wynik;
        }
        catch { return null; }
    }

    /// <summary>Id bieżącego wiersza (kolumna "id") albo 0.</summary>
    public static long IdBiezacego(DataGridView g)
    {
        // Returns 0 when there is no current row, the row is not a DataRowView, the table has no
        // "id" column or the value is DBNull.
        var v = (g.CurrentRow?.DataBoundItem as System.Data.DataRowView);
        return v is not null && v.Row.Table.Columns.Contains("id") && v["id"] != DBNull.Value
            ? Convert.ToInt64(v["id"])
            : 0;
    }

    /// <summary>Bieżący wiersz jako DataRow (albo null dla grida bez źródła wierszowego).</summary>
    public static System.Data.DataRow? WierszBiezacy(DataGridView g)
        => (g.CurrentRow?.DataBoundItem as System.Data.DataRowView)?.Row;

    /// <summary>Podaje dane do gridu zachowując pozycję: po id z <paramref name="zaznaczId"/>
    /// (np. właśnie utworzonej), a w razie jego braku – bieżącego wiersza (w pierwszej widocznej
    /// kolumnie); gdy nie ma id, nie rusza zaznaczenia.</summary>
    public static void Zasil(DataGridView g, System.Data.DataTable dane, long zaznaczId = 0)
    {
        // The id is read before DataSource is replaced, while the current row still belongs to the
        // old data.
        var id = zaznaczId != 0 ? zaznaczId : IdBiezacego(g);
        g.DataSource = dane;
        // Without an id to look for or an "id" column, the selection is left where binding put it.
        if (id == 0 || !dane.Columns.Contains("id")) return;
        foreach (DataGridViewRow w in g.Rows)
        {
            if (w.DataBoundItem is not System.Data.DataRowView rv) continue;
            if (rv["id"] != DBNull.Value && Convert.ToInt64(rv["id"]) == id)
            {
                // Setting CurrentCell needs a visible column; the first visible one is used, and
                // if none exists the search stops without selecting.
                var kol = g.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
                if (kol is null) break;
                g.CurrentCell = w.Cells[kol.Index];
                return;
            }
        }
    }
}
