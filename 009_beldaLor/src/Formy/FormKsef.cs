/*
 * Shows the documents of a chosen date range and state filter in a grid, lets the user tick rows
 * and sends the ticked ones through KsefUi, then reloads the list. Szukaj fills the shared table
 * _dane and the grid, and the tick column "zaznacz" lives in that same table, so Zaznaczone,
 * Zaznacz and WyslijZaznaczone all read or write _dane rather than the grid cells. The lower pane
 * shows the "ksef_bledy" text of whichever row is current and refreshes on every selection change.
 * Row colour depends on the "stan" text: red for "BŁĄD" and green for "wysłana".
 */
namespace beldaLor.Formy;

using System.Data;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Ksef;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;

public sealed class FormKsef : Form
{
    private readonly Kontekst _k;
    private readonly CustomDataGridView _grid;
    private readonly DateTimePicker _od = Ui.Data(110), _do = Ui.Data(110);
    private readonly ComboBox _stan = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _bledy = new()
    { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Consolas", 9f) };
    private readonly Label _razem = new() { AutoSize = true, Padding = new Padding(10, 7, 0, 0) };
    private DataTable? _dane;

    public FormKsef(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, $"KSeF – wysyłka faktur (usługa InKsef2 {k.Ustawienia.Ksef.Host}:{k.Ustawienia.Ksef.Port})", new Size(1150, 680));

        _grid = Gridy.Nowy("ksef_dokumenty", "Dokumenty KSeF",
            new Kol("zaznacz", "", 28),
            new Kol("typ_symbol", "Typ", 45),
            new Kol("sdow", "Numer", 100),
            new Kol("data", "Data", 115, "yyyy-MM-dd HH:mm"),
            new Kol("kod", "Kod", 50),
            new Kol("platnik", "Płatnik", 220),
            new Kol("nip", "NIP", 100),
            new Kol("kwota", "Kwota", 85, "N2"),
            new Kol("nrorig", "Korekta do", 90),
            new Kol("stan", "Stan", 80),
            new Kol("ksef_numer", "Numer KSeF", 230),
            new Kol("ksef_data", "Wysłano", 115, "yyyy-MM-dd HH:mm"),
            new Kol("id", "Id", 55, "", false));       // do duplikatu i podglądu
        _grid.ReadOnly = false;
        // A checkbox click only changes the cell's edit value, so committing at once writes the
        // tick into _dane straight away instead of when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.SelectionChanged += (_, _) => PokazBledy();
        _grid.CellFormatting += (_, e) =>
        {
            // Header cells have RowIndex -1, and unbound rows have no DataRowView, so both are
            // left with the default style.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not DataRowView v) return;
            var stan = v["stan"]?.ToString();
            if (stan == "BŁĄD") e.CellStyle!.ForeColor = Color.Firebrick;
            else if (stan == "wysłana") e.CellStyle!.ForeColor = Color.DarkGreen;
        };

        // Prawy przycisk myszy
        var cm = new ContextMenuStrip();
        cm.Items.Add("Zaznacz niewysłane", null, (_, _) => Zaznacz(r => r.Str("stan") != "wysłana"));
        cm.Items.Add("Odznacz wszystkie", null, (_, _) => Zaznacz(_ => false));
        // KsefUi gets delegates rather than values, so its menu items read the current row and the
        // ticked ids when clicked and can reload the list via Szukaj.
        KsefUi.DodajMenu(cm, this, k, () => Gridy.WierszBiezacy(_grid), Zaznaczone, Szukaj);
        cm.Items.Add(new ToolStripSeparator());
        cm.Items.Add("Duplikat dokumentu", null, (_, _) =>
        { var id = Gridy.IdBiezacego(_grid); if (id > 0) WydrukDokumentu.Pokaz(this, _k, id, 1); });
        _grid.ContextMenuStrip = cm;

        _stan.Items.AddRange(new object[] { "wszystkie", "do wysłania i błędy", "tylko błędy", "wysłane" });
        // Index 1 maps to StanKsef.DoWyslania in Filtr, so the list opens without already sent
        // documents.
        _stan.SelectedIndex = 1;
        _stan.Width = 150;
        // The default range covers the last 30 days up to today.
        _od.Value = DateTime.Today.AddDays(-30);
        _do.Value = DateTime.Today;

        var pasek = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 7, 8, 0), BackColor = Ui.TloPaska,
            Controls = { Ui.Etykieta("Od:"), _od, Ui.Etykieta("Do:"), _do, Ui.Etykieta("Pokaż:"), _stan,
                         Ui.Przycisk("Szukaj", (_, _) => Szukaj(), 90), _razem }
        };

        var dzialy = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 440 };
        dzialy.Panel1.Controls.Add(_grid);
        var okno = new GroupBox { Text = "Błędy / odpowiedź KSeF", Dock = DockStyle.Fill };
        okno.Controls.Add(_bledy);
        dzialy.Panel2.Controls.Add(okno);
        Controls.Add(dzialy);
        // The fill container is added before the top bar and the button strip so that, under
        // WinForms docking order, those two take their space first and the grid area gets the
        // rest.
        Controls.Add(pasek);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            Ui.Przycisk("Excel", (_, _) => _grid.SaveGridToExcel(true), 70),
            Ui.Przycisk("XML…", (_, _) => { var r = Gridy.WierszBiezacy(_grid); if (r != null) KsefUi.Xml(this, _k, r.Long("id"), r.Str("sdow")); }, 80),
            Ui.Przycisk("Potwierdzenie…", (_, _) => { var id = Gridy.IdBiezacego(_grid); if (id > 0) KsefUi.Potwierdzenie(this, _k, id); }, 120),
            Ui.PrzyciskGlowny("Wyślij zaznaczone", (_, _) => WyslijZaznaczone(), 140)));

        Load += (_, _) =>
        {
            // A missing column only triggers a warning and the search still runs.
            if (!_k.Baza.MaKolumne("dokseth", "ksef"))
                Ui.Uwaga(this, "Baza nie ma kolumny dokseth.ksef – żaden rodzaj dokumentu nie jest oznaczony do wysyłki KSeF.");
            Szukaj();
        };
    }

    /// <summary>
    /// Indexes follow the order of the items added to _stan; index 0 ("wszystkie") gives null,
    /// meaning no state filter.
    /// </summary>
    private StanKsef? Filtr => _stan.SelectedIndex switch { 1 => StanKsef.DoWyslania, 2 => StanKsef.Blad, 3 => StanKsef.Wyslany, _ => null };

    private void Szukaj()
    {
        // A null result, after Bezpiecznie reports a failure, leaves the previous _dane and grid
        // contents unchanged.
        var t = Ui.Bezpiecznie(this, () => _k.Ksef.Dokumenty(_od.Value, _do.Value, Filtr), "Odczyt danych");
        if (t == null) return;
        _dane = t;
        Gridy.Zasil(_grid, t, 0);
        var wszystkie = t.AsEnumerable().ToList();
        // Only three exact state texts are counted, so the total can be larger than their sum.
        _razem.Text = $"Dokumentów: {wszystkie.Count}   wysłanych {wszystkie.Count(r => r.Str("stan") == "wysłana")}" +
                      $"   błędów {wszystkie.Count(r => r.Str("stan") == "BŁĄD")}   do wysłania {wszystkie.Count(r => r.Str("stan") == "do wysłania")}";
        PokazBledy();
    }

    private void PokazBledy()
    {
        var r = Gridy.WierszBiezacy(_grid);
        // Turning "\r\n" into "\n" first keeps the second replace from doubling carriage returns,
        // e.g. "a\r\nb\nc" becomes "a", "b", "c" on three TextBox lines.
        _bledy.Text = r == null ? ""
            : r.Str("ksef_bledy").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    private List<long> Zaznaczone()
    {
        // Ends any open cell edit so the latest tick is in _dane before the rows are read.
        _grid.EndEdit();
        // Rows marked Deleted are skipped because their current values cannot be read; with
        // nothing loaded the result is an empty list.
        return _dane?.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted && Convert.ToInt32(r["zaznacz"]) == 1)
            .Select(r => r.Long("id")).ToList() ?? new List<long>();
    }

    private void Zaznacz(Func<DataRow, bool> warunek)
    {
        if (_dane == null) return;
        _grid.EndEdit();
        // Every row gets 1 or 0, so rows failing the condition are unticked, not left as they
        // were.
        foreach (DataRow r in _dane.Rows) r["zaznacz"] = warunek(r) ? 1 : 0;
    }

    private void WyslijZaznaczone()
    {
        var ids = Zaznaczone();
        // With nothing ticked, every listed row not in state "wysłana" is offered, so the result
        // depends on the current filter and date range.
        if (ids.Count == 0)
        {
            // Nic nie zaznaczono – oferuj wysłanie wszystkiego, co widać na liście
            var widoczne = _dane?.AsEnumerable().Where(r => r.Str("stan") != "wysłana").Select(r => r.Long("id")).ToList() ?? new();
            if (widoczne.Count == 0)
            {
                Ui.Info(this, "Brak dokumentów do wysłania.");
                return;
            }
            if (!Ui.Pytanie(this, $"Nic nie zaznaczono. Wysłać wszystkie niewysłane dokumenty z listy ({widoczne.Count})?", "KSeF")) return;
            ids = widoczne;
        }
        else
        {
            // Here _dane is loaded, since the ticked ids came from it. Example: 5 ticked with 2
            // already "wysłana" asks once and then sends 3.
            var wyslane = _dane!.AsEnumerable().Where(r => ids.Contains(r.Long("id")) && r.Str("stan") == "wysłana").Select(r => r.Long("id")).ToList();
            if (wyslane.Count > 0 && !Ui.Pytanie(this, $"{wyslane.Count} z zaznaczonych ma już numer KSeF – zostaną pominięte. Kontynuować?", "KSeF"))
                return;
            ids = ids.Except(wyslane).ToList();
            // When every ticked row was already sent, nothing happens and no message is shown.
            if (ids.Count == 0) return;
        }
        // PrzygotujZaliczki runs only for a single document, and a false result cancels the send.
        if (ids.Count == 1 && !KsefUi.PrzygotujZaliczki(this, _k, ids[0])) return;
        KsefUi.Wyslij(this, _k, ids);
        // Reloads so the grid shows the states and KSeF numbers set by the send.
        Szukaj();
    }
}
