/*
 * A WinForms window that lists the entries of one dictionary table described by a
 * DefinicjaSlownika and lets the user filter, add, edit or preview, delete, export and print them,
 * or pick one entry and return its id. Every reload goes through Odswiez, which asks
 * _k.Slowniki.Lista for rows matching the search text and feeds them to the grid, optionally
 * reselecting an id. Typing in the search box restarts a short timer whose tick triggers that
 * reload, while Enter reloads at once. The add, edit and delete actions open FormEdycjaSlownika or
 * call the repository, then reload. Static factories at the end build ready windows for three
 * dictionaries, each with its own columns and with edit rights taken from the current worker.
 */
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;
using System.Data;

namespace beldaLor.Formy
{
    /// <summary>
    /// Okno listy słownika.
    /// Tryb wyboru – dwuklik/Enter = Wybierz.
    /// </summary>
    public sealed class FormSlownik : Form
    {
        private readonly Kontekst _k;
        private readonly DefinicjaSlownika _d;
        private readonly CustomDataGridView _grid;
        /// <summary>
        /// Blocks Dodaj and Usun when false and is passed on to the edit window, so Popraw still
        /// opens the entry but with this flag.
        /// </summary>
        private readonly bool _edycja;
        private readonly TextBox _szukaj = new() { PlaceholderText = "Szukaj… (Enter)", Width = 280 };
        private readonly Label _licznik = new() { AutoSize = true, Padding = new Padding(8, 8, 0, 0), ForeColor = Color.DimGray };
        /// <summary>
        /// Debounce timer: it stops itself on Tick, so each pause in typing causes exactly one
        /// reload.
        /// </summary>
        private readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 350 };

        public bool TrybWyboru { get; }
        /// <summary>
        /// Stays 0 unless Wybierz succeeds; the caller should read it only after the dialog returns
        /// OK.
        /// </summary>
        public long WybraneId { get; private set; }

        public FormSlownik(Kontekst k, DefinicjaSlownika d, Kol[] kolumny, bool edycja, bool trybWyboru = false)
        {
            _k = k; _d = d; _edycja = edycja; TrybWyboru = trybWyboru;
            Ui.UstawFormularz(this, trybWyboru ? "Wybierz – " + d.Tytul.ToLowerInvariant() : d.Tytul, new Size(1050, 620), false);
            _grid = Gridy.Nowy("grd_" + d.Tabela, d.Tytul, kolumny);
            // RowIndex is -1 for the header row, so double-clicking a column header does nothing.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Domyslna(); };
            _grid.KeyDown += Grid_KeyDown;

            // Nieaktywne/zablokowane pozycje czerwone
            _grid.CellFormatting += (_, e) =>
            {
                // A row is red when either column exists in the table and holds "T" after trimming
                // and upper-casing, so " t" also counts; rows not bound to a DataRowView are left
                // alone.
                if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not DataRowView drv) return;
                foreach (var kol in new[] { "nieakt", "blokada" })
                    if (drv.Row.Table.Columns.Contains(kol) &&
                        drv[kol]?.ToString()?.Trim().ToUpperInvariant() == "T")
                        e.CellStyle!.ForeColor = Color.Firebrick;
            };

