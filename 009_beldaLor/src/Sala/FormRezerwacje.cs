/*
 * Shows one day's table reservations as a grid: each row is a table, and each column after the
 * first is a 30-minute slot starting at the configured opening hour, with every reservation
 * painting the cells it overlaps in its state's colour. Wczytaj rebuilds all rows and columns
 * whenever the day changes, the cancelled-reservations box is toggled, Refresh is pressed or the
 * form loads. It stores the table index in each row's Tag and the reservation in each covered
 * cell's Tag. Otworz and Nowa read those Tags to open or prefill a reservation dialog, then reload
 * after OK. Creating and changing require MozeZmieniac; without it, existing reservations open
 * read-only.
 */
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>
/// Rezerwacje stolików – grafik stolików na dzień: wiersze = stoliki, kolumny = pół godziny od
/// [Rezerwacje] Od do Do, rezerwacje w kolorach stanów. Dwuklik: rezerwacja (edycja/podgląd) albo nowa
/// na tym stoliku i godzinie. Zakładać i zmieniać może pracownik z uprawnieniem 41.
/// </summary>
public sealed class FormRezerwacje : Form
{
    /// <summary>Jedna kolumna grafiku = 30 minut.</summary>
    private const int Krok = 30;

    private readonly Kontekst _k;
    /// <summary>
    /// May be null, in which case MozeZmieniac is false and the dialogs receive employee id 0.
    /// </summary>
    private readonly Pracownik? _prac;
    private readonly DateTimePicker _dzien = Ui.Data(110);
    private readonly CheckBox _odwolane = new() { Text = "z odwołanymi", AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
    private readonly Label _suma = new() { AutoSize = true, Padding = new Padding(12, 8, 0, 0), ForeColor = Color.DimGray };
    private readonly DataGridView _grafik = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
        MultiSelect = false, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
    };

    /// <summary>
    /// A null employee counts as having no right, so the null-conditional comparison with true is
    /// needed.
    /// </summary>
    private bool MozeZmieniac => _prac?.MozeRezerwowac == true;

    public FormRezerwacje(Kontekst k, Pracownik? prac)
    {
        _k = k;
        _prac = prac;
        Ui.UstawFormularz(this, "Rezerwacje stolików – grafik", new Size(1100, 620));
        _grafik.RowTemplate.Height = 30;
        _grafik.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        // Set before the ValueChanged handler is attached further down, so construction triggers
        // no reload; the first load comes from the Load event.
        _dzien.Value = DateTime.Today;

        var gora = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.TloPaska, WrapContents = false };
        // The day buttons only change the picker value, and the reload happens through its
        // ValueChanged handler.
        gora.Controls.Add(Ui.Przycisk("◄", (_, _) => _dzien.Value = _dzien.Value.AddDays(-1), 36));
        gora.Controls.Add(_dzien);
        gora.Controls.Add(Ui.Przycisk("►", (_, _) => _dzien.Value = _dzien.Value.AddDays(1), 36));
        gora.Controls.Add(Ui.Przycisk("Dziś", (_, _) => _dzien.Value = DateTime.Today, 60));
        gora.Controls.Add(_odwolane);
        gora.Controls.Add(Ui.Przycisk("Odśwież", (_, _) => Wczytaj(), 80));
        gora.Controls.Add(_suma);

