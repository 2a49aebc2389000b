/*
 * Tests the grid's Excel export end to end: a bound grid over a three-row table is saved to an
 * .xlsx file, and that file is read back with ExcelClass to check sheet name, headers and cell
 * values. Tabela and Dane are shared helpers, also used by the other grid test classes, and
 * Kliknij clicks a header context-menu item. The test runs under pl-PL culture, so numbers and
 * dates that come back in invariant form show they were written as numbers and dates rather than
 * as culture-formatted text.
 */
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using CustomGrid;
using Xunit;

// Windows Forms pod Mono (drukarki, okna) nie znosi równoległych wątków testów.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomGrid.Testy;

public class EksportExcelTesty
{
    /// <summary>Tabela jak z Gridy.Nowy programów: kolumny z CustomGridColumnDO, dane z DataTable.</summary>
    internal static CustomDataGridView Tabela(DataTable dane)
    {
        // AllowUserToAddRows is off so the grid holds only the three data rows and no trailing
        // empty row for new input.
        var g = new CustomDataGridView { Name = "towary", AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false };
        // Each DataMember names a DataTable column from Dane; id is hidden, so the export must
        // leave it out, and cena carries the N2 format that saved layouts must keep.
        g.ColumnsSet(new[]
        {
            new CustomGridColumnDO { DisplayIndex = 0, Name = "id", Header = "Id", DataMember = "id", Visible = false, Type = "DataGridViewTextBoxColumn" },
            new CustomGridColumnDO { DisplayIndex = 1, Name = "nazwa", Header = "Nazwa", DataMember = "nazwa", Type = "DataGridViewTextBoxColumn" },
            new CustomGridColumnDO { DisplayIndex = 2, Name = "cena", Header = "Cena", DataMember = "cena", Type = "DataGridViewTextBoxColumn", Format = "N2" },
            new CustomGridColumnDO { DisplayIndex = 3, Name = "ilosc", Header = "Ilość", DataMember = "ilosc", Type = "DataGridViewTextBoxColumn" },
            new CustomGridColumnDO { DisplayIndex = 4, Name = "data", Header = "Data", DataMember = "data", Type = "DataGridViewTextBoxColumn" },
        }, true);
        // Kliknij reads the ContextMenuStrip of the nazwa header cell, so the grid menu has to be
        // turned on here.
        g.MenuEnabled = true;
        // The grid is not placed on a form, so it gets its own BindingContext; without one,
        // setting DataSource would not produce bound rows.
        g.BindingContext = new BindingContext();
        g.DataSource = dane;
        return g;
    }

    internal static DataTable Dane()
    {
        var t = new DataTable();
        t.Columns.Add("id", typeof(long));
        t.Columns.Add("nazwa", typeof(string));
        t.Columns.Add("cena", typeof(decimal));
        t.Columns.Add("ilosc", typeof(int));
        t.Columns.Add("data", typeof(DateTime));
        // The quoted name checks that quotes and Polish letters survive the round trip; the third
        // row's null, DBNull and zero values must come back as empty strings, DBNull and "0".
        t.Rows.Add(1L, "Żurek \"domowy\"", 12.5m, 3, new DateTime(2026, 5, 1));
        t.Rows.Add(2L, "Schabowy", 31.99m, 1, new DateTime(2026, 5, 2, 13, 45, 0));
        t.Rows.Add(3L, null, DBNull.Value, 0, DBNull.Value);
        return t;
    }

    /// <summary>
    /// Single throws if no menu item, or more than one, has exactly this text.
    /// </summary>
    internal static void Kliknij(CustomDataGridView g, string pozycja)
    {
        // menu kontekstowe nagłówka, tak jak klika użytkownik
        g.Columns["nazwa"].HeaderCell.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == pozycja).PerformClick();
    }

    [Fact]
    public void Eksport_widocznych_kolumn_do_excela_czyta_sie_z_powrotem()
    {
        // Liczby i daty zapisane jako liczby i daty wracają w postaci niezmiennej; zapisane jako tekst (pod Mono kolumna bez
        // ValueType z danych) miałyby postać bieżącej kultury: „12,5”, „01.05.2026 00:00:00”.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
        var g = Tabela(Dane());
        var folder = Path.Combine(Application.StartupPath, "Excel");
        // The .xlsx files that already exist are recorded first so the new file can be found later
        // by set difference.
        var przed = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xlsx") : new string[0];

        // Bez programu skojarzonego z .xlsx (Linux bez xdg-open) ExcelClass pokazuje ścieżkę w MessageBox: zamykamy go.
        using (var zamykacz = new System.Windows.Forms.Timer { Interval = 200 })
        {
            // The open forms are copied with ToList because closing a form changes
            // Application.OpenForms during the loop; the timer only ticks while messages are
            // pumped, for example inside a modal MessageBox.
            zamykacz.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); };
            zamykacz.Start();
            g.SaveGridToExcel(true);
        }

        // Single fails if the export created no file or more than one.
        var plik = Directory.GetFiles(folder, "*.xlsx").Except(przed).Single();
        var excel = new ExcelClass();
        try
        {
            // The workbook has one sheet, named after the grid's Name.
            Assert.Equal(new[] { "towary" }, excel.Excel_GetSheets(plik));
            var t = excel.ExcelToDataTable(plik, "towary");
            // ukryte id pominięte
            Assert.Equal(new[] { "Nazwa", "Cena", "Ilość", "Data" }, t.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(3, t.Rows.Count);
            // 12.5m is read back as "12.5", not "12,5", even though the current culture is pl-PL.
            Assert.Equal(new object[] { "Żurek \"domowy\"", "12.5", "3" }, t.Rows[0].ItemArray.Take(3));
            Assert.Equal(new object[] { "Schabowy", "31.99", "1" }, t.Rows[1].ItemArray.Take(3));
            Assert.Equal(new object[] { "", "", "0", DBNull.Value }, t.Rows[2].ItemArray);
            // A date with no time part comes back as the date alone; the one with 13:45 keeps
            // hours, minutes and seconds.
            Assert.Equal(new object[] { "2026-05-01", "2026-05-02 13:45:00" }, new[] { t.Rows[0]["Data"], t.Rows[1]["Data"] });
        }
        finally { File.Delete(plik); }
    }
}
