/*
 * Lists room-price periods in a grid and lets the user add, copy, edit or delete them. Each period
 * has a room group, a date range, a price kind with a discount or amount for each weekday, and two
 * discount flags. FormCennik fills _okresy and a DataTable from the price list when the form is
 * first shown and again after each successful edit or delete. It finds the selected period by
 * matching the grid's current id against _okresy. FormOkresCennika writes the user's values into
 * the OkresCennika object it was given and checks for overlap before saving. FormyPomocniczeWybor
 * shows a one-combo dialog that returns the chosen item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using weldaZa.Wydruki;

namespace weldaZa.Formy;

public sealed class FormCennik : Form
{
    /// <summary>
    /// Index 0 is Monday and 6 is Sunday; the same index selects the Rodzaj and Upust entries and
    /// the d0..d6 grid columns, and the editor form reuses these labels.
    /// </summary>
    internal static readonly string[] Dni = ["Poniedziałek", "Wtorek", "Środa", "Czwartek", "Piątek", "Sobota", "Niedziela"];

    private readonly Kontekst _k;
    private readonly CustomDataGridView _grid;
    /// <summary>
    /// Biezacy searches this list, so it must hold the same periods that were last put into the
    /// grid.
    /// </summary>
    private List<OkresCennika> _okresy = [];

    public FormCennik(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Zarządzanie cenami pokoi", new Size(1100, 520), false);
        var kolumny = new List<Kol>();
        kolumny.Add(new Kol("id", "Id", 50, "", false));
        kolumny.Add(new Kol("grupa", "Grupa", 60));
        kolumny.Add(new Kol("oddnia", "Od dnia", 90, "yyyy-MM-dd"));
        kolumny.Add(new Kol("dodnia", "Do dnia", 90, "yyyy-MM-dd"));
        for (var d = 0; d < 7; d++) kolumny.Add(new Kol($"d{d}", Dni[d], 105));
        kolumny.Add(new Kol("upind", "Upust ind.", 75));
        kolumny.Add(new Kol("upgr", "Upust grup.", 75));
        _grid = Gridy.Nowy("grdCennik", "Cennik pokoi", kolumny.ToArray());
        // Header cells have RowIndex -1, so only data rows open the editor; with no employee set,
        // editing is allowed.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && (k.Pracownik?.MozeEdytowac ?? true)) Popraw(); };

        var edytuje = k.Pracownik?.MozeEdytowac ?? true;
        var btDodaj = Ui.Przycisk("Dodaj okres…", (_, _) => Edytuj(new OkresCennika()), 120);
        var btDodajWg = Ui.Przycisk("Dodaj wg bieżącego…", (_, _) => DodajWgBiezacego(), 150);
        var btPopraw = Ui.Przycisk("Popraw…", (_, _) => Popraw(), 100);
        var btUsun = Ui.Przycisk("Usuń", (_, _) => Usun(), 100);
        // The four editing buttons follow the same permission rule as double-click, while Close is
        // always enabled.
        btDodaj.Enabled = btDodajWg.Enabled = btPopraw.Enabled = btUsun.Enabled = edytuje;
        Controls.Add(_grid);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close()), btUsun, btPopraw, btDodajWg, btDodaj));
        Shown += (_, _) => Odswiez();
    }

    /// <summary>
    /// Edytuj passes the edited period's id here, and it is handed to Gridy.Zasil with the rebuilt
    /// table.
    /// </summary>
    private void Odswiez(long id = 0)
    {
        var lista = Ui.Bezpiecznie(this, () => _k.Cennik.Lista(), "Odczyt danych");
        // When the read yields null, both the grid and _okresy keep their previous contents.
        if (lista is null) return;
        _okresy = lista;
        var tabela = new DataTable();
        tabela.Columns.Add("id", typeof(long));
        tabela.Columns.Add("grupa");
        tabela.Columns.Add("oddnia", typeof(DateTime));
        tabela.Columns.Add("dodnia", typeof(DateTime));
        for (var d = 0; d < 7; d++) tabela.Columns.Add($"d{d}");
        tabela.Columns.Add("upind");
        tabela.Columns.Add("upgr");
        foreach (var o in lista)
        {
            var w = tabela.NewRow();
            w["id"] = o.Id;
            w["grupa"] = o.Grupa;
            w["oddnia"] = o.OdDnia;
            w["dodnia"] = o.DoDnia;
            for (var d = 0; d < 7; d++) w[$"d{d}"] = OpisDnia(o.Rodzaj[d], o.Upust[d]);
            w["upind"] = o.UpustIndywidualny ? "tak" : "nie";
            w["upgr"] = o.UpustGrupowy ? "tak" : "nie";
            tabela.Rows.Add(w);
        }
        Gridy.Zasil(_grid, tabela, id);
    }

    /// <summary>
    /// Kinds 1–3 are the three named base prices with upust as a percent off, and kind 4 treats
    /// upust as a fixed amount in złoty. For example, kind 1 with 12.5 gives "podst. -12.5%", kind
    /// 2 with 0 gives "specjalna 1", and any other kind gives "?".
    /// </summary>
    private static string OpisDnia(int rodzaj, decimal upust) => rodzaj switch
    {
        4 => $"{upust:N2} zł",
        1 => upust == 0 ? "podstawowa" : $"podst. -{upust:0.##}%",
        2 => upust == 0 ? "specjalna 1" : $"spec.1 -{upust:0.##}%",
        3 => upust == 0 ? "specjalna 2" : $"spec.2 -{upust:0.##}%",
        _ => "?",
    };

    /// <summary>
    /// Returns null when no row is selected or when the grid's id is not in _okresy.
    /// </summary>
    private OkresCennika? Biezacy()
    {
        var id = Gridy.IdBiezacego(_grid);
        return _okresy.FirstOrDefault(o => o.Id == id);
    }

    private void Popraw()
    {
        if (Biezacy() is { } o) Edytuj(o);
    }

    private void DodajWgBiezacego()
    {
        if (Biezacy() is not { } o) return;
        // dl is the gap in whole days between the start and end dates, so a period from the 1st to
        // the 7th gives dl = 6 and a copy running from the 8th to the 14th.
        var dl = (int)(o.DoDnia - o.OdDnia).TotalDays;
        // The arrays are cloned so that editing the copy cannot change the source period held in
        // _okresy; Id is not set, so the copy counts as a new period.
        Edytuj(new OkresCennika
        {
            Grupa = o.Grupa, OdDnia = o.DoDnia.AddDays(1), DoDnia = o.DoDnia.AddDays(1 + dl),
            Rodzaj = (int[])o.Rodzaj.Clone(), Upust = (decimal[])o.Upust.Clone(), Inne = o.Inne,
        });
    }

    private void Edytuj(OkresCennika o)
    {
        using var f = new FormOkresCennika(_k, o);
        // The list is reloaded only when the editor reports OK.
        if (f.ShowDialog(this) == DialogResult.OK) Odswiez(o.Id);
    }

    private void Usun()
    {
        if (Biezacy() is not { } o) return;
        if (!Ui.Pytanie(this, $"Usunąć okres cennika grupy {o.Grupa} ({o.OdDnia:yyyy-MM-dd} – {o.DoDnia:yyyy-MM-dd})?", "weldaZa", true)) return;
        // The list is reloaded only when the delete call reports success.
        if (Ui.Bezpiecznie(this, () => _k.Cennik.Usun(o.Id), "Usuwanie okresu")) Odswiez();
    }
}

/// <summary>
/// Edits one period; Zapisz writes the user's values into the given object before saving it.
/// </summary>
public sealed class FormOkresCennika : Form
{
    private readonly Kontekst _k;
    private readonly OkresCennika _o;
    private readonly ComboBox _grupa = FormularzPol.Lista(true);
    private readonly DateTimePicker _od = FormularzPol.Data(), _do = FormularzPol.Data();
    private readonly ComboBox[] _rodzaj = new ComboBox[7];
    private readonly NumericUpDown[] _upust = new NumericUpDown[7];
    private readonly CheckBox _upInd = new() { Text = "Uwzględniaj upust indywidualny kontrahenta", AutoSize = true };
    private readonly CheckBox _upGr = new() { Text = "Uwzględniaj upust grupowy", AutoSize = true };

    public FormOkresCennika(Kontekst k, OkresCennika o)
    {
        _k = k;
        _o = o;
        Ui.UstawFormularz(this, o.Id == 0 ? "Nowy okres cennika" : "Okres cennika", new Size(600, 520), true);
        // If reading the price names yields null, these default names label the first three price
        // kinds.
        var nazwy = Ui.Bezpiecznie(this, () => k.Parametry.NazwyCen(), "Odczyt danych") ?? ["podstawowa", "specjalna 1", "specjalna 2"];
        // The group choices are the distinct, non-empty room groups, sorted.
        var grupy = Ui.Bezpiecznie(this, () => k.Pokoje.Lista().Select(p => p.Grupa).Where(g => g.Length > 0).Distinct().OrderBy(g => g).ToArray(), "Odczyt danych");
        if (grupy is not null) _grupa.Items.AddRange(grupy);

        var f = new FormularzPol(2);
        f.Dodaj("Grupa pokoi:", _grupa, 2);
        f.Dodaj("Od dnia:", _od);
        f.Dodaj("Do dnia:", _do);
        f.Naglowek("Cena w poszczególne dni tygodnia");
        for (var i = 0; i < 7; i++)
        {
            var rodz = _rodzaj[i] = FormularzPol.Lista();
            rodz.Items.Add($"Cena {nazwy[0]}");
            rodz.Items.Add($"Cena {nazwy[1]}");
            rodz.Items.Add($"Cena {nazwy[2]}");
            rodz.Items.Add("Kwota podana");
            var upust = _upust[i] = FormularzPol.Liczba(-100, 999999, 2);
            // A for-loop variable is shared by all iterations, so without this copy every handler
            // would see i = 7.
            var idx = i;
            rodz.SelectedIndexChanged += (_, _) => OpisUpustu(idx);
            f.Dodaj(FormCennik.Dni[i] + ":", rodz);
            f.Dodaj("upust (%):", upust);
        }
        f.NowyWiersz();
        f.Dodaj("", _upInd, 2);
        f.Dodaj("", _upGr, 2);
        f.Zakoncz();

        var anulujBt = Ui.Przycisk("Anuluj", (_, _) => Close());
        CancelButton = anulujBt;
        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anulujBt, Ui.PrzyciskGlowny("Zatwierdź", (_, _) => Zapisz(), 110)));

        // Assigning SelectedIndex below raises SelectedIndexChanged, which lets OpisUpustu set
        // each row's label for the loaded kind.
        _grupa.Text = o.Grupa;
        _od.Value = o.OdDnia;
        _do.Value = o.DoDnia;
        for (var i = 0; i < 7; i++)
        {
            // Stored kinds 1–4 map to combo indexes 0–3, and out-of-range kinds are clamped, so 0
            // becomes the base price and 9 becomes the given amount.
            _rodzaj[i].SelectedIndex = Math.Clamp(o.Rodzaj[i], 1, 4) - 1;
            // NumericUpDown rejects a Value outside its Minimum..Maximum range, so the stored
            // value is clamped first.
            _upust[i].Value = Math.Clamp(o.Upust[i], _upust[i].Minimum, _upust[i].Maximum);
        }
        _upInd.Checked = o.UpustIndywidualny;
        _upGr.Checked = o.UpustGrupowy;
    }

    private void OpisUpustu(int i)
    {
        // Looks for the label in the cell to the left of the discount input in the same
        // TableLayoutPanel row; if the parent is not a TableLayoutPanel, nothing changes. Index 3
        // is "Kwota podana".
        var panel = _upust[i].Parent as TableLayoutPanel;
        var etykieta = panel?.GetControlFromPosition(panel.GetColumn(_upust[i]) - 1, panel.GetRow(_upust[i]));
        if (etykieta is not null) etykieta.Text = _rodzaj[i].SelectedIndex == 3 ? "kwota (zł):" : "upust (%):";
    }

    private void Zapisz()
    {
        if (_grupa.Text.Trim().Length == 0) { Ui.Uwaga(this, "Podaj grupę pokoi."); return; }
        if (_do.Value.Date < _od.Value.Date) { Ui.Uwaga(this, "Data końcowa nie może być wcześniejsza niż początkowa."); return; }
        var o = _o;
        o.Grupa = _grupa.Text.Trim();
        o.OdDnia = _od.Value.Date;
        o.DoDnia = _do.Value.Date;
        for (var i = 0; i < 7; i++)
        {
            // Reverses the load mapping: combo index 0–3 becomes kind 1–4.
            o.Rodzaj[i] = _rodzaj[i].SelectedIndex + 1;
            o.Upust[i] = _upust[i].Value;
        }
        // The two flags become two characters, individual discount first, so only the group flag
        // gives "01" and both give "11".
        o.Inne = (_upInd.Checked ? "1" : "0") + (_upGr.Checked ? "1" : "0");
        Ui.Bezpiecznie(this, () =>
        {
            // An overlap leaves the dialog open with nothing saved, so the dates can be corrected.
            if (_k.Cennik.Nachodzi(o)) { Ui.Uwaga(this, "Okres nachodzi na inny okres tej samej grupy pokoi. Popraw daty."); return; }
            _k.Cennik.Zapisz(o);
            DialogResult = DialogResult.OK;
            Close();
        }, "Zapis okresu cennika");
    }
}

/// <summary>Listy wyboru używane przez okna operacyjne.</summary>
public static class FormyPomocniczeWybor
{
    /// <summary>Prosty wybór z listy; zwraca pozycję albo <c>null</c> po anulowaniu.</summary>
    public static T? Wybierz<T>(IWin32Window w, string tytul, string etykieta, IList<T> lista) where T : class
    {
        // An empty list shows a warning and returns null without opening a dialog.
        if (lista.Count == 0) { Ui.Uwaga(w, "Brak pozycji do wyboru."); return null; }
        using var f = new Form();
        Ui.UstawFormularz(f, tytul, new Size(460, 170), true);
        var box = FormularzPol.Lista();
        foreach (var p in lista) box.Items.Add(p);
        box.SelectedIndex = 0;
        var pol = new FormularzPol(1);
        pol.Dodaj(etykieta, box);
        pol.Zakoncz();
        var ok = Ui.PrzyciskGlowny("OK", (_, _) => { f.DialogResult = DialogResult.OK; });
        f.Controls.Add(pol.Panel);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close()), ok));
        f.AcceptButton = ok;
        // The OK button sets DialogResult, which closes the modal form; Anuluj or closing the
        // window gives a different result, which returns null.
        return f.ShowDialog(w) == DialogResult.OK ? box.SelectedItem as T : null;
    }
}
