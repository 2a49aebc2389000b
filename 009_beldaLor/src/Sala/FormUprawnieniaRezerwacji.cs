/*
 * An editor for the reservation permission (position Pracownik.UprawnienieRezerwacji) of
 * employees, shown as a checkbox grid. On Load the employee list with that permission flag is read
 * into a DataTable, its changes are accepted and it is bound to the grid. Zapisz finishes pending
 * edits, writes only rows in the Modified state through UstawUprawnienie and, if the logged-in
 * employee's own row was among them, reloads that employee into the session. A summary with the
 * number of changed rows is then shown and the form closes with OK.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Kto wchodzi w rezerwacje stolików – pozycja 41 listy uprawnień (perm_prac).</summary>
public sealed class FormUprawnieniaRezerwacji : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Null until Load reads the data; Zapisz does nothing while it is null.
    /// </summary>
    private DataTable? _dane;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
    };

    public FormUprawnieniaRezerwacji(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, $"Uprawnienie do rezerwacji stolików (perm_prac, pozycja {Pracownik.UprawnienieRezerwacji})", new Size(560, 520), true);
        // The only editable column, bound to "ma"; the text columns below are read-only.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "ma", HeaderText = "Rezerwacje", Width = 90 });
        foreach (var (nazwa, naglowek, s) in new[] { ("id", "Nr", 50), ("nazwisko", "Nazwisko", 160), ("imie", "Imię", 120), ("prawa", "Prawa", 60), ("grupa", "Grupa", 60) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nazwa, HeaderText = naglowek, Width = s, ReadOnly = true });
        // Commits a checkbox click at once instead of leaving the value in an open cell edit until
        // the cell is left.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        var podpowiedz = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 44, Padding = new Padding(10, 6, 10, 0),
            ForeColor = Color.DimGray, Text = "Zaznaczeni pracownicy mogą zakładać, zmieniać i odwoływać rezerwacje (także z telefonu). "
                                           + "Grafik i oznaczenia stolików widzą wszyscy.",
        };
        Controls.Add(_grid);
        Controls.Add(podpowiedz);
        var ok = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
        CancelButton = anuluj;

        Load += (_, _) =>
        {
            _dane = Ui.Bezpiecznie(this, () => k.Pracownicy.ListaZUprawnieniem(Pracownik.UprawnienieRezerwacji), "Odczyt danych");
            if (_dane == null) return;
            // Accepting changes makes every row start as Unchanged, so only the user's ticks count
            // as Modified.
            _dane.AcceptChanges();
            _grid.DataSource = _dane;
        };
    }

    private void Zapisz()
    {
        if (_dane == null) return;
        _grid.EndEdit();
        // Koniec edycji bieżącego wiersza – bez tego jego zmiana nie ma stanu Modified i nie jest zapisywana.
        BindingContext[_dane].EndCurrentEdit();
        var zmienione = _dane.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Modified).ToList();
        // If the save fails the method returns and the form stays open.
        if (!Ui.Bezpiecznie(this, () =>
        {
            foreach (var r in zmienione)
                _k.Pracownicy.UstawUprawnienie(Convert.ToInt64(r["id"]), Pracownik.UprawnienieRezerwacji, r["ma"] is true,
                    _k.IdPracownika, _k.Dziennik);
        }, "Zapis uprawnień")) return;
        // Gdyby ktoś zmienił coś sobie – od razu odśwież sesji.
        var me = _k.Pracownik;
        // Only the logged-in employee's own row triggers a session reload.
        if (me != null && zmienione.Any(r => Convert.ToInt64(r["id"]) == me.Id))
        {
            var p = _k.Pracownicy.Pobierz(me.Id);
            // If the employee cannot be read back, the session keeps the old data.
            if (p != null) _k.UstawPracownika(p);
        }
        Ui.Info(this, zmienione.Count == 0 ? "Bez zmian." :
            $"Zapisano uprawnienia {zmienione.Count} pracowników.\nZmiany obowiązują od następnego zalogowania (także na telefonach).", "beldaLor");
        DialogResult = DialogResult.OK;
        Close();
    }
}
