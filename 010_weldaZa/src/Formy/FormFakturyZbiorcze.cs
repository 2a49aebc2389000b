/*
 * Lists the summary invoices issued between two chosen dates and lets the user print or delete
 * one. The Load handler first closes the form when the database cannot hold summary invoices, then
 * reads the payment forms once and fills the grid. The Show button reloads the grid for the
 * current dates. Printing and deleting act on the grid's current row, and a deletion reloads the
 * grid only when the guarded database call reports success.
 */
using System.Windows.Forms;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Wydruki;
using weldaZa.Wspolne;
using static weldaZa.Wspolne.Gridy;

namespace weldaZa.Formy;

/// <summary>Przegląd wystawionych faktur zbiorczych z wybranego okresu: wydruk i usuwanie faktury.</summary>
public sealed class FormFakturyZbiorcze : Form
{
    private readonly Kontekst _k;
    private readonly CustomDataGridView _grid;
    private readonly DateTimePicker _od = new DateTimePicker { Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd", Width = 110 };
    private readonly DateTimePicker _do = new DateTimePicker { Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd", Width = 110 };
    /// <summary>
    /// Holds the payment forms, read once when the form loads and passed to every print. It starts
    /// empty so that printing always has a dictionary to pass.
    /// </summary>
    private Dictionary<string, string> _formy = new Dictionary<string, string>();

    public FormFakturyZbiorcze(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Przegląd faktur zbiorczych", new System.Drawing.Size(1000, 600));
        _grid = Nowy("grdFakturyZbiorcze", "Faktury zbiorcze",
            new Kol("dokument", "Faktura", 110),
            new Kol("data", "Data", 85, Format: "yyyy-MM-dd"),
            new Kol("termin", "Termin", 85, Format: "yyyy-MM-dd"),
            new Kol("platnik", "Kontrahent", 230),
            new Kol("miasto", "Miasto", 120),
            new Kol("nip", "NIP", 100),
            new Kol("kwota", "Brutto", 95, Format: "N2"),
            new Kol("kwotan", "Netto", 95, Format: "N2"),
            new Kol("zaplacono", "Zapłacono", 95, Format: "N2"),
            new Kol("dokumentow", "Dokumentów", 70),
            new Kol("opis", "Uwagi", 160),
            new Kol("id", "Id", 60, "", false));
        var menu = new ContextMenuStrip();
        menu.Items.Add("Drukuj", null, (_, _) => Drukuj()).Font = Ui.CzcionkaPogrubiona;
        menu.Items.Add("Usuń fakturę (dokumenty wracają bez faktury)…", null, (_, _) => Usun());
        _grid.ContextMenuStrip = menu;
        // A row index of -1 is the column header, so double-clicking a header does not print.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Drukuj(); };

        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 4), BackColor = Ui.TloPaska };
        panel.Controls.Add(new Label { Text = "Od dnia:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        panel.Controls.Add(_od);
        panel.Controls.Add(new Label { Text = "do dnia:", AutoSize = true, Padding = new Padding(8, 6, 0, 0) });
        panel.Controls.Add(_do);
        panel.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => Wczytaj(), 90));
        Controls.Add(_grid);
        Controls.Add(panel);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
            Ui.Przycisk("Drukuj", (_, _) => Drukuj(), 100)));

        // The default range runs from the same day of the previous month up to today.
        _od.Value = DateTime.Today.AddMonths(-1);
        _do.Value = DateTime.Today;
        Load += (_, _) =>
        {
            // This check runs before any query, so a database without summary-invoice support
            // shows only the warning and then the form closes.
            if (!_k.Dokumenty.ObslugujeFakturyZbiorcze)
            {
                Ui.Uwaga(this, "Baza nie obsługuje faktur zbiorczych (brak tabeli faktury).");
                Close();
                return;
            }
            // If the guarded call returns null, an empty dictionary is used instead, so later
            // prints still receive a non-null map.
            _formy = Ui.Bezpiecznie(this, () => _k.Parametry.FormyPlatnosci()) ?? new Dictionary<string, string>();
            Wczytaj();
        };
    }

    private void Wczytaj()
    {
        // When the query fails and the guard returns null, the grid keeps its previous rows
        // instead of being cleared.
        System.Data.DataTable? dane = Ui.Bezpiecznie(this, () => _k.Dokumenty.FakturyZbiorcze(_od.Value, _do.Value));
        if (dane != null) Zasil(_grid, dane);
    }

    private void Drukuj()
    {
        long id = IdBiezacego(_grid);
        // A zero id is treated as no current invoice, so nothing is printed.
        if (id != 0)
            Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujFaktureZbiorcza(this, _k, id, _formy), "Wydruk faktury");
    }

    private void Usun()
    {
        System.Data.DataRow? w = WierszBiezacy(_grid);
        if (w == null) return;
        // With no employee set, the check is skipped. Otherwise deletion needs permission 4 equal
        // to '1' or permission 1 equal to '2'.
        if (_k.Pracownik != null
            && _k.Pracownik.Uprawnienie(4) != '1'
            && _k.Pracownik.Uprawnienie(1) != '2')
        {
            Ui.Uwaga(this, "Brak uprawnień do usuwania dokumentów.");
            return;
        }
        if (!Ui.Pytanie(this,
            $"Usunąć fakturę zbiorczą {w["dokument"].ToString()!.Trim()}?\n\nDokumenty sprzedaży zostaną, ale bez faktury."))
            return;
        long id = Convert.ToInt64(w["id"]);
        if (Ui.Bezpiecznie(this, () =>
        {
            // The log entry is written only after the delete returns, so a delete that throws
            // leaves no log entry.
            _k.Dokumenty.UsunFaktureZbiorcza(id);
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0,
                $"Usunięto fakturę zbiorczą {w["dokument"].ToString()!.Trim()}|net");
        }, "Operacja na bazie danych"))
            Wczytaj();
    }
}
