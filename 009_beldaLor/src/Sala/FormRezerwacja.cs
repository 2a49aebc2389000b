/*
 * A dialog for creating, editing or only viewing a table reservation, working on the result of
 * r.Kopia() rather than on the passed object. The constructor loads the tables and, for an
 * existing reservation, its change log through k.Rezerwacje, then fills the fields. Zapisz copies
 * the fields back into that copy and hands it to RezerwacjeUi.Zapisz, closing with OK only on
 * success. Stan changes the state directly through k.Rezerwacje.ZmienStan after an optional
 * confirmation. The start and end pickers carry only a time of day; the date always comes from
 * _dzien.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Nowa / edycja rezerwacji stolika.</summary>
public sealed class FormRezerwacja : Form
{
    private readonly Kontekst _k;
    private readonly long _kto;
    /// <summary>
    /// Zapisz writes every edit into this copy, never into the reservation passed to the
    /// constructor.
    /// </summary>
    private readonly Rezerwacja _r;

    private readonly ComboBox _stolik = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly DateTimePicker _dzien = Ui.Data(120);
    /// <summary>
    /// Only TimeOfDay of these two pickers is used; Poczatek and Koniec join it with the date from
    /// _dzien.
    /// </summary>
    private readonly DateTimePicker _od = new() { Format = DateTimePickerFormat.Time, CustomFormat = "HH:mm", ShowUpDown = true, Width = 80 };
    private readonly DateTimePicker _do = new() { Format = DateTimePickerFormat.Time, CustomFormat = "HH:mm", ShowUpDown = true, Width = 80 };
    private readonly NumericUpDown _osob = FormularzPol.Liczba(1, 1000);
    private readonly TextBox _nazwisko = FormularzPol.Tekst(60);
    private readonly TextBox _telefon = FormularzPol.Tekst(30);
    private readonly TextBox _uwagi = FormularzPol.Wielowierszowy(54);

    public FormRezerwacja(Kontekst k, long kto, Rezerwacja r, bool tylkoPodglad = false)
    {
        _k = k;
        _kto = kto;
        _r = r.Kopia();
        // Id 0 marks a new reservation: no state bar, no history and a 380-pixel-high window
        // instead of 640.
        bool nowa = r.Id == 0;
        Ui.UstawFormularz(this, nowa ? "Nowa rezerwacja stolika" :
            $"Rezerwacja nr {r.Id} – stolik {r.Stolik}" + (tylkoPodglad ? "  (podgląd)" : ""), new Size(720, nowa ? 380 : 640), true);
        _telefon.Width = _nazwisko.Width = 300;
        _uwagi.Width = 520;
        _osob.Width = 70;
        _uwagi.MaxLength = 200;
        var stoliki = Ui.Bezpiecznie(this, () => k.Rezerwacje.Stoliki(), "Odczyt danych") ?? new List<StolikRezerwacji>();
        // Własny BindingContext: lista wypełnia się od razu (Mono dopiero przy tworzeniu uchwytu), więc
        // SelectedValue ustawiane niżej wybiera stolik rezerwacji.
        _stolik.BindingContext = new BindingContext();
        _stolik.DisplayMember = "Opis";
        // Label example: table "5" named "Okno" in hall "Sala A" gives "5 – Okno   (Sala A)"; the
        // name part is skipped when it is empty or equal to the index.
        _stolik.DataSource = stoliki.Select(s => new { s.Indeks, Opis = s.Indeks + (s.Nazwa.Length > 0 && s.Nazwa != s.Indeks ? " – " + s.Nazwa : "") + "   (" + s.NazwaSali + ")" }).ToList();
        // SelectedValue is therefore the table index string that Zapisz stores in _r.Stolik.
        _stolik.ValueMember = "Indeks";

        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Padding = new Padding(12, 10, 12, 4),
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Add(string e, Control c) { t.Controls.Add(Ui.Etykieta(e)); t.Controls.Add(c); }
        Add("Stolik", _stolik);
        var czas = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        czas.Controls.Add(_dzien);
        czas.Controls.Add(Ui.Etykieta("  od")); czas.Controls.Add(_od);
        czas.Controls.Add(Ui.Etykieta("do")); czas.Controls.Add(_do);
        // Each button sets the end to start plus its minutes, e.g. start 18:00 and "1,5 h" gives
        // 19:30; that change also updates the remembered duration through the _do handler.
        foreach (var (etykieta, min) in new (string, int)[] { ("1 h", 60), ("1,5 h", 90), ("2 h", 120), ("3 h", 180) })
            czas.Controls.Add(Ui.Przycisk(etykieta, (_, _) => _do.Value = _od.Value.AddMinutes(min), 50));
        Add("Termin", czas);
        Add("Osób", _osob);
        Add("Nazwisko", _nazwisko);
        Add("Telefon", _telefon);
        Add("Uwagi", _uwagi);
        Controls.Add(t);

        if (!nowa)
        {
            var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 4, 12, 4), WrapContents = true };
            pasek.Controls.Add(new Label { Text = "Stan: " + StanRezerwacji.Nazwa(r.Stan) + (r.IdZamowienia != 0 ? $" (zamówienie nr {r.IdZamowienia})" : ""),
                AutoSize = true, Padding = new Padding(0, 8, 10, 0), Font = Ui.CzcionkaPogrubiona, ForeColor = RezerwacjeUi.KolorStanu(r.Stan) });
            if (!tylkoPodglad)
            {
                // A reservation in state "R" offers arrived, no-show and cancel; any other state
                // offers only restoring it to "R".
                if (r.Stan == "R")
                {
                    pasek.Controls.Add(Ui.Przycisk("Goście przyszli", (_, _) => Stan("P", null), 120));
                    pasek.Controls.Add(Ui.Przycisk("Nie przyszli", (_, _) => Stan("N", "Oznaczyć, że goście nie przyszli?"), 110));
                    pasek.Controls.Add(Ui.Przycisk("Odwołaj", (_, _) => Stan("O", "Odwołać rezerwację?"), 90));
                }
                else pasek.Controls.Add(Ui.Przycisk("Przywróć rezerwację", (_, _) => Stan("R", "Przywrócić rezerwację (stan „zarezerwowana”)?"), 150));
            }
            pasek.Controls.Add(new Label { Text = $"przyjął: {r.KtoNazwa} {r.Utworzono:dd.MM.yyyy HH:mm}", AutoSize = true, Padding = new Padding(10, 8, 0, 0), ForeColor = Color.DimGray });
            Controls.Add(pasek);
            // BringToFront changes the z-order, which decides the stacking of docked controls.
            pasek.BringToFront();

            // Dziennik zmian: kto, skąd, co i kiedy.
            var hist = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            };
            hist.Columns.Add("data", "Kiedy"); hist.Columns.Add("kto", "Kto"); hist.Columns.Add("skad", "Skąd");
            hist.Columns.Add("akcja", "Co"); hist.Columns.Add("opis", "Opis");
            hist.Columns["data"].Width = 115; hist.Columns["kto"].Width = 120; hist.Columns["skad"].Width = 110; hist.Columns["akcja"].Width = 80;
            hist.Columns["opis"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            hist.Columns["opis"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // If the log read yields null, the grid simply stays empty.
            foreach (var w in Ui.Bezpiecznie(this, () => k.Rezerwacje.Historia(r.Id), "Odczyt danych") ?? new List<WpisRezerwacji>())
                hist.Rows.Add(w.Data.ToString("dd.MM.yyyy HH:mm"), w.Kto + " " + w.Pracownik, w.Skad, w.Akcja, w.Opis);
            var gb = new GroupBox { Text = "Historia zmian (dziennik)", Dock = DockStyle.Fill, Padding = new Padding(8) };
            gb.Controls.Add(hist);
            Controls.Add(gb);
            // The Fill-docked box is brought to the front so it takes the space left by the
            // Top-docked panels.
            gb.BringToFront();
        }

        var anuluj = Ui.Przycisk(tylkoPodglad ? "Zamknij" : "Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 100);
        CancelButton = anuluj;
        if (tylkoPodglad)
        {
            Controls.Add(Ui.PasekPrzyciskow(anuluj));
            // View-only mode disables the pickers and the combo and makes the text boxes
            // read-only.
            foreach (var c in new Control[] { _stolik, _dzien, _od, _do, _osob }) c.Enabled = false;
            foreach (var c in new TextBox[] { _nazwisko, _telefon, _uwagi }) c.ReadOnly = true;
            // This also disables the quick-duration buttons inside the time row.
            foreach (var p in t.Controls.OfType<FlowLayoutPanel>())
                foreach (var b in p.Controls.OfType<Button>()) b.Enabled = false;
        }
        else
        {
            var ok = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
            Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
            AcceptButton = ok;
        }

        // SelectedValue needs the data source already bound; with no table on the reservation the
        // index is cleared so no table is preselected.
        _stolik.SelectedValue = r.Stolik;
        if (r.Stolik.Length == 0) _stolik.SelectedIndex = -1;
        _dzien.Value = r.Od.Date;
        _od.Value = r.Od;
        _do.Value = r.Do;
        // Setting a NumericUpDown outside its 1–1000 range would throw, hence the clamp.
        _osob.Value = Math.Clamp(r.Osob, 1, 1000);
        _nazwisko.Text = r.Nazwisko;
        _telefon.Text = r.Telefon;
        _uwagi.Text = r.Uwagi;
        // The duration is shared by both handlers below; they are attached after the initial
        // values are set, so filling the fields does not trigger them. Example: 18:00–20:00, start
        // moved to 19:00 gives end 21:00.
        TimeSpan dlugosc = r.Do - r.Od;
        _od.ValueChanged += (_, _) => _do.Value = _od.Value + dlugosc;
        _do.ValueChanged += (_, _) => { var d = Koniec() - Poczatek(); if (d > TimeSpan.Zero) dlugosc = d; };
        // With a table already chosen the cursor goes straight to the name field.
        Shown += (_, _) => (_r.Stolik.Length != 0 ? (Control)_nazwisko : _stolik).Focus();
    }

    private DateTime Poczatek() => _dzien.Value.Date + _od.Value.TimeOfDay;
    /// <summary>
    /// An end not after the start rolls to the next day: 22:00 to 01:00 ends at 01:00 the next day,
    /// and equal times give 24 hours.
    /// </summary>
    private DateTime Koniec() { var d = _dzien.Value.Date + _do.Value.TimeOfDay; return d <= Poczatek() ? d.AddDays(1) : d; }

    private void Zapisz()
    {
        // With nothing selected SelectedValue is null and the table becomes an empty string.
        _r.Stolik = _stolik.SelectedValue as string ?? "";
        _r.Od = Poczatek();
        _r.Do = Koniec();
        _r.Osob = (int)_osob.Value;
        _r.Nazwisko = _nazwisko.Text;
        _r.Telefon = _telefon.Text;
        _r.Uwagi = _uwagi.Text;
        // The branch is filled from the station settings only when the reservation has none yet.
        if (_r.Filia.Length == 0) _r.Filia = _k.Ustawienia.FiliaStanowiska;
        // On failure the form stays open with the entered values.
        if (RezerwacjeUi.Zapisz(this, _k, _r, _kto)) { DialogResult = DialogResult.OK; Close(); }
    }

    private void Stan(string stan, string? pytanie)
    {
        // A null question means no confirmation, as for the arrival button.
        if (pytanie != null && !Ui.Pytanie(this, pytanie, "Rezerwacja stolika")) return;
        try
        {
            // Only the state is changed here, by reservation id; unsaved edits in the fields are
            // not written by this path.
            _k.Rezerwacje.ZmienStan(_r.Id, stan, _kto, RezerwacjeUi.Skad(_k));
        }
        catch (InvalidOperationException ex)
        {
            Ui.Uwaga(this, ex.Message, "Rezerwacja stolika");
            return;
        }
        catch (Exception ex)
        {
            Ui.Blad(this, "Zmiana stanu rezerwacji nie powiodła się:\n\n" + ex.Message, "beldaLor – błąd");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
