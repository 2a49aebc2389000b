/*
 * Manages event plans: the left grid lists plans, and selecting one loads its orderer, date,
 * description and items into the right side through PokazPlan. Every edit goes straight to _k.Plan
 * and then calls Plany(id), which reloads the list with the same plan selected and redraws its
 * details. The date and description handlers check the _ladowanie flag so that values written
 * during loading are not saved back. The items of the shown plan are kept in _pozycje, which item
 * editing, the total and document issuing all read. Printouts, raw-material consumption and
 * issuing a sales document from the whole plan act on the selected plan through the same
 * repository.
 */
#nullable enable
using System.Data;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Kontrakt;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Plany imprez: lista planów, pozycje planu, wydruki oraz wystawianie dokumentu sprzedaży
/// z całego planu.
/// </summary>
public sealed class FormPlan : Form
{
    /// <summary>
    /// Read from the plans grid on every access, never cached; code here treats a value of 0 or
    /// less as no plan selected.
    /// </summary>
    private long IdPlanu => _plany.IdBiezacego();
    private readonly Kontekst _k;
    private readonly CustomDataGridView _plany;
    private readonly CustomDataGridView _poz;
    private readonly Label _zamawiajacy = new()
    {
        AutoSize = true,
        Font = Ui.CzcionkaPogrubiona,
        Padding = new Padding(6, 7, 0, 0)
    };
    private readonly Label _kwota = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 12),
        Padding = new Padding(12, 4, 0, 0)
    };
    /// Termin imprezy.
    private readonly DateTimePicker _termin = Ui.DataGodzina(140);
    private readonly TextBox _opis = new() { Multiline = true, Height = 48, Dock = DockStyle.Bottom, MaxLength = 254, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Items of the displayed plan, replaced on each PokazPlan and empty when no plan is shown;
    /// Biezaca, Wystaw and the total label all read this list.
    /// </summary>
    private List<PozycjaPlanu> _pozycje = new();
    /// <summary>
    /// True only while PokazPlan fills the controls, so setting _termin.Value there does not
    /// trigger a save of the loaded value.
    /// </summary>
    private bool _ladowanie;

    public FormPlan(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Plany imprez", new Size(1150, 660));

        _plany = Gridy.Nowy("plan_plany", "Plany imprez",
            new Kol("id", "Nr planu", 60, "", true),
            new Kol("datai", "Termin", 85, "yyyy-MM-dd", true),
            new Kol("czasi", "Godz.", 50, "", true),
            new Kol("kontrahent", "Zamawiający", 160, "", true),
            new Kol("opis", "Opis", 160, "", true),
            new Kol("wartosc", "Wartość", 80, "N2", true),
            new Kol("data", "Założony", 85, "yyyy-MM-dd", true));
        _plany.SelectionChanged += (_, _) => PokazPlan();

    _poz = Gridy.Nowy("plan_poz", "Plan imprezy",
            new Kol("indeks", "Indeks", 70, "", true),
            new Kol("nazwa", "Potrawa", 230, "", true),
            new Kol("ilosc", "Ilość", 70, "0.###", true),
            new Kol("jm", "J.m.", 45, "", true),
            new Kol("cena", "Cena det.", 85, "N2", true),
            new Kol("magazyn", "Magazyn", 60, "", true),
            new Kol("wartosc", "Wartość", 90, "N2", true),
            new Kol("vat", "Vat", 40, "", true),
            new Kol("id", "Id", 50, "", false));
        // RowIndex is -1 for the column header, so double-clicking a header does not open an edit.
        _poz.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Popraw(); };
        _poz.KeyDown += (_, e) =>
        {
            // Marking the key handled keeps the grid from also running its own handling of the
            // key, such as moving to the next row on Enter.
            if (e.KeyCode == Keys.Insert) { Dopisz(); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { Popraw(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { UsunPozycje(); e.Handled = true; }
        };

        var lewa = new Panel { Dock = DockStyle.Fill };
        lewa.Controls.Add(_plany);
        lewa.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Usuń plan", (_, _) => UsunPlan(), 100),
            Ui.Przycisk("Nowy plan", (_, _) => NowyPlan(), 100)));

        var belka = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 96,
            ColumnCount = 4,
            Padding = new Padding(6, 4, 6, 0),
            BackColor = Ui.TloPaska
        };
        belka.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        belka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        belka.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        belka.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        belka.Controls.Add(Ui.Przycisk("Zamawiający…", (_, _) => WybierzZamawiajacego(), 110));
        belka.Controls.Add(_zamawiajacy);
        belka.Controls.Add(Ui.Etykieta("Termin imprezy"));
        belka.Controls.Add(_termin);
        belka.Controls.Add(Ui.Etykieta("Opis imprezy:"));
        belka.Controls.Add(_opis);
        // The description sits in row two after its label and spans the remaining three of the
        // four columns.
        belka.SetColumnSpan(_opis, 3);
        _termin.ValueChanged += (_, _) =>
        {
            // The date is saved on every change and immediately, unlike the description, and only
            // when a plan is selected.
            if (!_ladowanie && IdPlanu > 0) Ui.Bezpiecznie(this, () => _k.Plan.UstawTermin(IdPlanu, _termin.Value));
        };
        _opis.Leave += (_, _) =>
        {
            if (_ladowanie || IdPlanu <= 0) return;
            // The id is captured before the save so the reload selects the plan that was edited;
            // the trimmed text is saved, and the list is reloaded only if the save reported
            // success.
            long id = IdPlanu;
            if (Ui.Bezpiecznie(this, () => _k.Plan.UstawOpis(id, _opis.Text.Trim())))
                Plany(id);
        };

        var paskiPoz = Ui.PasekPrzyciskow(
            Ui.Przycisk("Zeruj", (_, _) => Zeruj(), 80),
            Ui.Przycisk("Usuń (Del)", (_, _) => UsunPozycje(), 90),
            Ui.Przycisk("Popraw (Enter)", (_, _) => Popraw(), 110),
            Ui.PrzyciskGlowny("Dopisz (Ins)", (_, _) => Dopisz(), 110));
        // The total label sits in the same bar after the item buttons and is updated by PokazPlan.
        paskiPoz.Controls.Add(_kwota);
        paskiPoz.Dock = DockStyle.Top;

        var prawa = new Panel { Dock = DockStyle.Fill };
        prawa.Controls.Add(_poz);
        prawa.Controls.Add(paskiPoz);
        // WinForms docks the control added last at the edge first, so the header bar goes on top,
        // the button bar below it, and the items grid fills what is left.
        prawa.Controls.Add(belka);

        var podzial = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 420,
            FixedPanel = FixedPanel.Panel1
        };
        podzial.Panel1.Controls.Add(lewa);
        podzial.Panel2.Controls.Add(prawa);
        Controls.Add(podzial);

        var wydruki = Ui.Przycisk("Wydruki ▾", null, 100);
        var mw = new ContextMenuStrip();
        mw.Items.Add("Plan imprezy dla klienta", null, (_, _) => Drukuj(1));
        mw.Items.Add("Faktura pro-forma", null, (_, _) => Drukuj(2));
        mw.Items.Add("Zapotrzebowanie na surowce", null, (_, _) => Drukuj(3));
        // Opens the print menu directly under the button.
        wydruki.Click += (_, _) => mw.Show(wydruki, new Point(0, wydruki.Height));

        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.PrzyciskGlowny("Wystaw dokument", (_, _) => Wystaw(), 140),
            Ui.Przycisk("Zużycie surowców", (_, _) => Zuzycie(), 130),
            wydruki));

        Load += (_, _) => Plany();
    }

    // -- plany --------------------------------------------------------------

    private void Plany(long zaznacz = 0)
    {
        // A null result means the read failed; the grids are then left unchanged.
        var dt = Ui.Bezpiecznie(this, () => _k.Plan.Plany(), "Odczyt danych");
        if (dt == null) return;
        // zaznacz is the plan id to reselect after reloading; the default of 0 asks for no
        // particular plan.
        Gridy.Zasil(_plany, dt, zaznacz);
        // Called directly so the details match the list even when the reload leaves the selection
        // where it was.
        PokazPlan();
    }

    private void PokazPlan()
    {
        // The flag is cleared in finally, so an exception during loading cannot leave the save
        // handlers disabled.
        _ladowanie = true;
        try
        {
            long id = IdPlanu;
            // An id of 0 skips the database read and shows the empty state.
            NaglowekPlanu? plan = id == 0 ? null
                : Ui.Bezpiecznie(this, () => _k.Plan.Plan(id), "Odczyt danych");
            if (plan == null)
            {
                _zamawiajacy.Text = "";
                _opis.Text = "";
                _pozycje = new();
                Text = "Plany imprez";
            }
            else
            {
                DataRow? kto = _k.Plan.Kontrahent(plan.IdKontrahenta);
                // The label shows "(nie wybrano)" when no orderer row is found. Otherwise it joins
                // the name, second name, city and street, and appends ", tel. " plus the phone
                // only if that column exists and is not blank.
                _zamawiajacy.Text = kto == null
                    ? "(nie wybrano)"
                    : $"{kto.Str("kto").Trim()} {kto.Str("kto1").Trim()}, {kto.Str("miasto").Trim()}, {kto.Str("ulica").Trim()}"
                      + (kto.Table.Columns.Contains("telefon") && kto.Str("telefon").Trim().Length > 0
                          ? ", tel. " + kto.Str("telefon").Trim() : "");
                // A missing date falls back to today. A parsable time such as "18:30" replaces the
                // time of day, so the picker shows 18:30 on the stored day; an unparsable time
                // keeps the stored value.
                DateTime termin = plan.Termin ?? DateTime.Today;
                if (TimeSpan.TryParse(plan.CzasTerminu, out TimeSpan cz))
                    termin = termin.Date + cz;
                // DateTimePicker throws when Value is below MinDate, so such dates are shown as
                // today.
                _termin.Value = termin < _termin.MinDate ? DateTime.Today : termin;
                _opis.Text = plan.Opis;
                _pozycje = Ui.Bezpiecznie(this, () => _k.Plan.Pozycje(id), "Odczyt danych")
                           ?? new List<PozycjaPlanu>();
                Text = $"Plan imprezy nr {id} na dzień {termin:yyyy-MM-dd HH:mm}, zamówionej dnia {plan.Data:yyyy-MM-dd} {plan.Czas}";
            }

            // Rows.Add fills by position, so the columns are created in the same order as the
            // arguments below: five text columns, then three amounts, then the id.
            var dt = new DataTable();
            foreach (string s in new[] { "indeks", "nazwa", "jm", "magazyn", "vat" })
                dt.Columns.Add(s, typeof(string));
            foreach (string s in new[] { "ilosc", "cena", "wartosc" })
                dt.Columns.Add(s, typeof(decimal));
            dt.Columns.Add("id", typeof(long));
            foreach (PozycjaPlanu p in _pozycje)
                dt.Rows.Add(p.Indeks, p.Nazwa, p.Jm, p.Magazyn, p.Vat, p.Ilosc, p.Cena, p.Wartosc, p.Id);
            // Passing the currently selected item id lets a reload of the same plan keep the
            // cursor on that item.
            Gridy.Zasil(_poz, dt, _poz.IdBiezacego());
            _kwota.Text = "Kwota: " + Ui.Kwota(PlanRepo.Kwota(_pozycje));
        }
        finally
        {
            _ladowanie = false;
        }
    }

    /// <summary>
    /// Guard for actions that need a plan: it warns the user and returns false when none is
    /// selected.
    /// </summary>
    private bool JestPlan()
    {
        if (IdPlanu > 0) return true;
        Ui.Uwaga(this, "Nie wybrano planu, wybierz najpierw plan.", "Planowanie produkcji");
        return false;
    }

    private void NowyPlan()
    {
        long id = 0;
        // id is set inside the delegate and used only when the call reports success, so the list
        // then reloads with the new plan selected.
        if (Ui.Bezpiecznie(this, () => { id = _k.Plan.NowyPlan(_k.IdPracownika); }))
            Plany(id);
    }

    private void UsunPlan()
    {
        if (!JestPlan() || !Ui.Pytanie(this, "Czy rzeczywiście chcesz usunąć plan?", "Usuwanie planu"))
            return;
        // The list is reloaded with no selection requested, whether or not the delete succeeded.
        Ui.Bezpiecznie(this, () => _k.Plan.UsunPlan(IdPlanu));
        Plany();
    }

    private void WybierzZamawiajacego()
    {
        if (!JestPlan()) return;
        using var f = FormSlownik.Goscie(_k, true);
        // A dialog closed without OK, or an id of 0, leaves the orderer unchanged.
        if (f.ShowDialog(this) != DialogResult.OK || f.WybraneId == 0) return;
        long id = IdPlanu;
        if (Ui.Bezpiecznie(this, () => _k.Plan.UstawKontrahenta(id, f.WybraneId)))
            Plany(id);
    }

    private PozycjaPlanu? Biezaca()
    {
        long id = _poz.IdBiezacego();
        // Matches the hidden "id" column of the selected row against the loaded items, and returns
        // null when no row is selected or no item matches.
        return _pozycje.FirstOrDefault(p => p.Id == id);
    }

    private void Dopisz()
    {
        if (!JestPlan()) return;
        // null opens the item dialog for a new item; Popraw passes the existing item instead.
        using var f = new FormPozycjaPlanu(_k, IdPlanu, null);
        if (f.ShowDialog(this) == DialogResult.OK) Plany(IdPlanu);
    }

    private void Popraw()
    {
        if (!JestPlan()) return;
        if (Biezaca() is not { } p) return;
        using var f = new FormPozycjaPlanu(_k, IdPlanu, p);
        if (f.ShowDialog(this) == DialogResult.OK) Plany(IdPlanu);
    }

    private void UsunPozycje()
    {
        // No JestPlan check is made here, since items exist only while a plan is displayed.
        if (Biezaca() is not { } p) return;
        if (!Ui.Pytanie(this, $"Usunąć pozycję {p.Indeks} {p.Nazwa}?")) return;
        Ui.Bezpiecznie(this, () => _k.Plan.UsunPozycje(p.Id));
        Plany(IdPlanu);
    }

    private void Zeruj()
    {
        if (!JestPlan()) return;
        if (!Ui.Pytanie(this, "Zerować plan (usunąć wszystkie pozycje)?", "Anulacja")) return;
        // Removes all items of the plan after the user confirms, and the reload then shows an
        // empty grid and a zero total.
        Ui.Bezpiecznie(this, () => _k.Plan.Zeruj(IdPlanu), "Odczyt danych");
        Plany(IdPlanu);
    }

    /// Wydruk planu dla klienta / faktury pro-forma / zapotrzebowania na surowce.
    private void Drukuj(int co)
    {
        if (!JestPlan()) return;
        long id = IdPlanu;
        // Modes 1 and 2 produce the same plan printout, with the final flag set for the pro-forma;
        // any other value produces the raw-material requirement. The title switch below follows
        // the same mapping.
        List<string>? r = Ui.Bezpiecznie(this, () => co switch
        {
            1 => _k.Plan.WydrukPlanu(id, _k.Ustawienia.Naglowek, false),
            2 => _k.Plan.WydrukPlanu(id, _k.Ustawienia.Naglowek, true),
            _ => _k.Plan.WydrukZapotrzebowania(id, _k.Ustawienia.Naglowek)
        }, "Wydruk planu");
        // A null result means the printout failed and no preview opens.
        if (r != null)
            FormPodgladBonu.PokazZDrukiem(this, co switch
            {
                1 => "Plan imprezy",
                2 => "Faktura pro-forma",
                _ => "Zapotrzebowanie na surowce"
            }, r);
    }

    /// Zużycie surowców z planu: ilości oraz wartości w cenach zakupu i gastronomicznych.
    private void Zuzycie()
    {
        if (!JestPlan()) return;
        long id = IdPlanu;
        // The consumption table is built per plan by the repository; the grid column keys below
        // must match its column names because the grid binds to the table directly.
        var dt = Ui.Bezpiecznie(this, () => _k.Plan.Zuzycie(id), "Odczyt danych");
        if (dt == null) return;
        using var f = new Form();
        Ui.UstawFormularz(f, $"Zużycie surowców – plan nr {id}", new Size(800, 500), false);
        var grid = Gridy.Nowy("plan_zuzycie", "Planowanie zużycia surowców",
            new Kol("ind_mat", "Indeks", 70, "", true),
            new Kol("nazwasur", "Surowiec", 240, "", true),
            new Kol("jm", "J.m.", 45, "", true),
            new Kol("rozch", "Ilość", 90, "N3", true),
            new Kol("cenazak", "Cena zak.", 80, "N2", true),
            new Kol("wartosc_zak", "Wart. zak.", 90, "N2", true),
            new Kol("cenagas", "Cena gastr.", 80, "N2", true),
            new Kol("wartosc_gas", "Wart. gastr.", 90, "N2", true));
        // The grid is bound directly to the returned table, with no copying into typed rows.
        grid.DataSource = dt;
        f.Controls.Add(grid);
        f.Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zakończ", (_, _) => f.Close(), 90),
            Ui.Przycisk("Excel", (_, _) => grid.SaveGridToExcel(true), 70),
            Ui.Przycisk("Drukuj", (_, _) => grid.Drukuj(false), 70)));
        f.ShowDialog(this);
    }

    /// Wystawia dokument sprzedaży z całego planu.
    private void Wystaw()
    {
        if (!JestPlan()) return;
        // A plan without items is refused before any dialog is shown.
        if (_pozycje.Count == 0)
        {
            Ui.Uwaga(this, "Plan nie ma pozycji.");
            return;
        }
        Pracownik? pr = _k.Pracownik;
        // Without a logged-in employee the method returns silently, because the document needs the
        // employee id.
        if (pr == null) return;
        var dok = _k.Rozliczenie.RodzajeDokumentow(_k.Ustawienia.FiliaStanowiska, _k.Ustawienia.BlokadaDokumentow);
        // If no document kinds are allowed for this branch and lock setting, a receipt is offered,
        // so the combo always has at least one entry and SelectedIndex = 0 is valid.
        if (dok.Count == 0)
            dok.Add(_k.Rozliczenie.Paragon());
        decimal kwota = PlanRepo.Kwota(_pozycje);

        using var f = new Form();
        Ui.UstawFormularz(f, $"Wystawienie dokumentu z planu nr {IdPlanu}", new Size(460, 220), dialog: true);
        var tabela = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        var rodzaj = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        foreach (RodzajSprzedazy r in dok)
            rodzaj.Items.Add(r);
        rodzaj.SelectedIndex = 0;
        ComboBox platn = WyborKontrahenta.FormyPlatnosci(_k);
        // The payment defaults to the plan total; NumericUpDown accepts a Value only within
        // Minimum and Maximum.
        var wplata = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 99999999,
            DecimalPlaces = 2,
            Width = 120,
            Value = kwota,
            ThousandsSeparator = true
        };
        tabela.Controls.Add(Ui.Etykieta("Rodzaj dokumentu"));
        tabela.Controls.Add(rodzaj);
        tabela.Controls.Add(Ui.Etykieta("Forma płatności"));
        tabela.Controls.Add(platn);
        tabela.Controls.Add(Ui.Etykieta("Wpłata (kwota " + Ui.Kwota(kwota) + ")"));
        tabela.Controls.Add(wplata);
        var ok = Ui.PrzyciskGlowny("Wystaw", (_, _) => f.DialogResult = DialogResult.OK, 110);
        f.Controls.Add(tabela);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), 100), ok));
        f.AcceptButton = ok;
        // Anuluj closes with Cancel, so only the Wystaw button continues to issuing.
        if (f.ShowDialog(this) != DialogResult.OK) return;

        // The combo is a drop-down list with index 0 preselected, so SelectedItem is not null
        // here.
        var rod = (RodzajSprzedazy)rodzaj.SelectedItem!;
        int stanowisko = _k.Ustawienia.Stanowisko;
        WynikRachunku? wyn = null;
        try
        {
            // DokumentKasowy is true unless station parameter 18 equals "1"; the sale date and due
            // date are both the current time.
            wyn = _k.Plan.Wystaw(IdPlanu, new DaneRachunku
            {
                Rodzaj = rod,
                FormaPlatnosci = ((FormaPlatnosci)platn.SelectedItem!).Symbol,
                DataSprzedazy = DateTime.Now,
                Termin = DateTime.Now,
                Zaplata = wplata.Value,
                Pracownik = pr.Id,
                Stanowisko = stanowisko,
                Filia = _k.Ustawienia.FiliaStanowiska,
                FiliaNumeru = _k.Ustawienia.Filia,
                Rola = "S",
                DokumentKasowy = _k.Parametry.ParStan(stanowisko, 18) != "1"
            });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException carries a message meant for the user and is shown as a
            // warning; any other exception is shown as an error, and neither is followed by
            // printing.
            Ui.Uwaga(this, ex.Message, "Wystawienie dokumentu");
            return;
        }
        catch (Exception ex)
        {
            Ui.Blad(this, "Wystawienie dokumentu nie powiodło się:\n\n" + ex.Message);
            return;
        }
        // Both catch blocks return, so wyn is set here. After the fiscal print come the
        // confirmation with number and gross total, the KSeF step for the document kind, and
        // finally a reload of the list.
        DrukFiskalny.Dokument(this, _k, pr, wyn.IdDokumentu, rod, false);
        Ui.Info(this, $"Wystawiono dokument {wyn.Numer} na kwotę {Ui.Kwota(wyn.Sumy.Brutto)}.");
        KsefUi.PoWystawieniu(this, _k, wyn.IdDokumentu, rod.Ksef);
        Plany();
    }
}