            var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 8, 8, 4), BackColor = Ui.TloPaska };
            pasek.Controls.Add(Ui.Etykieta("Szukaj:"));
            pasek.Controls.Add(_szukaj);
            pasek.Controls.Add(Ui.Przycisk("Odśwież", (_, _) => Odswiez(), 90));   // odświeżanie danych – operacja użytkownika
            pasek.Controls.Add(_licznik);

            _szukaj.KeyDown += (_, e) =>
            {
                // Stopping the timer prevents a second, delayed reload; SuppressKeyPress keeps the
                // Enter from reaching the text box, and Down moves the user into the grid.
                if (e.KeyCode == Keys.Enter) { _opoznienie.Stop(); Odswiez(); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Down) { _grid.Focus(); e.Handled = true; }
            };
            // Each keystroke restarts the countdown, so typing "abc" quickly gives a single reload
            // 350 ms after the last key.
            _szukaj.TextChanged += (_, _) => { _opoznienie.Stop(); _opoznienie.Start(); };
            _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); Odswiez(); };

            var btnDodaj = Ui.Przycisk("Dodaj (Ins)", (_, _) => Dodaj(), 100);
            var btnPopraw = Ui.Przycisk(edycja ? "Popraw (F2)" : "Podgląd (F2)", (_, _) => Popraw(), 100);
            var btnUsun = Ui.Przycisk("Usuń (Del)", (_, _) => Usun(), 100);
            // Popraw stays enabled without edit rights because it then acts as a preview.
            btnDodaj.Enabled = btnUsun.Enabled = edycja;

            var dol = Ui.PasekPrzyciskow(
                Ui.Przycisk("Zamknij", (_, _) => Close(), 100), btnUsun, btnPopraw, btnDodaj,
                Ui.Przycisk("Excel", (_, _) => _grid.SaveGridToExcel(true), 70),
                Ui.Przycisk("Drukuj", (_, _) => _grid.Drukuj(false), 70));
            if (trybWyboru)
                dol.Controls.Add(Ui.PrzyciskGlowny("Wybierz", (_, _) => Wybierz(), 110));

            Controls.Add(_grid);
            Controls.Add(pasek);
            Controls.Add(dol);

            // Data is first loaded only when the window appears, then focus goes to the search box
            // so the user can type immediately.
            Shown += (_, _) => { Odswiez(); _szukaj.Focus(); };
        }

        /// <summary>
        /// zaznaczId is the id to reselect after loading; 0 selects nothing in particular.
        /// </summary>
        private void Odswiez(long zaznaczId = 0)
        {
            var dt = Ui.Bezpiecznie(this, () => _k.Slowniki.Lista(_d, _szukaj.Text), "Odczyt danych");
            // A null result means the read failed, and the grid and counter keep their previous
            // content.
            if (dt is null) return;
            Gridy.Zasil(_grid, dt, zaznaczId);
            // Once the row count reaches SlownikiRepo.LimitListy, the counter adds a hint to
            // narrow the search.
            _licznik.Text = dt.Rows.Count >= SlownikiRepo.LimitListy ? $"Pozycji: {dt.Rows.Count} (zawęź wyszukiwanie)" : $"Pozycji: {dt.Rows.Count}";
        }

        /// <summary>
        /// Shared by double-click and Enter: choose in selection mode, otherwise edit or preview.
        /// </summary>
        private void Domyslna() { if (TrybWyboru) Wybierz(); else Popraw(); }

        private void Wybierz()
        {
            var id = Gridy.IdBiezacego(_grid);
            // An id of 0 means there is no current row, so nothing happens.
            if (id == 0) return;
            WybraneId = id;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Dodaj()
        {
            if (!_edycja) return;
            // A null row with true opens the editor for a new entry.
            using var f = new FormEdycjaSlownika(_k, _d, null, true);
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                // Clearing the text fires TextChanged and starts the timer; without Stop, its
                // later reload would call Odswiez with no id and lose the selection of the new
                // entry.
                _szukaj.Text = ""; _opoznienie.Stop();     // od razu widać nową pozycję
                Odswiez(f.Id);
            }
        }

        private void Popraw()
        {
            var id = Gridy.IdBiezacego(_grid);
            if (id == 0) return;
            // The row is read fresh from the repository rather than from the grid, so the editor
            // gets current data.
            var wiersz = Ui.Bezpiecznie(this, () => _k.Slowniki.Pobierz(_d, id), "Odczyt danych");
            if (wiersz is null) return;
            using var f = new FormEdycjaSlownika(_k, _d, wiersz, _edycja);
            if (f.ShowDialog(this) == DialogResult.OK) Odswiez(id);
        }

        private void Usun()
        {
            if (!_edycja) return;
            var id = Gridy.IdBiezacego(_grid);
            if (id == 0) return;
            var wiersz = Ui.Bezpiecznie(this, () => _k.Slowniki.Pobierz(_d, id), "Odczyt danych");
            if (wiersz is null) return;
            // Null means the check itself failed; a null reason from the repository becomes "",
            // meaning deletion is allowed, while any text blocks it and is shown to the user.
            var powod = Ui.Bezpiecznie(this, () => _k.Slowniki.DlaczegoNieMoznaUsunac(_d, wiersz) ?? "", "Odczyt danych");
            if (powod is null) return;
            if (powod.Length > 0) { Ui.Uwaga(this, "Usunięcie niemożliwe.\n" + powod, "beldaLor"); return; }
            // Only for the slpotraw table: a dish found on the sales screens by its ind_typ needs
            // an extra confirmation before the general one.
            if (_d.Tabela == "slpotraw" && _k.Slowniki.PotrawaNaEkranach(wiersz.Str("ind_typ")) &&
                !Ui.Pytanie(this, "Potrawa znajduje się na ekranach sprzedaży (klawisze). Mimo to usunąć?", "beldaLor", domyslnieNie: false))
                return;
            if (!Ui.Pytanie(this, "Czy na pewno usunąć wybraną pozycję?", "beldaLor", domyslnieNie: false)) return;
            // Reloads without reselecting, since the deleted row no longer exists.
            if (Ui.Bezpiecznie(this, () => _k.Slowniki.Usun(_d, wiersz), "Usuwanie")) Odswiez();
        }

        private void Grid_KeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter: Domyslna(); e.Handled = true; break;
                case Keys.F2: Popraw(); e.Handled = true; break;
                case Keys.Insert: Dodaj(); e.Handled = true; break;
                case Keys.Delete: Usun(); e.Handled = true; break;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at form level so Insert also works while the search box has focus.
            if (keyData == Keys.Insert) { Dodaj(); return true; }
            // SelectAll lets the next keystroke replace the previous search text.
            if (keyData == (Keys.Control | Keys.F)) { _szukaj.Focus(); _szukaj.SelectAll(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is created by the form itself, so it is disposed together with it.
            if (disposing) _opoznienie.Dispose();
            base.Dispose(disposing);
        }

        // --- Gotowe okna słowników ---
        public static FormSlownik Potrawy(Kontekst k, bool wybor = false) => new(
            k, SlownikiRepo.Potrawy,
            [
                new("ind_typ", "Typ", 65, ""), new("nazw_mat", "Nazwa potrawy", 230), new("nazwa", "Nazwa krótka", 140),
                new("grupa", "Grupa", 50), new("vat", "VAT", 40), new("jm", "J.m.", 40),
                new("cena", "Cena", 80, "N2"), new("cena2", "Cena 2", 75, "N2", false),
                new("cenaza", "Cena zakupu", 80, "N2"), new("cenagas", "Cena gastr.", 80, "N2", false),
                new("magazyn", "Magazyn", 70), new("zestaw", "Zestaw", 50),
                new("nieakt", "Blokada", 55), new("pasek", "Kod paskowy", 110, Widoczna: false), new("id", "Id", 55, Widoczna: false),
            ],
            k.Pracownik?.MozeEdytowacPotrawy ?? false, wybor);

        /// <summary>
        /// Edit rights fall back to false when no worker is set in the context; the same rule holds
        /// for the other factories.
        /// </summary>
        public static FormSlownik Goscie(Kontekst k, bool wybor = false) => new(
            k, SlownikiRepo.Goscie,
            [
                new("kod", "Kod", 60), new("kto", "Nazwisko / nazwa", 220), new("kto1", "Imię", 130),
                new("miasto", "Miasto", 120), new("ulica", "Ulica", 160), new("kodpocz", "Kod", 60),
                new("panstwo", "Państwo", 80, Widoczna: false), new("nip", "NIP", 105), new("telefon", "Telefon", 100),
                new("grupa", "Grupa", 50), new("upust", "Upust %", 60, "N2"),
                new("blokada", "Blokada", 55), new("id", "Id", 55, Widoczna: false),
            ],
            k.Pracownik?.MozeEdytowacGosci ?? false, wybor);

        /// <summary>
        /// Like the other factories, wybor only adds the Wybierz button and changes the title and
        /// the default action.
        /// </summary>
        public static FormSlownik Surowce(Kontekst k, bool wybor = false) => new(
            k, SlownikiRepo.Surowce,
            [
                new("ind_mat", "Indeks", 65), new("nazwasur", "Nazwa surowca", 230), new("grupa", "Grupa", 50),
                new("jm", "J.m.", 40), new("vat", "VAT", 40), new("cenazak", "Cena zakupu", 85, "N2"),
                new("cenagas", "Cena gastr.", 85, "N2"), new("minstan", "Stan min.", 75, "N3"), new("maxstan", "Stan max.", 75, "N3"),
                new("pasek", "Kod paskowy", 110, Widoczna: false), new("id", "Id", 55, Widoczna: false),
            ],
            k.Pracownik?.MozeEdytowacSurowce ?? false, wybor);
    }
}
