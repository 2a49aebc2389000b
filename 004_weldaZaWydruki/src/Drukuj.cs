/*
 * Expands a text template with values from a DataTable or DataSet, writes the result beside the
 * template as plik + ".txt", and then previews or prints that file with System.Drawing.Printing. A
 * constructor (or DrukujStart) resolves the template under UstawieniaWydrukow.KatalogProgramu,
 * else KatalogLokalny, and walks it character by character. While doing so it replaces markers and
 * keeps row cursors, loop positions, group levels and counters in fields and locals. DrukujPlik
 * runs afterwards. BeginPrint opens the generated file into streamToPrint, PrintPage draws it line
 * by line with its own ~ markers for fonts, frames, images, barcodes, page numbers and a header
 * repeated on later pages, and EndPrint closes the reader.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Data.Common;
using System.Text;

namespace weldaZa.Wydruki
{
    using Microsoft.VisualBasic;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing.Imaging;
    using System.Resources;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    /// <summary>
    /// One instance carries both the expansion state and the print state, so the object that
    /// generated plik + ".txt" is the one whose plik DrukujPlik prints; nag stays set between
    /// PrintPage calls.
    /// </summary>
    public class Drukuj
    {
#pragma warning disable IDE0044 // Add readonly modifier
        /// <summary>
        /// Current row of dt for every [table|field] lookup in the DataTable constructor; ~END
        /// moves it forward and sets it back to 0 when the table is exhausted.
        /// </summary>
        private Int32 wierszTabeli1;
        /// <summary>
        /// Set once the last row has been read, or in DrukujStart when a table is missing, empty or
        /// used up; the next ~END then continues past the block instead of jumping back, and clears
        /// it.
        /// </summary>
        private bool koniecTabeli1;
        /// <summary>
        /// Index of the 'X' in the last ~NEX seen; ~END assigns it to the loop index so the loop's
        /// own increment resumes on the first character after ~NEX, repeating the block once per
        /// row.
        /// </summary>
        private int nex1;
        private System.Data.DataSet ds;
        private System.Data.DataTable dt;
        /// <summary>
        /// Resolved template path; the outputs are named from it (".txt", ".values"). When neither
        /// directory holds the template it keeps its previous value, which is null on a new
        /// instance.
        /// </summary>
        public System.String plik;
        /// <summary>
        /// Reader over the generated file, opened in pr_BeginPrint and consumed by pd_PrintPage
        /// across pages. The constructors write through local writers of the same name, which hide
        /// this field.
        /// </summary>
        private System.IO.StreamReader streamToPrint;
        /// <summary>
        /// Corner recorded by a ~r marker; the following ~R draws a rectangle from here to its own
        /// position, so ~r has to come first on the page or in the header.
        /// </summary>
        private Int32 tyldaRX;
        private Int32 tyldaRY;
        /// <summary>
        /// Toggled by each ~N; while true, printed characters and the ~F, ~r, ~R and ~page markers
        /// are also appended to nag so they are redrawn at the top of the following pages.
        /// </summary>
        private System.Boolean nagOn;
        /// <summary>
        /// When true, DrukujPlik shows the preview even if a copy count is given.
        /// </summary>
        public Boolean drukujDokumentPreview = false;

        private Int32 lp = 1;
        /// <summary>
        /// Running number printed by ~L; incremented on each ~END in the DataTable constructor and
        /// on each ~L in DrukujStart.
        /// </summary>
        private Int32 Lp = 1;

        /// <summary>
        /// Values for {$name} placeholders and for $ columns of the ^ header table; keys are looked
        /// up exactly as written in the template, so {$x} needs the key "$x".
        /// </summary>
        private Dictionary<string, string> d = new Dictionary<string, string>();
        /// <summary>
        /// Per-table row cursor for DrukujStart, keyed by DataSet table name; every table
        /// referenced by a marker needs an entry, otherwise its lookups fail. A "B" entry is added
        /// for the ^ header table.
        /// </summary>
        public Dictionary<string, int> wierszeTabel = new Dictionary<string, int>();

        /// <summary>
        /// Reused for every preview DrukujPlik shows.
        /// </summary>
        MyPrintPreviewDialog printPreviewDialog1 = new MyPrintPreviewDialog();
        System.Drawing.Printing.PrintDocument PrintDocument1 = new PrintDocument();

        /// <summary>
        /// Header text captured between ~N markers; pd_PrintPage replays it at the top of each page
        /// and clears it on ~x or when the document ends.
        /// </summary>
        string nag = "";

        /// <summary>
        /// Leaves plik null, so Gotowy is false and DrukujPlik does nothing until DrukujStart
        /// processes a template.
        /// </summary>
        public Drukuj()
        {
        }



        /// <summary>
        /// Expands the template against a single DataTable: the table part of [table|field] is
        /// ignored and every field is read from dt at wierszTabeli1. Markers handled are ~Ln (Lp
        /// padded to width n), ~NEX and ~END (repeat the block per row), [table|field] with
        /// optional widths, and {name} from UstawieniaWydrukow.DaneFirmy. All other characters are
        /// copied unchanged.
        /// </summary>
        public Drukuj(DataTable dt, System.String cplik)
        {
            this.dt = dt;

            //Przeszukuje wzory i biblioteke tabel
            if (System.IO.File.Exists(Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'));
            else if (System.IO.File.Exists(Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'));

            string linia;

            // Code page 1250 unless a byte order mark in the file says otherwise; the static
            // constructor makes this code page available.
            StreamReader sx = new StreamReader(plik, Encoding.GetEncoding(1250), true);
            linia = sx.ReadToEnd();
            sx.Close();

            // Output overwrites any earlier plik + ".txt"; text reaches it in chunks collected in
            // p.
            StreamWriter streamToPrint = new StreamWriter(plik + ".txt", false, System.Text.Encoding.GetEncoding(1250));

            string p = "";
            for (int i = 0; i < linia.Length; i++)
            {
                // Only ~L, ~NEX and ~END are handled here; any other ~ sequence falls through to
                // the branches below and is copied like text.
                if (linia[i] == '~')
                {
                    if (linia.Substring(i + 1, 1) == "L")
                    {
                        // The single digit after ~L gives the width, e.g. Lp 7 with ~L3 gives "
                        // 7".
                        p += Lp.ToString().PadLeft(int.Parse(linia.Substring(i + 2, 1)));
                        i += 3;
                        continue;
                    }
                    else if (linia.Substring(i + 1, 3) == "NEX")
                    {
                        nex1 = i + 3;
                        i += 3;
                        continue;
                    }
                    else if (linia.Substring(i + 1, 3) == "END")
                    {
                        lp++;
                        Lp++;
                        // With three rows the block is emitted for rows 0, 1 and 2; the third ~END
                        // sees 2 + 1 >= 3, resets the cursor so a later block starts at row 0, and
                        // moves on past the marker.
                        if (koniecTabeli1 || wierszTabeli1 + 1 >= dt.Rows.Count)
                        {
                            wierszTabeli1 = 0;
                            koniecTabeli1 = false;
                            i += 4;
                            continue; // prymamy end px je³li ta tabela zakoñczona
                        }
                        else
                        {
                            // Next row, then back to just after ~NEX.
                            wierszTabeli1++;
                            i = nex1;
                            continue;
                        }
                    }
                }
                if (linia[i] == '[')
                {
                    // Parts are split on '|': table, field, then optional widths. The advance
                    // covers '[', table, '|' and field, so with two parts the loop's increment
                    // moves past ']'; the width branches add their own lengths.
                    String[] a = PobierzTabelePole(linia.Substring(i + 1), ']').Split('|');
                    string tabela = a[0];
                    string pole = a[1];
                    i = i + tabela.Length + pole.Length + 2;
                    string dane = "";
                    try
                    {
                        // A missing column or row yields "#row|field#" in the output instead of
                        // stopping.
                        dane = dt.Rows[wierszTabeli1][pole].ToString();
                    }
                    catch
                    {
                        dane = "#" + wierszTabeli1.ToString() + "|" + pole + "#";
                    }

                    // Four parts: skip the first a[2] characters and keep a[3]. Numbers are
                    // right-aligned and text left-aligned, e.g. 123 with 2|5 becomes "  123" and
                    // "abc" with 2|5 becomes "c    ".
                    if (a.Count() == 4)
                    {
                        int x = Convert.ToInt32(a[2]);
                        int y = Convert.ToInt32(a[3]);
                        if (dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Int32) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Decimal) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Double) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Int64))
                            dane = dane.PadLeft(x + y).Substring(x, y);
                        else
                            dane = dane.PadRight(x + y).Substring(x, y);
                        i = i + a[3].Length + 3;
                    }
                    else if (a.Count() == 3)
                    {
                        // Three parts: fixed width a[2], numbers right-aligned and text
                        // left-aligned, both cut to that width, e.g. 123 at width 5 gives "  123"
                        // and "abcdefg" gives "abcde".
                        int x = Convert.ToInt32(a[2]);
                        if (dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Int32) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Decimal) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Double) | dt.Rows[wierszTabeli1][pole].GetType() == typeof(System.Int64))
                            dane = dane.PadLeft(x).Substring(0, x);
                        else
                            dane = dane.PadRight(x).Substring(0, x);

                        i = i + a[2].Length + 1;
                    }
                    p += dane;
                    // koniec tabeli

                    //Jeœli koniec tabeli to znaczy ¿e nastêpne wiersze nieobecne
                    //dotyczy tyko ta¿elasta g³ównych powy¿ej 0, bo nie ma potrzeby wielokrotnego wywo³ywania wydruków
                    // bez danych, dla pozosta³ych wydruków
                    if (dt.Rows.Count == wierszTabeli1 + 1)
                        koniecTabeli1 = true;
                    //ewentualnie mo¿na by tez samo rozwi¹zaæi dla tabel ³ancukowych - link wiêzów relacji, ale na razie robie
                    //w oddzielnych tabelach takie same obs³ugiwane
                }
                else if (linia[i] == '{')
                {

                    // Only the name before any '|' is used; a name missing from
                    // UstawieniaWydrukow.DaneFirmy prints "----".
                    string pole = PobierzTabelePole(linia.Substring(i + 1), '}').Split('|')[0];

                    string s = "";
                    if (UstawieniaWydrukow.DaneFirmy.TryGetValue(pole, out s))
                    {
                        p = p + UstawieniaWydrukow.DaneFirmy[pole].ToString();
                    }
                    else
                    {
                        //coding error
                        p = p + "----";
                    }

                    i = i + pole.Length + 3;
                }
                else
                {
                    p += linia[i];
                    // Flushing after about 1000 characters keeps the concatenated string short on
                    // large templates; only this branch flushes, substitutions just grow p.
                    if (p.Length > 1000)
                    {
                        streamToPrint.Write(p);
                        p = "";
                    }

                }
            }

            //Zrzut do pliku
            streamToPrint.Write(p);
            streamToPrint.Close();

            streamToPrint.Dispose();

        }

        private void printValues(DataTable dt, System.String cplik)
        {

            //Przeszukuje wzory i biblioteke tabel
            if (File.Exists(Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'));
            else if (File.Exists(Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'));

            StreamWriter streamToPrint = new(plik + "_values.txt", false, Encoding.GetEncoding(1250));
        }

        // #?1?0? - wiersze gdy istniej¹ dane
        //#?2? - wiersze gdy istniej¹ dane powtarzaj¹ce siê
        //#?3? - wiersze gdy brak danych powtarzaj¹cych
        public Drukuj(DataSet ds, System.String cplik)
        {

            // Uses the instance's own empty d and wierszeTabel, so {$name} placeholders and table
            // cursors start empty; callers that need them use the four-argument overload.
            DrukujStart(ds, cplik, d, wierszeTabel);

        }



        /// <summary>
        /// The dictionaries are used and modified in place: row cursors advance and a "B" key is
        /// added for a ^ header, so passing a wierszeTabel that already holds "B" with a header
        /// template throws on the duplicate key.
        /// </summary>
        public Drukuj(DataSet ds, System.String cplik, Dictionary<string, string> d, Dictionary<string, int> wierszeTabel)
        {
            // Stored in the field because dodajTabeleWyrazen reads the field, not the parameter,
            // when it fills $ columns.
            this.d = d;
            DrukujStart(ds, cplik, d, wierszeTabel);

        }

        /// <summary>
        /// Expands a DataSet template into plik + ".txt". Besides ~Ln, ~NEX and ~END it understands
        /// an optional ^...^ header building table B, [#4|table|field] group breaks, [#n] sections
        /// printed only when n equals the current level, ~$ row steps, ~ln group counters,
        /// [+n|table|field] sums into counters, {#n...} counter output, {$name} from d and {name}
        /// from UstawieniaWydrukow.DaneFirmy. [#] ends the expansion. A missing template shows a
        /// message and writes nothing.
        /// </summary>
        public void DrukujStart(DataSet ds, System.String cplik, Dictionary<string, string> d, Dictionary<string, int> wierszeTabel)
        {
            //Przeszukuje wzory i biblioteke tabel
            if (File.Exists(Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogProgramu, cplik.TrimStart('\\', '/'));
            else if (File.Exists(Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'))))
                plik = Path.Combine(UstawieniaWydrukow.KatalogLokalny, cplik.TrimStart('\\', '/'));

            string aktualnaTabela = "";
            this.ds = ds;

            // Running totals filled by [+n|...] and printed by {#n...}; indexes 0 to 99.
            decimal[] liczniki = new decimal[100];
            for (int i = 0; i < 100; i++) liczniki[i] = 0;
            string linia;

            if (!File.Exists(plik))
            {
                MessageBox.Show("Brak wzoru (1):" + plik + "#" + UstawieniaWydrukow.KatalogProgramu + "#" + UstawieniaWydrukow.KatalogLokalny);
                return;
            }
            StreamReader s = new(plik, Encoding.GetEncoding(1250), true);
            linia = s.ReadToEnd();
            s.Close();

            StreamWriter streamToPrint = new(plik + ".txt", false, Encoding.GetEncoding(1250));

            string p = "";
            // A '^' as the very first character marks an expression header; PadRight keeps
            // Substring valid for an empty template.
            if ((linia.PadRight(2)).Substring(0, 1) == "^")
            {
                // The "B" cursor has to exist before any [B|column] lookup reads it.
                wierszeTabel.Add("B", 0); /* synchronizacja tabeli z wierszami */
                // Strips the header from linia, so the loop below starts at the template body.
                dodajTabeleWyrazen(ds, ref linia);
            }

            // Value of the grouping field for the current group; compared at each [#4] marker.
            object ostatni = "";
            // Printed by ~ln and incremented after each use; set back to 1 when a new group
            // starts.
            int poziomDrukuj = 0;
            // Current level: 0 before the first [#4], 1 at the first row of a new group, 2 while
            // the grouping field repeats, 3 after a group ends or when the table is missing or
            // empty. Section markers [#n] compare against its digit.
            int poziomPorownanie = 0;
            try
            {


                for (int i = 0; i < linia.Length; i++)
                {

                    // Keeps the lookahead of up to three characters in range; as a result the last
                    // two characters of the template are not processed.
                    if (i + 3 > linia.Length) break;
                    //Koniec naglowka i rozpoczecia tabeli
                    // jest to takze koniec wydruku w formacie ^..^
                    if ((linia[i] == '[' & linia[i + 1] == '#') && (linia[i + 2] == ']'))
                    {
                        break;
                    }
                    // ~$ steps the current table's cursor. On the last row it resets the cursor,
                    // sets koniecTabeli1 and scans forward to the next [#3 marker so the section
                    // after the data follows; otherwise i++ skips the '$'.
                    if (linia[i] == '~' & linia[i + 1] == '$')
                    {
                        wierszeTabel[aktualnaTabela]++;
                        if (ds.Tables[aktualnaTabela].Rows.Count == wierszeTabel[aktualnaTabela]) //Ostatni wiersz, skipowanie do konca
                        {
                            koniecTabeli1 = true;
                            wierszeTabel[aktualnaTabela] = 0;
                            while (!(linia[i] == '[' & linia[i + 1] == '#' & linia[i + 2] == '3'))
                            {
                                i++;
                            }
                            // Stepping back one lets the loop's increment land on the '[' of that
                            // marker.
                            i--;
                        }
                        else
                            i++;
                    }
                    else if (linia[i] == '[' & linia[i + 1] == '#' & linia[i + 2] == '4')
                    {
                        // Marker [#4|table|field]: a[0] is "#4", so prefix is "4" and the advance
                        // lands on ']'. aktualnaTabela becomes the table that ~$ and ~END work on.
                        String[] a = PobierzTabelePole(linia.Substring(i + 1), ']').Split('|');
                        string prefix = a[0].Substring(1);
                        string tabela = a[1];
                        string pole = a[2];
                        aktualnaTabela = tabela;

                        i = i + prefix.Length + tabela.Length + pole.Length + 4;
                        // A missing or empty table goes straight to level 3 so only [#3] sections
                        // print.
                        if ((!ds.Tables.Contains(tabela)) || ds.Tables[tabela].Rows.Count == 0)
                        {
                            koniecTabeli1 = true;
                            poziomPorownanie = 3;
                        }
                        else
                        {

                            // Levels 2 and 3 mean the current row has been used, so the cursor
                            // moves on; reaching the row count wraps it to 0 and marks the end.
                            if (((poziomPorownanie == 2) | (poziomPorownanie == 3)))
                            {
                                wierszeTabel[tabela]++;
                                if (ds.Tables[tabela].Rows.Count == wierszeTabel[tabela])
                                {
                                    koniecTabeli1 = true;
                                    wierszeTabel[tabela] = 0;
                                }
                            }

                            // Trace for field values A, A, B with one [#4] per pass: levels 1, 2,
                            // 2, 3, 1, 2, 3. A change after repeats first gives level 3 and steps
                            // the cursor back, so the closing section reads the group's last row;
                            // the next pass advances again and opens the new group at level 1. At
                            // the table's end the cursor was already wrapped, so the closing
                            // section reads row 0.
                            if (koniecTabeli1 || ostatni.ToString() != ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].ToString())
                            {
                                if (poziomPorownanie == 2)
                                {
                                    poziomPorownanie = 3;
                                    wierszeTabel[tabela]--;
                                    if (wierszeTabel[tabela] < 0)
                                        wierszeTabel[tabela] = 0;
                                }
                                else
                                {
                                    poziomPorownanie = 1;
                                    poziomDrukuj = 1;
                                    ostatni = ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole];
                                }

                            }
                            else
                                poziomPorownanie = 2;
                        }
                    }
                    else
                    {
                        // pomijamy [#3]., itd.. if 2
                        if ((linia[i] == '[' & linia[i + 1] == '#') && linia[i + 2] != poziomPorownanie.ToString()[0])
                        {
                            i++;

                            while (!(linia[i] == '[' & linia[i + 1] == '#' & linia[i + 3] == ']') && (linia[i].ToString() + linia[i + 1]) != "~E")
                            {
                                i++;

                            }
                            i--;
                        }
                        else if ((linia[i] == '[' & linia[i + 1] == '#') && linia[i + 2] == poziomPorownanie.ToString()[0])
                        {
                            // Matching section: i += 3 plus the loop increment skips the four
                            // characters of [#n] and its text is emitted.
                            i += 3;
                        }
                        else
                            if (linia.Substring(i, 2) == "~L")
                        {
                            // Width from one digit: Lp 12 with ~L4 gives "  12"; i += 2 plus the
                            // increment skips ~, L and the digit.
                            p += Lp.ToString().PadLeft(int.Parse(linia.Substring(i + 2, 1)));
                            i += 2;
                            Lp++;
                        }
                        else
                            if ((linia.PadRight(5)).Substring(i, 2) == "~l")
                        {
                            // Prints the position within the current group, starting at 1 after a
                            // new group opens at [#4], then counts up.
                            p += poziomDrukuj.ToString().PadLeft(int.Parse(linia.Substring(i + 2, 1)));
                            i += 2;
                            poziomDrukuj++;
                        }
                        else
                            if ((linia.PadRight(15)).Substring(i, 4) == "~NEX")
                        {
                            nex1 = i + 3;
                            i += 3;
                        }
                        else
                            if ((linia.PadRight(15)).Substring(i, 4) == "~END")
                        {
                            // At the end of the data the current table's cursor and the level are
                            // reset so a later block starts fresh; otherwise control jumps back to
                            // ~NEX. koniecTabeli1 is only set by ~$ and [#4], so a repeated block
                            // needs one of them to finish.
                            if (koniecTabeli1)
                            {
                                wierszeTabel[aktualnaTabela] = 0;
                                poziomPorownanie = 1;
                                koniecTabeli1 = false;
                                i += 3;
                            }
                            else
                            {
                                i = nex1;
                            }
                        }
                        else if (linia[i] == '[')
                        {

                            // [+n|table|field] adds the current row's value to counter n and
                            // prints nothing; a value that cannot be converted stores a fixed
                            // value in the counter instead of the sum.
                            if (linia[i + 1] == '+')
                            {
                                String[] a = PobierzTabelePole(linia.Substring(i + 1), ']').Split('|');
                                string tmpa = a[0].Substring(1);
                                string tabela = a[1];
                                string pole = a[2];

                                i = i + tmpa.Length + tabela.Length + pole.Length + 4;
                                try
                                {
                                    liczniki[Convert.ToInt32(tmpa)] += Convert.ToDecimal(ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole]);
                                }
                                catch
                                {
                                    liczniki[Convert.ToInt32(tmpa)] = new decimal(99999999, 0, 0, false, 2);
                                }
                            }
                            else
                            {
                                String[] a = PobierzTabelePole(linia.Substring(i + 1), ']').Split('|');
                                string tabela = a[0];
                                string pole = a[1];

                                // Advance past '[', table, '|' and field so that with two parts
                                // the loop's increment moves beyond ']'.
                                i = i + tabela.Length + pole.Length + 2;

                                string dane = "";
                                try
                                {
                                    // Carriage returns are removed; a failed lookup prints
                                    // <table|field> instead.
                                    dane = ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].ToString().Replace("\r", "");
                                }
                                catch
                                {
                                    dane = $"<{tabela}|{pole}>";
                                }
                                // '~' in data becomes a space so data text cannot be read as a
                                // print marker by pd_PrintPage.
                                dane = dane.Replace("~", " ");
                                if (a.Count() > 3)
                                {
                                    int x = Convert.ToInt32(a[2]);
                                    int y = Convert.ToInt32(a[3]);
                                    try
                                    {
                                        if (ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Int32) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Decimal) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Double) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Int64))
                                        {
                                            // Numbers: the integer part is the text before ','; a
                                            // trailing "." part adds dot thousand separators; the
                                            // fraction is padded with zeros to a[2] characters and
                                            // cut to a[3], or ",00" is used when there is none;
                                            // the result is right-aligned to a[2]. Example: 1234,5
                                            // with [T|F|12|2|.] gives "1.234,50" padded to 12.
                                            string danebezgrosza = dane.Split(',')[0];
                                            if (a[a.Count() - 1] == ".")
                                                danebezgrosza = Regex.Replace(danebezgrosza, @"\B(?=(\d{3})+(?!\d))", ".");
                                            if (dane.Split(',').Count() == 2)
                                                dane = danebezgrosza + "," + dane.Split(',')[1].PadRight(Convert.ToInt32(a[2]), '0').Substring(0, Convert.ToInt32(a[3]));
                                            else
                                            {
                                                dane = danebezgrosza + ",00";
                                            }
                                            dane = dane.PadLeft(x);
                                            if (a.Count() == 5 && a[4] != ".")
                                            {
                                                if (Convert.ToDouble(dane).ToString() == "0")
                                                    dane = "".PadLeft(11);
                                            }
                                        }
                                        else
                                        {
                                            // Text: skip a[2] characters and keep a[3], as in the
                                            // DataTable constructor.
                                            dane = dane.PadRight(x + y).Substring(x, y);
                                        }
                                    }
                                    catch
                                    {
                                        dane = $"<{a[0]}:{a[1]}:{a[2]}>";
                                    }
                                    // Advance over the width parts so the increment moves past
                                    // ']'; for [T|F|12|2] starting at 0 this ends at 9, its ']'.
                                    i = i + a[2].Length + a[3].Length + 2;
                                    if (a.Count() == 5)
                                        i = i + a[4].Length + 1;
                                }
                                else if (a.Count() == 3)
                                {
                                    int x = Convert.ToInt32(a[2]);
                                    try
                                    {
                                        // Three parts: a[2] is the width; numbers right-aligned,
                                        // text left-aligned, both truncated to it.
                                        if (ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Int32) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Decimal) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Double) | ds.Tables[tabela].Rows[wierszeTabel[tabela]][pole].GetType() == typeof(System.Int64))
                                            dane = dane.PadLeft(x).Substring(0, x);
                                        else
                                            dane = dane.PadRight(x).Substring(0, x);
                                    }
                                    catch
                                    {
                                        dane = $"<{a[0]}:{a[1]}:{a[2]}>";
                                    }
                                    i = i + a[2].Length + 1;
                                }
                                p += dane;
                            }
                        }
                        else if (linia[i] == '{')
                        {
                            // {#n|w|d} prints counter n: the fraction is padded with zeros to d
                            // digits and cut to d, or ",00" is appended when the text has no ',';
                            // the result is right-aligned and cut to w. A '*' after d clears the
                            // counter after printing, e.g. counter 12,5 with {#3|8|2*} gives "
                            // 12,50" and resets counter 3.
                            if (linia[i] == '{' & linia[i + 1] == '#')
                            {
                                String[] a = PobierzTabelePole(linia.Substring(i + 1), '}').Split('|');
                                String nazwa = a[0];

                                if (a.Count() == 3)
                                {
                                    int x = Convert.ToInt32(a[1]);
                                    string danex = liczniki[Convert.ToInt32(nazwa.Substring(1))].ToString();
                                    bool zeruj = false;
                                    string dy = a[2];
                                    if (a[2].Substring(a[2].Length - 1, 1) == "*")
                                    {
                                        zeruj = true;
                                        dy = a[2].Substring(0, a[2].Length - 1);
                                    }

                                    if (danex.Split(',').Length > 1)
                                        danex = danex.Split(',')[0] + "," + danex.Split(',')[1].PadRight(Convert.ToInt32(dy), '0').Substring(0, Convert.ToInt32(dy));
                                    else
                                        danex = danex.Split(',')[0] + ",00";

                                    p = p + danex.PadLeft(x, ' ').Substring(0, x);

                                    // For {#3|8|2*} starting at 0 this lands on '}' at 8.
                                    i = i + nazwa.Length + a[1].Length + a[2].Length + 3;
                                    if (zeruj)
                                    {
                                        liczniki[Convert.ToInt32(nazwa.Substring(1))] = 0;
                                    }
                                }
                                else if (a.Count() == 2)
                                {


                                    int x = Convert.ToInt32(a[1]);
                                    p = p + liczniki[Convert.ToInt32(nazwa.Substring(1))].ToString().PadLeft(x).Substring(0, x);
                                    i = i + nazwa.Length + a[1].Length + 2;
                                }
                                else
                                {
                                    p = p + liczniki[Convert.ToInt32(nazwa.Substring(1))].ToString();
                                    i = i + nazwa.Length + 2;
                                }


                            }
                            else
                            {
                                // Names starting with '$' come from the d parameter, others from
                                // UstawieniaWydrukow.DaneFirmy. A name in neither throws in the
                                // indexer, so the catch writes <name> followed by '{' and the
                                // placeholder's remaining characters are then scanned as ordinary
                                // template text.
                                String[] a = PobierzTabelePole(linia.Substring(i + 1), '}').Split('|');
                                String nazwa = a[0];

                                string wartosc = "";
                                string danex = "";
                                bool pobrano = false;

                                try
                                {
                                    if (nazwa.Substring(0, 1) == "$")
                                    {
                                        pobrano = d.TryGetValue(nazwa, out wartosc);
                                        danex = d[nazwa];
                                    }
                                    else
                                    {
                                        pobrano = UstawieniaWydrukow.DaneFirmy.TryGetValue(nazwa, out wartosc);
                                        danex = UstawieniaWydrukow.DaneFirmy[nazwa];
                                    }

                                    if (pobrano)
                                    {
                                        // Three parts: numeric values get a fraction of a[2]
                                        // digits and are right-aligned to a[1], e.g. "5,5" with
                                        // |6|2 gives "  5,50"; text skips a[1] characters and
                                        // keeps a[2].
                                        if (a.Count() == 3)
                                        {
                                            if (danex.IsNumeric())
                                            {
                                                int x = Convert.ToInt32(a[1]);
                                                if (danex.Split(',').Length > 1)
                                                    danex = danex.Split(',')[0] + "," + danex.Split(',')[1].PadRight(Convert.ToInt32(a[2]), '0').Substring(0, Convert.ToInt32(a[2]));
                                                else
                                                    danex = danex.Split(',')[0] + ",00";
                                                p = p + danex.PadLeft(x, ' ').Substring(0, x);

                                                i = i + nazwa.Length + a[1].Length + a[2].Length + 3;
                                            }
                                            else
                                            {
                                                int x = Convert.ToInt32(a[1]);
                                                int y = Convert.ToInt32(a[2]);
                                                p = p + danex.PadRight(y + x, ' ').Substring(x, y);
                                                i = i + nazwa.Length + a[1].Length + a[2].Length + 3;
                                            }
                                        }
                                        else if (a.Count() == 2)
                                        {


                                            // Two parts: left-aligned and cut to width a[1].
                                            int x = Convert.ToInt32(a[1]);
                                            p = p + danex.PadRight(x, ' ').Substring(0, x);
                                            i = i + nazwa.Length + a[1].Length + 2;
                                        }
                                        else
                                        {
                                            // One part: the value as is; the advance lands on '}'.
                                            p = p + danex;
                                            i = i + nazwa.Length + 1;
                                        }
                                    }
                                    else
                                    {
                                        p = p + "----";
                                        i = i + nazwa.Length + 3;
                                    }
                                }
                                catch
                                {
                                    p += $"<{nazwa}>";
                                    p += linia[i];
                                }
                            }
                        }
                        else
                        {
                            // Plain characters, including ~ sequences not handled above such as ~F
                            // or ~P, are copied for pd_PrintPage to interpret.
                            p += linia[i];
                            if (p.Length > 1000)
                            {
                                streamToPrint.Write(p);
                                p = "";
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any unexpected failure stops the expansion with the partial text in the message;
                // that partial text is still written to the file below.
                MessageBox.Show($"Błąd wydruku, niepoprawny wzór?, ostatni zapis:{p}");
            }

            //Zrzut do pliku
            streamToPrint.Write(p);
            streamToPrint.Close();
            streamToPrint.Dispose();

        }

        /// <summary>
        /// Parses the ^...^ header at the start of tekst into a one-row table "B" added to ds, and
        /// removes the header from tekst. Entries are separated by '|', each as
        /// name~type~source~value. Type is S, I, D, L or T, anything else Int32. Source $ takes
        /// d[value], E makes an expression column, # stores value literally, and any other source
        /// copies a column value from row 0 of the DataSet table named by the source. ds must not
        /// hold a table B yet.
        /// </summary>
        private void dodajTabeleWyrazen(DataSet ds, ref string tekst)
        {
            ds.Tables.Add("B");

            string nagWyr = "a1,S,$,$konto|a2,S,$,$konto|a3,S,E,a1+a2|a4,S,#,jest|a5,S,E,a1+a4+a2|a6,S,Kontrahent,kto";
            int i = 0;
            // Starting after the opening '^', "^^" is an escaped caret and the first single '^'
            // closes the header.
            for (i = 1; i < (tekst.Length - 5); i++)
            {
                if (tekst[i] == '^' && tekst[i + 1] == '^')
                    i++;
                else
                    if (tekst[i] == '^')
                    break;
            }

            // Escapes are undone and line breaks removed, so the header may span several lines.
            nagWyr = tekst.Substring(1, i - 1).Replace("^^", "^").Replace("\r\n", "");

            // The template continues after the closing '^'.
            tekst = tekst.Substring(i + 1);
            if (nagWyr.Length > 800)
                MessageBox.Show("możliwy błąd nagłówka");
            foreach (string ci in nagWyr.Split('|'))
            {
                string t = ci.Split('~')[0];
                Type typ = typeof(System.Int32);
                // For razem~D~E~netto+vat the column razem is a Decimal computed by
                // DataColumn.Expression from netto and vat, which must already be declared earlier
                // in the header.
                switch (ci.Split('~')[1])
                {
                    case "S": typ = typeof(System.String); break;
                    case "I": typ = typeof(System.Int32); break;
                    case "D": typ = typeof(System.Decimal); break;
                    case "L": typ = typeof(System.Int64); break;
                    case "T": typ = typeof(System.DateTime); break;
                }
                string f = "";
                switch (ci.Split('~')[2])
                {
                    case "$":// $ oznacza dane pobierane z formularza
                        // A $ entry needs its key in the d field; a missing key throws out of
                        // DrukujStart, since this runs before its try block.
                        f = d[ci.Split('~')[3]];
                        ds.Tables["B"].Columns.Add(t, typ);
                        break;
                    case "E"://wyraz
                        f = ci.Split('~')[3];
                        ds.Tables["B"].Columns.Add(t, typ, f);
                        break;
                    case "#"://pobiera staæ z pominiêciem makr
                        f = ci.Split('~')[3];
                        ds.Tables["B"].Columns.Add(t, typ);
                        break;
                    default:
                        f = ci.Split('~')[3];
                        ds.Tables["B"].Columns.Add(t, typ);
                        break;
                }

            }
            // All columns exist before the single row is filled; expression columns get no value
            // because the DataTable computes them.
            DataRow r = ds.Tables["B"].NewRow();
            foreach (string ci in nagWyr.Split('|'))
            {
                string t = ci.Split('~')[0];
                switch (ci.Split('~')[2])
                {
                    case "$":
                        r[t] = d[ci.Split('~')[3]];
                        break;
                    case "E":

                        break;
                    case "#":
                        r[t] = ci.Split('~')[3];
                        break;
                    default:

                        try
                        {
                            // A missing source table or column leaves the cell unset rather than
                            // stopping.
                            r[t] = ds.Tables[ci.Split('~')[2]].Rows[0][ci.Split('~')[3]];
                        }
                        catch
                        {
                            //Obs³uga brakuj¹cych tabel, bêdzie dodatkowa tabela B przy wyliczeniach
                        }
                        break;
                }
            }

            ds.Tables["B"].Rows.Add(r);
        }

        /// <summary>
        /// Registers the extra code pages once per process; Encoding.GetEncoding(1250), used for
        /// every template and output file, depends on it on .NET Core and later.
        /// </summary>
        static Drukuj()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Returns tekst up to, not including, the first znak, or all of tekst when znak is absent;
        /// e.g. "T|F]rest" with ']' gives "T|F".
        /// </summary>
        private string PobierzTabelePole(string tekst, Char znak)
        {
            string p = "";
            for (int i = 0; i < tekst.Length; i++)
            {
                if (tekst[i] == znak)
                    break;
                p += tekst[i];
            }

            return p;
        }

        /// <summary>
        /// Drukuje do notepada plik wydruku
        /// </summary>
        public void DrukujPlikDoNotatnika()
        {


            // Opens the generated plik + ".txt" in Notepad through the shell.
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = "notepad.exe";
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.Arguments = plik + ".txt";
            proc.Start();
        }
        /// <summary>
        /// Checks only that a path was resolved and an output file exists, so an output left from
        /// an earlier run also counts.
        /// </summary>
        public bool Gotowy => plik != null && File.Exists(plik + ".txt");

        /// <summary>
        /// Copy count 0 or 9 (the default), or drukujDokumentPreview, shows a preview; any other
        /// positive count prints that many copies directly, and a negative count prints nothing.
        /// Each Print call raises BeginPrint again, which reopens the file and restarts page
        /// numbers.
        /// </summary>
        public void DrukujPlik(Int32 egz = 9)
        {
            if (!Gotowy) return;
            System.Drawing.Printing.PrintDocument pd = new PrintDocument();
            pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);
            pd.BeginPrint += new PrintEventHandler(pr_BeginPrint);
            pd.EndPrint += new PrintEventHandler(pr_EndPrint); ;
            if (egz == 0 || egz == 9 || drukujDokumentPreview)
            {

                printPreviewDialog1.Document = pd;
                // Fixed 800 by 600 window at 100% zoom.
                printPreviewDialog1.PrintPreviewControl.AutoZoom = false;
                printPreviewDialog1.ClientSize = new Size(800, 600);
                printPreviewDialog1.PrintPreviewControl.Zoom = 1.0;
                printPreviewDialog1.ShowDialog();
                streamToPrint?.Close();
                streamToPrint?.Dispose();
            }
            else
            {
                for (int i = 0; i < egz; i++)
                {
                    pd.Print();
                }
                streamToPrint?.Close();
                streamToPrint?.Dispose();
            }

        }

        /// <summary>
        /// Closes the reader at the end of each print run.
        /// </summary>
        private void pr_EndPrint(object sender, PrintEventArgs e)
        {
            streamToPrint?.Close();
            streamToPrint?.Dispose();
        }

        private void pr_BeginPrint(object sender, PrintEventArgs e)
        {
            // Reopens the generated file from its start for each print run and restarts page
            // numbering at 1.
            streamToPrint = new System.IO.StreamReader(plik + ".txt", System.Text.Encoding.GetEncoding(1250));
            page = 1;
        }



        /// <summary>
        /// Page number drawn by ~page; incremented after every page.
        /// </summary>
        Int32 page = 1;
        /// <summary>
        /// Draws one page: first the captured header nag, then lines from streamToPrint until the
        /// page height is reached, then a footer. Each character is drawn separately on a grid of
        /// swidth by sheight cells, so columns in the file line up like a fixed-pitch listing
        /// whatever font is active. Markers: ~F font, ~r and ~R frame, ~P image, ~E and ~e
        /// barcodes, ~page number, ~N header capture, ~x header reset, ~- page break.
        /// </summary>
        private void pd_PrintPage(object sender, PrintPageEventArgs ev)
        {
            Font normalFont = new Font("Courier New", 9);
            Font headerFont = new Font("Courier New", 14);
            Font fixFont = new Font("Courier New", 8);
            Font panelFont = new Font("Arial", 6);

            // Each page starts in 8-point Courier New; a ~F from an earlier page only returns
            // through markers replayed from nag.
            Font drawFont = fixFont;

            int i = 0;

            float linesPerPage;
            float leftMargin = ev.PageSettings.HardMarginX + 20;
            float topMargin = ev.PageSettings.HardMarginY + 20;



            string line = null;


            linesPerPage = ev.MarginBounds.Height / drawFont.GetHeight(ev.Graphics);

            SizeF size = new SizeF();
            size = ev.Graphics.MeasureString("A", drawFont);

            // The cell size comes from measuring "A" in the current font, scaled down by fixed
            // factors; pFont recalculates both when the font changes.
            float swidth = size.Width / 1.8f;

            float sheight = size.Height / 1.2f;

            // Rows start one cell down; yPos is relative to topMargin.
            float yPos = sheight;

            // Print each line of the file.
            if (nag.Length > 0)
            {
                int pz = 0;
                // In the header only ~F, ~r, ~R and ~page are interpreted; everything else,
                // including the newline characters, is drawn as a character.
                for (int x = 0; x < nag.Length; x++)
                {

                    // A newline starts a new row at column 0.
                    if (nag[x] == '\n')
                    {
                        pz = 0;
                        i++;
                        yPos = yPos + sheight;
                    }
                    if (nag[x] == '~' && nag[x + 1] == 'F')
                    {
                        drawFont = pFont(ev, ref x, nag, ref swidth, ref sheight); //fonty zmieniane automatycznie

                    }
                    else if (nag[x] == '~' && nag[x + 1] == 'r')
                    {
                        tyldaRX = Convert.ToInt32(leftMargin + (pz * swidth));
                        tyldaRY = Convert.ToInt32(topMargin + yPos + (sheight / 1 / 2));
                        x++;

                    }
                    else if (nag[x] == '~' && nag[x + 1] == 'R')
                    {
                        ev.Graphics.DrawRectangle(Pens.Black, tyldaRX, tyldaRY, (leftMargin + (pz * swidth)) - tyldaRX, (topMargin + yPos) - tyldaRY + (sheight * 1 / 2));

                        x++;

                    }
                    else if (nag[x] == '~' && nag[x + 1] == 'p' && nag[x + 2] == 'a' && nag[x + 3] == 'g' && nag[x + 4] == 'e')
                    {
                        ev.Graphics.DrawString(page.ToString(), drawFont, Brushes.Black, leftMargin + (pz * swidth), topMargin + yPos, new StringFormat());
                        pz += page.ToString().Length;
                        x += 5;
                    }
                    else
                    {
                        ev.Graphics.DrawString(nag[x].ToString(), drawFont, Brushes.Black, leftMargin + (pz * swidth), topMargin + yPos, new StringFormat());
                        pz++;
                    }

                }
                // One extra row after the header before the body starts.
                i++;
                yPos = yPos + sheight;
            }


            // Stops when yPos reaches the margin height or the file ends; a line read here is
            // drawn on this page, except text after ~-.
            while (yPos < ev.MarginBounds.Height && (line = streamToPrint.ReadLine()) != null)
            {
                int pz1 = 0;
                for (int i1 = 0; i1 < line.Length; i1++)
                {

                    // ~x drops the captured header so later pages start without it.
                    if (line[i1] == '~' && line[i1 + 1] == 'x')
                    {
                        nag = "";
                        i1++;
                    }

                    else
                        if (line[i1] == '~' && line[i1 + 1] == '-')
                    {
                        // ~- forces a page break: the rest of this line is dropped and the loop
                        // ends.
                        yPos = ev.MarginBounds.Height;
                        break;
                    }
                    else
                            if (line[i1] == '~' && line[i1 + 1] == 'N') //od znacznika do ~N do wiersza pusto/zeruj nag³ówek
                    {
                        // The first ~N clears the old header and starts capture; the second ends
                        // it. Captured lines end with '\n' so they replay as separate rows.
                        if (!nagOn)
                            nag = "";
                        nagOn = !nagOn;
                        i1++;

                    }
                    else
                    {
                        if (nagOn)
                            nag += line[i1];

                        // The whole ~F...~F spec is appended to nag, the '~' having been added
                        // just above, so the font change replays with the header.
                        if (line[i1] == '~' && line[i1 + 1] == 'F')
                        {
                            int fs = i1;
                            drawFont = pFont(ev, ref i1, line, ref swidth, ref sheight); //fonty zmieniane automatycznie
                            if (nagOn)
                                nag += line.Substring(fs + 1, i1 - fs);

                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'r')
                        {
                            // The corner is at the current column and half a row below the text
                            // top.
                            tyldaRX = Convert.ToInt32(leftMargin + (pz1 * swidth));
                            tyldaRY = Convert.ToInt32(topMargin + yPos + (sheight / 1 / 2));
                            if (nagOn)
                                nag += line.Substring(i1 + 1, 1);

                            i1++;

                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'R')
                        {
                            ev.Graphics.DrawRectangle(Pens.Black, tyldaRX, tyldaRY, (leftMargin + (pz1 * swidth)) - tyldaRX, (topMargin + yPos) - tyldaRY + (sheight * 1 / 2));
                            if (nagOn)
                                nag += line.Substring(i1 + 1, 1);
                            i1++;

                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'P')
                        { //zdjecie 
                            // The helpers return the index of the closing '~'; the extra increment
                            // plus the loop's skip the closing marker letter.
                            i1 = drawImage(ev, line, i1, leftMargin + (pz1 * swidth), topMargin + yPos);
                            i1++;
                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'E') // ean13
                        {
                            i1 = drawEan(ev, line, i1, leftMargin + (pz1 * swidth), topMargin + yPos);
                            i1++;
                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'e') // ean128
                        {
                            i1 = drawEan128(ev, line, i1, leftMargin + (pz1 * swidth), topMargin + yPos);
                            i1++;
                        }
                        else if (line[i1] == '~' && line[i1 + 1] == 'p' && line[i1 + 2] == 'a' && line[i1 + 3] == 'g' && line[i1 + 4] == 'e')
                        {
                            // The page number takes as many columns as it has digits.
                            ev.Graphics.DrawString(page.ToString(), drawFont, Brushes.Black, leftMargin + (pz1 * swidth), topMargin + yPos, new StringFormat());
                            pz1 += page.ToString().Length;
                            if (nagOn)
                                nag += line.Substring(i1 + 1, 4);

                            i1 += 5;
                        }
                        else
                        {
                            ev.Graphics.DrawString(line[i1].ToString(), drawFont, Brushes.Black, leftMargin + (pz1 * swidth), topMargin + yPos, new StringFormat());
                            pz1++;
                        }
                    }//gdy nie nag³ówek
                }
                if (nagOn)
                    nag += '\n';
                i++;
                yPos = yPos + sheight;
            }

            // Footer: UstawieniaWydrukow.Stopka, print time, UstawieniaWydrukow.Pracownik, '-'
            // when JestLokalny(plik) holds and '+' otherwise, then the template file name, in
            // 6-point Arial three rows above the bottom of the paper.
            ev.Graphics.DrawString(UstawieniaWydrukow.Stopka + " " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " wydrukował: " + UstawieniaWydrukow.Pracownik + " " + (UstawieniaWydrukow.JestLokalny(plik) ? "-" : "+") + ":" + Path.GetFileName(plik), panelFont, Brushes.Black, leftMargin, ev.PageSettings.PaperSize.Height - ev.PageSettings.HardMarginY - 3 * sheight, new StringFormat());

            // If more lines exist, print another page.
            if (line != null)
                ev.HasMorePages = true;
            else
            {
                nag = "";
                ev.HasMorePages = false;
            }
            page++;
        }

        /// <summary>
        /// Reads code,x,height between ~E and the next ~E, left-pads the code with zeros to 12
        /// characters, renders it with Ean13 and draws it at the image's own width and the given
        /// height. Returns the index of the closing '~', or line.Length when there is none.
        /// </summary>
        private Int32 drawEan(PrintPageEventArgs ev, string line, Int32 i, float xPos, float yPos)
        {
            string g = "";
            Int32 u = 0;
            u = i + 2;
            while (u < line.Length)
            {
                if (line[u] == '~' && line[u + 1] == 'E') break;
                g += line[u];
                u++;
            }
            string[] eanp = g.Split(',');
            string ean;
            ean = eanp[0].PadLeft(12, '0');
            if (ean.Trim().Length == 0) ean = "000000000000";
            int eanSX = Convert.ToInt32(eanp[1]);
            int eanSY = Convert.ToInt32(eanp[2]);
            Ean13 c = new Ean13(ean, null, eanSY, 2);
            var d = c.Paint();
            ev.Graphics.DrawImage(d, xPos, yPos, d.Width, eanSY);
            return u;
        }

        /// <summary>
        /// Same parameter layout between ~e markers. The code is trimmed; values of 12 or 13
        /// characters are drawn with Ean13 at eight times the height and scaled down to it, any
        /// other length goes to Code128Rendering.MakeBarcodeImage. An empty code becomes twelve
        /// zeros and so takes the Ean13 path.
        /// </summary>
        private Int32 drawEan128(PrintPageEventArgs ev, string line, Int32 i, float xPos, float yPos)
        {
            string g = "";
            Int32 u = 0;
            u = i + 2;
            while (u < line.Length)
            {
                if (line[u] == '~' && line[u + 1] == 'e') break;
                g += line[u];
                u++;
            }
            string[] eanp = g.Split(',');
            string ean;
            ean = eanp[0].Trim();
            if (ean.Trim().Length == 0) ean = "000000000000";
            int eanSX = Convert.ToInt32(eanp[1]);
            int eanSY = Convert.ToInt32(eanp[2]);
            if (ean.Length != 12 && ean.Length != 13)
            {
                Image a = Code128Rendering.MakeBarcodeImage(ean, 1, true);
                ev.Graphics.DrawImage(a, xPos, yPos, a.Width * 1, eanSY);
            }
            else
            {
                Ean13 o = new Ean13(ean, null, eanSY * 8, 1);
                var p = o.Paint();
                ev.Graphics.DrawImage(p, xPos, yPos, p.Width, eanSY);
            }
            return u;
        }

        /// <summary>
        /// Parses ~Fname,size,style~F, where style is the integer value of FontStyle (1 bold, 2
        /// italic, 4 underline, 8 strikeout, combinable), e.g. ~FArial,12,1~F for 12-point bold
        /// Arial. It moves i to the closing 'F' and updates swidth and sheight by reference so the
        /// character grid follows the new font. A bad spec shows a message and returns strikeout
        /// Courier New 10.
        /// </summary>
        private Font pFont(PrintPageEventArgs ev, ref Int32 i, string line, ref float swidth, ref float sheight)
        {
            Font drawFont1 = null;

            try
            {
                string p = "";
                Int32 u = 0;
                u = i + 2;
                while (u < line.Length)
                {
                    if (line[u] == '~' && line[u + 1] == 'F') break;
                    p += line[u];
                    u++;
                }
                string[] fontp = p.Split(',');
                i = u + 1;
                drawFont1 = new Font(fontp[0], Convert.ToInt32(fontp[1]), (FontStyle)Convert.ToInt32(fontp[2]));
                float hm = drawFont1.GetHeight(ev.Graphics);
                SizeF size1 = new SizeF();
                size1 = ev.Graphics.MeasureString("A", drawFont1);
                swidth = size1.Width / 1.8f;
                sheight = size1.Height / 1.2f;
            }
            catch
            {
                MessageBox.Show($"Błędny font{line.PadRight(50).Substring(0, 30)}");
                drawFont1 = new Font("Courier New", 10, FontStyle.Strikeout);
            }
            return drawFont1;
        }

        /// <summary>
        /// Parses ~Pfile,width,height~P and draws the image scaled to width by height page units. A
        /// framed placeholder naming the file is prepared first; the file is looked up in
        /// UstawieniaWydrukow.KatalogLokalny, else in the application's startup directory, and the
        /// placeholder is drawn if loading fails.
        /// </summary>
        private Int32 drawImage(PrintPageEventArgs ev, string line, Int32 i, float xPos, float yPos)
        {
            string p = "";
            Int32 u = 0;
            u = i + 2;
            while (u < line.Length)
            {
                if (line[u] == '~' && line[u + 1] == 'P') break;
                p += line[u];
                u++;
            }
            string[] plikz = p.Split(',');
            string obr = plikz[0];
            int imgLen = Convert.ToInt32(plikz[1]);
            int imgHei = Convert.ToInt32(plikz[2]);
            Bitmap brakZdjecia = new Bitmap(imgLen, imgHei);
            Graphics n = Graphics.FromImage(brakZdjecia);
            n.DrawRectangle(Pens.Black, 0, 0, imgLen - 2, imgHei - 2);
            n.DrawString("Brak zdjęcia:", new Font("arial", 8), Brushes.Black, 1, 1);
            n.DrawString(System.Windows.Forms.Application.ExecutablePath + "\\", new Font("arial", 8), Brushes.Black, 1, 15);
            n.DrawString(obr, new Font("arial", 8), Brushes.Black, 1, 30);
            Image img = brakZdjecia;

            try
            {
                img = Image.FromFile(System.IO.File.Exists(System.IO.Path.Combine(UstawieniaWydrukow.KatalogLokalny, obr)) ? System.IO.Path.Combine(UstawieniaWydrukow.KatalogLokalny, obr) : System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, obr));
            }
            catch
            {
            }
            ev.Graphics.DrawImage(img, xPos, yPos, imgLen, imgHei);
            return u;
        }

        /// <summary>
        /// Writes plik + ".values" listing the names a template can use: keys of d, keys of
        /// UstawieniaWydrukow.DaneFirmy, and table|column pairs for every table named in
        /// wierszeTabel. plik has to be resolved by a constructor or DrukujStart first; a table
        /// name missing from ds writes an error line instead of its columns.
        /// </summary>
        public void DrukujValues(DataSet ds, string v, Dictionary<string, string> d, Dictionary<string, int> wierszeTabel)
        {
            string dd = "";
            StreamWriter ss = new StreamWriter(plik + ".values", false, Encoding.GetEncoding(1250));
            ss.WriteLine("Zmienne $");
            if (d != null)
                foreach (KeyValuePair<string, string> pair in d)
                    ss.WriteLine(pair.Key.ToString());
            ss.WriteLine("--------------------------------------------------------");
            ss.WriteLine("Zmienne {}");
            foreach (KeyValuePair<string, string> pair in UstawieniaWydrukow.DaneFirmy)
                ss.WriteLine(pair.Key.ToString());
            ss.WriteLine("--------------------------------------------------------");
            foreach (KeyValuePair<string, int> pair in wierszeTabel)
            {
                ss.WriteLine("Zmienne tabeli " + pair.Key);
                try
                {
                    foreach (DataColumn item in ds.Tables[pair.Key].Columns)
                        ss.WriteLine(pair.Key + "|" + item.ColumnName);
                }
                catch
                {
                    ss.WriteLine("Błąd lub tabela nieobsługiwana");
                }
            }
            ss.Write(dd);
            ss.Close();
            ss.Dispose();
        }
    }
}
