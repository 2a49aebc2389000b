/*
 * Lists rooms in the FormSlownik grid and supplies its load, add, edit and delete steps. Pobierz
 * fills the grid from K.Pokoje.Tabela, filtered by the search text when one is given. Dodaj and
 * Popraw open FormPokoj on a new or a loaded Pokoj. Usun checks that the room can be removed
 * before asking the user.
 */
namespace weldaZa.Formy;

using System.Data;
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

/// <summary>Zbiór pokoi ze sterowaniem stanu.</summary>
public sealed class FormPokoje : FormSlownik
{
    public FormPokoje(Kontekst k)
        : base(k, "Pokoje", "grdPokoje", false,
            new Kol("pokoj", "Pokój", 70),
            new Kol("typpok", "Miejsc", 60),
            new Kol("grupap", "Grupa", 60),
            new Kol("cena", "Cena podst.", 90, "N2"),
            new Kol("cena1", "Cena spec. 1", 90, "N2"),
            new Kol("cena2", "Cena spec. 2", 90, "N2"),
            new Kol("pietro", "Piętro", 60),
            new Kol("xx13", "Posprzątany", 80),
            new Kol("xx19", "Wyłączony", 75),
            new Kol("innedane", "Opis", 250))
    {
        // Nagłówki cen wg nazw z parametrów.
        var nazwy = Ui.Bezpiecznie(this, () => k.Parametry.NazwyCen(), "Odczyt danych");
        // If the price names cannot be read, the headers passed to the base constructor stay.
        if (nazwy != null)
        {
            Grid.Columns["cena"].HeaderText = "Cena " + nazwy[0];
            Grid.Columns["cena1"].HeaderText = "Cena " + nazwy[1];
            Grid.Columns["cena2"].HeaderText = "Cena " + nazwy[2];
        }
        // Kolumny xx13/xx19: '1' przedstawiane jako tak/nie.
        Grid.CellFormatting += (_, e) =>
        {
            // Index -1 marks header cells, which are skipped. Any value other than "1", including
            // null, shows as nie.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                (Grid.Columns[e.ColumnIndex].Name == "xx13" || Grid.Columns[e.ColumnIndex].Name == "xx19"))
                e.Value = e.Value?.ToString() == "1" ? "tak" : "nie";
        };
    }

    protected override DataTable Pobierz(string filtr)
    {
        var t = K.Pokoje.Tabela();
        if (!string.IsNullOrWhiteSpace(filtr))
        {
            // Doubling apostrophes keeps the text inside the quoted RowFilter literal, so a'b
            // becomes a''b.
            var q = filtr.Trim().Replace("'", "''");
            t.DefaultView.RowFilter = $"pokoj LIKE '%{q}%' OR grupap LIKE '%{q}%' OR innedane LIKE '%{q}%'";
            // A filtered copy is returned. With an empty filter, the table itself goes to the
            // grid.
            return t.DefaultView.ToTable();
        }
        return t;
    }

    protected override long Dodaj()
    {
        // A new room starts marked as cleaned.
        var p = new Pokoj { Posprzatany = true };
        using var dlg = new FormPokoj(K, p);
        // Returns 0 when the dialog is cancelled, otherwise the Id the room holds after the save.
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.Pokoj.Id : 0;
    }

    protected override bool Popraw(long id)
    {
        var p = K.Pokoje.Pobierz(id);
        // A room missing from the repository reports no change and opens no dialog.
        if (p == null) return false;
        using var dlg = new FormPokoj(K, p);
        return dlg.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Usun(long id)
    {
        // The removal check comes before the confirmation, so a room that cannot be removed never
        // prompts.
        if (!K.Pokoje.CzyMoznaUsunac(id))
        {
            Ui.Uwaga(this, "Pokój ma rezerwacje lub meldunki – nie można go usunąć.\nMożesz oznaczyć go jako wyłączony z eksploatacji.");
            return false;
        }
        if (!Ui.Pytanie(this, "Czy na pewno usunąć pokój?")) return false;
        K.Pokoje.Usun(id);
        return true;
    }
}
