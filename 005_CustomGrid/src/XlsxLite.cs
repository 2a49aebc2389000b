/*
 * Writes a minimal one-sheet .xlsx and reads any sheet back as strings, working directly on the
 * zip parts. Write stores fixed XML parts and then streams the sheet rows, with Komorka choosing
 * numeric, date or inline-text cells and Adres naming them. Read finds the sheet's part through
 * Arkusze, loads shared strings and the date styles from StyleDat, then walks the sheet with an
 * XmlReader. Dates written with style 1 come back as dates, because StyleDat recognises its custom
 * format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CustomGrid
{
    /// <summary>
    /// Najprostszy zapis i odczyt plików .xlsx (SpreadsheetML w archiwum zip) bez Office'a: jeden arkusz przy zapisie,
    /// wartości komórek jako tekst przy odczycie.
    /// </summary>
    public static class XlsxLite
    {
        /// <summary>
        /// Decides how Komorka stores a cell: Date as a numeric date serial with the date style,
        /// Number and Integer as a plain number, Text as an inline string. Number and Integer are
        /// written the same way.
        /// </summary>
        public enum ColumnKind { Text, Number, Integer, Date }

        static readonly XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace nsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace nsRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Used for every number in the file, so the decimal separator is a point whatever the
        /// user's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region Zapis
        /// <summary>
        /// Zapisuje nagłówki i wiersze do nowego pliku (nadpisuje istniejący). Wiersze są pobierane kolejno i od razu
        /// zapisywane. Bez rodzajów kolumn (kinds == null) rodzaj komórki wynika z typu wartości.
        /// </summary>
        public static void Write(string file, string sheet, List<string> headers, List<ColumnKind>? kinds, IEnumerable<object?[]> rows)
        {
            // File.Create truncates an existing file. The archive is complete only when the zip is
            // disposed at the end of this block.
            using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                // Gives the content types of the parts. The workbook, sheet and styles need their
                // own overrides because the default for .xml is plain application/xml.
                Czesc(zip, "[Content_Types].xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                    "</Types>");
                Czesc(zip, "_rels/.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                // NazwaArkusza makes the sheet name legal and Escape makes it safe inside the
                // attribute. r:id rId1 is resolved through the workbook relationships written
                // next.
                Czesc(zip, "xl/workbook.xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"" + System.Security.SecurityElement.Escape(NazwaArkusza(sheet)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
                    "</workbook>");
                // rId1 leads to the only sheet and rId2 to the styles, whose cellXfs order gives
                // the style numbers 0, 1 and 2 used by Komorka.
                Czesc(zip, "xl/_rels/workbook.xml.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                    "</Relationships>");
                // Styl 1 = data z godziną (format własny 164), styl 2 = pogrubiony nagłówek.
                Czesc(zip, "xl/styles.xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                    "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                    "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy\\-mm\\-dd\\ hh:mm\"/></numFmts>" +
                    "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                    "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                    "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
                    "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                    "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
                    "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
                    "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>" +
                    "</styleSheet>");

                // The sheet part is written with an XmlWriter while the rows are enumerated, so
                // the row sequence is not collected in memory first.
                var entry = zip.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Fastest);
                using (var w = XmlWriter.Create(entry.Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    w.WriteStartDocument(true);
                    w.WriteStartElement("worksheet", ns.NamespaceName);
                    w.WriteStartElement("sheetData", ns.NamespaceName);
                    int r = 1;
                    w.WriteStartElement("row", ns.NamespaceName);
                    w.WriteAttributeString("r", "1");
                    // Row 1 holds the headers as text in style 2 (bold); data rows start at 2.
                    for (int c = 0; c < headers.Count; c++) { Komorka(w, Adres(c, r), ColumnKind.Text, headers[c], 2); }
                    w.WriteEndElement();
                    foreach (var row in rows)
                    {
                        r++;
                        w.WriteStartElement("row", ns.NamespaceName);
                        w.WriteAttributeString("r", r.ToString(Inv));
                        // Each row writes as many cells as it has values, whatever headers.Count
                        // is.
                        for (int c = 0; c < row.Length; c++)
                        {
                            // A kind from kinds wins when one exists for this column; otherwise
                            // the value's type decides. Example: with kinds [Text, Number], a
                            // third value in a row is typed by Rodzaj.
                            Komorka(w, Adres(c, r), kinds != null && c < kinds.Count ? kinds[c] : Rodzaj(row[c]), row[c], 0);
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }
            }
        }

        static void Czesc(ZipArchive zip, string nazwa, string xml)
        {
            // Fixed parts are written as UTF-8 without a byte order mark.
            using (var s = new StreamWriter(zip.CreateEntry(nazwa).Open(), new UTF8Encoding(false))) { s.Write(xml); }
        }

        // Excel przyjmuje nazwy arkuszy do 31 znaków, bez []:*?/\
        static string NazwaArkusza(string sheet)
        {
            // Forbidden characters become '_'. The result is trimmed, an empty name becomes
            // "Dane", and longer names are cut to 31 characters. Example: " Zestawienie [1/2] "
            // gives "Zestawienie _1_2_".
            var n = new string((sheet ?? "").Select(ch => "[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim();
            if (n.Length == 0) { n = "Dane"; }
            return n.Length > 31 ? n.Substring(0, 31) : n;
        }

        /// <summary>
        /// DateTime is Date; the integral types are Integer; float, double and decimal are Number.
        /// Anything else, bool and null included, is Text.
        /// </summary>
        static ColumnKind Rodzaj(object? v)
        {
            if (v is DateTime) { return ColumnKind.Date; }
            if (v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong) { return ColumnKind.Integer; }
            if (v is float || v is double || v is decimal) { return ColumnKind.Number; }
            return ColumnKind.Text;
        }

        static void Komorka(XmlWriter w, string adres, ColumnKind rodzaj, object? v, int styl)
        {
            // Pusta wartość = brak komórki.
            if (v == null || v == DBNull.Value) { return; }
            string? liczba = null;
            // A date column stores the DateTime as an OLE Automation serial, days plus a fraction
            // for the time of day, in round-trip format, and forces style 1. A value that is not a
            // DateTime falls through and is written as text.
            if (rodzaj == ColumnKind.Date && v is DateTime d) { liczba = d.ToOADate().ToString("R", Inv); styl = 1; }
            else if ((rodzaj == ColumnKind.Number || rodzaj == ColumnKind.Integer) && Rodzaj(v) != ColumnKind.Text && !(v is DateTime))
            {
                // Numeric kinds become numbers only when the value really is numeric, so a string
                // in a Number column stays text. Invariant formatting gives "1234.5" for 1234.5m.
                liczba = ((IFormattable)v).ToString(null, Inv);
            }

            w.WriteStartElement("c", ns.NamespaceName);
            w.WriteAttributeString("r", adres);
            if (styl != 0) { w.WriteAttributeString("s", styl.ToString(Inv)); }
            if (liczba != null)
            {
                w.WriteElementString("v", ns.NamespaceName, liczba);
            }
            else
            {
                // Text is written as an inline string, so no shared-strings part is needed, and
                // xml:space="preserve" keeps leading and trailing spaces. Convert.ToString uses
                // the current culture, so a bool reads True or False and a date in a text column
                // comes out in local format.
                w.WriteAttributeString("t", "inlineStr");
                w.WriteStartElement("is", ns.NamespaceName);
                w.WriteStartElement("t", ns.NamespaceName);
                w.WriteAttributeString("xml", "space", null, "preserve");
                w.WriteString(Convert.ToString(v, CultureInfo.CurrentCulture));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        // 0,1 -> "A1"; 26,1 -> "AA1"
        static string Adres(int kolumna, int wiersz)
        {
            string litery = "";
            // Bijective base 26, built from the right. Example: kolumna 27 starts with k = 28; (28
            // - 1) % 26 = 1 gives 'B' and k becomes 1; (1 - 1) % 26 = 0 gives 'A', so the letters
            // are "AB".
            for (int k = kolumna + 1; k > 0; k = (k - 1) / 26) { litery = (char)('A' + (k - 1) % 26) + litery; }
            return litery + wiersz.ToString(Inv);
        }
        #endregion Zapis

        #region Odczyt
        /// <summary>Nazwy arkuszy skoroszytu w kolejności zakładek.</summary>
        public static string[] SheetNames(string file)
        {
            using (var zip = ZipFile.OpenRead(file))
            {
                return Arkusze(zip).Select(a => a.Key).ToArray();
            }
        }

        /// <summary>
        /// Wiersze arkusza jako tablice tekstów (null = pusta komórka), od pierwszego wiersza arkusza; brakujące wiersze
        /// dają puste tablice. Liczby w zapisie niezależnym od kultury, daty (wg formatu komórki) jako rrrr-MM-dd [GG:mm:ss].
        /// Nieznany arkusz daje pustą listę.
        /// </summary>
        public static List<string?[]> Read(string file, string sheet)
        {
            var wynik = new List<string?[]>();
            using (var zip = ZipFile.OpenRead(file))
            {
                // The name match ignores case. A missing sheet gives the default pair, whose Value
                // is null, and a sheet without a relationship also has a null path.
                var sciezka = Arkusze(zip).FirstOrDefault(a => string.Equals(a.Key, sheet, StringComparison.OrdinalIgnoreCase)).Value;
                var wpis = sciezka == null ? null : zip.GetEntry(sciezka);
                if (wpis == null) { return wynik; }

                // Shared strings by index. Runs of rich text are joined, and phonetic runs (rPh)
                // are left out.
                var teksty = new List<string>();
                var ss = zip.GetEntry("xl/sharedStrings.xml");
                if (ss != null)
                {
                    using (var s = ss.Open())
                    {
                        foreach (var si in XDocument.Load(s).Root.Elements(ns + "si"))
                        {
                            teksty.Add(string.Concat(si.Descendants(ns + "t").Where(t => t.Parent.Name != ns + "rPh").Select(t => t.Value)));
                        }
                    }
                }
                var stylDaty = StyleDat(zip);

                using (var s = wpis.Open())
                using (var x = XmlReader.Create(s))
                {
                    var wiersz = new List<string?>();
                    int nrWiersza = 0;
                    // ReadFrom przesuwa czytnik za komórkę, więc Read() tylko poza komórkami
                    x.MoveToContent();
                    while (!x.EOF)
                    {
                        // Other nodes, and elements outside the SpreadsheetML namespace, are
                        // skipped one read at a time.
                        if (x.NodeType != XmlNodeType.Element || x.NamespaceURI != ns.NamespaceName) { x.Read(); continue; }
                        if (x.LocalName == "row")
                        {
                            // A new row closes the previous one; nrWiersza 0 means no row has been
                            // started yet.
                            if (nrWiersza > 0) { wynik.Add(wiersz.ToArray()); }
                            // A row without an r attribute takes the next number.
                            int nr = int.TryParse(x.GetAttribute("r"), NumberStyles.Integer, Inv, out var n) ? n : nrWiersza + 1;
                            // Skipped rows become empty arrays so each row keeps its position.
                            // Example: after row 1, a row numbered 4 first adds two empty arrays
                            // and then lands at index 3.
                            while (wynik.Count < nr - 1) { wynik.Add(new string?[0]); }
                            nrWiersza = nr;
                            wiersz = new List<string?>();
                            // Read moves into the row, so its cells are met as the next elements.
                            x.Read();
                        }
                        else if (x.LocalName == "c")
                        {
                            // Attributes are read before ReadFrom, because afterwards the reader
                            // is already past the cell.
                            string? adres = x.GetAttribute("r");
                            string typ = x.GetAttribute("t") ?? "n";
                            int styl = int.TryParse(x.GetAttribute("s"), NumberStyles.Integer, Inv, out var st) ? st : 0;
                            var c = (XElement)XNode.ReadFrom(x);
                            string? wartosc;
                            string? v = c.Element(ns + "v")?.Value;
                            switch (typ)
                            {
                                case "s": wartosc = v == null ? null : teksty[int.Parse(v, Inv)]; break;
                                case "inlineStr": wartosc = string.Concat(c.Descendants(ns + "t").Select(t => t.Value)); break;
                                // Booleans come back as "True" or "False".
                                case "b": wartosc = v == "1" ? "True" : "False"; break;
                                case "n":
                                    // A number in a style that StyleDat marks as a date is
                                    // converted with FromOADate and formatted by Data. Other
                                    // numbers keep their stored invariant text.
                                    wartosc = v != null && stylDaty.Contains(styl) && double.TryParse(v, NumberStyles.Float, Inv, out var d)
                                        ? Data(DateTime.FromOADate(d)) : v;
                                    break;
                                // Other types, such as formula strings and errors, keep the raw v
                                // text.
                                default: wartosc = v; break;
                            }
                            // The column comes from the cell address; a cell without one goes
                            // right after the last filled position. Gaps are padded with null.
                            int k = adres == null ? wiersz.Count : Kolumna(adres);
                            while (wiersz.Count <= k) { wiersz.Add(null); }
                            wiersz[k] = wartosc;
                        }
                        else { x.Read(); }
                    }
                    // The last row has no following row element to close it.
                    if (nrWiersza > 0) { wynik.Add(wiersz.ToArray()); }
                }
            }
            return wynik;
        }

        static string Data(DateTime d)
        {
            return d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        }

        // "AB12" -> 27
        static int Kolumna(string adres)
        {
            int k = 0;
            // The letters before the row number read as bijective base 26: "AB12" gives 1, then 1
            // * 26 + 2 = 28, minus 1 for a zero-based index, 27. Lower-case letters count the
            // same.
            foreach (char ch in adres.TakeWhile(char.IsLetter)) { k = k * 26 + (char.ToUpperInvariant(ch) - 'A' + 1); }
            return k - 1;
        }

        // nazwa arkusza -> ścieżka części w archiwum
        static List<KeyValuePair<string, string>> Arkusze(ZipArchive zip)
        {
            var rels = new Dictionary<string, string>();
            var wr = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (wr != null)
            {
                using (var s = wr.Open())
                {
                    foreach (var r in XDocument.Load(s).Root.Elements(nsRel + "Relationship"))
                    {
                        var cel = (string)r.Attribute("Target");
                        // Targets are relative to xl/ unless they start with '/', which means from
                        // the package root. Example: "worksheets/sheet1.xml" becomes
                        // "xl/worksheets/sheet1.xml".
                        rels[(string)r.Attribute("Id")] = cel.StartsWith("/") ? cel.TrimStart('/') : "xl/" + cel;
                    }
                }
            }
            using (var s = zip.GetEntry("xl/workbook.xml").Open())
            {
                // Pairs of sheet name and part path; the path is null when the sheet's id has no
                // relationship.
                return XDocument.Load(s).Root.Element(ns + "sheets").Elements(ns + "sheet")
                    .Select(a => new KeyValuePair<string, string>((string)a.Attribute("name"),
                        rels.TryGetValue((string)a.Attribute(nsR + "id") ?? "", out var p) ? p : null))
                    .ToList();
            }
        }

        // numery stylów komórek (cellXfs), których format liczbowy jest datą
        static HashSet<int> StyleDat(ZipArchive zip)
        {
            // Indexes in the result are positions in cellXfs, which is what a cell's s attribute
            // refers to.
            var wynik = new HashSet<int>();
            var wpis = zip.GetEntry("xl/styles.xml");
            if (wpis == null) { return wynik; }
            using (var s = wpis.Open())
            {
                var doc = XDocument.Load(s).Root;
                var wlasne = doc.Element(ns + "numFmts")?.Elements(ns + "numFmt")
                    .ToDictionary(f => (int)f.Attribute("numFmtId"), f => (string)f.Attribute("formatCode")) ?? new Dictionary<int, string>();
                var xfs = doc.Element(ns + "cellXfs")?.Elements(ns + "xf").ToList() ?? new List<XElement>();
                for (int i = 0; i < xfs.Count; i++)
                {
                    int id = (int?)xfs[i].Attribute("numFmtId") ?? 0;
                    // wbudowane formaty dat 14-22 i 45-47; własne – gdy kod zawiera rok lub dzień (poza tekstem w cudzysłowie)
                    if ((id >= 14 && id <= 22) || (id >= 45 && id <= 47)
                        || (wlasne.TryGetValue(id, out var kod) && System.Text.RegularExpressions.Regex.Replace(kod, "\"[^\"]*\"|\\[[^\\]]*\\]", "").ToLowerInvariant().IndexOfAny(new[] { 'y', 'd' }) >= 0))
                    {
                        // Quoted text and bracketed sections are removed before looking for y or
                        // d. So "[Red]0.00" is not taken for a date even though it contains d,
                        // while the format 164 written by Write is.
                        wynik.Add(i);
                    }
                }
            }
            return wynik;
        }
        #endregion Odczyt
    }
}
