/*
 * Builds one sales document (a bill, invoice, receipt or correction) for a chosen payer. On Load
 * it reads document kinds and payment forms, picks a payer, then loads either the payer's
 * unsettled stays (room mode) or their service lines. Stays ticked in the upper grid become
 * document lines through Nalicz. Lines live in _pozycje and are copied into _tPozycje in the same
 * order, so a table row index is also a list index, and cell edits are written back by that index.
 * Totals, prepayment and the four payment rows are recalculated through PokazSumy and
 * PokazPozostalo, while the shared _ladowanie flag mutes change handlers during programmatic
 * updates. Wystaw assembles a Rachunek, checks it, asks for confirmations, saves it, runs the
 * fiscal step and optionally prints.
 */
using CustomGrid;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using System.Data;

namespace weldaZa.Formy;

/// <summary>
/// Wystawianie rachunku, faktury, paragonu lub korekty dla wybranego płatnika.
/// </summary>
public sealed class FormRachunek : Form
{
  /// <summary>
  /// Context through which every repository, parameter and database call in this form is made.
  /// </summary>
  private readonly Kontekst _k;
  /// <summary>
  /// The mode picks the window title, what UstawPlatnika loads, whether the stays pane is shown and
  /// whether prepayments are calculated at all.
  /// </summary>
  private readonly TrybRachunku _tryb;
  /// <summary>
  /// Used only in ZUslugPokoju mode, to limit the loaded services to this room.
  /// </summary>
  private readonly long _pokojId;
  private readonly CustomDataGridView _gMeldunki;
  private readonly CustomDataGridView _gPozycje;
  /// <summary>
  /// Corrected document number and date; RodzajZmieniony enables them only when the selected kind
  /// is a correcting one.
  /// </summary>
  private readonly Control[] _korekta;

  /// <summary>
  /// Only the layout is built here; data loading waits for Load, which passes platnikId to Start. A
  /// value of 0 means no payer or room was given.
  /// </summary>
  public FormRachunek(Kontekst k, TrybRachunku tryb, long platnikId = 0, long pokojId = 0)
  {
    _k = k;
    _tryb = tryb;
    _pokojId = pokojId;

    // ZaUslugi has no case of its own and takes the default title.
    Ui.UstawFormularz(this, tryb switch
    {
      TrybRachunku.ZaPokoj => "Wystawianie rachunku za pokój",
      TrybRachunku.SzybkiParagon => "Szybki paragon",
      TrybRachunku.ZUslugPokoju => "Rachunek za usługi z pokoju",
      _ => "Wystawianie rachunku za usługi",
    }, new Size(1180, 720), dialog: true);
    FormBorderStyle = FormBorderStyle.Sizable;
    MaximizeBox = true;
    MinimumSize = new Size(980, 600);
    // Lets the form-level KeyDown handler see Ctrl+Enter and Insert even while a grid has focus.
    KeyPreview = true;

    var pasekPlatnika = new Panel
    {
      Dock = DockStyle.Top,
      Height = 64,
      BackColor = Ui.TloPaska,
      Padding = new Padding(12, 8, 12, 4),
    };
    var tekstPlatnika = new FlowLayoutPanel
    {
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
    };
    tekstPlatnika.Controls.Add(_lblPlatnik);
    tekstPlatnika.Controls.Add(_lblAdres);
    // The bool result of WybierzPlatnika is ignored here; a cancelled choice simply keeps the
    // current payer.
    var wybierz = Ui.Przycisk("Płatnik…", (_, _) => WybierzPlatnika(), 100);
    wybierz.Dock = DockStyle.Right;
    pasekPlatnika.Controls.Add(tekstPlatnika);
    pasekPlatnika.Controls.Add(wybierz);

    // meldunki płatnika
    // bool: pole wyboru pod Mono pokazuje i przełącza tylko wartości bool (int 1 widzi jako puste)
    _tMeldunki.Columns.Add("zaznacz", typeof(bool));
    // Hidden column (the false flag in its Kol) that ZaznaczoneMeldunki uses to map ticked rows
    // back to _meldunki entries.
    _tMeldunki.Columns.Add("id", typeof(long));
    _tMeldunki.Columns.Add("pokoj", typeof(string));
    _tMeldunki.Columns.Add("rodzaj", typeof(string));
    _tMeldunki.Columns.Add("data", typeof(DateTime));
    _tMeldunki.Columns.Add("ilosc_dni", typeof(int));
    _tMeldunki.Columns.Add("wyjazd", typeof(DateTime));
    _tMeldunki.Columns.Add("gosc", typeof(string));
    // Stored as text because PokazMeldunki writes either a formatted amount or a price-kind label
    // into it.
    _tMeldunki.Columns.Add("cena", typeof(string));
    _tMeldunki.Columns.Add("przedplata", typeof(string));
    _gMeldunki = Gridy.Nowy("grdRachunekMeldunki", "Meldunki do rozliczenia",
      new Kol("zaznacz", "", 28),
      new Kol("pokoj", "Pokój", 60),
      new Kol("rodzaj", "Rodzaj", 70),
      new Kol("data", "Od", 85, "yyyy-MM-dd"),
      new Kol("ilosc_dni", "Doby", 50),
      new Kol("wyjazd", "Do", 85, "yyyy-MM-dd"),
      new Kol("gosc", "Gość", 280),
      new Kol("cena", "Cena", 110),
      new Kol("przedplata", "Przedpłata", 80),
      new Kol("id", "Id", 60, "", false));
    // The grid is editable only so the checkbox can be toggled; CellBeginEdit cancels editing in
    // every other column.
    _gMeldunki.ReadOnly = false;
    _gMeldunki.CellBeginEdit += (_, e) => { if (_gMeldunki.Columns[e.ColumnIndex].Name != "zaznacz") e.Cancel = true; };
    // Commits the checkbox on the click itself, so the table's ColumnChanged fires at once instead
    // of when the cell is left.
    _gMeldunki.CurrentCellDirtyStateChanged += (_, _) => { if (_gMeldunki.IsCurrentCellDirty) _gMeldunki.CommitEdit(DataGridViewDataErrorContexts.Commit); };
    // Prepayments are recalculated only when the user ticks a stay. Bulk changes made while
    // _ladowanie is set skip this, and their callers run PrzeliczPrzedplate once afterwards.
    // Przeliczenie dopiero po zatwierdzeniu komórki: EndEdit z ZaznaczoneMeldunki wołany w trakcie
    // CommitEdit (Mono) zatwierdzałby ją od nowa bez końca (przepełnienie stosu).
    _tMeldunki.ColumnChanged += (_, e) => { if (!_ladowanie && e.Column?.ColumnName == "zaznacz") BeginInvoke(new Action(PrzeliczPrzedplate)); };

    var panelMeldunki = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(6, 4, 0, 2),
    };
    // The same action is reachable from the context menu and from Ctrl+Enter.
    var nalicz = Ui.PrzyciskGlowny("Przenieś na rachunek ›", (_, _) => Nalicz(), 170);
    _tip.SetToolTip(nalicz, "Nalicza pozycje za zaznaczone pobyty i dołącza usługi z tych pokoi (Ctrl+Enter)");
    panelMeldunki.Controls.Add(nalicz);
    panelMeldunki.Controls.Add(
      Ui.Przycisk("Zaznacz wszystkie", (_, _) => ZaznaczMeldunki(1), 120));
    panelMeldunki.Controls.Add(
      Ui.Przycisk("Odznacz", (_, _) => ZaznaczMeldunki(0), 80));
    panelMeldunki.Controls.Add(
      new Label { Text = "Nierozliczone pobyty płatnika – zaznacz, za które wystawić rachunek", AutoSize = true, Font = Ui.CzcionkaPogrubiona, Margin = new Padding(8, 8, 12, 0) });

