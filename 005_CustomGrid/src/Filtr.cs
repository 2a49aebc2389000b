/*
 * Lets a user build a filter as rows of connector, column and value, held in a list of
 * WarunekLinia that a BindingSource binds to a four-column grid. AddColumns supplies the available
 * Kolumna set and seeds the rows, and UstawWarunek, WarunekJson and the recent-filters menu reload
 * the list from text or JSON. WarunekSql turns the rows into an SQL condition that starts from
 * 1=1, and WarunekTekstowy gives a bracketed text form that UstawWarunek can parse back. Reading
 * WarunekSql or WarunekStatyczny hands that text form to FiltryDodaj, which keeps a static
 * per-user, per-form history in a file and in the context menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace CustomGrid
{
    public class Filtr : UserControl
    {
        /// <summary>
        /// A live view over the condition list, not a copy, so it reflects later edits and reloads.
        /// </summary>
        public IEnumerable<WarunekLinia> Warunki => Warunek.AsEnumerable<WarunekLinia>();

        /// <summary>
        /// First part of the history key, so each value gets its own list of recent filters.
        /// </summary>
        public string Nrprac { get; set; } = "";

        /// <summary>
        /// Must be set before AddColumns, which reads it to choose between one fixed row per column
        /// and only the always-visible columns; it also changes deletion, parsing, WarunekTekstowy
        /// and WarunekStatyczny.
        /// </summary>
        public bool CzyStatyczny { get; set; }

        /// <summary>
        /// Makes WarunekSql return WarunekSql2 and turns on the F7, F8 and Enter handling in
        /// ProcessCmdKey.
        /// </summary>
        public bool TrybTestowy { get; set; }

        /// <summary>
        /// The single store of rows; the grid sees it only through Bs, so direct changes are
        /// followed by PrzeladujWiersze or Bs.ResetBindings.
        /// </summary>
        private List<WarunekLinia> Warunek { get; } = new List<WarunekLinia>();

        private BindingSource Bs { get; } = new BindingSource();

        /// <summary>
        /// Headers typed in text or JSON are looked up here, so conditions naming a header that is
        /// absent from this array are dropped on load.
        /// </summary>
        public Kolumna[] Kolumny { get; set; } = new Kolumna[0];

        /// <summary>
        /// Header is what the user sees and what the text form stores, while SqlColumn holds the
        /// SQL keyword; index 0 is the fallback wherever a connector is missing or unknown.
        /// </summary>
        private Kolumna[] Lacznik { get; } = new Kolumna[]
       {
            new Kolumna("i","AND",false),
            new Kolumna("lub","OR",false),
            new Kolumna("bez","AND NOT",false)
       };
        public Filtr()
        {
            InitializeComponent();

            // Only the four designer columns are shown, each bound to a row property through
            // DataPropertyName.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.CellClick += dataGridView1_CellClick;
            // The combo shows Header and stores the Kolumna object itself through Self, so
            // LacznikX receives the object rather than its text.
            ColumnLacznik.DataSource = Lacznik;
            ColumnLacznik.DataPropertyName = nameof(WarunekLinia.LacznikX);
            ColumnLacznik.DisplayMember = nameof(Kolumna.Header);
            ColumnLacznik.ValueMember = nameof(Kolumna.Self);
            if (CustomDataGridView.JestMono)
            {
                // Mono: komórka combo nie zamienia wyświetlanego tekstu z powrotem na obiekt (wpisuje napis do
                // LacznikX/Kolumna), a z DataSource pokazuje pozycję wspólnego CurrencyManager zamiast wartości;
                // wiersz nowy siatki dodaje dwa puste warunki i przenosi edycję do drugiego. Kolumny combo niosą
                // więc nagłówki (Lacznik/Zmienna), mapowane na obiekty po edycji, a zamiast wiersza nowego lista
                // kończy się jednym pustym warunkiem. Mono wiąże kolumnę tylko wg DataPropertyName z chwili
                // przypisania DataSource, więc obie kolumny dostają ją tutaj.
                NaglowkiWCombo(ColumnLacznik, Lacznik, nameof(WarunekLinia.Lacznik));
                NaglowkiWCombo(ColumnKolumna, Kolumny, nameof(WarunekLinia.Zmienna));
                dataGridView1.AllowUserToAddRows = false;
                dataGridView1.EditingControlShowing += (_, e) =>
                {
                    if (e.Control is ComboBox cb)
                    {
                        // -1 (pusta komórka) Mono przyjmuje dopiero za drugim razem
                        int pozycja = cb.Items.IndexOf(dataGridView1.CurrentCell.Value ?? "");
                        cb.SelectedIndex = pozycja;
                        cb.SelectedIndex = pozycja;
                    }
                };
            }

            ColumnWartosc.DataPropertyName = nameof(WarunekLinia.Wartosc);

            dataGridView1.CellEnter += DataGridView1_CellEnter;
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;

            // The list goes into Bs and Bs goes into the grid, so grid-side row removals on other
            // platforms reach Warunek through the BindingSource.
            Bs.DataSource = Warunek;
            dataGridView1.DataSource = Bs;


        }

        protected override void OnLoad(EventArgs e)
        {
            // The history is loaded into the static dictionary first, then the menu is built from
            // it; FiltryUtworzMenu does nothing while Parent is null.
            FiltryOdczytaj();
            FiltryUtworzMenu();
            base.OnLoad(e);
        }
        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            var rc = dataGridView1.Rows[e.RowIndex].Cells;
            // A row that has a column but no connector gets the first connector, shown as its
            // header text under Mono, where the combo holds strings.
            if (rc[ColumnKolumna.Index].Value != null && rc[ColumnLacznik.Index].Value == null)
            {
                rc[ColumnLacznik.Index].Value = CustomDataGridView.JestMono ? Lacznik[0].Header : Lacznik[0];
            }
            if (CustomDataGridView.JestMono && e.RowIndex < Bs.Count && Bs[e.RowIndex] is WarunekLinia w)
            {
                // Resolves the header text back to the matching object in the current arrays; a
                // header with no match leaves null.
                w.Kolumna = Kolumny.FirstOrDefault(k => k.Header == w.Kolumna?.Header);
                w.LacznikX = Lacznik.FirstOrDefault(l => l.Header == w.LacznikX?.Header);
                // When the last row has just received a column, a fresh empty row is appended so
                // the list still ends with one blank condition.
                if (w == Warunek.Last() && w.Kolumna != null)
                {
                    Bs.Add(new WarunekLinia());
                }
            }
        }

        private static void NaglowkiWCombo(DataGridViewComboBoxColumn kolumna, Kolumna[] lista, string pole)
        {
            // The member names refer to Kolumna properties that plain strings lack, so they are
            // cleared before the string array becomes the source.
            kolumna.DisplayMember = kolumna.ValueMember = "";
            kolumna.DataSource = lista.Select(k => k.Header).ToArray();
            kolumna.DataPropertyName = pole;
        }
        private void DataGridView1_CellEnter(object? sender, DataGridViewCellEventArgs e)
        {
        }




        private void dataGridView1_CellClick(object? sender, DataGridViewCellEventArgs e)
        {

            if (CzyStatyczny == false)
            {


                // The delete button acts only on bound rows, never on the grid's new row, and
                // never in static mode.
                if (e.ColumnIndex == ColumnDelete.Index && dataGridView1.CurrentRow.IsNewRow == false)
                {
                    if (CustomDataGridView.JestMono)
                    {
                        // Mono: usunięcie wiersza związanej siatki nie usuwa warunku z listy.
                        Warunek.Remove((WarunekLinia)dataGridView1.CurrentRow.DataBoundItem);
                        PrzeladujWiersze();
                    }
                    else
                    dataGridView1.Rows.Remove(dataGridView1.CurrentRow);
                }


            }

        }



        public string WarunekSql
        {
            get
            {
                // Records the text form in the history before building SQL, so every read may
                // rewrite the history file.
                FiltryDodaj(WarunekTekstowy);

                if (TrybTestowy)
                {
                    return WarunekSql2;
                }


                // Starting from 1=1 lets every included row be appended with a leading connector;
                // rows without a value or a column are skipped.
                string sql = "1=1";
                if (Kolumny != null)
                {
                    foreach (var warunek in Warunek)
                    {
                        if (!string.IsNullOrEmpty(warunek.Wartosc) && warunek.Kolumna != null)
                        {
                            var lacznik = LacznikSql(sql, warunek);
                            if (warunek.Kolumna.CzyWarunekProsty)
                            {
                                // A simple column becomes an IN list: value A|O'B on column t.kod
                                // gives 1=1 AND (t.kod IN ('A','O''B')), with each quote doubled
                                // inside its literal.
                                var ss = warunek.Wartosc.Split('|');
                                string svalues = string.Join(",", ss.Select(s => "'" + s.Replace("'", "''") + "'"));
                                sql += $" {lacznik} ({warunek.Kolumna.SqlColumn} IN ({svalues}))";
                            }
                            else
                            {
                                sql += $" {lacznik} ({PytaniaSQL.ObliczWarunek(warunek.Kolumna.SqlColumn, warunek.Wartosc)})";
                            }
                        }
                    }
                }
                return sql;
            }
        }

        /// <summary>
        /// Pierwszy warunek bez swojego „lub” (jak w WarunekTekstowy) – inaczej „1=1 OR …” zwraca wszystko.
        /// </summary>
        private static string LacznikSql(string sql, WarunekLinia warunek)
        {
            // The substitution applies only while nothing has been appended yet; a first row of
            // AND NOT is kept as it is.
            return sql == "1=1" && warunek.LacznikX.SqlColumn == "OR" ? "AND" : warunek.LacznikX.SqlColumn;
        }

        /// <summary>
        /// Builds the same kind of condition as WarunekSql, but without recording history or
        /// honouring TrybTestowy, and only for rows whose SqlColumn contains the alias followed by
        /// a dot anywhere in its text.
        /// </summary>
        public string WarunekSqlAlias(string alias)
        {


            string sql = "1=1";
            if (Kolumny != null)
            {
                foreach (var warunek in Warunek)
                {
                    if (warunek.Kolumna != null && warunek.Kolumna.SqlColumn.Contains(alias + ".") && !string.IsNullOrEmpty(warunek.Wartosc))
                    {
                        var lacznik = LacznikSql(sql, warunek);
                        if (warunek.Kolumna.CzyWarunekProsty)
                        {
                            var ss = warunek.Wartosc.Split('|');
                            string svalues = string.Join(",", ss.Select(s => "'" + s.Replace("'", "''") + "'"));
                            sql += $" {lacznik} ({warunek.Kolumna.SqlColumn} IN ({svalues}))";
                        }
                        else
                        {
                            sql += $" {lacznik} ({PytaniaSQL.ObliczWarunek(warunek.Kolumna.SqlColumn, warunek.Wartosc)})";
                        }
                    }
                }
            }
            return sql;
        }
        /// <summary>
        /// Keeps a row only when the text of SqlColumn before its first dot equals one of the
        /// aliases, so t.kod matches t exactly; a call with a single alias binds to the string
        /// overload above instead.
        /// </summary>
        public string WarunekSqlAlias(params string[] alias)
        {


            string sql = "1=1";
            if (Kolumny != null)
            {
                foreach (var warunek in Warunek)
                {
                    if (warunek.Kolumna != null && alias.Contains(warunek.Kolumna.SqlColumn.Split('.')[0]) && !string.IsNullOrEmpty(warunek.Wartosc))
                    {
                        var lacznik = LacznikSql(sql, warunek);
                        if (warunek.Kolumna.CzyWarunekProsty)
                        {
                            var ss = warunek.Wartosc.Split('|');
                            string svalues = string.Join(",", ss.Select(s => "'" + s.Replace("'", "''") + "'"));
                            sql += $" {lacznik} ({warunek.Kolumna.SqlColumn} IN ({svalues}))";
                        }
                        else
                        {
                            sql += $" {lacznik} ({PytaniaSQL.ObliczWarunek(warunek.Kolumna.SqlColumn, warunek.Wartosc)})";
                        }
                    }
                }
            }
            return sql;
        }


        public string WarunekSql2
        {
            get
            {


                // An empty list gives a padded 1=1, while a list whose rows are all skipped in
                // test mode gives an empty string.
                if (Warunki.Count() == 0) return " 1=1 ";

                string gotowy;
                if (TrybTestowy)
                {
                    string gotowy2 = "";
                    foreach (var warunek in Warunki)
                    {
                        // In test mode there is no leading 1=1 and the first included row carries
                        // no connector, e.g. t.a plus its WartoscSqlExp text, then OR t.b plus its
                        // WartoscSqlExp text.
                        if (string.IsNullOrEmpty(warunek.Wartosc) || warunek.Kolumna == null) continue;

                        if (string.IsNullOrEmpty(gotowy2))
                        {
                            gotowy2 += warunek.Kolumna.SqlColumn + " " + warunek.WartoscSqlExp;
                        }
                        else
                        {
                            gotowy2 += $" {warunek.LacznikX.SqlColumn} {warunek.Kolumna.SqlColumn} {warunek.WartoscSqlExp}";
                        }


                    }

                    return gotowy2;
                }
                else
                {

                    gotowy = "";
                    // This branch is reached only by reading WarunekSql2 directly; it takes every
                    // row and uses WartoscSql instead of WartoscSqlExp.
                    foreach (var warunek in Warunki)
                    {

                        if (string.IsNullOrEmpty(gotowy))
                        {
                            gotowy += warunek.Kolumna.SqlColumn + " " + warunek.WartoscSql;
                        }
                        else
                        {
                            gotowy += $" {warunek.LacznikX.SqlColumn} {warunek.Kolumna.SqlColumn} {warunek.WartoscSql}";
                        }


                    }

                }
                return gotowy;




            }


        }
        public string WarunekTekstowy
        {
            get
            {
                // Gives [Header]value for the first included row and [Connector][Header]value for
                // the rest, e.g. [Kod]5[lub][Miasto]A; empty values are included only in static
                // mode.
                if (Kolumny == null) return string.Empty;

                string warunek = string.Empty;

                foreach (var w in Warunek)
                {
                    if (w.Kolumna != null)
                    {
                        if (!string.IsNullOrEmpty(w.Wartosc) || CzyStatyczny)
                        {
                            if (String.IsNullOrEmpty(warunek))
                            {
                                warunek += "[" + w.Kolumna.Header + "]" + w.Wartosc;
                            }
                            else
                            {
                                warunek += $"[{w.LacznikX.Header}][{w.Kolumna.Header}]{w.Wartosc}";
                            }
                        }
                    }
                }



                return warunek;
            }
        }

        /// <summary>
        /// Picks from WarunekSql the top-level parenthesised groups that contain an open paren
        /// directly followed by the given one-character alias and a dot. For 1=1 AND (a.x IN ('1'))
        /// AND (b.y IN ('2')) AND (b.z IN ('3')) with b, it returns (b.y IN ('2')) AND (b.z IN
        /// ('3')).
        /// </summary>
        public string WarunekPoTabeli(char coFiltrowac)
        {

            string co = (coFiltrowac).ToString();

            string gotowy = "";
            char[] zzdania = (WarunekSql + " ").ToCharArray();
            int flaga = 0;
            int nawiasOtw = 0;
            int pozycjaPoprzednia = 0;
            bool CzyTabela = false;

            while (true)
            {
                if (flaga + 1 > WarunekSql.Length)
                    break; ;

                switch (zzdania[flaga])
                {
                    case '(':
                        nawiasOtw += 1;
                        break;
                    case ')':
                        nawiasOtw -= 1;
                        // Back at depth zero, a marked group is copied from the end of the
                        // previous group, so groups after the first keep their leading connector.
                        if (nawiasOtw == 0)
                        {
                            if (CzyTabela)
                            {
                                if (gotowy.Length == 0)
                                {
                                    // For the first match the copy starts at its own open paren,
                                    // which drops the leading 1=1 and connector.
                                    pozycjaPoprzednia = WarunekSql.IndexOf('(', pozycjaPoprzednia);
                                }
                                gotowy += WarunekSql.Substring(pozycjaPoprzednia, flaga - pozycjaPoprzednia + 1);
                                CzyTabela = false;
                            }
                            pozycjaPoprzednia = flaga + 1;
                        }
                        break;
                    case '.':
                        if ("(" + co + "." == $"({zzdania[flaga - 2]}{zzdania[flaga - 1]}{zzdania[flaga]}")
                        {
                            CzyTabela = true;
                        }
                        break;
                    default:
                        break;
                }
                flaga += 1;
            }


            return gotowy;
        }


        public string WarunekJson
        {
            // Serializes the rows as they are; reading this text back needs Kolumny to be set
            // first.
            get => JsonSerializer.Serialize(Warunek);
            set
            {

                // Text that deserializes to null leaves the current list untouched.
                var ze = JsonSerializer.Deserialize<List<WarunekLinia>>(value);

                if (ze == null)
                    return;


                Warunek.Clear();
                foreach (var w in ze)
                {
                    // Objects are matched on the Lacznik and Zmienna values of each row: an
                    // unknown connector falls back to the first one, and rows whose column cannot
                    // be found are dropped.
                    w.LacznikX = Lacznik.Where(l => l.Header == w.Lacznik).DefaultIfEmpty(Lacznik[0]).First();
                    w.Kolumna = Kolumny.Where(k => k.Header == w.Zmienna).FirstOrDefault();
                }
                Warunek.AddRange(ze.Where(w => w.Kolumna != null));

                PrzeladujWiersze();
            }
        }
        public Dictionary<string, string>? WarunekStatyczny
        {

            get
            {
                // Returns null outside static mode; otherwise it records history and maps each
                // row's column header to its value.
                if (!CzyStatyczny) return null;
                FiltryDodaj(WarunekTekstowy);

                Dictionary<string, string> filtr = new Dictionary<string, string>();

                foreach (var w in Warunek)
                {
                    // Headers must be unique, since Dictionary.Add throws on a repeated key.
                    filtr.Add(w.Kolumna.Header, w.Wartosc);
                }
                return filtr;
            }
        }

        public void AddColumns(Kolumna[] kolumny)
        {

            Kolumny = kolumny;

            // Seeded rows are appended to Warunek without clearing it first.
            dataGridView1.Rows.Clear();

            ColumnKolumna.DataSource = Kolumny;
            ColumnKolumna.DataPropertyName = "Kolumna";
            ColumnKolumna.DisplayMember = nameof(Kolumna.Header);
            ColumnKolumna.ValueMember = nameof(Kolumna.Self);
            if (CustomDataGridView.JestMono)
            {
                NaglowkiWCombo(ColumnKolumna, Kolumny, nameof(WarunekLinia.Zmienna));
            }

            // In static mode the grid gets one locked row per column, in column order, which
            // UstawWarunekStatyczny relies on when it fills values by position.
            if (CzyStatyczny)
            {
                ColumnKolumna.ReadOnly = true;
                ColumnLacznik.ReadOnly = true;
                dataGridView1.AllowUserToAddRows = false;
                foreach (var kol in Kolumny)
                {
                    Warunek.Add(new WarunekLinia() { LacznikX = Lacznik[0], Kolumna = kol, Wartosc = "" });
                }


            }
            else
            {

                foreach (var kol in Kolumny.Where(w => w.CzyZawszeWidoczny))
                {
                    Warunek.Add(new WarunekLinia() { LacznikX = Lacznik[0], Kolumna = kol, Wartosc = "" });



                }

            }
            PrzeladujWiersze();
        }

        public void AddColumns(IEnumerable<Kolumna> kolumny)
        {
            AddColumns(kolumny.ToArray());
        }


        /// <summary>
        /// CzyStatyczny is still false here, because object initializers run after the constructor,
        /// so this path always seeds only the always-visible columns.
        /// </summary>
        public Filtr(Kolumna[] kolumny) : this()
        {
            AddColumns(kolumny);
        }
        public void UstawWarunek(string warunek)
        {

            // Parses the text form produced by WarunekTekstowy; non-static mode clears the list
            // and the grid first, so text with no bracket leaves the list empty.
            warunek = warunek.Trim();

            if (CzyStatyczny)
            {
                UstawWarunekStatyczny(warunek);
                return;
            }


            Warunek.Clear(); PrzeladujWiersze();






            string[] warunki = warunek.Split(']');

            if (warunki.Length < 2)
                return;


            string iLubBez = "";
            for (int i = 0; i < warunki.Length; i += 2)
            {

                // Splitting [Kod]5[lub][Miasto]A on ] gives [Kod, 5[lub, [Miasto, A; each pair
                // yields header Kod, value 5 and the next connector lub.
                string[] ss = warunki[i + 1].Split('[');

                string wartosc = ss[0];

                string aFiltr = warunki[i].Split('[')[1];

                var aFiltr2 = Kolumny.Where(w => w.Header == aFiltr);

                if (aFiltr2.Any() == true)
                {

                    Kolumna pasujacaDoWpisuILubBez = Lacznik.Where(w => w.Header == iLubBez).DefaultIfEmpty(Lacznik[0]).First();
                    Warunek.Add(new WarunekLinia() { Kolumna = aFiltr2.First(), Wartosc = wartosc, LacznikX = pasujacaDoWpisuILubBez });
                }

                // The connector is carried forward even when the header was not found, so it
                // applies to the next recognised row.
                if (ss.Length > 1)
                    iLubBez = ss[1];

            }

            foreach (var kol in Kolumny.Where(w => w.CzyZawszeWidoczny))
            {
                // Always-visible columns missing from the parsed text are added empty; presence is
                // checked by SqlColumn, not by header.
                var items = Warunek.Where(w => w.Kolumna.SqlColumn == kol.SqlColumn);

                if (items.Any() == false)
                {

                    Warunek.Add(new WarunekLinia() { LacznikX = Lacznik[0], Kolumna = kol, Wartosc = "" });
                }





            }

            PrzeladujWiersze();
        }

        // Pod Mono odświeżenie listy, gdy bieżąca komórka stoi w wierszu nowym, dodaje pusty warunek
        // i rzuca ArgumentOutOfRangeException (DataGridView.MoveCurrentCell): wiersz nowy wyłączony na ten czas
        // (pod Mono na stałe; jego miejsce zajmuje pusty warunek na końcu listy).
        private void PrzeladujWiersze()
        {
            // The new row stays off during the reset and returns only outside static mode and
            // outside Mono.
            dataGridView1.AllowUserToAddRows = false;
            if (CustomDataGridView.JestMono && !CzyStatyczny)
            {
                // Mono: edytowana komórka zapisałaby swój stary tekst do nowej listy
                dataGridView1.CancelEdit();
                // Under Mono this also removes any row left without a column, then leaves exactly
                // one trailing blank row.
                Warunek.RemoveAll(w => w.Kolumna == null);
                Warunek.Add(new WarunekLinia());
            }
            // Tells the grid the whole list changed, without rebuilding column metadata.
            Bs.ResetBindings(false);
            dataGridView1.AllowUserToAddRows = !CzyStatyczny && !CustomDataGridView.JestMono;
        }
        /// <summary>
        /// Fills values by position: the n-th bracketed pair sets the n-th row's value when its
        /// header exists in Kolumny, and connectors are ignored. [Kod]5[i][Miasto]A sets row 0 to 5
        /// and row 1 to A.
        /// </summary>
        private void UstawWarunekStatyczny(string warunek)
        {

            string[] warunki = warunek.Split(']');

            if (warunki.Length < 2)
                return;

            int i1 = 0;
            for (int i = 0; i < warunki.Length; i += 2)
            {

                string[] ss = warunki[i + 1].Split('[');

                string wartosc = ss[0];

                string aFiltr = warunki[i].Split('[')[1];

                var aFiltr2 = Kolumny.Where(w => w.Header == aFiltr);

                if (aFiltr2.Any() == true)
                {


                    Warunek[i1].Wartosc = wartosc;

                }

                // The position advances even when a header is unknown, so that row keeps its old
                // value.
                i1++;
                if (ss.Length > 1)
                    _ = ss[1];

            }



            Bs.ResetBindings(false);
        }


        /// <summary>
        /// Returns false only when the value already equals the newest entry; otherwise it removes
        /// earlier copies, appends the value as newest and keeps the 30 newest. With [a,b,c],
        /// adding b gives [a,c,b].
        /// </summary>
        private static bool OstatnieFiltryAdd(string key, string value)
        {

            if (OstatnieFiltry.ContainsKey(key))
            {

                if (OstatnieFiltry[key].Last() != value)
                {
                    while (OstatnieFiltry[key].Contains(value))
                    {
                        OstatnieFiltry[key].Remove(value);
                    }

                    OstatnieFiltry[key].Add(value);
                    if (OstatnieFiltry[key].Count > 30)
                        OstatnieFiltry[key].RemoveAt(0);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                OstatnieFiltry.Add(key, new List<string>());
                OstatnieFiltry[key].Add(value);
            }
            return true;
        }


        /// <summary>
        /// Walks up the parent chain to the first Form, or to the topmost ancestor, and returns its
        /// type name, so two controls with the same Name on the same form type share a history.
        /// </summary>
        private string ParentFormName
        {
            get
            {
                var f = this.Parent;


                while (f.Parent != null && (f is Form) == false)
                {
                    f = f.Parent;
                }



                return f.GetType().Name;
            }
        }


        /// <summary>
        /// Shared by all instances in the process; the key is the user value, a tab, then form type
        /// name plus control name, and each list runs from oldest to newest.
        /// </summary>
        private static Dictionary<string, List<string>> OstatnieFiltry = new Dictionary<string, List<string>>();


        private void FiltryOdczytaj()
        {

            // The file is read only while the dictionary is empty, normally once per process.
            if (OstatnieFiltry.Count() == 0)
            {


                string katalog = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "csscan");
                if (Directory.Exists(katalog) == false)
                {
                    Directory.CreateDirectory(katalog);
                }


                // OpenOrCreate leaves an empty file on the first run; both reading and writing use
                // code page 1250.
                using (var sr = new StreamReader(new FileStream(Path.Combine(katalog, "filtry.txt"), FileMode.OpenOrCreate), Encoding.GetEncoding(1250)))
                {

                    string? linia;
                    while ((linia = sr.ReadLine()) != null)
                    {
                        // The split is limited to three parts, so the stored filter text may
                        // itself contain tabs; going through OstatnieFiltryAdd collapses
                        // duplicates and enforces the 30-entry limit.
                        var x = linia.Split('\t', 3);

                        OstatnieFiltryAdd(x[0] + "\t" + x[1], x[2]);
                    }

                }
            }
        }

        public void FiltryDodaj(string warunek)
        {
            // Returns early for empty text or an unparented control, since the key needs the
            // parent form name.
            if (string.IsNullOrEmpty(warunek) || this.Parent == null)
                return;

            if (OstatnieFiltryAdd(Nrprac + "\t" + ParentFormName + this.Name, warunek))


            {
                FiltryUtworzMenu();

                // Overwrites the whole file from every key in the dictionary, including other
                // users' entries; the directory is created by FiltryOdczytaj, which OnLoad runs
                // first.
                using (var sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "csscan", "filtry.txt"), false, Encoding.GetEncoding(1250)))
                {

                    foreach (string key in OstatnieFiltry.Keys)
                    {

                        foreach (string w in OstatnieFiltry[key])
                        {
                            sw.WriteLine(key + "\t" + w);
                        }
                    }

                }
            }


        }
        private void FiltryUtworzMenu()
        {
            if (this.Parent == null)
                return;

            ostatnieFiltryToolStripMenuItem.DropDownItems.Clear();
            if (OstatnieFiltry.ContainsKey(Nrprac + "\t" + ParentFormName + this.Name))
            {
                // Newest first; each item's text is the stored text form, which a click passes
                // back to UstawWarunek.
                foreach (var wartosc in OstatnieFiltry[Nrprac + "\t" + ParentFormName + this.Name].AsEnumerable().Reverse())
                {
                    ostatnieFiltryToolStripMenuItem.DropDownItems.Add(wartosc).Click += Filtr_Click;
                }
            }

        }
        private void Filtr_Click(object? sender, EventArgs e)
        {
            UstawWarunek((sender as ToolStripItem).Text);
        }
        public void FiltryUstawOstatni()
        {

            if (OstatnieFiltry.ContainsKey(Nrprac + "\t" + ParentFormName + this.Name))
            {
                foreach (var wartosc in OstatnieFiltry[Nrprac + "\t" + ParentFormName + this.Name].AsEnumerable().Reverse())
                {
                    // The return inside the loop means only the newest entry is applied; with no
                    // history nothing changes.
                    UstawWarunek(wartosc);
                    return;
                }
            }
        }



        /// <summary>
        /// Raised on double-click of a row whose column has IsClick; a handler may set Filtr, and a
        /// non-empty result replaces the row's value.
        /// </summary>
        public event EventHandler<WybierzFiltrEventArgs> WybierzFiltr;
        protected virtual void OnWybierzFiltr(WybierzFiltrEventArgs e)
        {
            WybierzFiltr?.Invoke(this, e);
        }



        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            var wl = Bs.Current as WarunekLinia;
            // IsClick takes precedence over CzyPodpowiedz when both are set.
            if (wl.Kolumna != null && wl.Kolumna.IsClick == true)
            {



                WybierzFiltrEventArgs ew = new WybierzFiltrEventArgs()
                {
                    Kolumna = wl.Kolumna,
                    Filtr = wl.Wartosc
                };
                OnWybierzFiltr(ew);
                if (string.IsNullOrEmpty(ew.Filtr) == false)
                {
                    wl.Wartosc = ew.Filtr;

                    // The cell is in edit mode on entry, so the editor is refreshed to show the
                    // value changed on the row object.
                    dataGridView1.RefreshEdit();
                }


            }
            else if (wl.Kolumna != null && wl.Kolumna.CzyPodpowiedz)
            {
                FiltrPodpowiedz fp = new FiltrPodpowiedz(wl.Kolumna);
                if (fp.ShowDialog() == DialogResult.OK)
                {
                    // Joins the picked items with |, the same separator WarunekSql splits on for
                    // simple columns.
                    wl.Wartosc = string.Join("|", fp.WybraneElementy);

                    dataGridView1.RefreshEdit();
                }
            }
        }


        /// <summary>
        /// The designer assigns contextMenuStrip1 through this setter, so the grid shows the same
        /// recent-filters menu on right-click.
        /// </summary>
        public override ContextMenuStrip ContextMenuStrip { get => base.ContextMenuStrip; set { base.ContextMenuStrip = value; dataGridView1.ContextMenuStrip = value; } }

        public void CurrentValueSet(string val)
        {
            // Writes through the grid cell of the current row, so a current row must exist.
            dataGridView1.CurrentRow.Cells[ColumnWartosc.Name].Value = val;
        }



        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only in test mode: F7 and F8 send a character to the focused control, and Enter on
            // the new row raises Szukaj; returning true stops default handling.
            if (TrybTestowy == true)
            {

                switch (keyData)
                {
                    case Keys.F7:
                        System.Windows.Forms.SendKeys.SendWait("_");
                        return true;
                    case Keys.Return:

                        if (dataGridView1.CurrentRow.IsNewRow) { OnSzukaj(); return true; }


                        break;
                    case Keys.F8:
                        System.Windows.Forms.SendKeys.SendWait("*");
                        return true;
                }

            }
            return base.ProcessCmdKey(ref msg, keyData);
        }



        public event EventHandler Szukaj;

        private void OnSzukaj()
        {
            Szukaj?.Invoke(this, new EventArgs());
        }















        #region Kod wygenerowany przez Projektanta składników

        /// <summary>
        /// Wymagana zmienna projektanta.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Wyczyść wszystkie używane zasoby.
        /// </summary>
        /// <param name="disposing">prawda, jeżeli zarządzane zasoby powinny zostać zlikwidowane; Fałsz w przeciwnym wypadku.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Kod generowany przez Projektanta składników

        /// <summary>
        /// Metoda wymagana do obsługi projektanta — nie należy modyfikować
        /// jej zawartości w edytorze kodu.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            dataGridView1 = new DataGridView();
            contextMenuStrip1 = new ContextMenuStrip(components);
            ostatnieFiltryToolStripMenuItem = new ToolStripMenuItem();
            ColumnLacznik = new DataGridViewComboBoxColumn();
            ColumnKolumna = new DataGridViewComboBoxColumn();
            ColumnWartosc = new DataGridViewTextBoxColumn();
            ColumnDelete = new DataGridViewButtonColumn();
            ((ISupportInitialize)dataGridView1).BeginInit();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { ColumnLacznik, ColumnKolumna, ColumnWartosc, ColumnDelete });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.EditMode = DataGridViewEditMode.EditOnEnter;
            dataGridView1.Location = new Point(0, 0);
            dataGridView1.Margin = new Padding(2);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.RowTemplate.Height = 24;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.Size = new Size(412, 136);
            dataGridView1.TabIndex = 0;
            dataGridView1.CellDoubleClick += dataGridView1_CellDoubleClick;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { ostatnieFiltryToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(146, 26);
            // 
            // ostatnieFiltryToolStripMenuItem
            // 
            ostatnieFiltryToolStripMenuItem.Name = "ostatnieFiltryToolStripMenuItem";
            ostatnieFiltryToolStripMenuItem.Size = new Size(145, 22);
            ostatnieFiltryToolStripMenuItem.Text = "Ostatnie filtry";
            // 
            // ColumnLacznik
            // 
            ColumnLacznik.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            ColumnLacznik.HeaderText = "Łącznik";
            ColumnLacznik.Name = "ColumnLacznik";
            ColumnLacznik.Width = 51;
            // 
            // ColumnKolumna
            // 
            ColumnKolumna.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            ColumnKolumna.FillWeight = 102.7397f;
            ColumnKolumna.HeaderText = "Kolumna";
            ColumnKolumna.Name = "ColumnKolumna";
            // 
            // ColumnWartosc
            // 
            ColumnWartosc.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ColumnWartosc.DataPropertyName = "Wartosc";
            ColumnWartosc.FillWeight = 47.26028f;
            ColumnWartosc.HeaderText = "Wartość";
            ColumnWartosc.Name = "ColumnWartosc";
            ColumnWartosc.ToolTipText = "Aby uzyskać minus  trzeba wpisać ^- ,  ^ zmienia zakres na minus, np  -^- spowoduje zapis na  <=-";
            // 
            // ColumnDelete
            // 
            ColumnDelete.FillWeight = 40f;
            ColumnDelete.HeaderText = "X";
            ColumnDelete.Name = "ColumnDelete";
            ColumnDelete.Resizable = DataGridViewTriState.False;
            ColumnDelete.Text = "X";
            ColumnDelete.Width = 40;
            // 
            // Filtr
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ContextMenuStrip = contextMenuStrip1;
            Controls.Add(dataGridView1);
            Margin = new Padding(2);
            Name = "Filtr";
            Size = new Size(412, 136);
            ((ISupportInitialize)dataGridView1).EndInit();
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        #endregion

        /// <summary>
        /// Public, so callers can reach the grid directly.
        /// </summary>
        public DataGridView dataGridView1;

        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem ostatnieFiltryToolStripMenuItem;
        private DataGridViewComboBoxColumn ColumnLacznik;
        private DataGridViewComboBoxColumn ColumnKolumna;
        private DataGridViewTextBoxColumn ColumnWartosc;
        private DataGridViewButtonColumn ColumnDelete;
    }


    /// <summary>
    /// Describes one filterable column and also serves as a connector entry. Header is the visible
    /// text used in the text and JSON forms, and SqlColumn is inserted into SQL as it stands.
    /// </summary>
    public class Kolumna
    {
        public string Header { get; set; }
        public string SqlColumn { set; get; }

        public bool IsClick { get; set; }

        public bool CzyPodpowiedz { get; set; }
        /// <summary>
        /// Lets combo columns use the instance itself as the value member.
        /// </summary>
        public Kolumna Self => this;

        public IEnumerable<object> PodpowiedzLista { get; set; } = new object[0];

        public Kolumna()
        { }
        public Kolumna(string header, string sqlcolumn, bool isClick = false)
        {
            this.Header = header;
            this.SqlColumn = sqlcolumn;
            this.IsClick = isClick;
        }

        public string PodpowiedzValueMember { get; set; }
        public string PodpowiedzDisplayMember { get; set; }

        /// <summary>
        /// Turns the value into an IN list of |-separated literals instead of delegating to
        /// PytaniaSQL.ObliczWarunek.
        /// </summary>
        public bool CzyWarunekProsty { get; set; }
        /// <summary>
        /// Such columns are seeded as empty rows and re-added after parsing, so they stay in the
        /// list.
        /// </summary>
        public bool CzyZawszeWidoczny { get; set; }



    }




}
