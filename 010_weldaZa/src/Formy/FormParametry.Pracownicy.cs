/*
 * Shows and edits the employee list on the Pracownicy tab of the parameters window, and opens the
 * full editable parameter table. Employees are read through the administration repository into the
 * `_prac` grid. Adding or editing happens in a `FormPracownik` dialog, and deleting asks for
 * confirmation first; the list is re-read after a confirmed edit or any delete.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Zakładka Pracownicy – lista operatorów oraz ich edycja w osobnym oknie.</summary>
public sealed partial class FormParametry
{
    private void OdswiezPracownikow()
    {
        DataTable? dt = Ui.Bezpiecznie(this, _k.Administracja.Pracownicy, "Odczyt danych");
        if (dt is null) return;
        // The haslo column is dropped before binding, so the grid never receives it; the Contains
        // check lets a table without that column pass through.
        if (dt.Columns.Contains("haslo")) dt.Columns.Remove("haslo");
        Gridy.Zasil(_prac, dt);
    }

    private void EdytujPracownika(long id)
    {
        // A negative id is ignored. An id of 0 opens an empty dialog for a new employee. A
        // positive id must match a row in a freshly read table, or nothing opens.
        if (id < 0) return;
        DataRow? rek = null;
        if (id > 0)
        {
            DataTable? dt = Ui.Bezpiecznie(this, _k.Administracja.Pracownicy, "Odczyt danych");
            rek = dt?.Rows.Cast<DataRow>().FirstOrDefault(x => x.Long("id") == id);
            if (rek is null) return;
        }
        using FormPracownik f = new(_k, id, rek);
        // The list is reloaded only when the dialog returns OK.
        if (f.ShowDialog(this) == DialogResult.OK) OdswiezPracownikow();
    }

    private void UsunPracownika()
    {
        long id = Gridy.IdBiezacego(_prac);
        // An id of 0 from the grid is treated as no selection.
        if (id == 0 || !Ui.Pytanie(this, "Usunąć zaznaczonego pracownika?")) return;
        string? blad = Ui.Bezpiecznie(this, () => _k.Administracja.UsunPracownika(id), "Odczyt danych");
        // A non-null string from the delete call is shown as a warning, and the list is re-read
        // either way.
        if (blad is not null) Ui.Uwaga(this, blad);
        OdswiezPracownikow();
    }

    /// <summary>Pełna tabela startmag – dla zaawansowanych.</summary>
    private void Zaawansowane()
    {
        // Saving converts pomeg to the int parameter number and trims trailing spaces from tresc
        // and jaka, with null becoming empty. Deleting reads pomeg from the row's Original
        // version, because a deleted row's current values can no longer be read.
        FormTabelaEdycyjna f = new("Parametry – startmag", () => _k.Administracja.Parametry(),
            zapisz: r =>
            {
                int numer = Convert.ToInt32(r["pomeg"]);
                _k.Administracja.UstawParametr(numer, r["tresc"]?.ToString()?.TrimEnd() ?? "", r["jaka"]?.ToString()?.TrimEnd() ?? "");
            },
            usun: r => { _k.Administracja.UsunParametr(Convert.ToInt32(r["pomeg", DataRowVersion.Original])); return null; },
            naglowki: new Dictionary<string, string> { ["pomeg"] = "Numer", ["tresc"] = "Treść", ["jaka"] = "Wartość dodatkowa", ["nrtpor"] = "Nr procedury" },
            tylkoOdczyt: ["nrtpor"]);
        // The window is modeless, so when it closes the parameter cache is refreshed and all tabs
        // are reloaded to show edits made there.
        f.FormClosed += (_, _) => { _k.Parametry.Odswiez(); Wczytaj(); };
        f.Show(this);
    }
}
