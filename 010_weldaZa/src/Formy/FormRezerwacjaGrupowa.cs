/*
 * Windows Forms dialog that books several free rooms for one payer in a single operation. The
 * constructor lays out the payer, dates, counts, price and description fields above a room grid
 * and wires their events. "Pokaż wolne pokoje" asks the context for rooms free in the period,
 * keeps only those also in the caller's room list, and fills a DataTable that the grid binds to.
 * Checkbox changes recount seats against the requested total. Wykonaj packs the inputs into
 * ParametryRezerwacjiGrupowej and, after a confirmation, hands them to the reception logic. A null
 * _lista means the room list is stale, and _ladowanie mutes the event handlers while values are
 * changed by code.
 */
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace weldaZa.Formy
{
    /// <summary>
    /// Rezerwacja grupowa: jeden formularz, wykaz dostępnych pokoi
    /// i kilka rezerwacji z jednym płatnikiem.
    /// </summary>
    public sealed class FormRezerwacjaGrupowa : Form
    {
        /// <summary>
        /// Context used for guest selection, the free-room search and the final group booking.
        /// </summary>
        private readonly Kontekst _k;
        /// <summary>
        /// Candidate rooms supplied by the caller; search results are intersected with it, and room
        /// ids from the grid are resolved back to Pokoj objects through it.
        /// </summary>
        private readonly List<Pokoj> _dostepnePokoje;
        /// <summary>
        /// Stays unset until a guest is chosen or created; Wykonaj refuses to continue without it.
        /// </summary>
        private Gosc _platnik;
        /// <summary>
        /// Table behind the grid; null means the period changed or no search has run yet, and the
        /// handlers that depend on it do nothing then.
        /// </summary>
        private DataTable? _lista;
        /// <summary>
        /// Guard flag: while true, the departure and checkbox handlers and WygasListe skip their
        /// work, so values set by code do not trigger them.
        /// </summary>
        private bool _ladowanie;

        private readonly CustomGrid.CustomDataGridView _grid;
        private readonly Button _wykonaj;
        private readonly Label _platnikOpis = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "— nie wybrano —" };
        private readonly DateTimePicker _od = FormularzPol.Data();
        private readonly NumericUpDown _doby = FormularzPol.Liczba(1, 999);
        private readonly DateTimePicker _wyjazd = FormularzPol.Data();
        /// <summary>
        /// Created with an empty state: when unchecked, the booking gets no expiry date.
        /// </summary>
        private readonly DateTimePicker _waznaDo = FormularzPol.Data(zPustym: true);
        private readonly DateTimePicker _waznaGodz = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
        private readonly NumericUpDown _osob = FormularzPol.Liczba(1, 9999);
        private readonly NumericUpDown _osobWPokoju = FormularzPol.Liczba(0, 50);
        private readonly CheckBox _cenaPodana = new CheckBox { Text = "cena podana:", AutoSize = true };
        private readonly NumericUpDown _cena = FormularzPol.Liczba(0, 999999, 2);
        private readonly CheckBox _sniadanie = new CheckBox { Text = "ze śniadaniem", AutoSize = true };
        private readonly NumericUpDown _dolacz = FormularzPol.Liczba(0, 99999999);
        private readonly TextBox _opis = FormularzPol.Wielowierszowy(54);
        private readonly Label _komentarz = new Label { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(10, 8, 0, 0) };

        /// <summary>Liczba rezerwacji utworzonych w rezerwacji grupowej.</summary>
        public int UtworzonoRezerwacji { get; private set; }

        public FormRezerwacjaGrupowa(Kontekst k, List<Pokoj> pokoje, DateTime od, int doby)
        {
            _k = k;
            _dostepnePokoje = pokoje;
            Ui.UstawFormularz(this, "Rezerwacja grupowa", new Size(900, 700));
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(760, 600);

            var f = new FormularzPol(2);
            f.Panel.Dock = DockStyle.Top;
            f.Panel.AutoScroll = false;
            f.Panel.Height = 385;
            f.Naglowek("Płatnik (gość wszystkich rezerwacji)");
            f.Dodaj("Płatnik:", _platnikOpis);
            var przyciski = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            przyciski.Controls.Add(new Button { Text = "Wybierz…", Width = 80, Height = 26 });
            // A null result from the picker leaves the current payer unchanged.
            przyciski.Controls[0].Click += (_, _) => { var g = FormGoscie.Wybierz(this, _k); if (g != null) UstawPlatnika(g); };
            przyciski.Controls.Add(new Button { Text = "Nowy…", Width = 70, Height = 26 });
            przyciski.Controls[1].Click += (_, _) =>
            {
                // The new guest becomes the payer only if the guest dialog ends with OK.
                var nowy = new Gosc { Plec = "F" };
                using var okno = new FormGosc(_k, nowy);
                if (okno.ShowDialog(this) == DialogResult.OK) UstawPlatnika(nowy);
            };
            f.Dodaj("", przyciski);

            f.Naglowek("Termin i liczba osób");
            f.Dodaj("Od dnia:", _od);
            f.Dodaj("Liczba dób:", _doby);
            f.Dodaj("tj. do (wyjazd):", _wyjazd);
            f.Dodaj("Ilość osób razem:", _osob);
            var waznoscPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            _waznaDo.Width = 190; _waznaGodz.Width = 70;
            waznoscPanel.Controls.AddRange(new Control[] { _waznaDo, _waznaGodz });
            f.Dodaj("Rezerwacja ważna do:", waznoscPanel);
            f.Dodaj("Osób w pokoju:", _osobWPokoju);

            f.Naglowek("Cena i opis");
            var cenaPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            _cena.Width = 110;
            cenaPanel.Controls.AddRange(new Control[] { _cenaPodana, _cena });
            f.Dodaj("Cena za dobę:", cenaPanel);
            f.Dodaj("Śniadanie:", _sniadanie);
            f.Dodaj("Dołącz do grupy nr:", _dolacz);
            f.NowyWiersz();
            f.Dodaj("Informacje:", _opis, 2);

            var podpowiedzi = new ToolTip();
            podpowiedzi.SetToolTip(_osobWPokoju, "0 = tyle osób, ile miejsc ma pokój");
            podpowiedzi.SetToolTip(_dolacz, "0 = nowa rezerwacja grupowa");
            podpowiedzi.SetToolTip(_cenaPodana, "Bez zaznaczenia cena wg cennika");

            var belka = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 4, 10, 0),
                BackColor = Ui.TloPaska
            };
            belka.Controls.Add(Ui.PrzyciskGlowny("Pokaż wolne pokoje", (_, _) => PokazPokoje(), 150));
            belka.Controls.Add(_komentarz);

            _grid = Gridy.Nowy("grdRezerwacjaGrupowa", "Rezerwacja grupowa – pokoje",
                new Kol("zaznacz", "", 28, "", true), new Kol("pokoj", "Pokój", 70, "", true),
                new Kol("typpok", "Miejsc", 60, "", true), new Kol("osob", "Rezerwacji", 75, "", true), new Kol("grupap", "Grupa", 60, "", true),
                new Kol("pietro", "Piętro", 60, "", true), new Kol("cena", "Cena podst.", 90, "N2", true),
                new Kol("opis", "Opis",250,"", true), new Kol("id", "Id", 50, "", false));
            // The grid is editable, but after binding only the "zaznacz" column is writable.
            _grid.ReadOnly = false; // zaznaczanie checkboxów
            // Commits a checkbox edit at once, so CellValueChanged fires on the click itself
            // rather than when the cell is left.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (_, e) =>
            {
                // Skipped during bulk changes made by code, which call Przelicz once at the end
                // instead.
                if (!_ladowanie && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "zaznacz") Przelicz();
            };
            var mGrupowa = new ContextMenuStrip();
            mGrupowa.Items.Add("Zaznacz wszystkie", null, (_, _) => Zaznacz(1));
            mGrupowa.Items.Add("Odznacz wszystkie", null, (_, _) => Zaznacz(0));
            mGrupowa.Items.Add("Dobierz automatycznie", null, (_, _) => DobierzAutomatycznie());
            _grid.ContextMenuStrip = mGrupowa;

            var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
            _wykonaj = Ui.PrzyciskGlowny("Wykonaj rezerwację", (_, _) => Wykonaj(), 160);
            CancelButton = anuluj;
            var srodek = new Panel { Dock = DockStyle.Fill };
            srodek.Controls.Add(_grid);
            srodek.Controls.Add(belka);
            Controls.Add(srodek);
            Controls.Add(f.Panel);
            Controls.Add(Ui.PasekPrzyciskow(anuluj, _wykonaj));

            // Availability depends on the period, so a new start date or number of nights
            // recomputes the departure date and discards the loaded list.
            _od.ValueChanged += (_, _) => { Synchronizuj(); WygasListe(); };
            _doby.ValueChanged += (_, _) => { Synchronizuj(); WygasListe(); };
            // Derives nights from a directly edited departure date: 10th to 13th gives 3. Values
            // outside 1 to the maximum, or equal to the current value, are ignored. Setting _doby
            // runs its own handler, whose Synchronizuj change to _wyjazd is muted by the flag.
            _wyjazd.ValueChanged += (_, _) =>
            {
                if (_ladowanie) return;
                var doby = (_wyjazd.Value.Date - _od.Value.Date).Days;
                if (doby >= 1 && doby <= _doby.Maximum && doby != _doby.Value) _doby.Value = doby;
            };
            _osob.ValueChanged += (_, _) => { if (_lista != null) Przelicz(); };
            // Per-room seat counts are refreshed first, so that Przelicz sums the new values.
            _osobWPokoju.ValueChanged += (_, _) => { if (_lista != null) { PrzeliczOsobWPokojach(); Przelicz(); } };
            _cenaPodana.CheckedChanged += (_, _) => _cena.Enabled = _cenaPodana.Checked;

            // The initial values are set under the flag, so the field handlers do not run in full.
            // The explicit Synchronizuj and WygasListe calls afterwards set the departure date and
            // the initial disabled, "click to search" state.
            _ladowanie = true;
            _od.Value = od.Date;
            _doby.Value = Math.Clamp(doby, 1, 999);
            _waznaDo.Value = od.Date;
            _waznaDo.Checked = false;
            // The default expiry time is 18:00.
            _waznaGodz.Value = DateTime.Today.AddHours(18);
            _cena.Enabled = false;
            _ladowanie = false;
            Synchronizuj();
            WygasListe();
            Shown += (_, _) => _osob.Focus();
        }

        private void UstawPlatnika(Gosc g)
        {
            _platnik = g;
            _platnikOpis.Text = $"{g.NazwaPelna}  (nr {g.Id})  {g.Adres}";
            // A guest with Blokada set is shown in red; otherwise the label's default colour is
            // restored.
            if (g.Blokada) _platnikOpis.ForeColor = Color.Firebrick;
            else _platnikOpis.ResetForeColor();
        }
        private void Synchronizuj()
        {
            // The previous flag value is restored rather than cleared, so a call made during
            // loading does not end the loading state early.
            var bylo = _ladowanie;
            _ladowanie = true;
            _wyjazd.Value = _od.Value.Date.AddDays((int)_doby.Value);
            _ladowanie = bylo;
        }
        private void WygasListe()
        {
            // Does nothing while values are being set by code, so the initial setup and
            // Synchronizuj do not wipe the list.
            if (_ladowanie) return;
            _lista = null;
            _grid.DataSource = null;
            _grid.Enabled = false;
            _wykonaj.Enabled = false;
            _komentarz.Text = "Kliknij „Pokaż wolne pokoje”";
            _komentarz.ForeColor = Color.DimGray;
        }

        private void PokazPokoje()
        {
            // A null result ends the method and leaves the previous grid state in place.
            var wolne = Ui.Bezpiecznie(this, () => _k.Rezerwacje.PokojeWolneWOkresie(_od.Value, (int)_doby.Value),
                "Wyszukiwanie wolnych pokoi");
            if (wolne == null) return;
            var t = new DataTable();
            // A 0/1 integer is used as the selection marker; Przelicz, DobierzAutomatycznie and
            // Wykonaj all compare it with 1.
            t.Columns.Add("zaznacz", typeof(int)).DefaultValue = 0;
            t.Columns.Add("id", typeof(long));
            t.Columns.Add("pokoj");
            t.Columns.Add("typpok", typeof(int));
            t.Columns.Add("osob", typeof(int));
            t.Columns.Add("grupap");
            t.Columns.Add("pietro");
            t.Columns.Add("cena", typeof(decimal));
            t.Columns.Add("opis");
            // Rows follow the order of the caller's room list, and that order drives the automatic
            // selection.
            foreach (var p in _dostepnePokoje.Where(p => wolne.Contains(p.Id)))
                t.Rows.Add(0, p.Id, p.Numer, p.LiczbaMiejsc, Recepcja.OsobWPokoju(p, (int)_osobWPokoju.Value), p.Grupa, p.Pietro, p.Cena, p.Opis);
            // Binding runs under the flag, so checkbox events raised by setting DataSource do not
            // trigger recalculation.
            _ladowanie = true;
            _lista = t;
            _grid.DataSource = t;
            foreach (DataGridViewColumn c in _grid.Columns) c.ReadOnly = c.Name != "zaznacz";
            _grid.Enabled = true;
            _ladowanie = false;
            // With no free rooms the booking button stays disabled and a red message is shown.
            _wykonaj.Enabled = t.Rows.Count > 0;
            if (t.Rows.Count == 0)
            {
                _komentarz.Text = "Brak wolnych pokoi w tym terminie (przy bieżących filtrach grafiku).";
                _komentarz.ForeColor = Color.Firebrick;
            }
            else
            {
                // Preselects rooms, which also runs Przelicz and sets the button state.
                DobierzAutomatycznie();
            }
        }
        /// <summary>Zaznacza kolejne pokoje, aż zbierze się podana liczba osób.</summary>
        private void DobierzAutomatycznie()
        {
            if (_lista == null) return;
            _ladowanie = true;
            var zebrano = 0;
            foreach (DataRow r in _lista.Rows)
            {
                // Greedy choice: a room is taken while the total collected so far is below the
                // target, so the last room may overshoot. With a target of 5 and rooms of 2, 2 and
                // 3 seats, all three are taken (0<5, 2<5, 4<5), giving 7; later rows are
                // unchecked.
                var wybierz = zebrano < _osob.Value;
                r["zaznacz"] = wybierz ? 1 : 0;
                if (wybierz) zebrano += Convert.ToInt32(r["osob"]);
            }
            _ladowanie = false;
            Przelicz();
        }

        private void Zaznacz(int v)
        {
            if (_lista == null) return;
            _ladowanie = true;
            // v is 1 to check every row or 0 to clear them; recalculation runs once afterwards.
            foreach (DataRow r in _lista.Rows) r["zaznacz"] = v;
            _ladowanie = false;
            Przelicz();
        }
        private void PrzeliczOsobWPokojach()
        {
            if (_lista == null) return;
            foreach (DataRow r in _lista.Rows)
            {
                // Each row's id came from _dostepnePokoje in PokazPokoje, so the lookup finds its
                // room.
                var pokoj = _dostepnePokoje.First(x => x.Id == Convert.ToInt64(r["id"]));
                r["osob"] = Recepcja.OsobWPokoju(pokoj, (int)_osobWPokoju.Value);
            }
        }

        /// <summary>Liczy liczbę pokoi i przydzielonych im rezerwacji.</summary>
        private void Przelicz()
        {
            if (_lista == null) return;
            // Compares the selected seat sum with the requested total. A target of 6 with rooms of
            // 4 and 3 seats reports 1 seat too many, in orange.
            var zaznaczone = _lista.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["zaznacz"]) == 1).ToList();
            var osob = zaznaczone.Sum(r => Convert.ToInt32(r["osob"]));
            var osobRazem = (int)_osob.Value;
            var opis = $"pokoi: {zaznaczone.Count}, miejsc: {osob}";
            if (osob == osobRazem)
            {
                _komentarz.Text = $"OK – pokoje przydzielono prawidłowo ({opis})";
                _komentarz.ForeColor = Color.DarkGreen;
            }
            else if (osob > osobRazem)
            {
                _komentarz.Text = $"ŹLE – wybrano o {osob - osobRazem} miejsc za dużo ({opis})";
                _komentarz.ForeColor = Color.DarkOrange;
            }
            else
            {
                _komentarz.Text = $"ŹLE – wybrano o {osobRazem - osob} miejsc za mało ({opis})";
                _komentarz.ForeColor = Color.Firebrick;
            }
            // Booking stays allowed whenever at least one room is checked, even if the seat total
            // does not match.
            _wykonaj.Enabled = zaznaczone.Count > 0;
        }

        private void Wykonaj()
        {
            // Flushes any pending checkbox edit into the table before the selection is read.
            _grid.EndEdit();
            if (_platnik == null) { Ui.Uwaga(this, "Nie wybrano płatnika dla rezerwowanych pokoi.", "weldaZa"); return; }
            if (_lista == null) return;
            var ids = _lista.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["zaznacz"]) == 1)
                .Select(r => Convert.ToInt64(r["id"])).ToHashSet();
            if (ids.Count == 0) { Ui.Uwaga(this, "Nie wybrano żadnych pokoi do zarezerwowania.", "weldaZa"); return; }
            var p = new ParametryRezerwacjiGrupowej
            {
                PlatnikId = _platnik.Id,
                Od = _od.Value.Date,
                Doby = (int)_doby.Value,
                WaznaDoDnia = _waznaDo.Checked ? _waznaDo.Value.Date : null,
                WaznaDoGodz = _waznaGodz.Value.ToString("HHmm"),
                Cena = _cenaPodana.Checked ? _cena.Value : null,
                Sniadanie = _sniadanie.Checked,
                Opis = _opis.Text,
                DolaczDoGrupy = (long)_dolacz.Value,
                OsobWPokoju = (int)_osobWPokoju.Value,
                Pokoje = _dostepnePokoje.Where(x => ids.Contains(x.Id)).ToList()
            };
            // The reservation count for the confirmation is computed with the same per-room rule
            // and setting used for the grid's "osob" column.
            var razem = p.Pokoje.Sum(x => Recepcja.OsobWPokoju(x, p.OsobWPokoju));
            if (!Ui.Pytanie(this, $"Zarezerwować {p.Pokoje.Count} pokoi ({razem} rezerwacji) od {p.Od:yyyy-MM-dd} na {p.Doby} d. dla {_platnik.NazwaPelna}?",
                    "Rezerwacja grupowa")) return;
            (long idGrupy, int liczba) = (0, 0);
            // If the booking fails, the free-room list is reloaded, so the grid shows availability
            // as it is after the attempt.
            if (!Ui.Bezpiecznie(this, () => { (idGrupy, liczba) = _k.Recepcja.RezerwacjaGrupowa(p); }, "Rezerwacja grupowa"))
            {
                PokazPokoje();
                return;
            }
            // Exposed so the caller can read the number of created reservations after the dialog
            // returns OK.
            UtworzonoRezerwacji = liczba;
            // The group number is mentioned only when the returned id is positive.
            Ui.Info(this, $"Utworzono {liczba} rezerwacji" + (idGrupy > 0 ? $" w rezerwacji grupowej nr {idGrupy}." : "."), "weldaZa");
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
