/*
 * Service dictionary built on FormSlownik. It declares the grid columns and overrides the fetch,
 * add, edit and delete hooks, all working through K.Uslugi. A "Tylko aktywne" check box in the top
 * bar narrows the list and reloads it when toggled.
 */
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Słownik usług.</summary>
public sealed class FormUslugi : FormSlownik
{
    readonly CheckBox _aktywne = new() { Text = "Tylko aktywne", AutoSize = true, Padding = new Padding(12, 6, 0, 0) };

    public FormUslugi(Kontekst k, bool trybWyboru = false)
        : base(k, "Słownik usług", "grdUslugi", trybWyboru,
            new Kol("ind_typ", "Symbol", 80), new Kol("nazwa", "Nazwa usługi", 260), new Kol("cena", "Cena brutto", 90, "N2"),
            new Kol("vat", "VAT", 45), new Kol("jm", "J.m.", 50), new Kol("pkwiu", "PKWiU", 100),
            new Kol("grupa", "Grupa", 80), new Kol("pasek", "Kod paskowy", 120, Widoczna: false),
            new Kol("gastro", "Gastro", 55), new Kol("blokada", "Blokada", 60))
    {
        PasekGorny.Controls.Add(_aktywne);
        // Reloading on toggle makes Pobierz run again with the new box state.
        _aktywne.CheckedChanged += (_, _) => Odswiez(0);
    }

    /// <summary>
    /// The box state is read at each fetch and passed along with the text filter.
    /// </summary>
    protected override System.Data.DataTable Pobierz(string filtr) => K.Uslugi.Lista(filtr, _aktywne.Checked);

    protected override long Dodaj()
    {
        using var f = new FormUsluga(K, new Usluga());
        // Returns the new record's Id, or 0 when the dialog is not confirmed, meaning nothing was
        // added.
        return f.ShowDialog(this) == DialogResult.OK ? f.Usluga.Id : 0;
    }

    protected override bool Popraw(long id)
    {
        var u = K.Uslugi.Pobierz(id);
        // A record that can no longer be loaded returns false without opening the editor.
        if (u is null) return false;
        using var f = new FormUsluga(K, u);
        return f.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Usun(long id)
    {
        var u = K.Uslugi.Pobierz(id);
        if (u is null) return false;
        // A non-null reason blocks deletion and is shown to the user; null lets the process
        // continue to confirmation.
        string? powod = K.Uslugi.DlaczegoNieMoznaUsunac(u);
        if (powod != null)
        {
            Ui.Uwaga(this, "Nie można usunąć usługi.\n" + powod, "weldaZa");
            return false;
        }
        // Nothing is deleted unless the user confirms; declining returns false like any other
        // refusal.
        if (!Ui.Pytanie(this, "Czy na pewno usunąć usługę \"" + u.Nazwa + "\"?", "weldaZa", true)) return false;
        K.Uslugi.Usun(id);
        return true;
    }
}
