/*
 * Base form for dictionary lists: subclasses supply the query and the add, edit and delete actions
 * through the four abstract methods, and this class wires the search box, grid, buttons and
 * shortcut keys to them. Every search or data change ends in Odswiez, which reloads the grid
 * through Pobierz with the current search text and can re-select a given row. Typing restarts a
 * 350 ms timer, so the list reloads once the user pauses. In selection mode, choosing a row stores
 * its Id in WybraneId and closes the form with DialogResult.OK.
 */
using System.Data;
using System.Drawing;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;
using static weldaZa.Wspolne.Ui;

namespace weldaZa.Formy;

/// <summary>
/// Szablon widoku słownikowego: pasek szukania + lista + dodaj/popraw/usuń/wybierz.
/// Tryb wyboru — zwraca Id wybranej pozycji w WybraneId.
/// </summary>
public abstract class FormSlownik : Form
{
    protected readonly Kontekst K;
    protected readonly CustomDataGridView Grid;
    protected readonly TextBox Szukaj = new() { PlaceholderText = "Szukaj… (Enter)", Width = 280 };
    protected readonly Label Licznik = new() { AutoSize = true, Padding = new Padding(8, 8, 0, 0), ForeColor = Color.DimGray };
    protected readonly FlowLayoutPanel PasekGorny;

    private readonly Button _wybierz, _dodaj, _popraw, _usun;
    /// <summary>
    /// Each text change restarts this timer, so a reload runs 350 ms after the last keystroke
    /// rather than once per key.
    /// </summary>
    private readonly System.Windows.Forms.Timer _opoznienie = new() { Interval = 350 };

    protected FormSlownik(Kontekst k, string tytul, string nazwaGrida, bool trybWyboru, params Kol[] kolumny)
    {
        K = k;
        TrybWyboru = trybWyboru;
        Ui.UstawFormularz(this, tytul, new Size(980, 600), false);

        Grid = Gridy.Nowy(nazwaGrida, tytul, kolumny);
        // RowIndex is -1 for the header row, so double-clicking a header does nothing.
        Grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Domyslna(); };
        Grid.KeyDown += Grid_KeyDown;

