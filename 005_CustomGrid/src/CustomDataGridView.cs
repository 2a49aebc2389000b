/*
 * Extends DataGridView with a column-header context menu that prints all rows or only rows marked
 * in a "zaznacz" field, exports to Excel or CSV through ExcelClass, edits and persists the column
 * layout as JSON, and writes column totals into the header text. Layouts travel as
 * CustomGridColumnDO objects: CustomColumnsGet takes a snapshot of the live columns, and
 * ColumnsSet rebuilds or updates columns from such a snapshot; the file, web and rebind paths all
 * go through this pair. Printing runs on a PrintDocument whose handlers share state in fields.
 * BeginPrint resets that state, then each PrintPage call resumes at iRow, reuses the column
 * geometry measured on the first page and adds to per-column totals for an optional closing row.
 * Clicking a header sorts a bound IList in place when the source is an IBindingList, and the
 * members gated by JestMono adjust behaviour only under the Mono runtime.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Media;
using System.Windows.Forms;
using System.Drawing;
using CustomGrid;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

#nullable enable

namespace CustomGrid
{
    /// <summary>
    /// All menu items, the print document and the grid event handlers are created and wired once in
    /// the constructor; everything else reacts to menu clicks, binding events or public calls.
    /// </summary>
    public class CustomDataGridView : DataGridView
    {
        #region Fields
        /// <summary>
        /// Backing field for MenuEnabled; OnColumnAdded also reads it, so columns added after the
        /// flag is set get the header menu too.
        /// </summary>
        private bool _MenuEnabled;
        private PrintDocument _PrintDocument1;
        /// <summary>
        /// Set by the two print handlers just before the dialog opens and read in PrintPage: when
        /// true, a row bound to a DataRow whose "zaznacz" field converts to 0 is skipped.
        /// </summary>
        private bool zaznacz = false;
        private readonly ToolStripMenuItem _Wydruk = new ToolStripMenuItem { Text = "Wydruk" };
        private readonly ToolStripMenuItem _WydrukZaz = new ToolStripMenuItem { Text = "Wydruk zaznaczonych" };
        private readonly ToolStripMenuItem Eksport = new ToolStripMenuItem { Text = "Eksport" };
        private readonly ToolStripMenuItem _Excel = new ToolStripMenuItem { Text = "Zapisz do excela - widoczne kolumny" };
        private readonly ToolStripMenuItem _ExcelAll = new ToolStripMenuItem { Text = "Zapisz do excela - wszystkie" };
        private readonly ToolStripMenuItem _Csv = new ToolStripMenuItem { Text = "Zapisz do csv - widoczne kolumny" };
        private readonly ToolStripMenuItem _CsvAll = new ToolStripMenuItem { Text = "Zapisz do csv - wszystkie" };
        private readonly ToolStripMenuItem _Uklad = new ToolStripMenuItem { Text = "Edytuj układ" };
        private readonly ToolStripMenuItem _UkladNarzedzia = new ToolStripMenuItem { Text = "Układ - narzędzia" };
        private readonly ToolStripMenuItem _NaglowekAktualizuj = new ToolStripMenuItem { Text = "Aktualizuj" };
        private readonly ToolStripMenuItem _NaglowekPobierzDomyslne = new ToolStripMenuItem { Text = "Pobierz domyślny" };
        private readonly ToolStripMenuItem _NaglowekPobierzInternet = new ToolStripMenuItem { Text = "Pobierz od producenta" };
        private readonly ToolStripMenuItem _NaglowekZeruj = new ToolStripMenuItem { Text = "Zeruj" };
        private readonly ToolStripMenuItem _NaglowekOdczytajPlik = new ToolStripMenuItem { Text = "Odczytaj z pliku" };
        private readonly ToolStripMenuItem _NaglowekDoPliku = new ToolStripMenuItem { Text = "Zapisz do pliku" };
        private readonly ToolStripMenuItem _Zapisz = new ToolStripMenuItem { Text = "Zapisz układ" };
        private readonly ToolStripMenuItem _Podsumuj = new ToolStripMenuItem { Text = "Podsumuj" };
        private readonly ToolStripMenuItem _Zamknij = new ToolStripMenuItem { Text = "Zamknij" };
        /// <summary>
        /// One menu instance is shared by every column header cell, so hooking or unhooking it is
        /// only a matter of assigning or clearing HeaderCell.ContextMenuStrip.
        /// </summary>
        private readonly ContextMenuStrip _GridMenu = new ContextMenuStrip();
        /// <summary>
        /// True while podsumuj's totals are written into header texts; Odsumuj checks it so that
        /// headers are rewritten only when totals were actually added.
        /// </summary>
        private bool _PodsumaVisible = false;
        StringFormat? strFormat; //Used to format the grid rows.
        /// <summary>
        /// Row height plus padding, recomputed for each printed row; the totals row reuses the
        /// value left by the last printed row.
        /// </summary>
        int iCellHeight; //Used to Get/Set the datagridview cell height
        int iTotalWidth;
        /// <summary>
        /// Index of the next grid row to print. It survives between PrintPage calls, so a new page
        /// resumes where the previous one stopped, and it is reset to 0 in BeginPrint.
        /// </summary>
        private int iRow = 0;
        /// <summary>
        /// True only until the first page break; while it is true, PrintPage measures and stores
        /// the column geometry in arrColumnLefts and arrColumnWidths.
        /// </summary>
        private bool bFirstPage = false; //Used to check whether we are printing first page
        /// <summary>
        /// Requests the title and column header band at the top of the next page drawn; it is set
        /// at the start of the job and after each page break.
        /// </summary>
        private bool bNewPage = false;// Used to check whether we are printing a new page
        /// <summary>
        /// Header band height, taken from the last column measured on the first page and then used
        /// for every page.
        /// </summary>
        private int iHeaderHeight;
        /// <summary>
        /// Left edges in page units, one entry per column yielded by KolumnyWydruku, so an entry's
        /// index equals the column's position in that sequence, not its grid index.
        /// </summary>
        ArrayList arrColumnLefts = new ArrayList();//Used to save left coordinates of columns
        /// <summary>
        /// Running number of printed data rows, used for the "n|" prefix when WydrukNumeracja is
        /// on; it continues across pages and restarts in BeginPrint.
        /// </summary>
        private int _RowCount = 0;
        private ArrayList arrColumnWidths = new ArrayList();//Used to save column widths
        /// <summary>
        /// Per-column totals of printed numeric cells, indexed by print position like the geometry
        /// lists; BeginPrint sizes it to Columns.Count, which covers every printed column.
        /// </summary>
        private decimal[]? _Podsuma = null;
        /// <summary>
        /// Type.GetType finds "Mono.Runtime" only when running on Mono; the result is computed once
        /// and shared by all instances.
        /// </summary>
        internal static readonly bool JestMono = Type.GetType("Mono.Runtime") != null;
        #endregion Fields

        /// <summary>
        /// Applies the flag at once to every existing column header; columns added later are
        /// handled in OnColumnAdded.
        /// </summary>
        public bool MenuEnabled
        {
            get { return _MenuEnabled; }
            set
            {
                _MenuEnabled = value;
                if (_MenuEnabled)
                {
                    foreach (DataGridViewColumn column in Columns)
                    {
                        column.HeaderCell.ContextMenuStrip = _GridMenu;
                    }
                }
                else
                {
                    foreach (DataGridViewColumn column in Columns)
                    {
                        column.HeaderCell.ContextMenuStrip = null;
                    }
                }
            }
        }

        /// <summary>
        /// When true, the KeyDown handler marks a plain Enter as handled so it does not move to the
        /// next row; Enter with modifier keys is not affected, since KeyData must equal Keys.Enter
        /// exactly.
        /// </summary>
        public bool PreventEnterNextRow { get; set; }

        private bool _PodsumaPrzelicz { get; set; }

        /// <summary>
        /// When true, the cell printed for grid column index 0 gets the running row number as a
        /// prefix, e.g. the third printed row shows "3|" before its value.
        /// </summary>
        public bool WydrukNumeracja { get; set; } = true;
        /// <summary>
        /// Builds the menu tree (Eksport and "Układ - narzędzia" as submenus) and attaches
        /// handlers. "Pobierz domyślny" and "Zeruj" get no handler here; callers attach to them
        /// through UkladDomyslnyClicked and UkladZerujClicked.
        /// </summary>
        public CustomDataGridView()
        {
            // Wydruk
            _Wydruk.Click += wydruk_Click;

            // Wydruk zaznaczonych
            _WydrukZaz.Click += wydrukZaz_Click;

            // Zapisz do excela - widoczne kolumny
            _Excel.Click += excel_Click;

            // Zapisz do excela - wszystkie kolumny
            _ExcelAll.Click += excelAll_Click;

            // Zapisz do csv - widoczne kolumny
            _Csv.Click += csv_Click;

            // Zapisz do csv - wszystkie kolumny
            _CsvAll.Click += csvAll_Click;

            // Eksport
            Eksport.DropDownItems.AddRange(new ToolStripItem[] {
                _Excel,
                _ExcelAll,
                _Csv,
                _CsvAll
            });

            // Edycja nagłówka
            _Uklad.Click += uklad_Click;

            // Aktualizuj układ
            _NaglowekAktualizuj.Click += UkladAktualizuj_Click;

            // Od producenta
            _NaglowekPobierzInternet.Click += UkladProducenta_Click;

            // Zapisz układ do pliku
            _NaglowekDoPliku.Click += UkladDoPliku_Click;

            // Odczytaj układ z pliku
            _NaglowekOdczytajPlik.Click += UkladOdczytajZPliku_Click;

            // Edycja nagłówka narzędzia
            _UkladNarzedzia.DropDownItems.AddRange(new ToolStripItem[] {
                _NaglowekAktualizuj,
                _NaglowekPobierzDomyslne,
                _NaglowekPobierzInternet,
                _NaglowekZeruj,
                _NaglowekOdczytajPlik,
                _NaglowekDoPliku,
            });

            // Zapisz nagłówek
            _Zapisz.Click += zapisz_Click;

            // Podsumuj
            _Podsumuj.Click += podsumuj_Click;

            // Móc dodać pozostałe elementy menu
            _GridMenu.Items.AddRange(new ToolStripItem[] {
                _Wydruk,
                _WydrukZaz,
                Eksport,
                _Uklad,
                _UkladNarzedzia,
                _Zapisz,
                _Podsumuj,
                _Zamknij
            });

            // Konfiguracja wydruku
            _PrintDocument1 = new PrintDocument();
            // BeginPrint fires at the start of every print run, including each preview rendering,
            // so each run starts from row 0 with fresh geometry and totals.
            _PrintDocument1.BeginPrint += printDocument1_BeginPrint;
            _PrintDocument1.PrintPage += printDocument1_PrintPage;
            // Zero margins make MarginBounds cover the whole page; the print layout below
            // positions everything from MarginBounds.
            _PrintDocument1.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            CellValidating += CustomDataGridView_CellValidating;
            DataBindingComplete += CustomDataGridView_DataBindingComplete;
            KeyDown += CustomDataGridView_KeyDown;
            EditingControlShowing += CustomDataGridView_EditingControlShowing;
            // Besides this handler, OnDataSourceChanged is overridden; the override fixes column
            // types before base raises this event, so the numeric-alignment check here sees those
            // types.
            DataSourceChanged += CustomDataGridView_DataSourceChanged;

            // Jeśli jest błąd wyświetlania danych to olewamy go
            DataError += CustomDataGridView_DataError;
        }

        #region EditingControl
        /// <summary>
        /// The editing TextBox is reused between cells, so the handler is removed before being
        /// added to keep exactly one subscription.
        /// </summary>
        private void CustomDataGridView_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is TextBox textBox)
            {
                textBox.KeyPress -= TextBox_KeyPress;
                textBox.KeyPress += TextBox_KeyPress;
            }
        }

        /// <summary>
        /// In right-aligned editors a typed '.' is replaced with ',', so a number can be entered
        /// with the numeric keypad dot while the decimal comma is stored; left-aligned text editors
        /// keep the dot.
        /// </summary>
        private void TextBox_KeyPress(object? sender, KeyPressEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (e.KeyChar == '.' && textBox.TextAlign == HorizontalAlignment.Right)
                {
                    e.KeyChar = ',';
                }
            }
        }

        #endregion EditingControl

        private void CustomDataGridView_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
        }

        private void CustomDataGridView_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
        {
        }

        /// <summary>
        /// Runs after each DataSource change and right-aligns columns whose ValueType is short,
        /// int, long, decimal or double; other column settings are left unchanged.
        /// </summary>
        private void CustomDataGridView_DataSourceChanged(object? sender, EventArgs e)
        {
            foreach (DataGridViewColumn column in (sender as CustomDataGridView).Columns)
            {
                if (column.ValueType == typeof(short) ||
                   column.ValueType == typeof(int) ||
                   column.ValueType == typeof(long) ||
                   column.ValueType == typeof(decimal) ||
                   column.ValueType == typeof(double))
                {
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; // Prawe wyrównanie dla kolumn numerycznych
                }
            }
        }

        /// <summary>
        /// Setting Handled stops further processing of the key, which keeps the current cell where
        /// it is.
        /// </summary>
        private void CustomDataGridView_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Enter && PreventEnterNextRow)
            {
                e.Handled = true;
                return;
            }
        }

        #region SaveLoad
        /// <summary>
        /// Each new binding clears totals shown by podsumuj, because they were computed from the
        /// previous data.
        /// </summary>
        private void CustomDataGridView_DataBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e)
        {
            Odsumuj();
        }
        private void CustomDataGridView_DataError(object? sender, DataGridViewDataErrorEventArgs e)
        {
            // Sounds the system beep each time an error occurs.
            SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Gives each newly added column the shared menu while MenuEnabled is true, before base
        /// raises ColumnAdded.
        /// </summary>
        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            if (_MenuEnabled)
            {
                e.Column.HeaderCell.ContextMenuStrip = _GridMenu;
            }
            base.OnColumnAdded(e);
        }

        /// <summary>
        /// Mono: DataGridView nigdy nie pokazuje menu komórki nagłówka, a po puszczeniu prawego przycisku
        /// (WM_CONTEXTMENU, punkt ekranowy) tylko menu samej siatki – na nagłówku kolumny pokazujemy więc jego menu.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // 0x7B is the WM_CONTEXTMENU message described above. Its LParam packs the screen X in
            // the low 16 bits and Y in the high 16 bits; the short casts keep negative coordinates
            // from monitors left of or above the primary one.
            if (m.Msg == 0x7B && JestMono)
            {
                var p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xFFFF), (short)((m.LParam.ToInt64() >> 16) & 0xFFFF)));
                var hit = HitTest(p.X, p.Y);
                // Only a header cell that has a menu is handled here; any other hit, or a header
                // without a menu, falls through to base.WndProc.
                if (hit.Type == DataGridViewHitTestType.ColumnHeader && Columns[hit.ColumnIndex].HeaderCell.ContextMenuStrip is ContextMenuStrip menu)
                {
                    menu.Show(this, p);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Replaces all columns with ones built from GridColumnDO entries sorted by order; the type
        /// name selects the column class, and an unknown name yields a text box column.
        /// </summary>
        public void SetColumns(IEnumerable<GridColumnDO> columnList)
        {
            Columns.Clear();
            foreach (var column in columnList.OrderBy(column => column.order))
            {
                DataGridViewColumn c;
                switch (column.columnType)
                {
                    case "DataGridViewTextBoxColumn":
                        c = new DataGridViewTextBoxColumn();
                        break;
                    case "DataGridViewCheckBoxColumn":
                        // TrueValue 1 and FalseValue 0 let the checkbox bind to integer fields
                        // instead of booleans.
                        c = new DataGridViewCheckBoxColumn();
                        (c as DataGridViewCheckBoxColumn).TrueValue = 1;
                        (c as DataGridViewCheckBoxColumn).FalseValue = 0;
                        break;
                    case "DataGridViewComboBoxColumn":
                        var c1 = new DataGridViewComboBoxColumn();
                        // A null comboData gives an empty item list instead of an exception.
                        c1.Items.AddRange(column.comboData ?? new string[0]);
                        c = c1;
                        break;
                    default:
                        c = new DataGridViewTextBoxColumn();
                        break;
                }

                // A column named "zaznacz" in any letter case always becomes an editable 1/0
                // checkbox, whatever its stored type or ReadOnly flag; this is the marker field
                // read by the selected-rows print.
                if (column.columnName.ToLower() == "zaznacz")
                {
                    var c1 = new DataGridViewCheckBoxColumn();
                    c1.ReadOnly = false;
                    c1.FalseValue = 0;
                    c1.TrueValue = 1;
                    c = c1;
                }
                else
                { c.ReadOnly = column.columnReadOnly; }
                c.DisplayIndex = column.order;
                // A stored colour of 0 means "keep the inherited colour"; any other value is an
                // ARGB integer as written by ToArgb in GetColumns and CustomColumnsGet.
                if (column.columnBackColor != 0)
                {
                    c.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(column.columnBackColor);
                }
                if (column.columnForeColor != 0)
                {
                    c.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(column.columnForeColor);
                }
                c.HeaderText = column.columnHeader;
                c.Name = column.columnName;
                c.DataPropertyName = column.dataMember;
                c.Width = column.columnWidth;
                c.Visible = column.columnVisible;
                Columns.Add(c);
            }
        }

        /// <summary>
        /// With clearColumns false, each entry whose Name already exists is updated in place by
        /// ColumnUpdate and only unknown names are created, e.g. a saved layout with "a" and "b"
        /// applied to a grid holding "a" and "c" updates "a", adds "b" and leaves "c" untouched.
        /// With true, every column is rebuilt.
        /// </summary>
        public void ColumnsSet(IEnumerable<CustomGridColumnDO> columnList, bool clearColumns = false)
        {
            if (clearColumns)
            {
                Columns.Clear();
            }
            foreach (var column in columnList.OrderBy(column => column.DisplayIndex))
            {
                // ColumnUpdate is skipped when clearColumns is true, since no column could match
                // after Columns.Clear.
                if (clearColumns || (false == ColumnUpdate(column)))
                {
                    DataGridViewColumn c;
                    switch (column.Type)
                    {
                        case "DataGridViewTextBoxColumn":
                            c = new DataGridViewTextBoxColumn();
                            break;
                        case "DataGridViewCheckBoxColumn":
                            c = new DataGridViewCheckBoxColumn();
                            (c as DataGridViewCheckBoxColumn).TrueValue = 1;
                            (c as DataGridViewCheckBoxColumn).FalseValue = 0;
                            break;
                        case "DataGridViewComboBoxColumn":
                            var c1 = new DataGridViewComboBoxColumn();
                            c1.Items.AddRange(column.ComboData ?? new string[0]);
                            c = c1;
                            break;
                        default:
                            c = new DataGridViewTextBoxColumn();
                            break;
                    }
                    if (column.Name.ToLower() == "zaznacz")
                    {
                        var c1 = new DataGridViewCheckBoxColumn();
                        c1.ReadOnly = false;
                        c1.FalseValue = 0;
                        c1.TrueValue = 1;
                        c = c1;
                    }
                    else
                    {
                        c.ReadOnly = column.ReadOnly;
                    }
                    c.DisplayIndex = column.DisplayIndex;
                    if (column.BackColor != 0)
                    {
                        c.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(column.BackColor);
                    }
                    if (column.ForeColor != 0)
                    {
                        c.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(column.ForeColor);
                    }
                    // Header text goes through HeaderBezPodsuma, the routine Odsumuj uses on
                    // headers written by podsumuj, so a layout saved while totals were shown does
                    // not bring them back.
                    c.HeaderText = CustomGridColumnDO.HeaderBezPodsuma(column.Header);
                    c.Name = column.Name;
                    c.DataPropertyName = column.DataMember;
                    c.Width = column.Width;
                    c.Visible = column.Visible;
                    c.DefaultCellStyle.Format = column.Format;
                    // PadRight(1) ensures at least one character, so an empty Format does not make
                    // Substring throw; a format beginning with "N" (for example "N2") also
                    // right-aligns the column.
                    if (column.Format.PadRight(1).Substring(0, 1) == "N")
                    {
                        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    }
                    Columns.Add(c);
                }
            }
            TypyKolumnZDanych(); // kolumny zbudowane przy związanym źródle też dostają typy pól
        }

        /// <summary>
        /// Snapshot of the current columns in grid index order, with DisplayIndex kept as the
        /// order; combo items are not captured, so they are stored as null.
        /// </summary>
        public IEnumerable<GridColumnDO> GetColumns()
        {
            var columnsSave = new List<GridColumnDO>();
            foreach (DataGridViewColumn column in Columns)
            {
                columnsSave.Add(new GridColumnDO
                    (   column.DisplayIndex,
                        column.Name,
                        column.HeaderText,
                        column.DataPropertyName,
                        column.Width,
                        column.DefaultCellStyle.ForeColor.ToArgb(),
                        column.DefaultCellStyle.BackColor.ToArgb(),
                        column.Visible,
                        column.GetType().Name,
                        null,
                        column.ReadOnly
                    )
                );

            }
            return columnsSave;
        }

        /// <summary>
        /// Layout snapshot used by JSON export, the rebind refresh and SaveColumnsMenuClicked.
        /// Header is the live text, and colours are stored via ToArgb.
        /// </summary>
        public IEnumerable<CustomGridColumnDO> CustomColumnsGet()
        {
            var columnsSave = new List<CustomGridColumnDO>();
            foreach (DataGridViewColumn column in Columns)
            {
                columnsSave.Add(
                    new CustomGridColumnDO
                    {
                        DisplayIndex = column.DisplayIndex,
                        Name = column.Name,
                        Header = column.HeaderText,
                        DataMember = column.DataPropertyName,
                        Width = column.Width,
                        ForeColor = column.DefaultCellStyle.ForeColor.ToArgb(),
                        BackColor = column.DefaultCellStyle.BackColor.ToArgb(),
                        Visible = column.Visible,
                        Type = column.GetType().Name,
                        ComboData = null,
                        ReadOnly = column.Name.ToLower() == "zaznacz" ? false : column.ReadOnly,
                        Format = column.DefaultCellStyle.Format
                    }
                );
            }
            return columnsSave;
        }

        /// <summary>
        /// Always adds a text box column at the end; zero colours leave the defaults as in the
        /// other builders.
        /// </summary>
        public void Column_Add(string header, string name, string dataMember, int width, bool visible, bool readOnly, int backColor, int foreColor)
        {
            var c = new DataGridViewTextBoxColumn()
            {
                HeaderText = header,
                Name = name,
                DataPropertyName = dataMember,
                Width = width,
                Visible = visible,
                ReadOnly = readOnly
            };
            if (backColor != 0)
            {
                c.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(backColor);
            }
            if (foreColor != 0)
            {
                c.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(foreColor);
            }
            Columns.Add(c);
        }

        /// <summary>
        /// Applies a saved entry to the existing column with the same Name and returns true, or
        /// returns false if no such column exists. The column's type and combo items stay as they
        /// are, and Header is assigned as given, without HeaderBezPodsuma.
        /// </summary>
        public bool ColumnUpdate(CustomGridColumnDO column)
        {
            if (Columns.Contains(column.Name))
            {
                var columnUpdate = Columns[column.Name];
                columnUpdate.Visible = column.Visible;
                columnUpdate.HeaderText = column.Header;
                columnUpdate.DisplayIndex = column.DisplayIndex;
                columnUpdate.ReadOnly = column.ReadOnly;
                columnUpdate.DataPropertyName = column.DataMember;
                columnUpdate.Width = column.Width;
                if (column.BackColor != 0)
                {
                    columnUpdate.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(column.BackColor);
                }
                if (column.ForeColor != 0)
                {
                    columnUpdate.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(column.ForeColor);
                }
                columnUpdate.DefaultCellStyle.Format = column.Format;
                return true;
            }
            return false;
        }
        #endregion SaveLoad
        #region Eventy
        /// <summary>
        /// The handler is attached straight to the menu item's Click, so the sender passed to
        /// subscribers is the ToolStripMenuItem, not the grid.
        /// </summary>
        public event EventHandler? UkladDomyslnyClicked
        {
            add { _NaglowekPobierzDomyslne.Click += value; }
            remove { _NaglowekPobierzDomyslne.Click -= value; }
        }
        public event EventHandler? UkladZerujClicked
        {
            add { _NaglowekZeruj.Click += value; }
            remove { _NaglowekZeruj.Click -= value; }
        }

        /// <summary>
        /// Raised by zapiszUklad with the current layout; with no subscriber, saving only shows an
        /// error message.
        /// </summary>
        public event ColumnSaveEventHandler? SaveColumnsMenuClicked;

        public event EventHandler? ExcelWriteError;
        private void OnExcelWriteError()
        {
            ExcelWriteError?.Invoke(this, new EventArgs());
        }

        #endregion Eventy

        #region MenuClick
        /// <summary>
        /// Refreshes the columns from the data while keeping the saved layout. It takes the layout
        /// first, rebinds with AutoGenerateColumns on so the grid builds columns from the bound
        /// data, then turns generation off and reapplies the layout with ColumnsSet(cols, false),
        /// which matches columns by name.
        /// </summary>
        private void UkladAktualizuj_Click(object? sender, EventArgs e)
        {
            if (DataSource == null)
            {
                MessageBox.Show("Brak danych. Pobierz.");
                return;
            }
            var cols = CustomColumnsGet();
            AutoGenerateColumns = true;
            var tmp = DataSource;
            var mem = DataMember;
            // Setting DataSource to null and back forces a full rebind; DataMember is set after
            // DataSource because it is resolved against the current source.
            DataSource = null;
            DataSource = tmp;
            DataMember = mem;
            AutoGenerateColumns = false;

            ColumnsSet(cols, false);
        }

        /// <summary>
        /// Downloads a layout named after the control's Name and applies it with UkladFromJson. The
        /// call blocks the UI thread for up to the 15 second timeout, and any failure, including
        /// invalid JSON, shows the same connection error.
        /// </summary>
        private void UkladProducenta_Click(object? sender, EventArgs e)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var url = $"http://grids.example/gridy/{Name}.cdgv.json";

                    var json = client.GetStringAsync(url).GetAwaiter().GetResult();
                    UkladFromJson(json);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Błąd połączenia.");
            }
        }

        /// <summary>
        /// The control's Name is the suggested file name, and the file receives the JSON from
        /// UkladToJson.
        /// </summary>
        private void UkladDoPliku_Click(object? sender, EventArgs e)
        {
            using (SaveFileDialog save = new SaveFileDialog())
            {
                save.DefaultExt = "cdgv.json";
                save.FileName = Name;
                save.Filter = "cdgv.json|*.cdgv.json";
                if (save.ShowDialog() == DialogResult.OK)
                {
                    using (StreamWriter writer = new StreamWriter(save.OpenFile()))
                    {
                        //Write text here
                        writer.Write(UkladToJson());
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the dialog, reading or parsing ends in the same "Błędny plik"
        /// message, and the current columns are kept if parsing fails before ColumnsSet starts.
        /// </summary>
        private void UkladOdczytajZPliku_Click(object? sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog load = new OpenFileDialog())
                {
                    load.DefaultExt = "cdgv.json";
                    load.FileName = Name;
                    load.Filter = "cdgv.json|*.cdgv.json";
                    if (load.ShowDialog() == DialogResult.OK)
                    {
                        using (StreamReader reader = new StreamReader(load.OpenFile()))
                        {
                            //load text here
                            UkladFromJson(reader.ReadToEnd());
                        }
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Błędny plik", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        private string UkladToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(CustomColumnsGet());
        }
        /// <summary>
        /// Replaces every column with the parsed layout. A JSON null parses to null and makes
        /// ColumnsSet throw, which both callers catch and report.
        /// </summary>
        private void UkladFromJson(string json)
        {
            IEnumerable<CustomGridColumnDO> cols = JsonConvert.DeserializeObject<IEnumerable<CustomGridColumnDO>>(json);
            ColumnsSet(cols, true);
        }

        private void zapisz_Click(object? sender, System.EventArgs e)
        {
            zapiszUklad();
        }

        private void podsumuj_Click(object? sender, System.EventArgs e)
        {
            podsumuj();
        }

        /// <summary>
        /// The chooser form gets the live column collection; only an OK result continues to
        /// zapiszUklad.
        /// </summary>
        private void uklad_Click(object? sender, EventArgs e)
        {
            using (GridColumnChooserForm columnChooserForm = new GridColumnChooserForm() { Kolumny = Columns })
            {
                if (columnChooserForm.ShowDialog() == DialogResult.OK)
                {
                    zapiszUklad();
                }
            }
        }

        /// <summary>
        /// Saving is left entirely to the SaveColumnsMenuClicked subscriber, which receives the
        /// layout from CustomColumnsGet.
        /// </summary>
        private void zapiszUklad()
        {
            if (!(SaveColumnsMenuClicked is null))
            {
                SaveColumnsMenuClicked.Invoke(this, new ColumnSaveEventArgs(CustomColumnsGet()));
            }
            else
            {
                MessageBox.Show("Nie zdefiniowano metody zapisu kolumn.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void excel_Click(object? sender, System.EventArgs e)
        {
            SaveGridToExcel(true);
        }

        private void excelAll_Click(object? sender, System.EventArgs e)
        {
            SaveGridToExcel(false);
        }

        private void csv_Click(object? sender, System.EventArgs e)
        {
            ExcelClass eksport = new ExcelClass();
            eksport.DataGridViewToCsv(this, true);
        }

        private void csvAll_Click(object? sender, System.EventArgs e)
        {
            ExcelClass eksport = new ExcelClass();
            eksport.DataGridViewToCsv(this, false);
        }

        /// <summary>
        /// Public entry for printing that follows the same dialog-then-preview path as the menu
        /// items.
        /// </summary>
        public void Drukuj(bool tylkoZaznaczone = false)
        {
            if (tylkoZaznaczone)
            {
                wydrukZaz_Click(this, EventArgs.Empty);
                return;
            }
            wydruk_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Above ExcelClass._MAX_DATA rows the export is written as CSV instead of an Excel file;
        /// tylkoWidoczne selects visible columns only in both cases.
        /// </summary>
        public void SaveGridToExcel(bool tylkoWidoczne)
        {
            ExcelClass eksport = new ExcelClass();
            if (Rows.Count > ExcelClass._MAX_DATA)
            {
                eksport.DataGridViewToCsv(this, tylkoWidoczne);
            }
            else
            {
                eksport.DataGridViewToExcel_Fast(this, tylkoWidoczne);
            }
        }

        /// <summary>
        /// Sets the selected-rows flag before opening the dialogs, so every page rendered from this
        /// preview skips unmarked rows. OK in the print dialog leads to a preview, not straight to
        /// the printer.
        /// </summary>
        private void wydrukZaz_Click(object? sender, System.EventArgs e)
        {
            zaznacz = true;
            using (System.Windows.Forms.PrintDialog printDialog1 = new System.Windows.Forms.PrintDialog())
            {
                printDialog1.Document = _PrintDocument1;
                printDialog1.UseEXDialog = true;
                //Get the document
                if (System.Windows.Forms.DialogResult.OK != printDialog1.ShowDialog())
                {
                    return;
                }
                // Must run after the print dialog and before the preview, since the dialog is what
                // installs the wrapped controller described at PodgladBezDrukarki.
                PodgladBezDrukarki();
                var pp = new System.Windows.Forms.PrintPreviewDialog()
                {
                    Document = _PrintDocument1
                };
                pp.ShowDialog();
            }
        }
        /// <summary>
        /// Same flow as the selected-rows print, with the flag cleared so every row is printed.
        /// </summary>
        private void wydruk_Click(object? sender, System.EventArgs e)
        {
            zaznacz = false;
            using (System.Windows.Forms.PrintDialog printDialog1 = new System.Windows.Forms.PrintDialog())
            {
                printDialog1.Document = _PrintDocument1;
                printDialog1.UseEXDialog = true;
                //Get the document
                if (System.Windows.Forms.DialogResult.OK != printDialog1.ShowDialog())
                {
                    return;
                }
                PodgladBezDrukarki();
                var pp = new System.Windows.Forms.PrintPreviewDialog()
                {
                    Document = _PrintDocument1
                };
                pp.ShowDialog();
            }
        }

        /// <summary>
        /// Mono: po OK w oknie drukowania PrintDialog owija PrintController dokumentu w
        /// PrintControllerWithStatusDialog, a podgląd zostawia takie opakowanie zamiast własnego – strona idzie
        /// na drukarkę, a podgląd zostaje pusty. Powrót do domyślnego kontrolera przywraca podgląd.
        /// </summary>
        private void PodgladBezDrukarki()
        {
            if (JestMono)
            {
                _PrintDocument1.PrintController = new StandardPrintController();
            }
        }
        #endregion MenuClick

        #region Drukowanie
        /// <summary>
        /// When true, PrintPage adds a totals row after the last data row, filled from _Podsuma.
        /// </summary>
        public bool WydrukPodsuma { get; set; } = false;
        public string PrintHeader { get; set; } = "";

        //Event handler for BeginPrint event of PrintDocument
        private void printDocument1_BeginPrint(object? sender, PrintEventArgs e)
        {
            try
            {
                strFormat = new StringFormat();
                strFormat.Alignment = StringAlignment.Near;
                strFormat.LineAlignment = StringAlignment.Center;
                strFormat.Trimming = StringTrimming.EllipsisCharacter;

                arrColumnLefts.Clear();
                arrColumnWidths.Clear();
                iCellHeight = 0;
                bFirstPage = true;
                bNewPage = true;
                iRow = 0;
                _RowCount = 0;

                // Kalkulacja szerokości tabeli
                iTotalWidth = 0;
                foreach (DataGridViewColumn dgvGridCol in Columns)
                {
                    if (dgvGridCol.Displayed)
                    {
                        iTotalWidth += dgvGridCol.Width;
                    }
                }

                // Allocated by grid column count but indexed by print position; since the printed
                // columns are a subset of all columns, every print index fits.
                this._Podsuma = new decimal[Columns.Count];
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Kolumny wydruku w kolejności DisplayIndex: od pierwszej wyświetlanej, dalej widoczne (jak
        /// GetFirstColumn(Displayed)/GetNextColumn(Visible), które pod Mono zwracają null).
        /// </summary>
        private IEnumerable<DataGridViewColumn> KolumnyWydruku()
        {
            return ExcelClass.Columns(this, true).SkipWhile(c => !c.Displayed);
        }

        /// <summary>
        /// Mono: styl kolumny nie dziedziczy koloru siatki (Color.Empty, czyli pędzel przezroczysty) – wtedy kolor
        /// komórek siatki.
        /// </summary>
        private Color KolorTekstu(DataGridViewColumn kolumna)
        {
            return kolumna.InheritedStyle.ForeColor.IsEmpty ? DefaultCellStyle.ForeColor : kolumna.InheritedStyle.ForeColor;
        }

        /// <summary>
        /// Called once per page. It draws rows from iRow until the page is full, then sets
        /// HasMorePages so the print system calls it again for the next page.
        /// </summary>
        private void printDocument1_PrintPage(object? sender, PrintPageEventArgs e) // The method that calls the drawing routines
        {
            try
            {
                //This is the area where we want to print, leaving some margin for header/footer space also
                int iLeftMargin = e.MarginBounds.Left;
                int iTopMargin = e.MarginBounds.Top;

                bool bMorePagesToPrint = false;
                int iTmpWidth = 0;

                //This is only for first page, as we have to do some preparations for printing
                if (bFirstPage)
                {
                    foreach (DataGridViewColumn gridCol in KolumnyWydruku())
                    {
                        // Wyliczanie szerokości kolumn
                        double counter = ((double)gridCol.Width / (double)iTotalWidth) * iTotalWidth;
                        iTmpWidth = (int)(Math.Floor((counter * ((double)e.MarginBounds.Width / (double)iTotalWidth))));

                        // Overwritten for each column, so the header band height is the last
                        // column's wrapped header height plus 11.
                        iHeaderHeight = (int)(e.Graphics.MeasureString(gridCol.HeaderText,
                                    gridCol.InheritedStyle.Font ?? Font, iTmpWidth).Height) + 11;

                        // Save width and height of headers
                        arrColumnLefts.Add(iLeftMargin);
                        arrColumnWidths.Add(iTmpWidth);
                        iLeftMargin += iTmpWidth;
                    }
                }

                while (iRow <= Rows.Count - 1)
                {
                    DataGridViewRow gridRow = Rows[iRow];
                    //Set the height of current row as well as cell height
                    DataRow? rw = (gridRow.DataBoundItem as DataRowView)?.Row;
                    if (zaznacz == true && rw != null)
                    {
                        // Both edits are committed first, so a checkbox just toggled in the grid
                        // is reflected in the "zaznacz" value read below.
                        this.EndEdit();
                        rw.EndEdit();
                        if (rw.Table.Columns.Contains("zaznacz"))
                        {
                            var z = rw["zaznacz"];
                            // A row is skipped only when the field converts to 0; iRow still
                            // advances, so skipped rows never reappear on later pages.
                            if (z is not null && Convert.ToInt32(z) == 0)
                            {
                                iRow++;
                                continue;
                            }
                        }
                    }

                    // Five units of padding are added to the grid row height; the same height is
                    // used for the page-fit test and for the cell rectangles.
                    iCellHeight = gridRow.Height + 5;

                    int iCount = 0;
                    //Check whether the current page settings allo more rows to print
                    if (iTopMargin + iCellHeight >= e.MarginBounds.Height + e.MarginBounds.Top)
                    {
                        bNewPage = true;
                        bFirstPage = false;
                        bMorePagesToPrint = true;
                        break;
                    }
                    else
                    {
                        if (bNewPage)
                        {
                            //Draw Header
                            string sc = $"{PrintHeader} {DateTime.Now.ToLongDateString()} {DateTime.Now.ToShortTimeString()}";
                            e.Graphics.DrawString(
                                sc,
                                new Font(Font, FontStyle.Bold),
                                Brushes.Black, e.MarginBounds.Left + (e.MarginBounds.Width - e.Graphics.MeasureString(sc, new Font(Font, FontStyle.Bold), e.MarginBounds.Width).Width),
                                e.MarginBounds.Top);

                            //Draw Columns
                            // Tytuł na górze obszaru wydruku, tabela pod nim (nad obszarem, przy zerowych marginesach,
                            // wypadał poza stronę).
                            iTopMargin = e.MarginBounds.Top + (int)e.Graphics.MeasureString(sc, new Font(new Font(Font, FontStyle.Bold), FontStyle.Bold), e.MarginBounds.Width).Height + 13;
                            // iCount advances for every column, drawn or not, so it keeps indexing
                            // the geometry saved on the first page.
                            foreach (DataGridViewColumn GridCol in KolumnyWydruku())
                            {
                                if (GridCol.Displayed)
                                {
                                    e.Graphics.FillRectangle(new SolidBrush(Color.LightGray),
                                        new Rectangle((int)arrColumnLefts[iCount], iTopMargin,
                                        (int)arrColumnWidths[iCount], iHeaderHeight));

                                    e.Graphics.DrawRectangle(Pens.Black,
                                        new Rectangle((int)arrColumnLefts[iCount], iTopMargin,
                                        (int)arrColumnWidths[iCount], iHeaderHeight));

                                    e.Graphics.DrawString(GridCol.HeaderText, GridCol.InheritedStyle.Font ?? Font,
                                    new SolidBrush(KolorTekstu(GridCol)), new RectangleF((int)arrColumnLefts[iCount], iTopMargin,
                                    (int)arrColumnWidths[iCount], iHeaderHeight), strFormat);
                                }
                                iCount++;
                            }
                            bNewPage = false;
                            // The body starts below the header band, and bNewPage stays false
                            // until the next page break.
                            iTopMargin += iHeaderHeight;
                        }
                        iCount = 0;
                        //Draw Columns Contents
                        foreach (DataGridViewColumn gridCol in KolumnyWydruku())
                        {
                            // Cells are looked up by column name, while geometry and totals use
                            // the print position iCount.
                            var cell = gridRow.Cells[gridCol.Name];

                            if (!cell.OwningColumn.Displayed)
                            {
                                iCount++;
                            }
                            else
                            {
                                // Null and DBNull values leave the cell empty; only its border is
                                // drawn below.
                                if (cell.Value != null && cell.Value != DBNull.Value)
                                {
                                    string text = cell.Value.ToString();
                                    if (WydrukNumeracja)
                                        if (cell.ColumnIndex == 0)
                                        {
                                            text = (++_RowCount).ToString() + "|" + text;
                                        }
                                    // Cell text is always drawn in a 6-point font of the cell's
                                    // font family, independent of the on-screen font size.
                                    Font font = new((cell.InheritedStyle.Font ?? Font).FontFamily, 6);

                                    // Numeric cells are right-aligned and added to the column
                                    // total; because skipped rows never reach this point, a
                                    // selected-rows print totals only the marked rows.
                                    if (cell.ValueType == typeof(short) ||
                                        cell.ValueType == typeof(int) ||
                                        cell.ValueType == typeof(long) ||
                                        cell.ValueType == typeof(decimal) ||
                                        cell.ValueType == typeof(double))
                                    {
                                        StringFormat stf = (StringFormat)strFormat.Clone();
                                        stf.Alignment = StringAlignment.Far; // prawe wyrównanie wartości liczbowych
                                        e.Graphics.DrawString(text, font,
                                        new SolidBrush(cell.InheritedStyle.ForeColor), new RectangleF((int)arrColumnLefts[iCount], iTopMargin,
                                        (int)arrColumnWidths[iCount], iCellHeight), stf);

                                        _Podsuma[iCount] += Convert.ToDecimal(cell.Value);
                                    }
                                    else
                                    {
                                        // Booleans print as a centred "X" when true and nothing
                                        // when false.
                                        if (cell.ValueType == typeof(bool))
                                        {
                                            if ((bool)cell.Value)
                                            {
                                                StringFormat stc = (StringFormat)strFormat.Clone();
                                                stc.Alignment = StringAlignment.Center;

                                                e.Graphics.DrawString("X", font,
                                                new SolidBrush(cell.InheritedStyle.ForeColor), new RectangleF((int)arrColumnLefts[iCount], iTopMargin,
                                                (int)arrColumnWidths[iCount], iCellHeight), stc);
                                            }
                                        }
                                        else
                                        {
                                            e.Graphics.DrawString(text, font,
                                            new SolidBrush(cell.InheritedStyle.ForeColor), new RectangleF((int)arrColumnLefts[iCount], iTopMargin,
                                            (int)arrColumnWidths[iCount], iCellHeight), strFormat);
                                        }
                                    }
                                }
                                e.Graphics.DrawRectangle(Pens.Black,
                                    new Rectangle((int)arrColumnLefts[iCount], iTopMargin,
                                    (int)arrColumnWidths[iCount], iCellHeight));
                                iCount++;
                            }// else
                        } //for
                        // Only a printed row moves the body down; rows skipped by the filter
                        // continue before this point.
                        iRow++;
                        iTopMargin += iCellHeight;
                    }
                }//While

                //Podsuma
                if (WydrukPodsuma)
                    if (_Podsuma != null)
                    {
                        //Check whether the current page settings allo more rows to print
                        if (iTopMargin + iCellHeight >= e.MarginBounds.Height + e.MarginBounds.Top)
                        {
                            bNewPage = true;
                            bFirstPage = false;
                            bMorePagesToPrint = true;
                        }
                        else
                        {
                            Font sumFont = new Font(Font.FontFamily, 6);
                            int i = 0;
                            // Walks the printed columns in the same order as the data rows, so i
                            // indexes the matching geometry and totals.
                            foreach (DataGridViewColumn GridCol in KolumnyWydruku())
                            {
                                if (!GridCol.Displayed)
                                {
                                    e.Graphics.DrawRectangle(Pens.Black, new Rectangle((int)arrColumnLefts[i], iTopMargin,
                                        (int)arrColumnWidths[i], iCellHeight));
                                    i++;
                                }
                                else
                                {
                                    // The sum sign goes into the first printed column; if that
                                    // column is numeric, its total is drawn in the same cell,
                                    // right-aligned.
                                    if (i == 0)
                                    {
                                        e.Graphics.DrawString("∑", sumFont,
                                                new SolidBrush(KolorTekstu(GridCol)), new RectangleF((int)arrColumnLefts[i], iTopMargin,
                                                (int)arrColumnWidths[i], iCellHeight), strFormat);
                                    }
                                    if (GridCol.ValueType == typeof(short) ||
                                        GridCol.ValueType == typeof(int) ||
                                        GridCol.ValueType == typeof(long) ||
                                        GridCol.ValueType == typeof(decimal) ||
                                        GridCol.ValueType == typeof(double))
                                    {
                                        StringFormat stf = (StringFormat)strFormat.Clone();
                                        stf.Alignment = StringAlignment.Far; // prawe wyrównanie wartości liczbowych
                                        e.Graphics.DrawString(_Podsuma[i].ToString(), sumFont,
                                        new SolidBrush(KolorTekstu(GridCol)), new RectangleF((int)arrColumnLefts[i], iTopMargin,
                                        (int)arrColumnWidths[i], iCellHeight), stf);
                                    }
                                    e.Graphics.DrawRectangle(Pens.Black,
                                        new Rectangle((int)arrColumnLefts[i], iTopMargin,
                                        (int)arrColumnWidths[i], iCellHeight));

                                    i++;
                                }

                            } //foreach
                        }
                    }
                // HasMorePages is true only when a row or the totals row did not fit; when an
                // exception interrupts the page it is not set, so printing stops there.
                if (bMorePagesToPrint)
                    e.HasMorePages = true;
                else
                    e.HasMorePages = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        /// <summary>
        /// Returns the bound DataTable directly when the source is exactly a DataTable. Otherwise
        /// it builds a table from visible, named columns, typed by ValueType or string and
        /// captioned with header text, with one row per grid row. It returns null when there are no
        /// columns or on any exception.
        /// </summary>
        private DataTable? DataGridViewToDataTable()
        {
            if (this.DataSource != null && this.DataSource.GetType() == typeof(DataTable))
                return (DataTable)this.DataSource;

            try
            {
                if (this.ColumnCount == 0)
                    return null;
                DataTable dt = new DataTable();
                //Add columns
                foreach (DataGridViewColumn col in this.Columns)
                {
                    if ((col.Visible) && col.Name != string.Empty)
                    {
                        dt.Columns.Add(col.Name, col.ValueType ?? typeof(string));
                        dt.Columns[col.Name].Caption = col.HeaderText;
                    }
                }
                if (dt.Columns.Count == 0)
                    return null;
                ////Add rows
                foreach (DataGridViewRow row in this.Rows)
                {
                    DataRow dRow = dt.NewRow();
                    foreach (DataColumn column in dt.Columns)
                    {
                        dRow[column.ColumnName] = row.Cells[column.ColumnName].Value;
                    }
                    dt.Rows.Add(dRow);
                }
                return dt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Zapisuje widok siatki do excela bez biblioteki microsoft excel.
        /// </summary>
        private bool xlsWriter(string xlsPath, DataGridView input)
        {
            try
            {
                if (input == null || xlsPath == null)
                    return false;

                input.EndEdit();

                var cols = input.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
                var rows = input.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => cols.Select(c => r.Cells[c.Index].Value).ToArray());
                XlsxLite.Write(xlsPath, "towary", cols.Select(c => c.HeaderText).ToList(), null, rows);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Sortowanie
        /// <summary>
        /// Column types are fixed before base raises DataSourceChanged, so subscribers see them.
        /// The sort handler is removed and then added only for IBindingList sources, so it is never
        /// attached twice.
        /// </summary>
        protected override void OnDataSourceChanged(EventArgs e)
        {
            TypyKolumnZDanych();
            base.OnDataSourceChanged(e);
            ColumnHeaderMouseClick -= CustomDataGridView_ColumnHeaderMouseClick;
            if (DataSource is IBindingList)
            {
                ColumnHeaderMouseClick += CustomDataGridView_ColumnHeaderMouseClick;

            }
        }

        /// <summary>
        /// Mono: wiązanie nie ustawia ValueType kolumny związanej (zostaje puste), a wyrównanie, wydruk z sumami
        /// i eksport do Excela wybierają po nim postać wartości: kolumna dostaje typ swojego pola danych.
        /// </summary>
        private void TypyKolumnZDanych()
        {
            if (!JestMono || DataSource == null) return;
            var pola = ListBindingHelper.GetListItemProperties(ListBindingHelper.GetList(DataSource, DataMember));
            foreach (DataGridViewColumn c in Columns)
            {
                // Columns that already have a concrete type, or that have no DataPropertyName or
                // no matching property, are left alone.
                if ((c.ValueType == null || c.ValueType == typeof(object)) && !string.IsNullOrEmpty(c.DataPropertyName) && pola.Find(c.DataPropertyName, true) is { } pole)
                {
                    // komórki (także z szablonu) mają pod Mono własny ValueType object
                    c.ValueType = c.CellTemplate.ValueType = Nullable.GetUnderlyingType(pole.PropertyType) ?? pole.PropertyType;
                    foreach (DataGridViewRow r in Rows)
                    {
                        r.Cells[c.Index].ValueType = c.ValueType;
                    }
                }
            }
        }

        /// <summary>
        /// Performs sorting when the column header is clicked.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">A <see cref="DataGridViewCellMouseEventArgs"/> that contains the event data.</param>
        private void CustomDataGridView_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            object? dataSource = null;
            Object fc = this.DataSource;
            if (fc is BindingSource bindingSource)
            {
                if (String.IsNullOrEmpty(this.DataMember))
                {
                    dataSource = bindingSource.DataSource;
                }
                else
                {
                    PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(bindingSource.Current);
                    dataSource = pdc.Find(this.DataMember, true)?.GetValue(bindingSource.Current);
                }
            }
            else if (fc is IList)
            {
                dataSource = this.DataSource;
            }

            if (dataSource is BindingSource) return;
            IList? list = dataSource as IList;
            if (list == null) return;
            SortOrder sortOrder;
            DataGridViewColumn column;

            column = this.Columns[e.ColumnIndex];
            if (column.SortMode == DataGridViewColumnSortMode.NotSortable)
            {
                return;
            }
            // Each click alternates the direction: no glyph or descending gives ascending, and
            // ascending gives descending.
            if (column.HeaderCell.SortGlyphDirection == SortOrder.Descending ||
                column.HeaderCell.SortGlyphDirection == SortOrder.None)
            {
                sortOrder = SortOrder.Ascending;
            }
            else
            {
                sortOrder = SortOrder.Descending;
            }

            var propertyName = this.Columns[e.ColumnIndex].DataPropertyName;
            // For a generic list AsQueryable reports the element type, e.g. T for List<T>; the
            // column's DataPropertyName must name a property of that type, or nothing happens.
            Type type = list.AsQueryable().ElementType;
            PropertyDescriptor? prop = TypeDescriptor.GetProperties(type).Find(propertyName, true);
            if (prop == null) return;
            List<object> orderedList = new List<object>();

            foreach (var il in list)
            {
                orderedList.Add(il);
            }

            // decimal, int and DateTime values (nullable or not) are compared by value, with nulls
            // first when ascending and last when descending.
            if (prop.PropertyType == typeof(decimal?) ||
                prop.PropertyType == typeof(decimal) ||
                prop.PropertyType == typeof(Decimal))
            {
                orderedList.Sort((A, B) =>
                 {
                     decimal? valueA = (decimal?)prop.GetValue(A);
                     decimal? valueB = (decimal?)prop.GetValue(B);
                     if (sortOrder == SortOrder.Ascending)
                     {
                         if (!valueA.HasValue && !valueB.HasValue) return 0;
                         if (!valueA.HasValue) return -1;
                         if (!valueB.HasValue) return 1;
                         return valueA.Value.CompareTo(valueB.Value);
                     }
                     else
                     {
                         if (!valueA.HasValue && !valueB.HasValue) return 0;
                         if (!valueA.HasValue) return 1;
                         if (!valueB.HasValue) return -1;
                         return valueB.Value.CompareTo(valueA.Value);
                     }
                 });
            }
            else if (prop.PropertyType == typeof(int?) ||
                     prop.PropertyType == typeof(int))
            {
                orderedList.Sort((A, B) =>
                {
                    int? valueA = (int?)prop.GetValue(A);
                    int? valueB = (int?)prop.GetValue(B);
                    if (sortOrder == SortOrder.Ascending)
                    {
                        if (!valueA.HasValue && !valueB.HasValue) return 0;
                        if (!valueA.HasValue) return -1;
                        if (!valueB.HasValue) return 1;
                        return valueA.Value.CompareTo(valueB.Value);
                    }
                    else
                    {
                        if (!valueA.HasValue && !valueB.HasValue) return 0;
                        if (!valueA.HasValue) return 1;
                        if (!valueB.HasValue) return -1;
                        return valueB.Value.CompareTo(valueA.Value);
                    }
                });
            }
            else if (prop.PropertyType == typeof(DateTime?) ||
                     prop.PropertyType == typeof(DateTime))
            {
                orderedList.Sort((A, B) =>
                {
                    DateTime? valueA = (DateTime?)prop.GetValue(A);
                    DateTime? valueB = (DateTime?)prop.GetValue(B);
                    if (sortOrder == SortOrder.Ascending)
                    {
                        if (!valueA.HasValue && !valueB.HasValue) return 0;
                        if (!valueA.HasValue) return -1;
                        if (!valueB.HasValue) return 1;
                        return valueA.Value.CompareTo(valueB.Value);
                    }
                    else
                    {
                        if (!valueA.HasValue && !valueB.HasValue) return 0;
                        if (!valueA.HasValue) return 1;
                        if (!valueB.HasValue) return -1;
                        return valueB.Value.CompareTo(valueA.Value);
                    }
                });
            }
            else
            {
                try
                {
                    orderedList.Sort((A, B) =>
                    {
                        string valueA = "";
                        string valueB = "";

                        if (prop.GetValue(A) != null)
                            valueA = prop.GetValue(A).ToString();
                        if (prop.GetValue(B) != null)
                            valueB = prop.GetValue(B).ToString();
                        if (sortOrder == SortOrder.Ascending)
                        {
                            return valueA.CompareTo(valueB);
                        }
                        else
                        {
                            return valueB.CompareTo(valueA);
                        }
                    });
                }
                catch (Exception)
                {
                }

            }

            // The sorted items are written back into the same list instance, so the grid stays
            // bound to the object it already has.
            list.Clear();

            foreach (var il in orderedList)
            {
                list.Add(il);
            }


            // Clears every glyph and sets only the clicked column's, so the next click on it reads
            // the direction from that glyph.
            foreach (DataGridViewColumn col in this.Columns)
            {
                col.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            column.HeaderCell.SortGlyphDirection = sortOrder;
        }
        #endregion Sortowanie

        /// <summary>
        /// Writes each visible numeric column's sum (short, int, long, decimal, double or float)
        /// into its header through HeaderPodsuma. Convert.ToDecimal gives 0 for null cells such as
        /// the new-row placeholder, and DBNull is skipped; an empty grid returns without changes.
        /// </summary>
        private void podsumuj()
        {
            if (Rows.Count == 0)
                return;

            _PodsumaVisible = true;
            // Header height resizing by the user is turned off and header text is centred while
            // totals are shown.
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            foreach (DataGridViewColumn column in Columns)
            {
                if (column.Visible)
                {
                    if (column.ValueType == typeof(short) ||
                    column.ValueType == typeof(int) ||
                    column.ValueType == typeof(long) ||
                    column.ValueType == typeof(decimal) ||
                    column.ValueType == typeof(double) ||
                     column.ValueType == typeof(float))
                    {
                        var sum = 0M;
                        foreach (DataGridViewRow row in Rows)
                        {

                            object value = row.Cells[column.Index].Value;

                            if (value != DBNull.Value)
                                sum += Convert.ToDecimal(value);
                        }
                        column.HeaderText = CustomGridColumnDO.HeaderPodsuma(column.HeaderText, sum);
                    }
                }
            }
            // Mono: wysokość wiersza nagłówków nie rośnie sama (także przy AutoSize), a tekst (łamany wg szerokości kolumny)
            // stoi u góry – bez tego widać tylko pierwszą linię nagłówka, bez sumy. Zmiana tekstu nagłówka nie odrysowuje go,
            // więc przy niezmienionej wysokości siatka jest odrysowywana wprost.
            if (JestMono)
            {
                // The header row becomes as tall as the tallest wrapped visible header plus 8, so
                // the line carrying the sum is visible.
                ColumnHeadersHeight = Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Max(c => TextRenderer.MeasureText(c.HeaderText, ColumnHeadersDefaultCellStyle.Font ?? Font, new Size(c.Width, 0), TextFormatFlags.WordBreak).Height) + 8;
                Invalidate();
            }
        }

        /// <summary>
        /// Reverses podsumuj by passing each visible header through HeaderBezPodsuma; it returns
        /// early when no totals are shown.
        /// </summary>
        private void Odsumuj()
        {
            if (!_PodsumaVisible)
                return;
            _PodsumaVisible = false;
            foreach (DataGridViewColumn column in Columns)
            {
                if (column.Visible)
                {
                    // DataBindingComplete can be raised off the UI thread when the bound data
                    // changes there, so header text is set through Invoke in that case.
                    if (InvokeRequired)
                    {
                        Invoke(new MethodInvoker(() =>
                        {
                            column.HeaderText = CustomGridColumnDO.HeaderBezPodsuma(column.HeaderText);
                        }));
                    }
                    else
                    {
                        column.HeaderText = CustomGridColumnDO.HeaderBezPodsuma(column.HeaderText); ;
                    }

                }
            }
        }


    }
}
