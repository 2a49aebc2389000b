/*
 * Dialog that lists the columns of another grid, one row per column in display order, each row
 * keeping its column in Tag. Editing a cell writes straight to that column in
 * lista_CellValueChanged. The move buttons swap display positions in Przesun, which refills the
 * list through Wypelnij. Assigning Kolumny is what fills the list, so it has to be set before the
 * dialog is shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CustomGrid
{
    /// <summary>
    /// Edycja układu tabeli: widoczność, kolejność, szerokość i nagłówek kolumn. Zmiany trafiają od razu do
    /// przekazanych kolumn (Kolumny); OK oznacza "zapisz układ".
    /// </summary>
    public class GridColumnChooserForm : Form
    {
        private readonly DataGridView lista = new DataGridView();
        private readonly Button buttonGora = new Button { Text = "W górę" };
        private readonly Button buttonDol = new Button { Text = "W dół" };
        private readonly Button buttonOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
        private readonly Button buttonAnuluj = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
        private DataGridViewColumnCollection? _Kolumny;

        public DataGridViewColumnCollection? Kolumny
        {
            get { return _Kolumny; }
            set { _Kolumny = value; Wypelnij(); }
        }

        public GridColumnChooserForm()
        {
            Text = "Edytuj układ";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 400);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            lista.AllowUserToAddRows = false;
            lista.AllowUserToDeleteRows = false;
            lista.AllowUserToResizeRows = false;
            lista.RowHeadersVisible = false;
            lista.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            lista.MultiSelect = false;
            lista.Location = new Point(8, 8);
            lista.Size = new Size(350, 384);
            lista.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lista.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Widoczna", HeaderText = "Widoczna", Width = 60 });
            lista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Naglowek", HeaderText = "Nagłówek", Width = 200 });
            // Typed as int so the grid converts what is typed; text that is not a number raises
            // DataError instead of reaching the column.
            lista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Szerokosc", HeaderText = "Szerokość", Width = 70, ValueType = typeof(int) });
            // pole wyboru zatwierdzane od razu, nie dopiero po wyjściu z komórki
            lista.CurrentCellDirtyStateChanged += (s, e) => { if (lista.IsCurrentCellDirty) lista.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            lista.CellValueChanged += lista_CellValueChanged;
            // Handling DataError keeps the grid from showing its default error dialog for such
            // input.
            lista.DataError += (s, e) => { e.Cancel = true; };

            foreach (var b in new[] { buttonGora, buttonDol, buttonOk, buttonAnuluj })
            {
                b.Size = new Size(88, 26);
                b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            }
            buttonGora.Location = new Point(364, 8);
            buttonDol.Location = new Point(364, 38);
            buttonOk.Location = new Point(364, 334);
            buttonAnuluj.Location = new Point(364, 366);
            buttonOk.Anchor = buttonAnuluj.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonGora.Click += (s, e) => Przesun(-1);
            buttonDol.Click += (s, e) => Przesun(1);

            Controls.AddRange(new Control[] { lista, buttonGora, buttonDol, buttonOk, buttonAnuluj });
            AcceptButton = buttonOk;
            CancelButton = buttonAnuluj;
        }

        /// <summary>Wiersz listy na każdą kolumnę, w kolejności wyświetlania; Tag wiersza = kolumna tabeli.</summary>
        private void Wypelnij()
        {
            lista.Rows.Clear();
            if (_Kolumny == null) return;
            foreach (var k in _Kolumny.Cast<DataGridViewColumn>().OrderBy(k => k.DisplayIndex))
            {
                int i = lista.Rows.Add(k.Visible, k.HeaderText, k.Width);
                lista.Rows[i].Tag = k;
            }
        }

        private void lista_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Rows get their Tag only after Rows.Add returns in Wypelnij, so this check also
            // ignores any change event raised while a row is being added.
            if (e.RowIndex < 0 || !(lista.Rows[e.RowIndex].Tag is DataGridViewColumn k)) return;
            object v = lista[e.ColumnIndex, e.RowIndex].Value;
            switch (lista.Columns[e.ColumnIndex].Name)
            {
                case "Widoczna":
                    // Anything but a true bool hides the column.
                    k.Visible = v is bool b && b;
                    break;
                case "Naglowek":
                    k.HeaderText = Convert.ToString(v) ?? "";
                    break;
                case "Szerokosc":
                    // Widths that are not positive whole numbers are ignored, and the column keeps
                    // its width.
                    if (v != null && int.TryParse(v.ToString(), out int w) && w > 0) k.Width = w;
                    break;
            }
        }

        /// <summary>Zamienia miejscami zaznaczoną kolumnę z sąsiednią (o = -1 w górę, 1 w dół).</summary>
        private void Przesun(int o)
        {
            if (lista.CurrentRow == null) return;
            // kol remembers the focused list column, 0 without a current cell, so the selection
            // can be restored on the moved row.
            int i = lista.CurrentRow.Index, j = i + o, kol = lista.CurrentCell?.ColumnIndex ?? 0;
            // Nothing moves past the top or bottom of the list.
            if (j < 0 || j >= lista.Rows.Count) return;
            var a = (DataGridViewColumn)lista.Rows[i].Tag;
            var b = (DataGridViewColumn)lista.Rows[j].Tag;
            // Rows follow DisplayIndex order, so neighbouring rows hold columns at neighbouring
            // display positions, and exchanging the two indices moves the column one step.
            // Example: for columns at positions 2 and 3, moving the one at 3 up puts it at 2.
            int d = a.DisplayIndex;
            a.DisplayIndex = b.DisplayIndex;
            b.DisplayIndex = d;
            // The list is rebuilt to show the new order. The current cell goes to row j so the
            // next click keeps moving the same column.
            Wypelnij();
            lista.CurrentCell = lista.Rows[j].Cells[kol];
        }
    }
}
