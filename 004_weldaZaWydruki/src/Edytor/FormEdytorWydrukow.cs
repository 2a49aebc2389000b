/*
 * Edits print templates (.wzr) in a window. Template names come from the program folder, the local
 * folder and the built-in defaults, and are merged into one filtered list. The chosen template is
 * parsed into a single Wzor model, which the grid canvas and the raw-text tab share, and saving
 * writes it back in the Windows-1250 code page. Canvas edits raise PrzedZmiana, which snapshots
 * the model for undo, and then Zmieniono, which sets the dirty flag and revalidates. Text-tab
 * edits reach the model only through PrzelaczZakladke(false), so saving, undo, redo, preview, C#
 * export and restoring a default call it first. Undo and redo keep whole serialized templates
 * rather than diffs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor
{
    /// <summary>
    /// Graficzny edytor wzorów wydruków (.wzr).
    ///
    /// Lewa strona: lista wzorów, przybornik elementów, strona edytowana jako
    /// siatka znaków - przeciągnij element myszą.
    /// Prawa strona: właściwości elementu, zakładki projektu i tekstu wzoru,
    /// na dole lista uwag z bieżącego sprawdzenia (dwuklik przechodzi do
    /// linii wzoru).
    /// </summary>
    [DesignerCategory("Code")]
    public class FormEdytorWydrukow : Form
    {
        private readonly ToolStrip _pasek = new ToolStrip();
        private readonly SplitContainer _podzialLewy = new SplitContainer();
        private readonly SplitContainer _podzialPrawy = new SplitContainer();
        private readonly SplitContainer _podzialDol = new SplitContainer();
        private readonly SplitContainer _podzialPliki = new SplitContainer();
        private readonly TextBox _filtr = new TextBox();
        private readonly ListBox _pliki = new ListBox();
        private readonly TreeView _drzewo = new TreeView();
        private readonly TabControl _zakladki = new TabControl();
        private readonly PanelProjektu _panelProjektu = new PanelProjektu();
        private readonly WzorCanvas _canvas = new WzorCanvas();
        private readonly TextBox _tekst = new TextBox();
        private readonly ListBox _uwagi = new ListBox();
        private readonly Label _wlRodzaj = new Label();
        private readonly Label _wlPolozenie = new Label();
        private readonly TextBox _wlZrodlo = new TextBox();
        private readonly Label _wlOpis = new Label();
        private readonly Button _wlZastosuj = new Button();
        private readonly StatusStrip _status = new StatusStrip();
        private readonly ToolStripStatusLabel _stPlik = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _stKursor = new ToolStripStatusLabel();
        /// <summary>
        /// Page width in columns. It feeds both the canvas drawing and the checks that Sprawdz
        /// runs; saving validates with width 0 instead.
        /// </summary>
        private readonly NumericUpDown _szerokoscStrony = new NumericUpDown();
        /// <summary>
        /// Kept as fields so that OdswiezTytul can enable or disable them from the undo and redo
        /// stack sizes.
        /// </summary>
        private ToolStripButton _btCofnij;
        private ToolStripButton _btPonow;

        /// <summary>
        /// The current model. The form replaces it on open, save, undo, redo and text-tab reparse,
        /// and reassigns it to _canvas.Wzor each time so both sides work on the same object.
        /// </summary>
        private Wzor _wzor = new Wzor();
        /// <summary>
        /// File name only, for example "nowy.wzr". It is the key into _domyslne and the base for
        /// the .values and .txt paths.
        /// </summary>
        private string _nazwa = "";
        private string _sciezka;                      // null dla jeszcze niezapisanego
        /// <summary>
        /// Dirty flag, shown as " *" in the title. Only Otworz and a successful Zapisz clear it.
        /// </summary>
        private bool _zmieniony;
        /// <summary>
        /// Set only by typing in the focused text box, so text assigned from code never counts. It
        /// tells PrzelaczZakladke whether the text must be reparsed into the model.
        /// </summary>
        private bool _tekstZmieniony;
        /// <summary>
        /// Tables, variables and company fields read from the .values files. They feed validation,
        /// the toolbox and the element dialog.
        /// </summary>
        private PolaDostepne _dostepne = new PolaDostepne();
        /// <summary>
        /// Built-in default template texts keyed by file name. They let a template be opened and
        /// restored even when no file exists.
        /// </summary>
        private Dictionary<string, string> _domyslne;
        /// <summary>
        /// Undo stack of serialized templates, with the top at the end. It holds at most 200
        /// entries, and the oldest entry is dropped first.
        /// </summary>
        private readonly List<string> _cofnij = new List<string>();
        /// <summary>
        /// Redo stack in the same format. Taking a new undo snapshot empties it.
        /// </summary>
        private readonly List<string> _ponow = new List<string>();

        /// <summary>
        /// Order matters here. _domyslne must be non-null before the file list is built, and Nowy
        /// must run after Zbuduj, because Otworz ends in OdswiezTytul, which touches the toolbar
        /// buttons created there.
        /// </summary>
        public FormEdytorWydrukow()
        {
            Text = "Edytor wydruków";
            Size = new Size(1400, 860);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft Sans Serif", 8.25f);
            KeyPreview = true;

            // If the defaults cannot be produced, an empty case-insensitive dictionary keeps the
            // editor usable with no default entries.
            try { _domyslne = WzoryDomyslne.Lista(); }
            catch { _domyslne = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }

            Zbuduj();
            OdswiezListePlikow();
            // Starts with an unsaved template whose whole text is the "[#]" end marker.
            Nowy("nowy.wzr", "[#]");
        }

        /// <summary>
        /// Creates every control once, lays them out in nested SplitContainers and wires all event
        /// handlers. Nothing here depends on which template is open.
        /// </summary>
        private void Zbuduj()
        {
            // Pasek narzędzi ------------------------------------------------
            _pasek.GripStyle = ToolStripGripStyle.Hidden;
            Dodaj("Nowy", "Nowy pusty wzór", delegate { NowyWzor(); });
            // False saves in place and asks for a name only when the template has never been
            // saved. "Save as" passes true so the dialog always appears.
            Dodaj("Zapisz", "Zapisz (Ctrl+S)", delegate { Zapisz(false); });
            Dodaj("Zapisz jako…", "Zapisz pod inną nazwą lub w innym miejscu", delegate { Zapisz(true); });
            _pasek.Items.Add(new ToolStripSeparator());
            _btCofnij = Dodaj("Cofnij", "Cofnij (Ctrl+Z)", delegate { Cofnij(); });
            _btPonow = Dodaj("Ponów", "Ponów (Ctrl+Y)", delegate { Ponow(); });
            _pasek.Items.Add(new ToolStripSeparator());
            // Each line command returns focus to the canvas, so arrow keys and shortcuts keep
            // working after a toolbar click.
            Dodaj("+ linia", "Wstaw pustą linię pod bieżącą (Ctrl+Enter)", delegate { _canvas.WstawLinie(true); _canvas.Focus(); });
            Dodaj("− linia", "Usuń bieżącą linię", delegate { _canvas.UsunLinie(); _canvas.Focus(); });
            Dodaj("Duplikuj linię", "Powiel bieżącą linię", delegate { _canvas.DuplikujLinie(); _canvas.Focus(); });
            Dodaj("▲", "Przesuń linię w górę", delegate { _canvas.PrzesunLinie(-1); _canvas.Focus(); });
            Dodaj("▼", "Przesuń linię w dół", delegate { _canvas.PrzesunLinie(1); _canvas.Focus(); });
            Dodaj("Usuń element", "Usuń zaznaczone elementy (Delete)", delegate { _canvas.UsunZaznaczone(); _canvas.Focus(); });
            _pasek.Items.Add(new ToolStripSeparator());
            Dodaj("Podgląd", "Podgląd wydruku na przykładowych danych", delegate { Podglad(); });
            Dodaj("Ostatni wydruk", "Wynik ostatniego prawdziwego wydruku tym wzorem (.txt)", delegate { OstatniWydruk(); });
            Dodaj("Kopiuj jako C#", "Wzór jako tekst do wklejenia w teksty.cs", delegate { KopiujJakoCs(); });
            Dodaj("Przywróć domyślny", "Wczytaj wzór domyślny z programu (teksty.cs)", delegate { PrzywrocDomyslny(); });
            _pasek.Items.Add(new ToolStripSeparator());
            _pasek.Items.Add(new ToolStripLabel("Szerokość strony:"));
            // Allowed range is 40 to 250 columns, starting at 130.
            _szerokoscStrony.Minimum = 40;
            _szerokoscStrony.Maximum = 250;
            _szerokoscStrony.Value = 130;
            _szerokoscStrony.Width = 50;
            // The canvas is redrawn and the template revalidated, because width-related checks
            // depend on this value.
            _szerokoscStrony.ValueChanged += delegate
            {
                _canvas.SzerokoscStrony = (int)_szerokoscStrony.Value;
                _canvas.Odswiez();
                Sprawdz();
            };
            _pasek.Items.Add(new ToolStripControlHost(_szerokoscStrony));

            // Lewa kolumna: lista wzorów + przybornik ------------------------
            _podzialLewy.Dock = DockStyle.Fill;
            // The left column keeps its width when the window is resized; only the right side
            // grows.
            _podzialLewy.FixedPanel = FixedPanel.Panel1;
            _podzialPliki.Dock = DockStyle.Fill;
            _podzialPliki.Orientation = Orientation.Horizontal;

            var lblPliki = new Label { Text = "Wzory wydruków", Dock = DockStyle.Top, Height = 18, Font = new Font(Font, FontStyle.Bold) };
            _filtr.Dock = DockStyle.Top;
            // Every keystroke in the filter rescans both folders, because OdswiezListePlikow reads
            // the disk each time.
            _filtr.TextChanged += delegate { OdswiezListePlikow(); };
            _pliki.Dock = DockStyle.Fill;
            _pliki.IntegralHeight = false;
            _pliki.DoubleClick += delegate { OtworzZaznaczony(); };
            // Enter behaves like a double-click and opens the selected template.
            _pliki.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) OtworzZaznaczony(); };
            // Docking is applied from the last-added control back, so adding the Fill list first
            // and the label last stacks the label on top, the filter under it, and the list in the
            // remaining space.
            _podzialPliki.Panel1.Controls.Add(_pliki);
            _podzialPliki.Panel1.Controls.Add(_filtr);
            _podzialPliki.Panel1.Controls.Add(lblPliki);

            var lblElementy = new Label { Text = "Przybornik - przeciągnij na projekt lub kliknij dwukrotnie", Dock = DockStyle.Top, Height = 30, Font = new Font(Font, FontStyle.Bold) };
            _drzewo.Dock = DockStyle.Fill;
            _drzewo.ShowNodeToolTips = true;
            // Only nodes whose Tag is a string start a drag, and the payload is that template
            // snippet. Group nodes carry no Tag, so they cannot be dragged.
            _drzewo.ItemDrag += delegate (object s, ItemDragEventArgs e)
            {
                var w = e.Item as TreeNode;
                if (w != null && w.Tag is string) DoDragDrop((string)w.Tag, DragDropEffects.Copy);
            };
            _drzewo.NodeMouseDoubleClick += delegate (object s, TreeNodeMouseClickEventArgs e)
            {
                // Double-clicking a snippet node gives the same snippet to _canvas.Wstaw, so no
                // drag is needed.
                if (e.Node.Tag is string) { _canvas.Wstaw((string)e.Node.Tag); _canvas.Focus(); }
            };
            _podzialPliki.Panel2.Controls.Add(_drzewo);
            _podzialPliki.Panel2.Controls.Add(lblElementy);
            _podzialLewy.Panel1.Controls.Add(_podzialPliki);

            // Prawa kolumna: projekt / tekst / uwagi --------------------------
            _podzialDol.Dock = DockStyle.Fill;
            _podzialDol.Orientation = Orientation.Horizontal;
            // The bottom panel with the check results keeps its height while the tab area takes
            // any resize.
            _podzialDol.FixedPanel = FixedPanel.Panel2;

            _panelProjektu.Dock = DockStyle.Fill;
            _panelProjektu.AutoScroll = true;
            _panelProjektu.BackColor = Color.White;
            _canvas.Location = new Point(0, 0);
            _panelProjektu.Controls.Add(_canvas);
            // PrzedZmiana fires before the canvas mutates the model, so the snapshot is the
            // pre-edit state. Zmieniono then marks the template dirty and reruns the checks.
            _canvas.PrzedZmiana += delegate { ZapamietajDoCofania(); };
            _canvas.Zmieniono += delegate { UstawZmieniony(); Sprawdz(); };
            _canvas.ZmianaZaznaczenia += delegate { PokazWlasciwosci(); };
            _canvas.EdytujElement += delegate (object s, ElementWzoru el) { EdytujElement(el); };

            _tekst.Multiline = true;
            _tekst.ScrollBars = ScrollBars.Both;
            _tekst.WordWrap = false;
            _tekst.AcceptsTab = true;
            _tekst.AcceptsReturn = true;
            _tekst.Dock = DockStyle.Fill;
            _tekst.Font = new Font("Courier New", 9.75f);
            // The Focused test keeps code-driven Text assignments, in Otworz, PrzelaczZakladke and
            // UstawTekstWzoru, from marking the template dirty or forcing a reparse.
            _tekst.TextChanged += delegate { if (_tekst.Focused) { _tekstZmieniony = true; UstawZmieniony(); } };

            TabPage tpProjekt = new TabPage("Projekt");
            tpProjekt.Controls.Add(_panelProjektu);
            TabPage tpTekst = new TabPage("Tekst wzoru");
            tpTekst.Controls.Add(_tekst);
            _zakladki.TabPages.Add(tpProjekt);
            _zakladki.TabPages.Add(tpTekst);
            _zakladki.Dock = DockStyle.Fill;
            // Selecting fires before the tab changes. Choosing the text tab serializes the model
            // into the box, and choosing the design tab reparses the box if it was edited.
            _zakladki.Selecting += delegate (object s, TabControlCancelEventArgs e) { PrzelaczZakladke(e.TabPage == tpTekst); };

            _uwagi.Dock = DockStyle.Fill;
            _uwagi.IntegralHeight = false;
            _uwagi.HorizontalScrollbar = true;
            _uwagi.DoubleClick += delegate
            {
                // Items can also be the plain "template OK" string, which casts to null. A
                // negative Linia means the remark has no line. Selecting tab 0 triggers the
                // reparse first, so the line is looked up in the up-to-date model.
                var u = _uwagi.SelectedItem as UwagaWzoru;
                if (u != null && u.Linia >= 0) { _zakladki.SelectedIndex = 0; _canvas.ZaznaczLinie(u.Linia); _canvas.Focus(); }
            };
            _podzialDol.Panel1.Controls.Add(_zakladki);
            _podzialDol.Panel2.Controls.Add(_uwagi);
            _podzialDol.Panel2.Controls.Add(new Label { Text = "Sprawdzenie wzoru (dwuklik - przejście do linii)", Dock = DockStyle.Top, Height = 16 });

            _podzialPrawy.Dock = DockStyle.Fill;
            // The properties panel on the right keeps its width.
            _podzialPrawy.FixedPanel = FixedPanel.Panel2;
            _podzialPrawy.Panel1.Controls.Add(_podzialDol);
            _podzialLewy.Panel2.Controls.Add(_podzialPrawy);

            // Panel właściwości elementu --------------------------------------
            var panelWl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
            var lblWl = new Label { Text = "Właściwości elementu", Location = new Point(6, 6), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            _wlRodzaj.Location = new Point(6, 28); _wlRodzaj.Size = new Size(250, 16);
            _wlPolozenie.Location = new Point(6, 46); _wlPolozenie.Size = new Size(250, 32);
            var lblZrodlo = new Label { Text = "Zapis we wzorze:", Location = new Point(6, 82), AutoSize = true };
            _wlZrodlo.Location = new Point(6, 98); _wlZrodlo.Size = new Size(250, 60);
            _wlZrodlo.Multiline = true; _wlZrodlo.Font = new Font("Courier New", 9f);
            _wlZastosuj.Text = "Zastosuj"; _wlZastosuj.Location = new Point(6, 162); _wlZastosuj.Width = 80;
            _wlZastosuj.Click += delegate { ZastosujZrodlo(); };
            var btEdytuj = new Button { Text = "Edytuj…", Location = new Point(92, 162), Width = 80 };
            // The dialog needs exactly one selected element; with none or several, the button does
            // nothing.
            btEdytuj.Click += delegate { if (_canvas.Zaznaczone.Count == 1) EdytujElement(_canvas.Zaznaczone[0]); };
            _wlOpis.Location = new Point(6, 194); _wlOpis.Size = new Size(250, 120);
            _wlOpis.ForeColor = Color.DimGray;
            var lblPomoc = new Label
            {
                Text =
                    "Jak to działa:" + Environment.NewLine +
                    "• wzór to siatka znaków - kolumna elementu = miejsce na wydruku," + Environment.NewLine +
                    "• przeciągaj elementy myszą, strzałki przesuwają o 1 (Shift o 10)," + Environment.NewLine +
                    "• kliknij puste miejsce i pisz, aby dodać tekst," + Environment.NewLine +
                    "• krawędź zaznaczonego pola zmienia jego szerokość," + Environment.NewLine +
                    "• plakietki nad linią to znaczniki: pętla (NEX/END), sekcje [#1] nagłówek grupy, [#2] wiersz, [#3] stopka, czcionka (F)," + Environment.NewLine +
                    "• kolor tła pokazuje sekcję pętli," + Environment.NewLine +
                    "• kliknięcie numeru linii zaznacza całą linię," + Environment.NewLine +
                    "• Ctrl+C / Ctrl+V kopiuje elementy, Ctrl+Z cofa.",
                Location = new Point(6, 320), Size = new Size(250, 260),
                ForeColor = Color.DimGray
            };
            panelWl.Controls.AddRange(new Control[] { lblWl, _wlRodzaj, _wlPolozenie, lblZrodlo, _wlZrodlo, _wlZastosuj, btEdytuj, _wlOpis, lblPomoc });
            _podzialPrawy.Panel2.Controls.Add(panelWl);

            // Pasek stanu ------------------------------------------------------
            _status.Items.Add(_stPlik);
            _status.Items.Add(new ToolStripStatusLabel { Spring = true });
            _status.Items.Add(_stKursor);

            Controls.Add(_podzialLewy);
            Controls.Add(_pasek);
            Controls.Add(_status);

            // Proporcje podziałów, gdy okno ma już swój rozmiar
            Load += delegate
            {
                try
                {
                    _podzialLewy.SplitterDistance = 250;
                    _podzialPrawy.SplitterDistance = Math.Max(200, _podzialPrawy.Width - 270);
                    _podzialDol.SplitterDistance = Math.Max(100, _podzialDol.Height - 120);
                    _podzialPliki.SplitterDistance = Math.Max(100, _podzialPliki.Height / 2 - 40);
                }
                catch { }
            };
            // Closing is cancelled when the user picks Cancel in the save prompt or when the save
            // fails.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (!PytajOZapis()) e.Cancel = true; };
        }

        /// <summary>
        /// Adds a text-only toolbar button and returns it, so callers can keep a reference for
        /// later enabling.
        /// </summary>
        private ToolStripButton Dodaj(string tekst, string podpowiedz, EventHandler akcja)
        {
            var b = new ToolStripButton(tekst);
            b.ToolTipText = podpowiedz;
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.Click += akcja;
            _pasek.Items.Add(b);
            return b;
        }

        // Skróty klawiszowe działają także, gdy fokus jest w polu tekstowym --
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // On the design tab the form takes Ctrl+S, Ctrl+Z and Ctrl+Y before the focused
            // control does. On the text tab only Ctrl+S is taken, and Ctrl+Z and Ctrl+Y go on to
            // the text box.
            if (_zakladki.SelectedIndex == 0 || keyData == (Keys.Control | Keys.S))
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.S: Zapisz(false); return true;
                    case Keys.Control | Keys.Z: Cofnij(); return true;
                    case Keys.Control | Keys.Y: Ponow(); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // =================================================================
        //  Pliki wzorów
        // =================================================================

        private static string KatalogProgramu { get { return UstawieniaWydrukow.KatalogProgramu; } }
        private static string KatalogLokalny { get { return UstawieniaWydrukow.KatalogLokalny; } }

        /// <summary>
        /// Builds one entry per file name, compared case-insensitively, and records where the name
        /// occurs: program folder, local folder, built-in default. For example, a name present in
        /// both folders gives one entry with Program and Lokalny set. An unreadable folder is
        /// skipped silently. The filter is a case-insensitive substring match, and the result is
        /// sorted by name.
        /// </summary>
        private void OdswiezListePlikow()
        {
            var wzory = new Dictionary<string, PlikWzoru>(StringComparer.OrdinalIgnoreCase);
            Action<string, bool> dodaj = delegate (string katalog, bool program)
            {
                try
                {
                    if (!Directory.Exists(katalog)) return;
                    foreach (string s in Directory.GetFiles(katalog, "*.wzr"))
                    {
                        string nazwa = Path.GetFileName(s);
                        // ignorowane na liście - jednorazowe pliki podglądu
                        if (nazwa.StartsWith("_edytor_", StringComparison.OrdinalIgnoreCase)) continue;
                        PlikWzoru p;
                        if (!wzory.TryGetValue(nazwa, out p)) wzory[nazwa] = p = new PlikWzoru { Nazwa = nazwa };
                        if (program) p.Program = true; else p.Lokalny = true;
                    }
                }
                catch { }
            };
            // The program folder is scanned first, but the order of the two scans does not matter,
            // since each only sets its own flag.
            dodaj(KatalogProgramu, true);
            dodaj(KatalogLokalny, false);
            foreach (string nazwa in _domyslne.Keys)
            {
                PlikWzoru p;
                if (!wzory.TryGetValue(nazwa, out p)) wzory[nazwa] = p = new PlikWzoru { Nazwa = nazwa };
                p.Domyslny = true;
            }

            string filtr = _filtr.Text.Trim();
            _pliki.BeginUpdate();
            _pliki.Items.Clear();
            // An empty filter keeps every entry.
            foreach (PlikWzoru p in wzory.Values.Where(x => filtr.Length == 0 || x.Nazwa.IndexOf(filtr, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x.Nazwa))
                _pliki.Items.Add(p);
            _pliki.EndUpdate();
        }

        /// <summary>
        /// Asks about unsaved changes first and aborts if the user cancels. The text comes from the
        /// program folder if the entry has a file there, else from the local folder, else from the
        /// defaults, with a null path for the last case.
        /// </summary>
        private void OtworzZaznaczony()
        {
            var p = _pliki.SelectedItem as PlikWzoru;
            if (p == null || !PytajOZapis()) return;
            try
            {
                string sciezka = p.Program ? Path.Combine(KatalogProgramu, p.Nazwa)
                    : (p.Lokalny ? Path.Combine(KatalogLokalny, p.Nazwa) : null);
                // An entry with neither file flag was created only from _domyslne, so the indexer
                // finds its key.
                string tekst = sciezka != null ? File.ReadAllText(sciezka, Encoding.GetEncoding(1250)) : _domyslne[p.Nazwa];
                Otworz(p.Nazwa, sciezka, tekst);
            }
            catch (Exception ex) { MessageBox.Show(this, "Nie można otworzyć wzoru: " + ex.Message, Text); }
        }

        /// <summary>Publiczne skrócenie: otwiera wzór o podanej nazwie (lokalny przed programowym).</summary>
        public void OtworzWzor(string nazwa)
        {
            try
            {
                string sciezka = UstawieniaWydrukow.ZnajdzWzor(nazwa);
                string tekst;
                if (sciezka != null)
                    tekst = File.ReadAllText(sciezka, Encoding.GetEncoding(1250));
                else if (!_domyslne.TryGetValue(nazwa, out tekst))
                    return;
                Otworz(nazwa, sciezka, tekst);
                // Only highlights the matching list entry; selecting does not reopen, because
                // opening happens on double-click or Enter.
                foreach (object o in _pliki.Items)
                {
                    var p = o as PlikWzoru;
                    if (p != null && string.Equals(p.Nazwa, nazwa, StringComparison.OrdinalIgnoreCase)) { _pliki.SelectedItem = o; break; }
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Nie można otworzyć wzoru: " + ex.Message, Text); }
        }

        /// <summary>
        /// Resets all editing state for the new template. _nazwa must be set before
        /// WczytajPolaDostepne, which builds the .values paths from it. _tekstZmieniony is cleared
        /// before switching to tab 0, so the Selecting handler does not reparse the old text box
        /// over the new model.
        /// </summary>
        private void Otworz(string nazwa, string sciezka, string tekst)
        {
            _nazwa = nazwa; _sciezka = sciezka;
            _wzor = Wzor.Wczytaj(tekst);
            // Undo history is not carried from one template to the next.
            _cofnij.Clear(); _ponow.Clear();
            WczytajPolaDostepne();
            _canvas.Wzor = _wzor;
            _tekst.Text = tekst;
            _tekstZmieniony = false;
            _zmieniony = false;
            _zakladki.SelectedIndex = 0;
            _panelProjektu.AutoScrollPosition = Point.Empty;
            OdswiezTytul();
            Sprawdz();
            _canvas.Focus();
        }

        /// <summary>
        /// A "new" template is simply one opened without a file path, so the first save always asks
        /// for a name and location.
        /// </summary>
        private void Nowy(string nazwa, string tekst)
        {
            Otworz(nazwa, null, tekst);
        }

        private void NowyWzor()
        {
            if (!PytajOZapis()) return;
            // The blank template holds a font marker line, an empty line and the end marker.
            Nowy("nowy.wzr", "~FCourier New,8,0~F" + Environment.NewLine + Environment.NewLine + "[#]");
        }

        /// <summary>Wczytuje pola dostępne do podpowiadania z pliku &lt;wzór&gt;.values w katalogu programu i w katalogu lokalnym.</summary>
        private void WczytajPolaDostepne()
        {
            // The lists are rebuilt from scratch on each load. Both folders are merged, and
            // duplicate variables and company fields are skipped with Contains.
            _dostepne = new PolaDostepne();
            foreach (string katalog in new[] { KatalogProgramu, KatalogLokalny })
            {
                PolaDostepne p = PolaDostepne.WczytajValues(Path.Combine(katalog, _nazwa + ".values"));
                foreach (var t in p.Tabele)
                {
                    // The table key is registered with a null column before its columns are added.
                    _dostepne.DodajKolumne(t.Key, null);
                    foreach (string kol in t.Value) _dostepne.DodajKolumne(t.Key, kol);
                }
                _dostepne.Zmienne.AddRange(p.Zmienne.Where(x => !_dostepne.Zmienne.Contains(x)));
                _dostepne.DaneFirmy.AddRange(p.DaneFirmy.Where(x => !_dostepne.DaneFirmy.Contains(x)));
            }
            // The toolbox lists tables, variables and company fields, so it must be rebuilt
            // whenever these lists change.
            OdswiezPrzybornik();
        }

        /// <summary>
        /// Returns true when the caller may discard the current template. Pending text-tab edits
        /// are parsed first, so a Yes answer saves them as well.
        /// </summary>
        private bool PytajOZapis()
        {
            PrzelaczZakladke(false);
            if (!_zmieniony) return true;
            DialogResult dr = MessageBox.Show(this, "Zapisać zmiany we wzorze " + _nazwa + "?",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (dr == DialogResult.Cancel) return false;
            if (dr == DialogResult.Yes) return Zapisz(false);
            return true;
        }

        /// <summary>
        /// Returns true only if the file was written. The model's own serialization is saved, not
        /// the text box, which is why PrzelaczZakladke runs first.
        /// </summary>
        private bool Zapisz(bool zapytaj)
        {
            PrzelaczZakladke(false);
            // Path.GetDirectoryName returns the folder without its trailing backslash, so it is
            // trimmed from KatalogProgramu too. For example, "C:\P\a.wzr" gives "C:\P", which
            // matches "C:\P\".
            bool doProgramu = _sciezka != null && string.Equals(Path.GetDirectoryName(_sciezka),
                KatalogProgramu.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            string nazwa = _nazwa;
            // Backups are on by default; only the save dialog can turn them off.
            bool kopia = true;
            if (zapytaj || _sciezka == null)
            {
                using (var dlg = new FormZapiszWzor(_nazwa, doProgramu))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    nazwa = dlg.Nazwa; doProgramu = dlg.DoKataloguProgramu; kopia = dlg.KopiaZapasowa;
                }
            }

            // Width 0 is passed here, and only entries flagged as errors can block the save;
            // warnings are ignored. At most 8 errors are listed in the message.
            List<UwagaWzoru> bledy = _wzor.Sprawdz(_dostepne, 0).Where(x => x.Blad).ToList();
            if (bledy.Count > 0 && MessageBox.Show(this, "Wzór zawiera błędy:" + Environment.NewLine +
                    string.Join(Environment.NewLine, bledy.Take(8)) + Environment.NewLine + Environment.NewLine + "Zapisać mimo to?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;

            string katalog = doProgramu ? KatalogProgramu : KatalogLokalny;
            string sciezka = Path.Combine(katalog, nazwa);
            string tekst = _wzor.Zapisz();
            try
            {
                if (!Directory.Exists(katalog)) Directory.CreateDirectory(katalog);
                // An existing file is first copied to its name plus "." plus a 14-digit local
                // timestamp plus ".bak", overwriting a backup with the same stamp.
                if (kopia && File.Exists(sciezka))
                    File.Copy(sciezka, sciezka + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", true);
                File.WriteAllText(sciezka, tekst, Encoding.GetEncoding(1250));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nie udało się zapisać " + sciezka + Environment.NewLine + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // _nazwa and _sciezka change only after a successful write, so a failed "save as"
            // leaves the editor pointing at the old file.
            _nazwa = nazwa; _sciezka = sciezka;
            _wzor = Wzor.Wczytaj(tekst);      // po zapisie odczytujemy to, co tak naprawdę zapisano
            _canvas.Wzor = _wzor;
            _zmieniony = false;
            OdswiezTytul();
            // The list is refreshed so that a newly created file shows up with its folder flag.
            OdswiezListePlikow();

            // The message tells the user that the program-folder copy with the same name stays in
            // use, so the local save has no effect on prints.
            if (!doProgramu && File.Exists(Path.Combine(KatalogProgramu, nazwa)))
                MessageBox.Show(this, "Zapisano lokalnie, ale w katalogu programu jest plik " + nazwa +
                    " - wydruki nadal będą używać wersji z katalogu programu.", Text);
            return true;
        }

        // =================================================================
        //  Stan edycji
        // =================================================================

        private void UstawZmieniony()
        {
            // The title is refreshed only on the clean-to-dirty transition, so repeated edits cost
            // nothing here.
            if (!_zmieniony) { _zmieniony = true; OdswiezTytul(); }
        }

        private void OdswiezTytul()
        {
            Text = "Edytor wydruków - " + _nazwa + (_zmieniony ? " *" : "");
            // An unsaved template shows whether its name matches a built-in default or is a new
            // template.
            _stPlik.Text = _sciezka ?? ("(niezapisany - " + (_domyslne.ContainsKey(_nazwa) ? "wzór domyślny programu" : "nowy wzór") + ")");
            // The undo and redo buttons are refreshed here as well, which is why code that changes
            // the stacks calls this method.
            _btCofnij.Enabled = _cofnij.Count > 0;
            _btPonow.Enabled = _ponow.Count > 0;
        }

        /// <summary>
        /// Pushes the serialized current model before a change. Past 200 entries the oldest is
        /// dropped, and redo is emptied because a new edit starts a new branch.
        /// </summary>
        private void ZapamietajDoCofania()
        {
            _cofnij.Add(_wzor.Zapisz());
            if (_cofnij.Count > 200) _cofnij.RemoveAt(0);
            _ponow.Clear();
            OdswiezTytul();
        }

        /// <summary>
        /// Pending text edits are parsed first; that adds their own undo snapshot, so the first
        /// undo reverts the text edit. The current state goes to redo before the top undo snapshot
        /// is restored.
        /// </summary>
        private void Cofnij()
        {
            PrzelaczZakladke(false);
            if (_cofnij.Count == 0) return;
            _ponow.Add(_wzor.Zapisz());
            UstawTekstWzoru(_cofnij[_cofnij.Count - 1]);
            _cofnij.RemoveAt(_cofnij.Count - 1);
        }

        /// <summary>
        /// The mirror of Cofnij: the current state goes to undo, and the top redo snapshot is
        /// restored.
        /// </summary>
        private void Ponow()
        {
            PrzelaczZakladke(false);
            if (_ponow.Count == 0) return;
            _cofnij.Add(_wzor.Zapisz());
            UstawTekstWzoru(_ponow[_ponow.Count - 1]);
            _ponow.RemoveAt(_ponow.Count - 1);
        }

        /// <summary>
        /// Parses the text into a fresh model and hands it to the canvas. The text box is updated
        /// only while the text tab is showing. The template is always marked dirty, even when it
        /// returns to its saved text.
        /// </summary>
        private void UstawTekstWzoru(string tekst)
        {
            _wzor = Wzor.Wczytaj(tekst);
            _canvas.Wzor = _wzor;
            if (_zakladki.SelectedIndex == 1) _tekst.Text = tekst;
            UstawZmieniony();
            OdswiezTytul();
            Sprawdz();
        }

        /// <summary>
        /// Called with true when the text tab is chosen. Called with false when the design tab is
        /// chosen or before any action that needs the model current; in that case it is a no-op
        /// unless the text was edited.
        /// </summary>
        private void PrzelaczZakladke(bool naTekst)
        {
            if (naTekst)
            {
                // zawsze od nowa z modelu, bo wzór mógł się zmienić po stronie projektu
                _tekst.Text = _wzor.Zapisz();
                _tekstZmieniony = false;
                return;
            }
            if (_tekstZmieniony)
            {
                _tekstZmieniony = false;
                ZapamietajDoCofania();
                _wzor = Wzor.Wczytaj(_tekst.Text);
                _canvas.Wzor = _wzor;
                WczytajPolaDostepne();
                Sprawdz();
            }
        }

        // =================================================================
        //  Właściwości elementu
        // =================================================================

        private void PokazWlasciwosci()
        {
            IList<ElementWzoru> zaz = _canvas.Zaznaczone;
            _stKursor.Text = "Linia " + (_canvas.KursorLinia + 1) + ", kolumna " + _canvas.KursorKolumna;

            if (zaz.Count == 1)
            {
                ElementWzoru e = zaz[0];
                // Zero-width elements are labelled as markers, and their width is left out of the
                // position text.
                _wlRodzaj.Text = e.Rodzaj + (e.Zerowy ? " (znacznik)" : "");
                _wlPolozenie.Text = "Linia " + (_canvas.LiniaElementu(e) + 1) + ", kolumna " + e.Kolumna +
                    (e.Zerowy ? "" : ", szerokość " + e.Szerokosc + (e.SzerokoscPrzyblizona ? " (zależna od danych)" : "")) +
                    Environment.NewLine + "Sekcja: " + Wzor.NazwaSekcji(e.Sekcja);
                _wlZrodlo.Text = e.Zrodlo;
                _wlOpis.Text = e.Opis;
                // Only a single selection can be edited through the source box and the Apply
                // button.
                _wlZrodlo.Enabled = _wlZastosuj.Enabled = true;
                return;
            }
            _wlRodzaj.Text = zaz.Count > 1 ? "Zaznaczono elementów: " + zaz.Count : "";
            _wlPolozenie.Text = zaz.Count > 1 ? "Przeciągnij, aby przesunąć wszystkie" : "";
            _wlZrodlo.Text = ""; _wlOpis.Text = zaz.Count == 0 ? "Kliknij element, aby zobaczyć jego właściwości." : "";
            _wlZrodlo.Enabled = _wlZastosuj.Enabled = false;
        }

        /// <summary>
        /// Replaces the single selected element with the typed source. Line breaks are removed
        /// first, so text from the multiline box collapses to one line.
        /// </summary>
        private void ZastosujZrodlo()
        {
            if (_canvas.Zaznaczone.Count != 1) return;
            _canvas.ZamienElement(_canvas.Zaznaczone[0], _wlZrodlo.Text.Replace("\r", "").Replace("\n", ""));
            _canvas.Focus();
        }

        private void EdytujElement(ElementWzoru e)
        {
            PolaDostepne pola = PolaRazem();
            using (FormElementWzoru d = new FormElementWzoru(e, pola))
            {
                // The element is replaced only on OK with a changed source, so cancelling or
                // confirming unchanged text leaves the template as it was.
                if (d.ShowDialog(this) == DialogResult.OK && d.Zrodlo != e.Zrodlo)
                    _canvas.ZamienElement(e, d.Zrodlo);
            }
            _canvas.Focus();
        }

        /// <summary>Pola użyte we wzorze plus wszystko, co znaleziono w plikach .values.</summary>
        private PolaDostepne PolaRazem()
        {
            PolaDostepne wzorem = _wzor.PolaUzyte();
            foreach (var t in _dostepne.Tabele)
            {
                wzorem.DodajKolumne(t.Key, null);
                foreach (string kol in t.Value) wzorem.DodajKolumne(t.Key, kol);
            }
            wzorem.Zmienne.AddRange(_dostepne.Zmienne.Where(x => !wzorem.Zmienne.Contains(x)));
            wzorem.DaneFirmy.AddRange(_dostepne.DaneFirmy);
            return wzorem;
        }

        // =================================================================
        //  Przybornik
        // =================================================================

        private void OdswiezPrzybornik()
        {
            _drzewo.BeginUpdate();
            _drzewo.Nodes.Clear();

            TreeNode eTekst = _drzewo.Nodes.Add("Elementy");
            Wezel(eTekst, "Tekst", "Tekst", "Tekst stały - po wstawieniu kliknij dwukrotnie, aby zmienić");
            Wezel(eTekst, "Pole tabeli (tekst)", "[tabela|pole|20]", "Wartość kolumny bieżącego wiersza tabeli, 20 znaków");
            Wezel(eTekst, "Pole tabeli (liczba)", "[tabela|pole|11|2]", "Liczba wyrównana do prawej na 11 znakach, 2 miejsca po przecinku");
            Wezel(eTekst, "Zmienna wydruku", "{$zmienna|20}", "Wartość przekazana przez program ($...)");
            Wezel(eTekst, "Lp - numer ciągły", "~L3", "Kolejny numer, 3 znaki");
            Wezel(eTekst, "Lp - numer w grupie", "~l3", "Numer w grupie, 3 znaki");
            Wezel(eTekst, "Numer strony", "Strona: ~page", "");
            Wezel(eTekst, "Data wydruku", "{$data}", "Zmienna $data, jeśli program ją przekazuje");

            TreeNode eZnak = _drzewo.Nodes.Add("Czcionki");
            Wezel(eZnak, "Zwykła 8", "~FCourier New,8,0~F", "");
            Wezel(eZnak, "Pogrubiona 8", "~FCourier New,8,1~F", "");
            Wezel(eZnak, "Zwykła 9", "~FCourier New,9,0~F", "");
            Wezel(eZnak, "Tytuł 12 pogrubiony", "~FCourier New,12,1~F", "");
            Wezel(eZnak, "Drobna 6", "~FCourier New,6,0~F", "");

            TreeNode ePetla = _drzewo.Nodes.Add("Pętla po wierszach tabeli");
            // The loop skeleton spans several lines joined by Environment.NewLine, giving a full
            // loop with header, row and footer.
            Wezel(ePetla, "Pętla - szkielet", "~NEX[#4|tabela|pole][#1]Nagłówek grupy" + Environment.NewLine +
                "[#2]~l3 [tabela|pole|20]" + Environment.NewLine + "[#3]Stopka grupy" + Environment.NewLine + "~END",
                "Cała pętla: tabela, pole grupujące, nagłówek grupy, wiersz, stopka");
            Wezel(ePetla, "Początek pętli  ~NEX", "~NEX", "");
            Wezel(ePetla, "Tabela i grupa  [#4|tabela|pole]", "[#4|tabela|pole]", "Zaraz po ~NEX: tabela pętli i pole, którego zmiana zaczyna nową grupę");
            Wezel(ePetla, "Nagłówek grupy  [#1]", "[#1]", "");
            Wezel(ePetla, "Wiersz  [#2]", "[#2]", "");
            Wezel(ePetla, "Stopka grupy  [#3]", "[#3]", "");
            Wezel(ePetla, "Koniec pętli  ~END", "~END", "");
            Wezel(ePetla, "Dodaj do sumy 1  [+1|tabela|pole]", "[+1|tabela|pole]", "W wierszu: dodaje wartość pola do licznika 1 (nic nie drukuje)");
            Wezel(ePetla, "Suma 1 z zerowaniem  {#1|11|2*}", "{#1|11|2*}", "W stopce grupy: drukuje licznik 1 i go zeruje");
            Wezel(ePetla, "Suma 1  {#1|11|2}", "{#1|11|2}", "Drukuje licznik 1 bez zerowania");

            TreeNode eObraz = _drzewo.Nodes.Add("Strona i grafika");
            Wezel(eObraz, "Nagłówek każdej strony  ~N … ~N", "~N", "Tekst między dwoma ~N powtarza się na każdej stronie");
            Wezel(eObraz, "Nowa strona  ~-", "~-", "");
            Wezel(eObraz, "Ramka - początek  ~r", "~r", "");
            Wezel(eObraz, "Ramka - koniec  ~R", "~R", "Prostokąt od miejsca ~r do ~R");
            Wezel(eObraz, "Kod kreskowy  ~e…~e", "~e[tabela|pole],1,40~e", "kod, (nieużywane), wysokość");
            Wezel(eObraz, "Obraz  ~P…~P", "~Plogo.png,200,80~P", "plik w katalogu programu, szerokość, wysokość w punktach");
            Wezel(eObraz, "Koniec wzoru  [#]", "[#]", "Wszystko za tym znacznikiem jest pomijane");

            PolaDostepne pola = PolaRazem();
            // Without .values tables, the list holds only the tables used in the template, and the
            // label says so.
            TreeNode eTabele = _drzewo.Nodes.Add("Tabele" + (_dostepne.Tabele.Count == 0 ? " (użyte we wzorze)" : ""));
            foreach (var t in pola.Tabele.OrderBy(x => x.Key))
            {
                TreeNode et = eTabele.Nodes.Add(t.Key);
                foreach (string kol in t.Value.OrderBy(x => x))
                    Wezel(et, kol, "[" + t.Key + "|" + kol + "|15]", t.Key + "." + kol);
            }
            TreeNode eZmienne = _drzewo.Nodes.Add("Zmienne wydruku ($)");
            foreach (string z in pola.Zmienne.OrderBy(x => x))
                Wezel(eZmienne, z, "{" + z + "}", "");
            TreeNode eFirma = _drzewo.Nodes.Add("Dane firmy ({…})");
            IEnumerable<string> firma = pola.DaneFirmy;
            // Company keys from the settings are added if they can be read. Distinct then removes
            // names found in both sources.
            try { firma = firma.Concat(UstawieniaWydrukow.DaneFirmy.Keys); } catch { }
            foreach (string f in firma.Distinct().OrderBy(x => x))
                Wezel(eFirma, f, "{" + f + "|40}", "");

            if (_dostepne.Tabele.Count == 0)
                eTabele.ToolTipText = "Brak pliku .values - pełna lista pól pojawi się po pierwszym wydruku tym wzorem";

            eTekst.Expand();
            ePetla.Expand();
            eTabele.Expand();
            _drzewo.EndUpdate();
        }

        /// <summary>
        /// Adds a leaf whose Tag is the snippet. The tooltip is the description, a line break and
        /// the snippet; with an empty description, only the snippet shows.
        /// </summary>
        private static void Wezel(TreeNode rodzic, string tekst, string zrodlo, string opis)
        {
            TreeNode w = rodzic.Nodes.Add(tekst);
            w.Tag = zrodlo;
            w.ToolTipText = (opis.Length > 0 ? opis + Environment.NewLine : "") + zrodlo;
        }

        // =================================================================
        //  Sprawdzanie wzoru
        // =================================================================

        private void Sprawdz()
        {
            List<UwagaWzoru> uwagi = _wzor.Sprawdz(_dostepne, (int)_szerokoscStrony.Value);
            _uwagi.BeginUpdate();
            _uwagi.Items.Clear();
            foreach (UwagaWzoru u in uwagi.OrderByDescending(x => x.Blad).ThenBy(x => x.Linia))
                _uwagi.Items.Add(u);
            if (uwagi.Count == 0) _uwagi.Items.Add("Wzór poprawny.");
            _uwagi.EndUpdate();
        }

        // =================================================================
        //  Podgląd i wynik ostatniego wydruku
        // =================================================================

        private void Podglad()
        {
            PrzelaczZakladke(false);
            string sciezka = Path.Combine(KatalogLokalny, "_edytor_podglad.wzr");
            try
            {
                Dictionary<string, string> zmienne;
                DataSet ds = _wzor.DanePrzykladowe(_dostepne, out zmienne);
                // $data is supplied only if the sample data lacks it, formatted as year.month.day.
                if (!zmienne.ContainsKey("$data")) zmienne["$data"] = DateTime.Now.ToString("yyyy.MM.dd");
                if (!Directory.Exists(KatalogLokalny)) Directory.CreateDirectory(KatalogLokalny);
                File.WriteAllText(sciezka, _wzor.Zapisz(), Encoding.GetEncoding(1250));
                Dictionary<string, int> wierszeTabel = new Dictionary<string, int>();
                // Every sample table starts at row 0.
                foreach (DataTable t in ds.Tables) wierszeTabel.Add(t.TableName, 0);
                new Drukuj(ds, "\\_edytor_podglad.wzr", zmienne, wierszeTabel) { drukujDokumentPreview = true }.DrukujPlik(9);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Błąd podglądu: " + ex.Message, Text);
            }
            finally
            {
                foreach (string p in new[] { sciezka, sciezka + ".txt" })
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        /// <summary>
        /// Collects up to three candidates: the .txt next to the saved file, then the same name in
        /// the program folder and in the local folder. The newest existing one is shown. A
        /// candidate can appear twice when the template lives in one of those folders, but that
        /// does not change the choice.
        /// </summary>
        private void OstatniWydruk()
        {
            List<string> kandydaci = new List<string>();
            if (_sciezka != null) kandydaci.Add(_sciezka + ".txt");
            kandydaci.Add(Path.Combine(KatalogProgramu, _nazwa + ".txt"));
            kandydaci.Add(Path.Combine(KatalogLokalny, _nazwa + ".txt"));
            string sciezka = kandydaci.Where(File.Exists).OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (sciezka == null)
            {
                MessageBox.Show(this, "Brak wyniku wydruku dla " + _nazwa +
                    " - pojawi się po pierwszym wydruku tym wzorem.", Text);
                return;
            }
            string tekst = File.ReadAllText(sciezka, Encoding.GetEncoding(1250));
            using (FormTekstWzoru dlg = new FormTekstWzoru("Ostatni wydruk: " + sciezka + "  (" + File.GetLastWriteTime(sciezka).ToString("yyyy.MM.dd HH:mm") + ")", tekst))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Turns the template into a C# string field declaration plus a commented registration
        /// line, copies it to the clipboard and shows it. The identifier keeps only letters, digits
        /// and underscores from the file name without its extension. If that is empty or starts
        /// with a digit, it is prefixed with "wzor"; for example, "3-fv.wzr" becomes "wzor3fv".
        /// </summary>
        private void KopiujJakoCs()
        {
            PrzelaczZakladke(false);
            string nazwaMetody = new string(Path.GetFileNameWithoutExtension(_nazwa).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            if (nazwaMetody.Length == 0 || char.IsDigit(nazwaMetody[0])) nazwaMetody = "wzor" + nazwaMetody;
            string[] linie = _wzor.Zapisz().Split(new[] { "\r\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\t\t// " + _nazwa);
            sb.AppendLine("\t\tpublic string " + nazwaMetody + " =");
            for (int i = 0; i < linie.Length; i++)
            {
                // Backslashes are escaped first, so the backslashes added for quotes and tabs are
                // not doubled again.
                string l = linie[i].Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\t", "\\t");
                // Each line becomes one quoted literal followed by "+ Environment.NewLine +",
                // except the last line, which ends the statement with a semicolon.
                sb.AppendLine("\"" + l + "\"" + (i < linie.Length - 1 ? " + Environment.NewLine +" : ";"));
            }
            sb.AppendLine();
            sb.AppendLine("// w metodzie WzoryDomyslne():");
            sb.AppendLine("//\t\t\t\t{ \"" + _nazwa + "\", " + nazwaMetody + " },");
            string tekst = sb.ToString();
            // A clipboard failure is ignored, and the dialog still shows the code so it can be
            // copied by hand.
            try { Clipboard.SetText(tekst); } catch { }
            using (FormTekstWzoru dlg = new FormTekstWzoru("Wzór jako kod C# (skopiowany do schowka)", tekst))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Loads the built-in default text into the editor only; the file stays untouched until the
        /// next save. Pending text edits are parsed before the snapshot, so a single undo returns
        /// to the state before the restore.
        /// </summary>
        private void PrzywrocDomyslny()
        {
            string tekst;
            if (!_domyslne.TryGetValue(_nazwa, out tekst))
            {
                MessageBox.Show(this, "Wzór " + _nazwa + " nie ma wersji domyślnej w programie.", Text);
                return;
            }
            if (MessageBox.Show(this, "Wczytać do edytora domyślną wersję wzoru " + _nazwa + "?" +
                Environment.NewLine + "Plik zostanie zmieniony dopiero po zapisaniu.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            PrzelaczZakladke(false);
            ZapamietajDoCofania();
            UstawTekstWzoru(tekst);
        }

        /// <summary>
        /// One entry in the template list. It merges the folders and defaults where a name was
        /// found, and ToString supplies the list text. A name in both folders is labelled as
        /// program, with the local copy skipped. The default label appears only when there is no
        /// file at all.
        /// </summary>
        private class PlikWzoru
        {
            public string Nazwa;
            public bool Program;
            public bool Lokalny;
            public bool Domyslny;
            public override string ToString()
            {
                string opis = Program && Lokalny ? "program (lokalny pomijany)" : (Program ? "program" : (Lokalny ? "lokalny" : "domyślny, brak pliku"));
                return Nazwa + "   [" + opis + "]";
            }
        }
    }
}
