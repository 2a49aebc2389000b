using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CustomGrid
{
    public class ExcelClass
    {
        public static int _MAX_DATA = 100000; public static int _MAX_LENGTH = 3000;
    
        static ExcelClass()
        {
            // żeby Encoding.GetEncoding(1250) działało i nie wywalało wyjątku o brak zarejestrowanej strony kodowej
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        static string ExportFolder(string folder = "Excel")
        {
            string path = Path.Combine(System.Windows.Forms.Application.StartupPath, folder);
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            return path;
        }

        internal static IEnumerable<DataGridViewColumn> Columns(DataGridView dgv, bool tylkoWidoczne)
        {
            // Kolejność wg DisplayIndex, nie kolejności kolekcji Columns (GetFirstColumn/GetNextColumn
            // pod Mono zwracają null).
            return dgv.Columns.Cast<DataGridViewColumn>().Where(c => !tylkoWidoczne || c.Visible).OrderBy(c => c.DisplayIndex);
        }

        static string HeaderText(DataGridViewColumn col)
        {
            // tekst w dwóch wierszach (opis + "Σ suma") przycinamy do pierwszego wiersza
            return !col.HeaderText.Contains(Environment.NewLine) ? col.HeaderText.Trim()
                : col.HeaderText.Substring(0, col.HeaderText.IndexOf(Environment.NewLine)).Trim();
        }

        static object? CellValue(DataGridView dgv, DataGridViewColumn col, int row)
        {
            // For a DataTable source the row index is taken against DefaultView, so a sorted or
            // filtered view yields the same row order the grid shows; Rows is only used when the
            // view has fewer rows than requested.
            object? v = dgv.DataSource is DataTable tab && !string.IsNullOrEmpty(col.DataPropertyName) && tab.Columns.Contains(col.DataPropertyName)
                ? (tab.DefaultView.Count > row ? tab.DefaultView[row][col.DataPropertyName] : tab.Rows[row][col.DataPropertyName])
                : dgv[col.Index, row].Value;
            // DBNull and null both become null so writers emit an empty cell instead of the text
            // of DBNull.
            if (v == null || v == DBNull.Value) { return null; }
            // Strings of _MAX_LENGTH characters or more are cut to exactly _MAX_LENGTH; other
            // types pass through untouched.
            return v is string s && s.Length >= _MAX_LENGTH ? s.Substring(0, _MAX_LENGTH) : v;
        }

        static int RowCount(DataGridView dgv)
        {
            int n = dgv.Rows.Count;
            if (dgv.AllowUserToAddRows) { n--; } // ostatni wiersz-atrapa do wpisywania nowego
            // Guards against a negative count when the grid only holds the new-row placeholder.
            return Math.Max(n, 0);
        }

        static IEnumerable<object?[]> RowValues(DataGridView dgv, List<DataGridViewColumn> cols, int rows)
        {
            for (int r = 0; r < rows; r++)
            {
                var values = new object?[cols.Count];
                for (int c = 0; c < cols.Count; c++)
                {
                    // A failing cell leaves its slot null instead of aborting the whole export.
                    try { values[c] = CellValue(dgv, cols[c], r); }
                    catch { }
                }
                // Rows are produced lazily, so cell values are read while the file is being
                // written and the grid must stay unchanged until Write returns.
                yield return values;
            }
        }


        /// <summary>Wyciąga dane prosto z DataGridView do nowego .xlsx — bez schowka, bez instancji Office (działa też bez zainstalowanego Office'a). Wiersze są podawane kolejno, bez kopiowania całego zbioru w pamięci.</summary>
        public bool DataGridViewToExcel_Fast(DataGridView dgv, bool tylkoWidoczne = true)
        {
            // File name has one-second resolution; two exports within the same second target the
            // same path.
            string file = Path.Combine(ExportFolder("Excel"), DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx");

            // Kolumny: bez ukrytych (chyba że "tylko widoczne" wyłączone); w DisplayIndex = w jakiej kolejności je widzisz.
            var cols = Columns(dgv, tylkoWidoczne).ToList();
            int rows = RowCount(dgv);

            // Typ wg ValueType: daty, liczby i liczby całkowite zostają w swoim typie, reszta jako tekst.
            var kinds = cols
                .Select(c => c.ValueType == typeof(DateTime) ? XlsxLite.ColumnKind.Date
                    : (c.ValueType == typeof(double) || c.ValueType == typeof(decimal) || c.ValueType == typeof(float) ? XlsxLite.ColumnKind.Number
                    : (c.ValueType == typeof(short) || c.ValueType == typeof(int) || c.ValueType == typeof(long) ? XlsxLite.ColumnKind.Integer
                    : XlsxLite.ColumnKind.Text))).ToList();

            XlsxLite.Write(file, string.IsNullOrEmpty(dgv.Name) ? "Dane" : dgv.Name,
                cols.Select(HeaderText).ToList(), kinds,
                RowValues(dgv, cols, rows));
            Open(file);
            return true;
        }

        /// <summary>Wyciąga dane prosto z DataGridView do zwykłego pliku .csv (średnik + cudzysłów + bez ukrytych kolumn) i otwiera go (Excel jest skojarzony z .csv i otworzy w sposób typowy). Nie wymaga zainstalowanego / nie używa instancji Office'a.</summary>
        public bool DataGridViewToCsv(DataGridView dgv, bool tylkoWidoczne = true)
        {
            string file = Path.Combine(ExportFolder("Excel"), DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv");
            var cols = Columns(dgv, tylkoWidoczne).ToList();
            int rows = RowCount(dgv);
            // Code page 1250 needs the provider registered in the static constructor; without it
            // GetEncoding throws.
            using (var w = new StreamWriter(file, false, Encoding.GetEncoding(1250)))
            {
                w.WriteLine(string.Join(";", cols.Select(c => Quote(HeaderText(c)))));
                for (int r = 0; r < rows; r++) { w.WriteLine(string.Join(";", cols.Select(c => Quote(CellValue(dgv, c, r)?.ToString() ?? "")))); }
            }
            Open(file);
            return true;
        }

        static string Quote(string s)
        {
            // Doubling embedded quotes keeps semicolons, quotes and newlines inside one field.
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }
        public static string DataTableToCsv(DataTable table, string folder, string fileSuffix = "", bool open = false)
        {
            try
            {
                string now = DateTime.Now.ToString("yyyyMMddHHmmss");
                string file = Path.Combine(ExportFolder(folder), now + fileSuffix + ".csv");
                using (StreamWriter sw = new StreamWriter(file, false, Encoding.GetEncoding(1250)))
                {
                    sw.WriteLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName))));
                    foreach (DataRow row in table.Rows)
                    {
                        sw.WriteLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c =>
                        {
                            // DBNull converts to an empty string here, so nulls are written as "".
                            string value = row[c].ToString();
                            return Quote(value.Length >= _MAX_LENGTH ? value.Substring(0, _MAX_LENGTH) : value);
                        })));
                    }
                }
                if (open) { Open(file); }
                return file;
            }
            catch (Exception)
            {
                // Any failure, including an unregistered encoding or an unwritable folder, is
                // reported only as an empty path.
                return "";
            }
        }
        static void Open(string file)
        {
            // UseShellExecute is required to open a data file with its associated application;
            // without it Process.Start tries to run the file itself.
            try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Plik zapisano: " + file + Environment.NewLine + ex.Message); }
        }
        public DataTable ExcelToDataTable(string file, string worksheet)
        {
            var table = new DataTable();
            var rows = XlsxLite.Read(file, worksheet);
            if (rows.Count == 0) { return table; }
            // The widest row sets the column count, since rows read from a sheet may have
            // different lengths.
            int cols = rows.Max(r => r.Length);
            for (int i = 0; i < cols; i++)
            {
                string name = i < rows[0].Length ? rows[0][i] : null;
                name = string.IsNullOrEmpty(name) ? "Kolumna" + (i + 1) : name;
                // Duplicate header names get underscores appended, e.g. a second "Kwota" becomes
                // "Kwota_", because DataTable column names must be unique.
                while (table.Columns.Contains(name)) { name += "_"; }
                table.Columns.Add(name);
            }
            // The first row is consumed as headers and never appears as data.
            foreach (var r in rows.Skip(1))
            {
                var row = table.NewRow();
                for (int i = 0; i < r.Length && i < cols; i++) { row[i] = r[i] ?? ""; }
                table.Rows.Add(row);
            }
            return table;
        }
        public string[] Excel_GetSheets(string file)
        {
            return XlsxLite.SheetNames(file);
        }
        // lista kolumn (z pierwszego wiersza) wybranego arkusza
        public string[] Excel_GetHeaders(string file, string worksheet)
        {
            var rows = XlsxLite.Read(file, worksheet);
            // Empty header cells are dropped, so positions in this list can differ from column
            // indexes in ExcelToDataTable.
            return rows.Count == 0 ? new string[0] : rows[0].Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }
        public bool Open2(string file)
        {
            Open(file); return true;
        }
    }
}