    // The context menu repeats the toolbar actions for users who right-click the grid.
    var menuMeldunki = new ContextMenuStrip();
    menuMeldunki.Items.Add(
      "Przenieś zaznaczone na rachunek", null,
      (_, _) => Nalicz()).Font = Ui.CzcionkaPogrubiona;
    menuMeldunki.Items.Add(
      "Zaznacz wszystkie", null,
      (_, _) => ZaznaczMeldunki(1));
    menuMeldunki.Items.Add(
      "Odznacz wszystkie", null,
      (_, _) => ZaznaczMeldunki(0));
    _gMeldunki.ContextMenuStrip = menuMeldunki;

    _split.Panel1.Controls.Add(_gMeldunki);
    _split.Panel1.Controls.Add(panelMeldunki);

    // pozycje rachunku
    _tPozycje.Columns.Add("lp", typeof(int));
    // The service symbol; NazwaZeSlownika looks the dictionary entry up by it, and
    // OplataKlimatyczna searches it for POKÓJ and OPLKLM.
    _tPozycje.Columns.Add("ind_typ", typeof(string));
    _tPozycje.Columns.Add("nazwa", typeof(string));
    _tPozycje.Columns.Add("ilosc", typeof(decimal));
    _tPozycje.Columns.Add("jm", typeof(string));
    _tPozycje.Columns.Add("cena", typeof(decimal));
    _tPozycje.Columns.Add("upust", typeof(decimal));
    // Not editable: PozycjaZmieniona recomputes it from the line and writes it back after every
    // edit.
    _tPozycje.Columns.Add("wartosc", typeof(decimal));
    _tPozycje.Columns.Add("vat", typeof(string));
    _tPozycje.Columns.Add("pkwiu", typeof(string));
    _tPozycje.Columns.Add("zrodlo", typeof(string));
    // One set drives CellBeginEdit, double-click editing and the column set offered for editing.
    var edytowalne = new HashSet<string> { "nazwa", "ilosc", "cena", "upust", "vat" };
    _gPozycje = Gridy.Nowy("grdRachunekPozycje", "Pozycje rachunku", edytowalne,
      new Kol("lp", "Lp.", 40),
      new Kol("ind_typ", "Symbol", 70),
      new Kol("nazwa", "Nazwa", 330),
      new Kol("ilosc", "Ilość", 70, "0.##"),
      new Kol("jm", "J.m.", 45),
      new Kol("cena", "Cena brutto", 90, "N2"),
      new Kol("upust", "Upust %", 65, "0.##"),
      new Kol("wartosc", "Wartość", 95, "N2"),
      new Kol("vat", "VAT", 40),
      new Kol("pkwiu", "PKWiU", 90, "", false),
      new Kol("zrodlo", "Źródło", 110));
    // Blocks typing into computed or informational columns such as lp, wartosc and zrodlo.
    _gPozycje.CellBeginEdit += (_, e) =>
    {
      if (!edytowalne.Contains(_gPozycje.Columns[e.ColumnIndex].Name))
        e.Cancel = true;
    };
    // Header clicks arrive with index -1 and are ignored; only editable cells open an editor on
    // double-click.
    _gPozycje.CellDoubleClick += (_, e) =>
    {
      if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && edytowalne.Contains(_gPozycje.Columns[e.ColumnIndex].Name))
        _gPozycje.BeginEdit(true);
    };
    // Limits the name to the length of the database column read in Start. When that length is 0
    // (not read), the box falls back to 32767.
    _gPozycje.EditingControlShowing += (_, e) =>
    {
      if (e.Control is TextBox tb)
        tb.MaxLength = _gPozycje.CurrentCell?.OwningColumn.Name == "nazwa" && _maxNazwa > 0
          ? _maxNazwa : 32767;
    };
    _gPozycje.ContextMenuStrip = MenuPozycji(edytowalne);
    // Input the column type cannot hold (for example letters in a decimal column) gives a warning
    // instead of an exception.
    _gPozycje.DataError += (_, e) =>
    {
      e.ThrowException = false;
      Ui.Uwaga(this, "Nieprawidłowa wartość.");
    };
    // Every user edit of a cell is copied into the matching PozycjaRachunku; bulk fills set
    // _ladowanie and skip this.
    _tPozycje.ColumnChanged += (_, e) =>
    {
      if (!_ladowanie) PozycjaZmieniona(e.Row);
    };
    // Delete removes the current line only outside edit mode; inside an editor the key keeps its
    // text meaning.
    _gPozycje.KeyDown += (_, e) =>
    {
      if (e.KeyCode == Keys.Delete && !_gPozycje.IsCurrentCellInEditMode)
      {
        UsunPozycje();
        e.Handled = true;
      }
    };

    var pasekPozycjiW = new FlowLayoutPanel
    {
      Dock = DockStyle.Bottom,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(6, 6, 0, 2),
    };
    pasekPozycjiW.Controls.Add(
      Ui.Przycisk("Dodaj usługę…", (_, _) => DodajUsluge(), 110));
    pasekPozycjiW.Controls.Add(
      Ui.Przycisk("Usuń pozycję", (_, _) => UsunPozycje(), 100));
    pasekPozycjiW.Controls.Add(
      Ui.Przycisk("Zsumuj", (_, _) => Zsumuj(), 80));
    // Adds the climate-fee line computed from the room nights already on the document.
    pasekPozycjiW.Controls.Add(
      Ui.Przycisk("Opłata klimatyczna", (_, _) => OplataKlimatyczna(), 130));
    pasekPozycjiW.Controls.Add(
      new Label { Text = "Razem:", AutoSize = true, Font = Ui.CzcionkaPogrubiona, Margin = new Padding(30, 8, 6, 0) });
    _lblRazem.Margin = new Padding(0, 2, 0, 0);
    pasekPozycjiW.Controls.Add(_lblRazem);

    var instrukcjaPozycji = new Label
    {
      Dock = DockStyle.Top,
      Height = 26,
      Text = "  Pozycje rachunku – żółte pola (nazwa, ilość, cena, upust, VAT) można poprawić: "
        + "dwuklik, F2 lub pisanie;  Insert – dodaj usługę",
      Font = Ui.CzcionkaPogrubiona,
      TextAlign = ContentAlignment.MiddleLeft,
    };

    _split.Panel2.Controls.Add(_gPozycje);
    _split.Panel2.Controls.Add(instrukcjaPozycji);
    _split.Panel2.Controls.Add(pasekPozycjiW);

    // prawa kolumna: dokument i płatności
    var dokument = new FormularzPol(1);
    dokument.Panel.Dock = DockStyle.Fill;
    dokument.Naglowek("Dokument");
    dokument.Dodaj("Rodzaj:", _rodzaj);
    dokument.Dodaj("Numer:", _numer);
    dokument.Dodaj("", _numerNaStale);
    dokument.Dodaj("Data sprzedaży:", _dataSprzedazy);
    dokument.Dodaj("Korygowany nr:", _nrOrig);
    dokument.Dodaj("z dnia:", _dataOrig);
    // Grouped so RodzajZmieniony can enable or disable both at once.
    _korekta = [_nrOrig, _dataOrig];

    dokument.Naglowek("Płatność (do 4 form płatności)");
    dokument.Dodaj("Do zapłaty:", _lblDoZaplaty);
    dokument.Dodaj("Przedpłaty:", _lblPrzedplata);
    // One row per payment form, four in total. The first row has no "=" button, because PokazSumy
    // fills its amount automatically.
    for (var nr = 0; nr < _wplaty.Length; nr++)
    {
      var w = _wplaty[nr];
      var wiersz = new FlowLayoutPanel
      {
        AutoSize = false,
        Height = 28,
        WrapContents = false,
        Margin = Padding.Empty,
      };
      w.Kwota.Width = 95;
      w.Forma.Width = 140;
      w.Numer.Width = 95;
      foreach (var c in new Control[] { w.Kwota, w.Forma, w.Numer })
        c.Margin = new Padding(0, 0, 4, 0);
      wiersz.Controls.Add(w.Kwota);
      wiersz.Controls.Add(w.Forma);
      // Rows 2 to 4 get a button that fills in whatever is still unpaid.
      if (nr > 0)
      {
        var reszta = new Button { Text = "=", Width = 26, Height = 24, Margin = new Padding(0, 0, 4, 0) };
        _tip.SetToolTip(reszta, "Wpisz pozostałą do zapłaty kwotę");
        // Copy of the loop variable; a for-loop variable is shared by all iterations, so capturing
        // nr directly would give every button the final value.
        var nrWiersza = nr;
        reszta.Click += (_, _) => WpiszReszte(nrWiersza);
        wiersz.Controls.Add(reszta);
      }
      wiersz.Controls.Add(w.Numer);
      dokument.Dodaj(nr == 0 ? "Zapłacono:" : $"Zapłacono {nr + 1}:", wiersz);

      // Same per-iteration copy, for the payment-form handler.
      var index = nr;
      // A user change marks the row as manual, which stops PokazSumy from overwriting the first
      // row. UstawKwote sets _ladowanie, so its own writes are not counted as manual.
      w.Kwota.ValueChanged += (_, _) => { if (!_ladowanie) { w.Recznie = true; PokazPozostalo(); } };
      w.Forma.SelectedIndexChanged += (_, _) => FormaZmieniona(index);
    }
    dokument.Dodaj("Pozostaje:", _lblPozostalo);
    // Days and due date sit side by side and are kept in step by the two ValueChanged handlers
    // below.
    var terminPanel = new FlowLayoutPanel { AutoSize = false, Height = 28, WrapContents = false, Margin = Padding.Empty };
    _dniTerminu.Width = 60;
    _termin.Width = 120;
    terminPanel.Controls.Add(_dniTerminu);
    terminPanel.Controls.Add(new Label { Text = "dni, do dnia", AutoSize = true, Margin = new Padding(4, 6, 4, 0) });
    terminPanel.Controls.Add(_termin);
    dokument.Dodaj("Reszta w terminie:", terminPanel);

    dokument.Naglowek("Wydruk");
    dokument.Dodaj("Osoba odbierająca:", _odbierajacy);
    dokument.Dodaj("Dopisek 1:", _dopisy1);
    dokument.Dodaj("Dopisek 2:", _dopisy2);
    dokument.Zakoncz();

    // ISO date display for the sale date, due date and corrected-document date.
    foreach (var d in new[] { _dataSprzedazy, _termin, _dataOrig })
      d.CustomFormat = "yyyy-MM-dd";

    var prawa = new Panel { Dock = DockStyle.Right, Width = 480, BorderStyle = BorderStyle.None, AutoScroll = true };
    prawa.Controls.Add(dokument.Panel);

    // przyciski i skróty
    var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
    var wystaw = Ui.Przycisk("Wystaw", (_, _) => Wystaw(false), 100);
    var wystawDrukuj = Ui.PrzyciskGlowny("Wystaw i drukuj", (_, _) => Wystaw(true), 140);
    var dol = Ui.PasekPrzyciskow(anuluj, wystawDrukuj, wystaw);
    // Escape closes the window without issuing anything.
    CancelButton = anuluj;

    Controls.Add(_split);
    // Lets the user resize the document column against the lines area.
    Controls.Add(new Splitter { Dock = DockStyle.Right, Width = 5, BackColor = Ui.TloPaska });
    Controls.Add(prawa);
    Controls.Add(pasekPlatnika);
    Controls.Add(dol);

    _rodzaj.SelectedIndexChanged += (_, _) => RodzajZmieniony();
    // Shows "change numbering permanently" only when the typed number differs from the next one;
    // e.g. last issued 41, typed 50 (not 42) shows it.
    _numer.ValueChanged += (_, _) => _numerNaStale.Visible = _rodzaj.SelectedItem is RodzajDokumentu r && _numer.Value != r.Numer + 1;
    // Typing 14 days sets the due date to today + 14. _ladowanie keeps the two handlers from
    // triggering each other.
    _dniTerminu.ValueChanged += (_, _) =>
    {
      if (_ladowanie) return;
      _ladowanie = true;
      _termin.Value = DateTime.Today.AddDays((int)_dniTerminu.Value);
      _ladowanie = false;
    };
    _termin.ValueChanged += (_, _) =>
    {
      if (_ladowanie) return;
      _ladowanie = true;
      // A past date gives negative days, clamped to 0; 999 matches the maximum of the days field.
      _dniTerminu.Value = Math.Clamp((_termin.Value.Date - DateTime.Today).Days, 0, 999);
      _ladowanie = false;
    };
    KeyDown += (_, e) =>
    {
      // Ctrl+Enter computes lines only while the stays pane is visible, that is in room mode.
      if (e.KeyCode == Keys.Enter && e.Control && !_split.Panel1Collapsed) // Ctrl+Enter = nalicz
      {
        Nalicz();
        e.Handled = e.SuppressKeyPress = true;
      }
      else if (e.KeyCode == Keys.Insert && !_gPozycje.IsCurrentCellInEditMode)
      {
        DodajUsluge();
        e.Handled = true;
      }
    };
    // Start runs on Load, when the split container already has its docked height, which Start uses
    // for the splitter position.
    Load += (_, _) => Start(platnikId);
  }

  /// <summary>
  /// Gdy ustawione – okno wystawia korektę do istniejącego dokumentu:
  /// pozycje z ilością ujemną anulują oryginał, dodatnie
  /// są pozycjami po korekcie, a różnica – jej kwotą.
  /// </summary>
  public DaneKorekty? Korekta { get; init; }

  /// <summary>
  /// Identyfikator wystawionego dokumentu – po zamknięciu okna z wynikiem OK.
  /// </summary>
  public long IdDokumentu { get; private set; }

  /// <summary>
  /// Null until a payer is chosen; Nalicz and DodajUsluge do nothing, and Wystaw warns, while it is
  /// null.
  /// </summary>
  private Gosc? _platnik;
  /// <summary>
  /// Stays loaded for the payer; _tMeldunki mirrors them and rows are matched back by Id.
  /// </summary>
  private List<MeldunekDoRozliczenia> _meldunki = new();
  /// <summary>
  /// The document lines themselves. _tPozycje is rebuilt from this list in the same order, and the
  /// same list object is handed to Rachunek in Wystaw.
  /// </summary>
  private List<PozycjaRachunku> _pozycje = new();
  /// <summary>
  /// Set by Nalicz and by correction setup; Wystaw passes the prepayment and the settled stays only
  /// when it is true.
  /// </summary>
  private bool _naliczono;
  /// <summary>
  /// Guard flag set around programmatic changes to tables and controls so their change handlers do
  /// not react.
  /// </summary>
  private bool _ladowanie;
  /// <summary>
  /// Prepayments of the currently ticked stays, subtracted from the total in DoZaplatyTeraz.
  /// </summary>
  private decimal _przedplata;
  /// <summary>
  /// Snapshot taken in Nalicz, so ticking other stays afterwards does not change the prepayment
  /// that is issued.
  /// </summary>
  private decimal _przedplataNaliczona;
  /// <summary>
  /// The stays the current lines were computed from, sent with the document.
  /// </summary>
  private List<MeldunekDoRozliczenia> _meldunkiNaliczone = new();
  private readonly Label _lblPlatnik = new()
  {
    AutoSize = true,
    Font = Ui.CzcionkaNaglowka,
    Text = "— wybierz płatnika —",
  };
  private readonly Label _lblAdres = new()
  {
    AutoSize = true,
    ForeColor = Color.DimGray,
  };
  /// <summary>
  /// Upper panel holds the stays, lower panel the document lines.
  /// </summary>
  private readonly SplitContainer _split = new()
  {
    Dock = DockStyle.Fill,
    Orientation = Orientation.Horizontal,
    SplitterWidth = 6,
  };
  private readonly DataTable _tMeldunki = new(), _tPozycje = new();
  private readonly Label _lblRazem = new()
  {
    AutoSize = true,
    Font = new Font("Segoe UI Semibold", 13f),
    ForeColor = Ui.Akcent,
  };

  private readonly ComboBox _rodzaj = FormularzPol.Lista();
  /// <summary>
  /// Document number, set by RodzajZmieniony to the last number + 1.
  /// </summary>
  private readonly NumericUpDown _numer = FormularzPol.Liczba(1, 99999999, 0);
  private readonly CheckBox _numerNaStale = new()
  {
    Text = "zmień numerację na stałe",
    AutoSize = true,
    Visible = false,
  };
  private readonly DateTimePicker _dataSprzedazy = FormularzPol.Data();
  private readonly DateTimePicker _termin = FormularzPol.Data();
  private readonly NumericUpDown _dniTerminu = FormularzPol.Liczba(0, 999, 0);
  private readonly Label _lblDoZaplaty = new() { AutoSize = true, Font = Ui.CzcionkaPogrubiona };
  private readonly Label _lblPrzedplata = new() { AutoSize = true };
  private readonly Label _lblPozostalo = new() { AutoSize = true, Font = Ui.CzcionkaPogrubiona };
  private readonly TextBox _odbierajacy = FormularzPol.Tekst(60);
  private readonly ToolTip _tip = new();

  /// <summary>
  /// Four payment rows, matching the "up to 4 payment forms" heading.
  /// </summary>
  private readonly WierszPlatnosci[] _wplaty =
    [.. Enumerable.Range(0, 4).Select(_ => new WierszPlatnosci())];

  /// <summary>
  /// Maps a payment-form code to the label of its extra number field; a code present here makes
  /// that row's Numer box visible.
  /// </summary>
  private Dictionary<string, string> _pytania = new();
  private readonly TextBox _nrOrig = FormularzPol.Tekst(20);
  private readonly DateTimePicker _dataOrig = FormularzPol.Data();
  private readonly TextBox _dopisy1 = FormularzPol.Tekst(250), _dopisy2 = FormularzPol.Tekst(250);
  /// <summary>
  /// Maximum name length, from the length of the obroty.usluga column.
  /// </summary>
  private int _maxNazwa;

  private List<RodzajDokumentu> _rodzaje = new();
  /// <summary>
  /// Code to description. Each combo item is "kod - opis", and WierszPlatnosci.Kod reads back only
  /// its first character.
  /// </summary>
  private Dictionary<string, string> _formy = new();

  /// <summary>
  /// Order matters: dictionaries, then combo items, then document kind, then payer. Every early
  /// exit closes the window.
  /// </summary>
  private void Start(long platnikId)
  {
    // Stays get a third of the height, but never less than 120 px.
    _split.SplitterDistance = Math.Max(120, _split.Height / 3);
    if (!Ui.Bezpiecznie(this, () =>
    {
      _rodzaje = _k.Rachunki.Repo.RodzajeDokumentow();
      _formy = _k.Parametry.FormyPlatnosci();
      _pytania = _k.Parametry.PytaniaFormPlatnosci();
    }))
    { Close(); return; }
    _maxNazwa = Ui.Bezpiecznie(this, () => _k.Baza.DlugoscKolumny("obroty", "usluga"));
    // Without payment forms the combos would be empty, and setting SelectedIndex to 0 below would
    // throw.
    if (_formy.Count == 0)
    {
      Ui.Uwaga(this, "Brak zdefiniowanych form płatności – dodaj co najmniej jedną w konfiguracji programu.");
      Close();
      return;
    }

    _rodzaj.Items.AddRange([.. _rodzaje.Cast<object>()]);
    foreach (var w in _wplaty)
    {
      foreach (var (kod, opis) in _formy)
      {
        w.Forma.Items.Add($"{kod} - {opis}");
      }
      w.Forma.SelectedIndex = 0;
    }
    // Quick-receipt mode needs a document kind with symbol PA and closes without one.
    var paragon = _tryb == TrybRachunku.SzybkiParagon
      ? _rodzaje.FirstOrDefault(r => r.Symbol == "PA") : null;
    if (_tryb == TrybRachunku.SzybkiParagon && paragon is null)
    {
      Ui.Uwaga(this, "Nie można wystawić paragonu – w definicji dokumentów nie ma dokumentu o symbolu PA.");
      Close();
      return;
    }
    // Preference is PA in receipt mode, else FV, else the first kind. Setting SelectedItem fires
    // RodzajZmieniony, which reads the next number.
    _rodzaj.SelectedItem = paragon ?? _rodzaje.FirstOrDefault(r => r.Symbol == "FV") ?? _rodzaje.FirstOrDefault();
    _rodzaj.Enabled = _tryb != TrybRachunku.SzybkiParagon;
    if (Korekta is not null)
    {
      // A correction prefers a correcting kind whose symbol starts with FK, then any correcting
      // kind. The kind combo is re-enabled even in receipt mode.
      var korygujacy = _rodzaje.FirstOrDefault(r => r.Korekta && r.Symbol.StartsWith("FK", StringComparison.OrdinalIgnoreCase))
        ?? _rodzaje.FirstOrDefault(r => r.Korekta);
      if (korygujacy is null)
      {
        Ui.Uwaga(this, "W definicji dokumentów nie ma dokumentu korygującego (korekta = 1).");
        Close();
        return;
      }
      _rodzaj.Enabled = true;
      _rodzaj.SelectedItem = korygujacy;
      _nrOrig.Text = Korekta.NrOryginalu;
      _dataOrig.Value = Korekta.DataOryginalu;
    }

    // The stays pane exists only in ZaPokoj mode.
    _split.Panel1Collapsed = _tryb != TrybRachunku.ZaPokoj;
    // A quick receipt with no payer given falls back to guest id 1.
    if (platnikId == 0 && _tryb == TrybRachunku.SzybkiParagon)
      platnikId = 1;
    // If the given payer cannot be loaded, the picker opens, and the window closes when the user
    // picks nobody.
    if (platnikId > 0 && Ui.Bezpiecznie(this, () => _k.Goscie.Pobierz(platnikId)) is { } wybrany)
      UstawPlatnika(wybrany);
    else if (!WybierzPlatnika())
      Close();
  }

  /// <summary>
  /// Returns whether a payer is set after the call. A cancelled picker returns true only if a payer
  /// was already set, so Start closes only when there is none.
  /// </summary>
  private bool WybierzPlatnika()
  {
    if (_pozycje.Count > 0 &&
        !Ui.Pytanie(this, "Zmiana płatnika usunie przygotowane pozycje. Kontynuować?"))
      return false;
    if (FormGoscie.Wybierz(this, _k) is not { } gosc)
      return _platnik is not null;

    UstawPlatnika(gosc);
    return true;
  }

  /// <summary>
  /// Pokazuje dane wybranego płatnika i wczytuje jego pobyty albo usługi do rozliczenia.
  /// </summary>
  private void UstawPlatnika(Gosc g)
  {
    _platnik = g;
    _lblPlatnik.Text = $"{(g.JestFirma ? "Firma" : "Płatnik")} nr {g.Id}: {g.NazwaPelna}";
    // Joins only the non-empty parts with four spaces; a blank NIP or a zero discount adds
    // nothing.
    _lblAdres.Text = string.Join("    ", new[]
    {
      g.Adres, g.Nip.Trim().Length > 0 ? "NIP " + g.Nip.Trim() : "",
      g.Upust != 0 ? $"upust {g.Upust}%" : "",
    }.Where(s => s.Length > 0));
    // A new payer discards all prepared lines and stays.
    _pozycje = new();
    _naliczono = false;
    _meldunki = new();

    // Keeps the original lines and appends one reversed line for each. E.g. 3 nights at 200 gives
    // a +3 line to edit to the corrected values and a -3 line; the net of both is the correction
    // amount.
    if (Korekta is not null)
    {
      _pozycje = new List<PozycjaRachunku>(Korekta.PozycjeOryginalu);
      foreach (var p in Korekta.PozycjeOryginalu)
      {
        // Each original line is run through Rachunki.Zsumuj on its own, and the resulting line
        // gets the negated quantity and Korekta = 1.
        var odwrocona = Core.Logika.Rachunki.Zsumuj([p])[0];
        odwrocona.Ilosc = -p.Ilosc;
        odwrocona.Korekta = 1;
        _pozycje.Add(odwrocona);
      }
      // Counts as prepared lines, so Wystaw treats the document as computed.
      _naliczono = true;
      PokazMeldunki();
      PokazPozycje();
      Ui.Info(this, "Pozycje z ilością ujemną anulują dokument pierwotny. Popraw pozycje z ilością dodatnią na wartości po korekcie (różnica jest kwotą korekty).", "Faktura korygująca");
      return;
    }

    // ZaUslugi asks whether to include services from the payer's rooms; the other service modes
    // never do, and ZUslugPokoju restricts to _pokojId.
    Ui.Bezpiecznie(this, () =>
    {
      switch (_tryb)
      {
        case TrybRachunku.ZaPokoj:
          _meldunki = _k.Rachunki.Meldunki(g.Id);
          break;
        case TrybRachunku.ZaUslugi:
          var zPokoju = Ui.Pytanie(this, "Wyszukać usługi z pokoju gościa?", "Wystawianie rachunku");
          _pozycje = _k.Rachunki.PozycjeZaUslugi(g, zPokoiPlatnika: zPokoju);
          break;
        case TrybRachunku.ZUslugPokoju:
          _pozycje = _k.Rachunki.PozycjeZaUslugi(g, zPokoiPlatnika: false, pokojId: _pokojId);
          break;
        default:
          _pozycje = _k.Rachunki.PozycjeZaUslugi(g, zPokoiPlatnika: false);
          break;
      }
    });
    if (_tryb == TrybRachunku.ZaPokoj && _meldunki.Count == 0)
      Ui.Info(this, "Wybrany płatnik nie ma nieuregulowanych należności za pokoje.\nMożesz zmienić płatnika albo wystawić rachunek za dopisane usługi.");
    PokazMeldunki();
    PokazPozycje();
  }

  /// <summary>
  /// Rebuilds the stays table from _meldunki. _ladowanie avoids one recalculation per row, and the
  /// prepayment is calculated once at the end.
  /// </summary>
  private void PokazMeldunki()
  {
    _ladowanie = true;
    _tMeldunki.Rows.Clear();
    foreach (var m in _meldunki)
    {
      // Maps the stay kind code to a label; unknown codes are shown as they are.
      var rodzaj = m.Rodzaj switch
      {
        "Z" => "meldunek",
        "M" => "godzinowy",
        "R" => "rezerwacja",
        _ => m.Rodzaj,
      };
      // A negative Cena is a price-kind code: its magnitude is truncated, clamped to 1–4 and cast
      // to RodzajCeny. So -7 is treated as 4, and kinds other than the three named show "cena
      // pokoju".
      var cena = m.Cena >= 0 ? m.Cena.ToString("N2") : (RodzajCeny)Math.Clamp((int)(-m.Cena), 1, 4) switch
      {
        RodzajCeny.WgCennika => "wg cennika",
        RodzajCeny.Specjalna1 => "cena spec. 1",
        RodzajCeny.Specjalna2 => "cena spec. 2",
        _ => "cena pokoju",
      };
      // End date: for kind M it equals the start date, otherwise it is the start plus IloscDni
      // nights. Przedpłata shows "tak" when Rekasy is non-zero.
      _tMeldunki.Rows.Add(m.Zaznaczony ? 1 : 0, m.Id, m.Pokoj, rodzaj, m.Data, m.IloscDni,
        (m.Rodzaj == "M" ? m.Data : m.Data.AddDays(m.IloscDni)), m.Gosc, cena,
        m.Rekasy != 0 ? "tak" : "");
    }
    _gMeldunki.DataSource = _tMeldunki;
    _ladowanie = false;
    PrzeliczPrzedplate();
  }

  /// <summary>
  /// EndEdit first so a pending checkbox edit cannot overwrite the bulk value; rows are set under
  /// _ladowanie, then the prepayment is recalculated once.
  /// </summary>
  private void ZaznaczMeldunki(int v)
  {
    _gMeldunki.EndEdit();
    _ladowanie = true;
    foreach (DataRow r in _tMeldunki.Rows)
      r["zaznacz"] = v;
    _ladowanie = false;
    PrzeliczPrzedplate();
  }

  /// <summary>Pobyty zaznaczone w tabeli meldunków.</summary>
  private List<MeldunekDoRozliczenia> ZaznaczoneMeldunki()
  {
    // Commits any in-progress tick so it counts; the result keeps the order of _meldunki.
    _gMeldunki.EndEdit();
    var ids = _tMeldunki.Rows.Cast<DataRow>()
      .Where(r => r["zaznacz"] is true)
      .Select(r => (long)r["id"]).ToHashSet();
    return _meldunki.Where(m => ids.Contains(m.Id)).ToList();
  }

  /// <summary>
  /// Prepayments apply only in room mode; other modes zero them and only refresh the totals.
  /// </summary>
  private void PrzeliczPrzedplate()
  {
    if (_tryb != TrybRachunku.ZaPokoj)
    {
      _przedplata = 0;
      PokazSumy();
      return;
    }
    var zaznaczone = ZaznaczoneMeldunki();
    // Sums the prepayments attached to the Rekasy ids of the ticked stays.
    _przedplata = Ui.Bezpiecznie(this,
      () => _k.Rachunki.Repo.Przedplaty(zaznaczone.Select(m => m.Rekasy)));
    PokazSumy();
  }

  /// <summary>
  /// Replaces all lines with room lines for the ticked stays, after confirming that manual changes
  /// will be lost.
  /// </summary>
  private void Nalicz()
  {
    if (_platnik is null)
      return;
    var zaznaczone = ZaznaczoneMeldunki();
    if (zaznaczone.Count == 0)
    {
      Ui.Uwaga(this, "Zaznacz meldunki, za które ma być wystawiony rachunek.");
      return;
    }
    if (_pozycje.Count > 0 &&
        !Ui.Pytanie(this, "Pozycje zostaną naliczone od nowa (ręczne zmiany zostaną utracone). Kontynuować?"))
      return;
    var ostrz = new List<string>();
    // PozycjeZaPokoje adds warnings to ostrz; a null result (failed call) leaves the previous
    // lines untouched.
    var poz = Ui.Bezpiecznie(this, () => _k.Rachunki.PozycjeZaPokoje(zaznaczone, _platnik, ostrz), "Naliczanie pozycji rachunku");
    if (poz is null)
      return;
    _pozycje = poz;
    _naliczono = true;
    _meldunkiNaliczone = zaznaczone;
    // ColumnChanged liczy przedpłatę dopiero po BeginInvoke, więc tu od nowa dla naliczonych meldunków.
    PrzeliczPrzedplate();
    // Prepayment frozen for Wystaw together with _meldunkiNaliczone.
    _przedplataNaliczona = _przedplata;
    PokazPozycje();
    // Room lines priced at zero are listed first among the warnings, since the price can still be
    // typed into the grid.
    var cena0 = _pozycje.Where(p => p.ZaPokoj && p.Cena == 0)
      .Select(p => p.Nazwa).ToList();
    if (cena0.Count > 0)
      ostrz.Insert(0, "Cena 0,00 zł – sprawdź cenę w rezerwacji, cennik "
        + "(okres dla grupy pokoju) albo ceny pokoju w słowniku pokoi:\n"
        + "  " + string.Join("\n  ", cena0) + "\nCenę możesz też wpisać w tabeli pozycji.\n");
    if (ostrz.Count > 0)
      Ui.Uwaga(this, string.Join("\n", ostrz));
    _gPozycje.Focus();
  }

  /// <summary>
  /// Rebuilds the lines table from _pozycje with Lp. numbered from 1. When zaznacz is a valid
  /// index, that row becomes the current cell.
  /// </summary>
  private void PokazPozycje(int zaznacz = -1)
  {
    _ladowanie = true;
    _tPozycje.Rows.Clear();
    var lp = 1;
    foreach (var p in _pozycje)
    {
      // Source label priority: room, then advance payment (IdZaliczki), then pending room service,
      // else added by hand.
      var zrodlo = p.ZaPokoj ? "pokój"
        : p.IdZaliczki != 0 ? "zaliczka"
        : p.Oczekujace.Count > 0 ? "usługa oczekująca"
        : "dopisana";
      _tPozycje.Rows.Add(lp++, p.IndTyp, p.Nazwa,
        p.Ilosc, p.Jm, p.Cena, p.Upust, p.Wartosc, p.Vat, p.Pkwiu, zrodlo);
    }
    _gPozycje.DataSource = _tPozycje;
    _ladowanie = false;
    // The grid row is found through its bound DataRow rather than by position. The ilosc column is
    // focused when visible, otherwise the first visible column.
    if (zaznacz >= 0 && zaznacz < _tPozycje.Rows.Count)
    {
      var wiersz = _gPozycje.Rows.Cast<DataGridViewRow>()
        .FirstOrDefault(w => w.DataBoundItem is DataRowView v && v.Row == _tPozycje.Rows[zaznacz]);
      var kolumna = _gPozycje.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Name == "ilosc" && c.Visible)
        ?? _gPozycje.Columns.Cast<DataGridViewColumn>().First(c => c.Visible);
      if (wiersz is not null)
        _gPozycje.CurrentCell = wiersz.Cells[kolumna.Index];
    }
    PokazSumy();
  }

  /// <summary>
  /// Index of the current row in _tPozycje, which is also its index in _pozycje; -1 when no bound
  /// row is current.
  /// </summary>
  private int IndeksBiezacej()
  {
    if (_gPozycje.CurrentRow?.DataBoundItem is not DataRowView v)
      return -1;
    return _tPozycje.Rows.IndexOf(v.Row);
  }

  /// <summary>
  /// Copies the edited row into the line. An empty (non-decimal) cell becomes 0, the price is
  /// rounded to 2 places, and the discount is clamped to -999..100, so 120 becomes 100.
  /// </summary>
  private void PozycjaZmieniona(DataRow r)
  {
    var idx = _tPozycje.Rows.IndexOf(r);
    if (idx < 0 || idx >= _pozycje.Count)
      return;
    var p = _pozycje[idx];
    p.Nazwa = r["nazwa"]?.ToString() ?? "";
    p.Ilosc = r["ilosc"] is decimal ilosc ? ilosc : 0;
    p.Cena = r["cena"] is decimal cena ? Math.Round(cena, 2) : 0;
    p.Upust = r["upust"] is decimal upust ? Math.Clamp(upust, -999m, 100m) : 0;
    // VAT is trimmed and upper-cased, so " zw" becomes "ZW", and written back so the grid shows
    // the normalised form.
    p.Vat = (r["vat"]?.ToString() ?? "").Trim().ToUpperInvariant();
    // Writing vat and wartosc raises ColumnChanged again; _ladowanie stops that from re-entering
    // this method.
    _ladowanie = true;
    r["vat"] = p.Vat;
    r["wartosc"] = p.Wartosc;
    _ladowanie = false;
    PokazSumy();
  }

  private ContextMenuStrip MenuPozycji(HashSet<string> edytowalne) => new()
  {
    Items =
    {
      { "Zmień nazwę usługi", null, (_, _) => EdytujKomorke("nazwa") },
      { "Zmień ilość", null, (_, _) => EdytujKomorke("ilosc") },
      { "Zmień cenę", null, (_, _) => EdytujKomorke("cena") },
      { "Przywróć nazwę ze słownika usług", null, (_, _) => NazwaZeSlownika() },
      new ToolStripSeparator(),
      { "Dodaj usługę…  (Insert)", null, (_, _) => DodajUsluge() },
      { "Usuń pozycję  (Delete)", null, (_, _) => UsunPozycje() },
      { "Zsumuj jednakowe pozycje", null, (_, _) => Zsumuj() },
    },
  };

  /// <summary>
  /// Makes the column visible if needed, then opens its editor with the text selected.
  /// </summary>
  private void EdytujKomorke(string kolumna)
  {
    var wiersz = _gPozycje.CurrentRow;
    if (wiersz is null || !_gPozycje.Columns.Contains(kolumna))
      return;
    var col = _gPozycje.Columns[kolumna];
    if (!col.Visible)
      col.Visible = true;
    _gPozycje.CurrentCell = wiersz.Cells[col.Index];
    _gPozycje.Focus();
    _gPozycje.BeginEdit(selectAll: true);
  }

  /// <summary>
  /// Restores the dictionary name by symbol. Writing to the table triggers PozycjaZmieniona, which
  /// updates the line itself.
  /// </summary>
  private void NazwaZeSlownika()
  {
    var i = IndeksBiezacej();
    if (i < 0 || i >= _pozycje.Count)
      return;
    var p = _pozycje[i];
    var usluga = Ui.Bezpiecznie(this, () => _k.Rachunki.Repo.Usluga(p.IndTyp));
    if (usluga is null)
      Ui.Uwaga(this, "Nie ma usługi " + p.IndTyp + " w słowniku.");
    else
      _tPozycje.Rows[i]["nazwa"] = usluga["nazwa"]?.ToString()?.Trim() ?? p.Nazwa;
  }

  /// <summary>
  /// Opens the service dictionary in choose mode and appends the picked service as a new, selected
  /// line.
  /// </summary>
  private void DodajUsluge()
  {
    if (_platnik is null)
      return;
    using var okno = new FormUslugi(_k, true);
    if (okno.ShowDialog(this) != DialogResult.OK)
      return;
    var poz = Ui.Bezpiecznie(this, () => _k.Rachunki.Repo.PozycjaZeSlownika(okno.WybraneId));
    if (poz is null)
      return;
    // The payer's discount is applied to added services only when the UpustKontrahentaNaUslugi
    // setting is on.
    if (_k.Rachunki.UpustKontrahentaNaUslugi)
      poz.Upust = _platnik.Upust;
    _pozycje.Add(poz);
    PokazPozycje(_pozycje.Count - 1);
    _gPozycje.Focus();
  }

  /// <summary>
  /// Deletes the current line after confirmation. The note explains that a pending room service
  /// stays on the room's list.
  /// </summary>
  private void UsunPozycje()
  {
    var i = IndeksBiezacej();
    if (i < 0 || i >= _pozycje.Count)
      return;
    var p = _pozycje[i];
    var uwaga = p.Oczekujace.Count > 0
      ? "\n\nUsługa pozostanie na liście usług oczekujących pokoju." : "";
    if (!Ui.Pytanie(this, "Usunąć pozycję „" + p.Nazwa + "”?" + uwaga))
      return;
    _pozycje.RemoveAt(i);
    // Keeps the cursor at the same position, or on the new last row; with the list empty the index
    // is -1 and nothing is selected.
    PokazPozycje(Math.Min(i, _pozycje.Count - 1));
  }

  /// <summary>
  /// EndEdit first so a pending cell edit is included before lines are merged; an unchanged count
  /// means nothing was merged.
  /// </summary>
  private void Zsumuj()
  {
    _gPozycje.EndEdit();
    var przed = _pozycje.Count;
    _pozycje = Core.Logika.Rachunki.Zsumuj(_pozycje);
    PokazPozycje();
    if (przed == _pozycje.Count)
      Ui.Info(this, "Nie ma jednakowych pozycji do zsumowania.");
  }

  /// <summary>
  /// Adds a single OPLKLM line whose quantity is the total of the POKÓJ quantities (nights), or 1
  /// when there are none; e.g. lines of 3 and 2 nights give 5.
  /// </summary>
  private void OplataKlimatyczna()
  {
    var przed = _pozycje.Count;
    var poz = _pozycje;
    Ui.Bezpiecznie(this, () =>
    {
      if (poz.Any(p => p.IndTyp == "OPLKLM"))
      {
        Ui.Info(this, "Opłata klimatyczna jest już na rachunku.");
        return;
      }
      var ile = poz.Where(p => p.IndTyp == "POKÓJ").Sum(p => p.Ilosc); // doby
      var usluga = _k.Rachunki.Repo.Usluga("OPLKLM");
      if (usluga is null)
      {
        Ui.Uwaga(this, "W słowniku usług nie ma usługi o symbolu OPLKLM.");
        return;
      }
      poz.Add(RachunkiRepo.PozycjaZeSlownika(usluga, ile > 0 ? ile : 1));
    });
    // The grid is refreshed only when the line was actually added.
    if (_pozycje.Count != przed)
      PokazPozycje(_pozycje.Count - 1);
  }

  /// <summary>
  /// Document total: the sum of the line values.
  /// </summary>
  private decimal Kwota => _pozycje.Sum(p => p.Wartosc);

  /// <summary>
  /// Refreshes the labels. The first payment follows the amount due until the user edits it or puts
  /// amounts in other rows.
  /// </summary>
  private void PokazSumy()
  {
    _lblRazem.Text = Ui.Kwota(Kwota) + " zł";
    _lblDoZaplaty.Text = Ui.Kwota(Kwota) + " zł";
    _lblPrzedplata.Text = _przedplata != 0 ? Ui.Kwota(_przedplata) + " zł" : "—";
    if (!_wplaty[0].Recznie && _wplaty.Skip(1).All(w => w.Kwota.Value == 0))
      UstawPierwszaWplate();
    PokazPozostalo();
  }

  /// <summary>
  /// Ile jeszcze zostaje do zapłaty: całość minus przedpłata.
  /// </summary>
  private decimal DoZaplatyTeraz => Kwota - _przedplata;

  /// <summary>
  /// Payment codes P and H start at 0; any other code takes the amount due, e.g. total 500 and
  /// prepayment 100 give 400.
  /// </summary>
  private void UstawPierwszaWplate()
  {
    var w = _wplaty[0];
    var kwota = w.Kod is "P" or "H" ? 0 : DoZaplatyTeraz;
    UstawKwote(w, kwota);
  }

  /// <summary>
  /// Clamped to the control's range, because NumericUpDown throws on out-of-range values.
  /// </summary>
  private void UstawKwote(WierszPlatnosci w, decimal v)
  {
    _ladowanie = true; // ręczna zmiana to dopiero reakcja użytkownika
    w.Kwota.Value = Math.Clamp(v, w.Kwota.Minimum, w.Kwota.Maximum);
    _ladowanie = false;
  }

  /// <summary>
  /// Wpisuje w wiersz wpłaty kwotę, której brakuje do zapłaty po pozostałych wpłatach.
  /// </summary>
  /// <param name="nr">Numer wiersza wpłaty</param>
  private void WpiszReszte(int nr)
  {
    // Fills this row with what the other rows leave unpaid; e.g. due 400 and 250 in another row
    // give 150. It never goes below 0.
    var w = _wplaty[nr];
    var reszta = _wplaty.Where(x => x != w).Sum(x => x.Kwota.Value);
    UstawKwote(w, Math.Max(0, DoZaplatyTeraz - reszta));
    w.Recznie = true;
    PokazPozostalo();
    (w.Numer.Visible ? (Control)w.Numer : w.Kwota).Focus();
  }

  /// <summary>
  /// Three states: exactly paid (green), remainder on the due date (orange), overpaid (red).
  /// </summary>
  private void PokazPozostalo()
  {
    var pozostalo = DoZaplatyTeraz - _wplaty.Sum(w => w.Kwota.Value);
    _lblPozostalo.Text = pozostalo == 0 ? "0,00 zł – zapłacono całość"
      : pozostalo > 0 ? Ui.Kwota(pozostalo) + " zł – w terminie płatności"
      : "nadpłata " + Ui.Kwota(-pozostalo) + " zł";
    _lblPozostalo.ForeColor = pozostalo < 0 ? Color.Firebrick
      : pozostalo > 0 ? Color.DarkOrange : Color.ForestGreen;
  }

  /// <summary>
  /// Shows the extra number field for forms that have a question label. Only the first row also
  /// resets its amount and due term, and not while loading.
  /// </summary>
  private void FormaZmieniona(int nr)
  {
    var w = _wplaty[nr];
    var jestPytanie = _pytania.TryGetValue(w.Kod, out var etykieta);
    w.Numer.Visible = jestPytanie;
    w.Numer.PlaceholderText = etykieta ?? "";
    _tip.SetToolTip(w.Numer, etykieta ?? "");
    if (nr != 0 || _ladowanie)
      return;
    if (!w.Recznie)
      UstawPierwszaWplate(); // wpłata za rachunek włącza się sama i pokazuje resztę
    _ladowanie = true;
    // Codes P and H get a 7-day term, other forms pay today.
    _dniTerminu.Value = w.Kod is "P" or "H" ? 7 : 0;
    _termin.Value = DateTime.Today.AddDays((int)_dniTerminu.Value);
    _ladowanie = false;
    PokazPozostalo();
  }

  /// <summary>
  /// Reads the last number again from the database, falling back to the cached one, and proposes
  /// the next. Clears the "permanent numbering" choice.
  /// </summary>
  private void RodzajZmieniony()
  {
    if (_rodzaj.SelectedItem is not RodzajDokumentu rodzaj)
      return;
    var ostatni = Ui.Bezpiecznie(this, () =>
      _k.Rachunki.Repo.RodzajeDokumentow().FirstOrDefault(x => x.Id == rodzaj.Id)?.Numer
      ?? rodzaj.Numer);
    rodzaj.Numer = ostatni; // bieżący stan, gdyby ktoś wystawiał już z otwartego okna
    _numer.Value = Math.Clamp(ostatni + 1, _numer.Minimum, _numer.Maximum);
    _numerNaStale.Visible = false;
    _numerNaStale.Checked = false;
    foreach (var c in _korekta)
      c.Enabled = rodzaj.Korekta;
  }

  /// <summary>
  /// Checks payer and kind, builds the Rachunek, validates it, asks every confirmation, then saves,
  /// runs the fiscal step, prints or reports, and closes.
  /// </summary>
  private void Wystaw(bool drukuj)
  {
    if (_platnik is null)
    {
      Ui.Uwaga(this, "Wybierz płatnika.");
      return;
    }
    if (_rodzaj.SelectedItem is not RodzajDokumentu rodzaj)
    {
      Ui.Uwaga(this, "Wybierz rodzaj dokumentu.");
      return;
    }
    _gPozycje.EndEdit();
    // With stays ticked but no lines computed, answering yes computes them and returns, so the
    // user can review before issuing.
    if (_tryb == TrybRachunku.ZaPokoj && !_naliczono && ZaznaczoneMeldunki().Count > 0 &&
        Ui.Pytanie(this, "Nie naliczono pozycji za zaznaczone meldunki. Naliczyć teraz?", domyslnieNie: true))
    {
      Nalicz();
      return;
    }

    var rach = new Rachunek
    {
      PlatnikId = _platnik.Id,
      Rodzaj = rodzaj,
      Pozycje = _pozycje,
      DataSprzedazy = _dataSprzedazy.Value.Date,
      Termin = _termin.Value.Date,
      FormaPlatnosci = _wplaty[0].Kod,
      Platnosci = _wplaty.Where(w => w.Kwota.Value != 0)
        .Select(w => new Platnosc
        {
          Forma = w.Kod,
          Kwota = w.Kwota.Value,
          Numer = w.Numer.Visible ? w.Numer.Text.Trim() : "",
        }).ToList(),
      Przedplata = _naliczono ? _przedplataNaliczona : 0,
      NrOryginalu = rodzaj.Korekta ? _nrOrig.Text.Trim() : "",
      DataOryginalu = rodzaj.Korekta ? _dataOrig.Value.Date : null,
      Dopisy1 = _dopisy1.Text.Trim(),
      Dopisy2 = _dopisy2.Text.Trim(),
      NumerReczny = _numer.Value != rodzaj.Numer + 1 ? (long)_numer.Value : null,
      ZapamietajNumer = _numerNaStale.Visible && _numerNaStale.Checked,
      Meldunki = _naliczono ? _meldunkiNaliczone : [],
    };

    // Sprawdz reports a blocking message or warnings; a null result means the check itself failed.
    var wynik = Ui.Bezpiecznie(this, () => _k.Rachunki.Sprawdz(rach, _platnik));
    if (wynik is null) 
      return;
    if (!wynik.Ok)
    {
      Ui.Uwaga(this, wynik.Komunikat);
      return;
    }
    // Overpayment is questioned only for a positive total, so negative corrections skip it.
    if (rach.Zaplacono > rach.Kwota - rach.Przedplata && rach.Kwota > 0 &&
        !Ui.Pytanie(this, $"Wpłaty ({Ui.Kwota(rach.Zaplacono)} zł) są większe niż kwota do zapłaty ({Ui.Kwota(rach.Kwota - rach.Przedplata)} zł). Kontynuować?"))
      return;
    if (!Ui.PotwierdzOstrzezenia(this, wynik, "Czy mimo to kontynuować?"))
      return;
    if (rach.NumerReczny is not null && !rach.ZapamietajNumer &&
        !Ui.Pytanie(this, $"Numer {rach.NumerReczny} jest inny niż kolejny ({rodzaj.Numer + 1}). Wystawić z tym numerem bez zmiany numeracji?"))
      return;
    if (!Ui.Pytanie(this, $"Wystawić dokument {rodzaj.Symbol} na kwotę {Ui.Kwota(rach.Kwota)} zł dla {_platnik.NazwaPelna}?", "Wystawianie dokumentu", domyslnieNie: true))
      return;

    (long Id, string Numer) wystawiony = default;
    // A failed save leaves the window open with its data.
    if (!Ui.Bezpiecznie(this, () => { wystawiony = _k.Rachunki.Wystaw(rach); }, "Zapis dokumentu"))
      return;
    // The id and OK result are set right after saving, before the fiscal and print steps.
    IdDokumentu = wystawiony.Id;
    DialogResult = DialogResult.OK;
    // The payer's NIP is read now for the lambda passed to the fiscal step.
    var nipPlatnika = _platnik.Nip;
    // Whether a fiscal document is printed depends on the kind's Fiskal setting.
    DrukFiskalny.PoWystawieniu(this, _k, rodzaj.Fiskal, wystawiony.Numer, () => _k.Fiskalna.ZRachunku(rach, nipPlatnika));
    if (drukuj)
      Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokument(
        this, _k, wystawiony.Id, _formy, new() { ["$odbierajacy"] = _odbierajacy.Text.Trim() }), "Wydruk dokumentu");
    else
      Ui.Info(this, "Wystawiono dokument " + wystawiony.Numer + ".");
    Close();
  }

  /// <summary>Jeden wiersz wpłaty w panelu płatności.</summary>
  private sealed class WierszPlatnosci
  {
    /// <summary>
    /// True once the user sets this amount; PokazSumy then stops filling the first row.
    /// </summary>
    public bool Recznie { get; set; }
    /// <summary>
    /// First character of the selected "kod - opis" item, or "G" when nothing is selected.
    /// </summary>
    public string Kod => Forma.SelectedItem?.ToString() is { Length: > 0 } nazwa ? nazwa[..1] : "G";
    /// <summary>
    /// Negative amounts are allowed, as corrections can be negative.
    /// </summary>
    public NumericUpDown Kwota { get; } = FormularzPol.Liczba(-99999999, 99999999, 2);
    public ComboBox Forma { get; } = FormularzPol.Lista();
    /// <summary>
    /// Hidden until the selected payment form has a question label in _pytania.
    /// </summary>
    public TextBox Numer { get; } = new() { Visible = false };
  }

  /// <summary>
  /// Dokument korygowany: jego numer, data wystawienia i pozycje.
  /// </summary>
  public sealed record DaneKorekty(
    string NrOryginalu,
    DateTime DataOryginalu,
    List<PozycjaRachunku> PozycjeOryginalu);
}
