/*
 * Browses posted raw-material receipt (PZ) documents for a date range and branch. The upper grid
 * lists the documents, and the selected one loads its lines into the lower grid and its supplier
 * into the header label. A reprint, storno or delete acts on the selected document; storno and
 * delete then re-read the list. Editing the raw-material dictionary reloads the lines. Worker
 * rights are read from the context when the buttons are built, each time the context menu opens,
 * and again inside the storno and delete actions.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Druk;
using beldaLor.Sala;
using beldaLor.Wspolne;

using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>
/// Przegląd zaksięgowanych dokumentów przyjęcia surowców: duplikat wydruku, storno,
/// usuwanie dokumentu oraz edycja słownika surowców.
/// </summary>
public sealed class FormPrzegladPZ : Form
{
    /// <summary>
    /// Shared context that supplies the data services, settings, logged-in worker and worker id to
    /// every action.
    /// </summary>
    private readonly Kontekst _k;
    private readonly CustomGrid.CustomDataGridView _dok, _poz;
    /// <summary>
    /// Only the date part of these pickers is sent to the query.
    /// </summary>
    private readonly DateTimePicker _od = Data(110), _do = Data(110);
    /// <summary>
    /// Branch code passed as the list filter.
    /// </summary>
    private readonly TextBox _filia = new() { Width = 50, MaxLength = 10 };
    private readonly Label _dostawca = new() { AutoSize = true, Padding = new Padding(10, 7, 0, 0), ForeColor = Color.DimGray };
    private readonly Label _razem = new() { AutoSize = true, Padding = new Padding(10, 7, 0, 0) };

    public FormPrzegladPZ(Kontekst k)
    {
        _k = k;
        UstawFormularz(this, "Przegląd dokumentów przyjęcia surowców", new Size(1200, 640), dialog: false);

        _dok = Gridy.Nowy("przeglpz_dok", "Dokumenty PZ",
            new Kol("sdow", "Numer", 100), new Kol("dokument", "Dok. dostawcy", 110), new Kol("data", "Data", 115, "yyyy-MM-dd HH:mm"),
            new Kol("datasp", "Data faktury", 85, "yyyy-MM-dd"), new Kol("kod", "Kod", 50), new Kol("kontrahent", "Dostawca", 170),
            new Kol("netto", "Netto", 85, "N2"), new Kol("kwota", "Brutto", 85, "N2"), new Kol("zaplata", "Zapłata", 80, "N2"),
            new Kol("spzaplaty", "Forma", 45), new Kol("wargas", "Wart. gastr.", 85, "N2"), new Kol("dekret", "Dekret", 70),
            new Kol("filia", "Filia", 40), new Kol("id", "Id", 50));

        _poz = Gridy.Nowy("przeglpz_poz", "Pozycje PZ",
            new Kol("ind_typ", "Indeks", 65), new Kol("usluga", "Surowiec", 190), new Kol("ilosc", "Ilość", 75, "N3"),
            new Kol("jm", "J.m.", 40), new Kol("cena", "Cena", 75, "N2"), new Kol("wartosc", "Wartość", 80, "N2"),
            new Kol("vat", "Vat", 35), new Kol("magazyn", "Mag.", 40), new Kol("cena1", "Cena gastr.", 75, "N2"),
            new Kol("id", "Id", 50, "", false));

        // Any selection change, including the one caused by reloading the grid, reloads the lines
        // and supplier header.
        _dok.SelectionChanged += (_, _) => Pozycje();
        _dok.ContextMenuStrip = MenuDokumentu();

        var popPoz = new ContextMenuStrip();
        popPoz.Items.Add("Edycja surowca…", null, (_, _) => EdycjaSurowca());
        _poz.ContextMenuStrip = popPoz;

        var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 7, 8, 0), BackColor = TloPaska };
        // By default the list covers the last three months up to today.
        _od.Value = DateTime.Today.AddMonths(-3);
        _do.Value = DateTime.Today;
        pasek.Controls.AddRange(new Control[] { Etykieta("Od:"), _od, Etykieta("Do:"), _do, Etykieta("Filia:"), _filia,
            Przycisk("Odśwież", (_, _) => Dokumenty(), 90), _razem });
        _filia.Text = k.Ustawienia.Filia;
        // A null worker leaves the branch field disabled, because the comparison with true fails.
        _filia.Enabled = k.Pracownik?.MozeWybieracFilie == true;
        // Leaving the branch field re-reads the list, so a changed branch applies without pressing
        // the refresh button.
        _filia.Leave += (_, _) => Dokumenty();

        var podzial = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 640 };
        podzial.Panel1.Controls.Add(_dok);
        var dolna = new Panel { Dock = DockStyle.Fill };
        dolna.Controls.Add(_poz);
        var naglowekPoz = new Panel { Dock = DockStyle.Top, Height = 32 };
        naglowekPoz.Controls.Add(_dostawca);
        dolna.Controls.Add(naglowekPoz);
        podzial.Panel2.Controls.Add(dolna);

        var storno = Przycisk("Storno", (_, _) => Storno(), 90);
        var usun = Przycisk("Usuń", (_, _) => Usun(), 90);
        // These are the same rights that the context menu and the action methods check.
        storno.Enabled = k.Pracownik?.MozeStornowac == true;
        usun.Enabled = k.Pracownik?.MozeUsuwacDokumenty == true;

        Controls.Add(podzial);
        // The fill panel was added first, so it is laid out last and takes only the space left by
        // the top bar and the button bar.
        Controls.Add(pasek);
        Controls.Add(PasekPrzyciskow(
            Przycisk("Zamknij", (_, _) => Close(), 90),
            usun,
            storno,
            Przycisk("Excel", (_, _) => _dok.SaveGridToExcel(true), 70),
            PrzyciskGlowny("Drukuj duplikat", (_, _) => Duplikat(), 120)));

        // The first read happens on Load, after the form and its controls exist.
        Load += (_, _) => Dokumenty();
    }

    private ContextMenuStrip MenuDokumentu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Drukuj duplikat", null, (_, _) => Duplikat());
        m.Items.Add(new ToolStripSeparator());
        var usun = m.Items.Add("Storno", null, (_, _) => Storno());
        var skasuj = m.Items.Add("Usuń", null, (_, _) => Usun());
        // The menu items are enabled again on every opening, so they follow the current worker's
        // rights.
        m.Opening += (_, _) =>
        {
            usun.Enabled = _k.Pracownik?.MozeStornowac == true;
            skasuj.Enabled = _k.Pracownik?.MozeUsuwacDokumenty == true;
        };
        return m;
    }

    /// <summary>
    /// zaznacz is the id of the row to select after the reload; 0 means no particular row. If the
    /// read fails, the method returns early and the grid keeps its old contents.
    /// </summary>
    private void Dokumenty(long zaznacz = 0)
    {
        var t = Bezpiecznie(this, () => _k.Zakupy.Dokumenty(_filia.Text, _od.Value.Date, _do.Value.Date), "Odczyt danych");
        if (t is null) return;
        Gridy.Zasil(_dok, t, zaznacz);
        // If no id was requested and the grid landed on its first row, the cursor moves to the
        // first visible cell of the last row.
        if (zaznacz == 0 && _dok.Rows.Count > 0 && _dok.CurrentRow?.Index == 0)
            _dok.CurrentCell = _dok.Rows[^1].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
        // Totals are summed over all fetched rows, for example two documents with netto 100 and 50
        // show netto 150.00.
        _razem.Text = $"Dokumentów: {t.Rows.Count}   netto {Kwota(t.Rows.Cast<DataRow>().Sum(r => r.Dec("netto")))}   brutto {Kwota(t.Rows.Cast<DataRow>().Sum(r => r.Dec("kwota")))}";
        // Called explicitly because the selection may not change when the same row stays current.
        Pozycje();
    }

    private void Pozycje()
    {
        // An id of 0 means no current document, so the lines grid is cleared and the header
        // becomes empty.
        long id = Gridy.IdBiezacego(_dok);
        _poz.DataSource = id == 0 ? null : Bezpiecznie(this, () => _k.Zakupy.PozycjeDokumentu(id), "Odczyt danych");
        var d = id == 0 ? null : Bezpiecznie(this, () => _k.Zakupy.Dokument(id), "Odczyt danych");
        // The tax id part is appended only when it is non-empty after trimming.
        _dostawca.Text = d is null ? "" : $"Dostawca: {d.Long("kod")}  {d.Str("kto").Trim()} {d.Str("kto1").Trim()}   {d.Str("ulica").Trim()} {d.Str("miasto").Trim()}"
                                       + (d.Str("nip").Trim().Length > 0 ? "   NIP " + d.Str("nip").Trim() : "");
    }

    /// <summary>
    /// Returns null after warning the user when no row is selected, so callers simply stop.
    /// </summary>
    private DataRow? Biezacy()
    {
        var r = Gridy.WierszBiezacy(_dok);
        if (r is null) Uwaga(this, "Wybierz dokument.", "beldaLor");
        return r;
    }

    /// <summary>
    /// Dla inwentaryzacji z różnicami – podgląd raportu różnic z wydrukiem;
    /// dla pozostałych dokumentów – duplikat wydruku PZ.
    /// </summary>
    private void Duplikat()
    {
        var r = Biezacy();
        if (r is null) return;
        // The prefix test ignores case. An INW- document whose difference report is empty falls
        // through to the ordinary PZ duplicate.
        if (r.Str("sdow").Trim().StartsWith("INW-", StringComparison.OrdinalIgnoreCase)
            && _k.Inwentaryzacja.RaportRoznic(r.Long("id")).Rows.Count > 0)
        {
            var stronyINW = Bezpiecznie(this, () => _k.Inwentaryzacja.WydrukRoznic(r.Long("id"), _k.Ustawienia.Naglowek), "Raport różnic inwentaryzacyjnych");
            if (stronyINW != null)
                FormPodgladBonu.PokazZDrukiem(this, "Raport różnic inwentaryzacyjnych " + r.Str("sdow").Trim(), stronyINW);
            return;
        }
        DrukPZ.Drukuj(this, _k, r.Long("id"), duplikat: true);
    }

    // STORNO: najpierw prawa (30), potem pytanie, na koniec storno dokumentu.
    private void Storno()
    {
        // Rights are checked again here, whatever state the button was in.
        if (_k.Pracownik?.MozeStornowac != true)
        { Uwaga(this, "Brak uprawnienia do storna dokumentów (30).", "beldaLor"); return; }
        var r = Biezacy();
        if (r is null) return;
        long id = r.Long("id");
        // An earlier storno does not block this one; it only adds a warning line to the
        // confirmation text.
        string kto = _k.Zakupy.Stornowany(id) ? "\n\nUwaga: ten dokument był już stornowany." : "";
        if (!Pytanie(this, $"Czy jesteś pewien, że chcesz wykonać storno dokumentu: {r.Str("sdow").Trim()}?{kto}", "Uwaga", true)) return;
        // The id returned by Storno is passed as the row to select after the reload. An
        // InvalidOperationException is shown as a plain warning, and any other exception is shown
        // as an error.
        try { Dokumenty(_k.Zakupy.Storno(id, _k.IdPracownika)); }
        catch (InvalidOperationException e) { Uwaga(this, e.Message, "Storno"); }
        catch (Exception e) { Blad(this, "Storno nie powiodło się:\n\n" + e.Message, "beldaLor – błąd"); }
    }

    // USUWANIE: prawa (31), pytanie, usunięcie dokumentu.
    private void Usun()
    {
        if (_k.Pracownik?.MozeUsuwacDokumenty != true)
        { Uwaga(this, "Brak uprawnienia do usuwania dokumentów (31).", "beldaLor"); return; }
        var r = Biezacy();
        if (r is null) return;
        if (!Pytanie(this, $"Czy jesteś pewien, że chcesz skasować dokument: {r.Str("sdow").Trim()}?", "Uwaga", true)) return;
        // The list is re-read only when the deletion succeeded, and no particular row is requested
        // for selection.
        if (Bezpiecznie(this, () => { _k.Zakupy.UsunDokument(r.Long("id"), _k.IdPracownika); }, "Usuwanie dokumentu")) Dokumenty();
    }

    /// <summary>Edycja słownika surowców; po zamknięciu odświeża pozycje dokumentu.</summary>
    private void EdycjaSurowca()
    {
        // The dialog opens in edit mode rather than pick mode and is disposed on exit. The lines
        // are reloaded whatever the dialog result, so edited names appear at once.
        using var f = FormSlownik.Surowce(_k, wybor: false);
        f.ShowDialog(this);
        Pozycje();
    }
}
