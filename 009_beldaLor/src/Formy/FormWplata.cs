/*
 * Issues a cash receipt (KP) or payout (KW). The contractor picker opens as soon as the window is
 * shown, and only one of the two amounts can be entered. Zatwierdź saves the document through
 * k.Rozliczenie.Wplata, prints it and closes the dialog with OK.
 */
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Druk;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Wystawianie dokumentu kasowego (KP/KW) – wpłata lub wypłata, niezależnie od obrotu sprzedaży.</summary>
public sealed class FormWplata : Form
{
    public FormWplata(Kontekst k)
    {
        Ui.UstawFormularz(this, "Wystawianie dokumentu kasowego", new Size(560, 260));
        // Holds the id of the chosen contractor and is shared with the handlers below; 0 means
        // none was chosen, and saving is then refused.
        long kod = 0;

        var kontrahent = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0), Text = "(nie wybrano)" };
        var wplacono = new NumericUpDown
        { Maximum = 9_999_999, DecimalPlaces = 2, Width = 120, ThousandsSeparator = true };
        var pobrano = new NumericUpDown
        { Maximum = 9_999_999, DecimalPlaces = 2, Width = 120, ThousandsSeparator = true };
        var forma = WyborKontrahenta.FormyPlatnosci(k);
        var tresc = new TextBox { Width = 360, MaxLength = 60 };
        // wpłata (KP) blokuje wypłatę (KW) i odwrotnie
        wplacono.ValueChanged += (_, _) => pobrano.Enabled = wplacono.Value == 0m;
        // For example, typing 150.00 in Wpłacono disables Pobrano, and setting it back to 0
        // enables Pobrano again.
        pobrano.ValueChanged += (_, _) => wplacono.Enabled = pobrano.Value == 0m;

        // The panel has two columns, so the controls added below fill its rows in label–field
        // pairs.
        var caly = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        var wybierz = Ui.Przycisk("Kontrahent…", (_, _) =>
        {
            // Cancelling the picker gives null and keeps the earlier choice.
            if (WyborKontrahenta.Wybierz(this, k) is var wybor && wybor is not null)
            {
                kod = wybor.Value.id;
                kontrahent.Text = wybor.Value.opis;
            }
        });
        caly.Controls.Add(wybierz);
        caly.Controls.Add(kontrahent);
        caly.Controls.Add(Ui.Etykieta("Wpłacono (KP)"));
        caly.Controls.Add(wplacono);
        caly.Controls.Add(Ui.Etykieta("Pobrano (KW)"));
        caly.Controls.Add(pobrano);
        caly.Controls.Add(Ui.Etykieta("Forma płatności"));
        caly.Controls.Add(forma);
        caly.Controls.Add(Ui.Etykieta("Dotyczy"));
        caly.Controls.Add(tresc);
        var ok = Ui.PrzyciskGlowny("Zatwierdź", (_, _) =>
        {
            if (kod == 0) { Ui.Uwaga(this, "Nie można wystawić dokumentu – nie wybrano kontrahenta.", "beldaLor"); return; }
            // InvalidOperationException messages are shown as a warning and any other exception as
            // a save error; in both cases the dialog stays open.
            try
            {
                var idDok = k.Rozliczenie.Wplata(kod, wplacono.Value, pobrano.Value,
                    ((FormaPlatnosci)forma.SelectedItem!).Symbol, tresc.Text, k.IdPracownika);
                DrukKasowy.Drukuj(this, k, idDok);
                // The modal dialog is closed only after saving and printing have both succeeded.
                DialogResult = DialogResult.OK;
            }
            catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Wystawianie dokumentu kasowego"); }
            catch (Exception ex) { Ui.Blad(this, "Zapis nie powiódł się:\n\n" + ex.Message, "beldaLor – błąd"); }
        }, 110);
        Controls.Add(caly);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close()), ok));
        // Opens the contractor picker as soon as the window appears.
        Shown += (_, _) => wybierz.PerformClick();
    }
}