        PasekGorny = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 8, 8, 4), BackColor = Ui.TloPaska
        };
        PasekGorny.Controls.Add(new Label { Text = "Szukaj:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        PasekGorny.Controls.Add(Szukaj);
        PasekGorny.Controls.Add(Ui.Przycisk("Odśwież", (_, _) => Odswiez(), 90));
        PasekGorny.Controls.Add(Licznik);

        Szukaj.KeyDown += (_, e) =>
        {
            // Stopping the timer first keeps a pending tick from reloading a second time;
            // SuppressKeyPress keeps Enter from reaching the text box.
            if (e.KeyCode == Keys.Enter) { _opoznienie.Stop(); Odswiez(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down) { Grid.Focus(); e.Handled = true; }
        };
        Szukaj.TextChanged += (_, _) => { _opoznienie.Stop(); _opoznienie.Start(); };
        // The timer is stopped inside its own Tick, so it fires once per pause instead of
        // repeating.
        _opoznienie.Tick += (_, _) => { _opoznienie.Stop(); Odswiez(); };

        _wybierz = Ui.PrzyciskGlowny("Wybierz", (_, _) => Wybierz(), 110);
        _dodaj = Ui.Przycisk("Dodaj (Ins)", (_, _) => DodajKlik(), 100);
        _popraw = Ui.Przycisk("Popraw (F2)", (_, _) => PoprawKlik(), 100);
        _usun = Ui.Przycisk("Usuń (Del)", (_, _) => UsunKlik(), 100);
        var zamknij = Ui.Przycisk("Zamknij", (_, _) => Close(), 100);

        var pasekDolny = Ui.PasekPrzyciskow(zamknij, _usun, _popraw, _dodaj);
        // The Wybierz button is only added in selection mode, while Enter and double-click reach
        // selection through Domyslna.
        if (trybWyboru) pasekDolny.Controls.Add(_wybierz);

        // Without an employee in the context, editing is allowed; only add and delete are gated,
        // and the Popraw button stays enabled.
        var edycja = k.Pracownik?.MozeEdytowac ?? true;
        _dodaj.Enabled = _usun.Enabled = edycja;

        Controls.Add(Grid);
        Controls.Add(PasekGorny);
        Controls.Add(pasekDolny);

        // Loading waits for Shown, so the overridden Pobierz runs only after the subclass
        // constructor has finished.
        Shown += (_, _) => { Odswiez(); Szukaj.Focus(); };
    }

    /// <summary>Zwraca pozycje słownika pasujące do filtra.</summary>
    protected abstract DataTable Pobierz(string filtr);

    /// <summary>Wstawia rekord; zwraca Id, 0 = nic nie zrobiono.</summary>
    protected abstract long Dodaj();

    /// <summary>Otwiera/edytuje rekord; true jeśli zapisano.</summary>
    protected abstract bool Popraw(long id);

    /// <summary>Usuwa rekord; true jeśli usunięto.</summary>
    protected abstract bool Usun(long id);

    public bool TrybWyboru { get; }
    public long WybraneId { get; private set; }

    protected void Odswiez(long zaznaczId = 0)
    {
        var tabela = Bezpiecznie(this, () => Pobierz(Szukaj.Text), "Odczyt danych");
        // A null table leaves the grid and the counter with their previous contents.
        if (tabela is null) return;
        Gridy.Zasil(Grid, tabela, zaznaczId);
        Licznik.Text = $"Pozycji: {tabela.Rows.Count}";
    }

    private void Domyslna()
    {
        if (TrybWyboru) Wybierz();
        else PoprawKlik();
    }

    private void Wybierz()
    {
        var id = Gridy.IdBiezacego(Grid);
        // An Id of 0 means no current row, so nothing is chosen and the form stays open.
        if (id == 0) return;
        WybraneId = id;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void DodajKlik()
    {
        // Insert from ProcessCmdKey and from the grid calls this directly, so the disabled state
        // is checked here as well as on the button.
        if (!_dodaj.Enabled) return;
        long id = 0;
        if (!Bezpiecznie(this, () => { id = Dodaj(); }, "Dodawanie")) return;
        // A result of 0 means nothing was added. Clearing the search text puts the new row back in
        // the list, but it also starts the timer, so the timer is stopped and only the reload that
        // selects id runs.
        if (id > 0)
        {
            Szukaj.Text = "";
            _opoznienie.Stop();
            Odswiez(id);
        }
    }

    private void PoprawKlik()
    {
        var id = Gridy.IdBiezacego(Grid);
        if (id == 0) return;
        var zapisano = false;
        if (Bezpiecznie(this, () => { zapisano = Popraw(id); }, "Edycja") && zapisano) Odswiez(id);
    }

    private void UsunKlik()
    {
        if (!_usun.Enabled) return;
        var id = Gridy.IdBiezacego(Grid);
        if (id == 0) return;
        var usunieto = false;
        // The deleted row no longer exists, so the reload passes no Id to select.
        if (Bezpiecznie(this, () => { usunieto = Usun(id); }, "Usuwanie") && usunieto) Odswiez();
    }

    // Enter w tabeli otwiera/wybiera, F2 poprawia, Ins dodaje, Del usuwa.
    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter: Domyslna(); e.Handled = true; break;
            case Keys.F2: PoprawKlik(); e.Handled = true; break;
            case Keys.Insert: DodajKlik(); e.Handled = true; break;
            case Keys.Delete: UsunKlik(); e.Handled = true; break;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey runs before the focused control, so Insert and Ctrl+F work from any
        // control on the form.
        if (keyData == Keys.Insert) { DodajKlik(); return true; }
        if (keyData == (Keys.Control | Keys.F)) { Szukaj.Focus(); Szukaj.SelectAll(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in Controls, so the base Dispose does not release it.
        if (disposing) _opoznienie.Dispose();
        base.Dispose(disposing);
    }
}
