/*
 * Modal dialog that asks for a single date, starting from a given default, and returns it through
 * Data with the time of day removed.
 */
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Pytanie o jeden dzień.</summary>
public sealed class FormWybierzDate : Form
{
    private readonly DateTimePicker _data = FormularzPol.Data(false);

    public DateTime Data => _data.Value.Date;

    public FormWybierzDate(string tytul, string opis, DateTime domyslna)
    {
        Ui.UstawFormularz(this, tytul, new Size(420, 170), dialog: true);
        var uklad = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 2 };
        uklad.Controls.Add(new Label { Text = opis, AutoSize = true, MaximumSize = new Size(380, 0) }, 0, 0);
        _data.Width = 220;
        uklad.Controls.Add(_data, 0, 1);
        _data.Value = domyslna;
        // Only OK sets DialogResult. Anuluj, Escape or closing the window leave the caller without
        // OK. Enter triggers OK.
        var ok = Ui.PrzyciskGlowny("OK", (_, _) => { DialogResult = DialogResult.OK; Close(); }, 110);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        AcceptButton = ok;
        CancelButton = anuluj;
        Controls.Add(uklad);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, ok));
    }
}
