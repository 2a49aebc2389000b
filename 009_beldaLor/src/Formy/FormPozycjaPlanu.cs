/*
 * A modal dialog that adds a dish to a plan or edits an existing plan entry. Typing in the search
 * box restarts a 300 ms timer, and its tick reloads the dish grid through _k.Plan.Potrawy. Enter
 * or a double-click stores the current grid row in _s and fills the price and warehouse from that
 * row. When editing, the constructor prefills the fields from the entry; once the dialog is shown,
 * it searches by the entry's index and selects the row while keeping the stored price and
 * warehouse. Zatwierdz saves through ZapiszPozycje, or offers to delete the edited entry when the
 * quantity is zero.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;

namespace beldaLor.Formy
{
    /// <summary>Dopisywanie lub poprawa pozycji planu: wybór potrawy po nazwie albo indeksie.</summary>
    public sealed class FormPozycjaPlanu : System.Windows.Forms.Form
    {
        private readonly Kontekst _k;
        private readonly long _idPlanu;
        /// <summary>
        /// Null means a new entry is being added; otherwise this is the entry being edited, and its
        /// Id is reused on save.
        /// </summary>
        private readonly PozycjaPlanu? _p;
        private readonly TextBox _szukaj;
        private readonly CustomGrid.CustomDataGridView _pot;
        private readonly Label _wybrana;
        private readonly NumericUpDown _ilosc, _cena;
        private readonly ComboBox _magazyn;
        /// <summary>Opóźnienie szukania po wpisaniu tekstu.</summary>
        private readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 300 };
        /// <summary>
        /// The row chosen from the grid; it stays null until Wybierz finds a current row, and
        /// Zatwierdz refuses to save without it.
        /// </summary>
        private DataRow? _s;

        public FormPozycjaPlanu(Kontekst k, long idPlanu, PozycjaPlanu? p)
        {
            _k = k;
            _idPlanu = idPlanu;
            _p = p;
            Ui.UstawFormularz(this, p == null ? "Dopisywanie potrawy do planu" : "Poprawa pozycji planu", new Size(720, 520), true);

            _szukaj = new TextBox { Width = 260, PlaceholderText = "nazwa albo indeks potrawy" };
            _wybrana = new Label { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(0, 6, 0, 0) };
            _ilosc = new NumericUpDown { Maximum = 999999, DecimalPlaces = 0, Width = 100, TextAlign = HorizontalAlignment.Right };
            _cena = new NumericUpDown { Maximum = 9999999, DecimalPlaces = 2, Width = 110, TextAlign = HorizontalAlignment.Right, ThousandsSeparator = true };
            _magazyn = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };

            _pot = Gridy.Nowy("plan1_pot", "Potrawy",
                new Kol("ind_typ", "Indeks", 80),
                new Kol("nazw_mat", "Nazwa potrawy", 260),
                new Kol("jm", "J.m.", 50),
                new Kol("cena", "Cena det.", 90, "N2"),
                new Kol("vat", "Vat", 40),
                new Kol("id", "Id", 50, Widoczna: false));
            _pot.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { Wybierz(false); _ilosc.Focus(); } };
            _pot.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Wybierz(false); _ilosc.Focus(); e.Handled = true; } };

            // Each keystroke restarts the timer, so the search runs only after 300 ms without
            // typing.
            _szukaj.TextChanged += (_, _) => { _opoznienie.Stop(); _opoznienie.Start(); };
            // Stopping first makes the tick fire once per pause instead of repeating every 300 ms.
            _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); Szukaj(); };
            _szukaj.KeyDown += (_, e) =>
            {
                // Enter skips the delay: it searches at once and picks whatever row the grid then
                // reports as current.
                if (e.KeyCode == Keys.Enter)
                {
                    _opoznienie.Stop();
                    Szukaj();
                    Wybierz(false);
                    _ilosc.Focus();
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
                {
                    _pot.Focus();
                    e.Handled = true;
                }
            };

            var gora = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 8, 8, 0), BackColor = Ui.TloPaska };
            gora.Controls.Add(Ui.Etykieta("Potrawa:"));
            gora.Controls.Add(_szukaj);

            var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 6, Padding = new Padding(10, 6, 10, 6) };
            dol.Controls.Add(_wybrana);
            dol.SetColumnSpan(_wybrana, 6);
            dol.Controls.Add(Ui.Etykieta("Ilość:"));
            dol.Controls.Add(_ilosc);
            dol.Controls.Add(Ui.Etykieta("Cena:"));
            dol.Controls.Add(_cena);
            dol.Controls.Add(Ui.Etykieta("Magazyn:"));
            dol.Controls.Add(_magazyn);

            var ok = Ui.PrzyciskGlowny("Zatwierdź", (_, _) => Zatwierdz(), 110);
            var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);

            Controls.Add(_pot);
            Controls.Add(dol);
            Controls.Add(gora);
            Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
            CancelButton = anuluj;

            foreach (var m in k.Parametry.Magazyny()) _magazyn.Items.Add(m);
            if (p != null)
            {
                _szukaj.Text = p.Indeks;
                // Values are clamped to the range 0 to Maximum, because NumericUpDown rejects
                // values outside its range; for example, a stored quantity of -3 shows as 0.
                _ilosc.Value = Math.Min(_ilosc.Maximum, Math.Max(0, p.Ilosc));
                _cena.Value = Math.Min(_cena.Maximum, Math.Max(0, p.Cena));
                UstawMagazyn(p.Magazyn);
            }
            // The search waits until the dialog is shown. Setting _szukaj.Text above already
            // started the timer, so the timer is stopped to avoid a second search. With an entry,
            // Wybierz(true) keeps the prefilled price and warehouse.
            Shown += (_, _) =>
            {
                _opoznienie.Stop();
                Szukaj();
                if (p != null) { Wybierz(true); _ilosc.Focus(); }
                else _szukaj.Focus();
            };
        }

        private void UstawMagazyn(string m)
        {
            if (_magazyn.Items.Count == 0) return;
            // Compares only the first character of m with each warehouse Symbol; for example, "M2"
            // picks the warehouse whose Symbol is "M". An empty m matches nothing.
            var i = _magazyn.Items.Cast<Magazyn>().ToList().FindIndex(x => m.Length > 0 && x.Symbol == m[..1]);
            // Without a match, any existing selection is kept; with none, the first warehouse is
            // chosen.
            if (i >= 0) _magazyn.SelectedIndex = i;
            else if (_magazyn.SelectedIndex < 0) _magazyn.SelectedIndex = 0;
        }

        private void Szukaj()
        {
            // When the guarded call yields null, the grid keeps its previous rows.
            var t = Ui.Bezpiecznie(this, () => _k.Plan.Potrawy(_szukaj.Text));
            if (t != null) Gridy.Zasil(_pot, t);
        }

        private void Wybierz(bool zachowaj = false)
        {
            var s = Gridy.WierszBiezacy(_pot);
            if (s == null) return;
            _s = s;
            _wybrana.Text = $"{s.Str("ind_typ").Trim()}  {s.Str("nazw_mat").Trim()}   [{s.Str("jm").Trim()}, VAT {s.Str("vat").Trim()}]";
            if (!zachowaj)
            {
                _cena.Value = Math.Min(_cena.Maximum, Math.Max(0, s.Dec("cena")));
                UstawMagazyn(s.Str("magazyn").Trim());
            }
            // A zero quantity becomes 1 so a fresh pick is ready to save; a quantity already
            // entered is left as is.
            if (_ilosc.Value == 0) _ilosc.Value = 1;
        }

        private void Zatwierdz()
        {
            // With a zero quantity, an edited entry is deleted only if the question is confirmed,
            // and the dialog then closes with OK. Declining leaves the dialog open; when adding,
            // only a warning is shown.
            if (_ilosc.Value == 0)
            {
                if (_p != null && Ui.Pytanie(this, "Nie wpisano ilości, usunąć zapis?", "Dopisywanie potrawy do planu"))
                {
                    Ui.Bezpiecznie(this, () => _k.Plan.UsunPozycje(_p.Id));
                    DialogResult = DialogResult.OK;
                }
                else if (_p == null) Ui.Uwaga(this, "Nie wpisano ilości.");
                return;
            }
            if (_s == null) { Ui.Uwaga(this, "Wybierz potrawę z listy (Enter)."); return; }
            // An InvalidOperationException is shown as a warning and any other exception as an
            // error; in both cases the dialog stays open.
            try
            {
                // An Id of 0 marks a new entry, and an empty warehouse symbol is sent when nothing
                // is selected.
                _k.Plan.ZapiszPozycje(_idPlanu, new PozycjaPlanu
                {
                    Id = _p?.Id ?? 0,
                    IdPotrawy = _s.Long("id"),
                    Indeks = _s.Str("ind_typ").Trim(),
                    Nazwa = _s.Str("nazw_mat").Trim(),
                    Ilosc = _ilosc.Value,
                    Cena = _cena.Value,
                    Magazyn = (_magazyn.SelectedItem as Magazyn)?.Symbol ?? ""
                });
                DialogResult = DialogResult.OK;
            }
            catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message); }
            catch (Exception ex) { Ui.Blad(this, ex.Message); }
        }
    }
}