        var nowa = Ui.PrzyciskGlowny("Nowa rezerwacja…", (_, _) => Nowa(), 140);
        nowa.Enabled = MozeZmieniac;
        // The caption is fixed at construction, because the permission cannot change while the
        // form is open.
        var otworz = Ui.Przycisk(MozeZmieniac ? "Popraw…" : "Podgląd…", (_, _) => Otworz(), 100);
        Controls.Add(_grafik);
        Controls.Add(gora);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100), otworz, nowa));

        _dzien.ValueChanged += (_, _) => Wczytaj();
        _odwolane.CheckedChanged += (_, _) => Wczytaj();
        // Header clicks report index -1 and are ignored, so only real cells open a reservation.
        _grafik.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) Otworz(); };
        // Marking the key handled stops the grid's default Enter behaviour of moving to the next
        // row, so Otworz acts on the cell the user was on.
        _grafik.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Otworz(); e.Handled = true; } };
        Load += (_, _) => Wczytaj();
    }

    /// <summary>Początek kolumny grafiku (kolumna 0 to stolik).</summary>
    private DateTime Godzina(int kolumna) => _dzien.Value.Date.AddHours(_k.Ustawienia.Rezerwacje.GodzinaOd).AddMinutes((kolumna - 1) * Krok);

    private void Wczytaj()
    {
        var ust = _k.Ustawienia.Rezerwacje;
        // If a read fails and Ui.Bezpiecznie yields null, an empty list is used, so the grid is
        // still rebuilt with the time columns.
        var stoliki = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Stoliki(), "Odczyt danych") ?? new List<StolikRezerwacji>();
        var rezerwacje = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Dzien(_dzien.Value.Date, _k.Ustawienia.FiliaStanowiska, _odwolane.Checked), "Odczyt danych")
                         ?? new List<Rezerwacja>();

        _grafik.SuspendLayout();
        _grafik.Rows.Clear();
        _grafik.Columns.Clear();
        var kStolik = new DataGridViewTextBoxColumn { Name = "stolik", HeaderText = "Stolik", Width = 170, Frozen = true, SortMode = DataGridViewColumnSortMode.NotSortable };
        kStolik.DefaultCellStyle.Font = Ui.CzcionkaPogrubiona;
        _grafik.Columns.Add(kStolik);
        // Hours are whole numbers, so with GodzinaOd 12 and GodzinaDo 22 this gives (10 * 60) / 30
        // = 20 slot columns, headed 12:00 through 21:30. If GodzinaDo is not after GodzinaOd, no
        // slot columns are added.
        int kolumn = (ust.GodzinaDo - ust.GodzinaOd) * 60 / Krok;
        for (int i = 1; i <= kolumn; i++)
            _grafik.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Godzina(i).ToString("HH:mm"), Width = 56, SortMode = DataGridViewColumnSortMode.NotSortable });

        // Stoliki z klawiatur; rezerwacja na stoliku, którego już nie ma na ekranach, też dostaje wiersz.
        var wiersze = stoliki.Select(s => (s.Indeks, Opis: s.Indeks + (s.Nazwa.Length > 0 && s.Nazwa != s.Indeks ? " – " + s.Nazwa : "") + "  (" + s.NazwaSali + ")")).ToList();
        // Matching is case-insensitive, and an orphaned table index serves as both the row key and
        // its label.
        foreach (var r in rezerwacje.Where(r => !wiersze.Any(w => string.Equals(w.Indeks, r.Stolik, StringComparison.OrdinalIgnoreCase))).Select(r => r.Stolik).Distinct(StringComparer.OrdinalIgnoreCase))
            wiersze.Add((r, r));
        foreach (var (indeks, opis) in wiersze)
        {
            int w = _grafik.Rows.Add();
            _grafik.Rows[w].Cells[0].Value = opis;
            // Nowa reads the table index for a new reservation from this Tag.
            _grafik.Rows[w].Tag = indeks;
            // Odwołane najpierw, żeby aktywna rezerwacja w tym samym czasie była widoczna na wierzchu.
            foreach (var r in rezerwacje.Where(r => string.Equals(r.Stolik, indeks, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.Aktywna))
            {
                // Only the first covered cell shows the guest name and party size, so a multi-slot
                // reservation reads as one bar.
                bool pierwsza = true;
                for (int i = 1; i <= kolumn; i++)
                {
                    DateTime od = Godzina(i);
                    // The overlap test is against the half-open slot [od, od+30). For example,
                    // 18:15–19:00 fills the 18:00 and 18:30 slots but not the 19:00 slot.
                    // Reservations entirely outside the opening hours get no cells.
                    if (!(r.Od < od.AddMinutes(Krok) && r.Do > od)) continue;
                    var c = _grafik.Rows[w].Cells[i];
                    // A later reservation overwrites the Tag and colours of an earlier one in the
                    // same cell. Because inactive reservations are ordered first (false sorts
                    // before true), an active reservation wins.
                    c.Tag = r;
                    c.Value = pierwsza ? $"{r.Nazwisko} ({r.Osob})" : "";
                    c.Style.BackColor = RezerwacjeUi.KolorStanu(r.Stan);
                    c.Style.ForeColor = Color.White;
                    // A slightly darker shade of the state colour keeps a selected cell
                    // recognisable.
                    c.Style.SelectionBackColor = ControlPaint.Dark(c.Style.BackColor, 0.1f);
                    c.ToolTipText = $"{r.Od:HH:mm}–{r.Do:HH:mm}  {r.Nazwisko}, osób {r.Osob}  [{StanRezerwacji.Nazwa(r.Stan)}]" +
                                    (r.Telefon.Length > 0 ? "\ntel. " + r.Telefon : "") + (r.Uwagi.Length > 0 ? "\n" + r.Uwagi : "");
                    pierwsza = false;
                }
            }
        }
        _grafik.ResumeLayout();
        // Totals count only active reservations, even when cancelled ones are displayed.
        int aktywne = rezerwacje.Count(r => r.Aktywna);
        _suma.Text = $"Rezerwacji: {aktywne}, osób: {rezerwacje.Where(r => r.Aktywna).Sum(r => r.Osob)}";
        Text = $"Rezerwacje stolików – grafik na dzień {_dzien.Value:dd.MM.yyyy, dddd}";
    }

    /// <summary>Rezerwacja w bieżącej komórce – edycja (podgląd bez uprawnienia); pusta komórka – nowa.</summary>
    private void Otworz()
    {
        var c = _grafik.CurrentCell;
        // A null current cell, for example in an empty grid, does nothing.
        if (c == null) return;
        if (c.Tag is Rezerwacja r)
        {
            // Without the permission, the dialog opens in preview mode.
            using var f = new FormRezerwacja(_k, _prac?.Id ?? 0, r, tylkoPodglad: !MozeZmieniac);
            if (f.ShowDialog(this) == DialogResult.OK) Wczytaj();
            return;
        }
        // An empty cell starts a new reservation only for a user who may make them; otherwise
        // nothing happens.
        if (MozeZmieniac) Nowa();
    }

    /// <summary>Nowa rezerwacja: stolik i godzina z bieżącej komórki, długość [Rezerwacje] Czas.</summary>
    private void Nowa()
    {
        // Also guards the button path, because Otworz already checks the permission but the Nowa
        // button could in principle be invoked directly.
        if (!MozeZmieniac) return;
        var c = _grafik.CurrentCell;
        // The table-name column and a missing current cell both fall back to the first slot, which
        // is the opening hour.
        DateTime od = c != null && c.ColumnIndex > 0 ? Godzina(c.ColumnIndex) : Godzina(1);
        var r = new Rezerwacja
        {
            Stolik = c?.OwningRow.Tag as string ?? "",
            Od = od,
            Do = od.AddMinutes(_k.Ustawienia.Rezerwacje.CzasMinut),
            Filia = _k.Ustawienia.FiliaStanowiska,
        };
        // MozeZmieniac being true, as checked at the top, implies _prac is non-null here.
        using var f = new FormRezerwacja(_k, _prac!.Id, r);
        if (f.ShowDialog(this) == DialogResult.OK) Wczytaj();
    }
}
