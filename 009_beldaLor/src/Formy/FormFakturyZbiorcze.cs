/*
 * Shows the collective invoices issued within a date range in an upper grid and the documents
 * covered by the selected invoice in a lower grid. Loading the form, clicking Search, changing the
 * invoice selection and each successful edit all reload data through the Faktury service on the
 * shared context. Printing, changing the payer and deleting act on the invoice row that is current
 * at that moment. Each service call goes through Ui.Bezpiecznie, which returns null or false on
 * failure, and the form then stops without changing what is shown.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CustomGrid;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Druk;
using beldaLor.Sala;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>Przegląd faktur zbiorczych z okresu — dokumenty faktury, druk duplikatu lub kopii, zmiana odbiorcy i usunięcie.</summary>
public sealed class FormFakturyZbiorcze : Form
{
    private readonly Kontekst _k;
    private readonly CustomDataGridView _fak, _dok;
    /// <summary>
    /// Start and end of the search range, each 110 wide, passed unchanged to FakturyZbiorcze.
    /// </summary>
    private readonly DateTimePicker _od = Data(110), _do = Data(110);
    /// <summary>
    /// Shows the invoice count and the totals of the rows that were last loaded.
    /// </summary>
    private readonly Label _razem = new() { AutoSize = true, Padding = new Padding(10, 7, 0, 0) };

    public FormFakturyZbiorcze(Kontekst k)
    {
        _k = k;
        UstawFormularz(this, "Przegląd faktur zbiorczych", new Size(1150, 620));

        _fak = Gridy.Nowy("przegfak_fak", "Faktury zbiorcze", [
            new("dokument", "Faktura", 120), new("data", "Data", 85, "yyyy-MM-dd"), new("termin", "Termin", 85, "yyyy-MM-dd"),
            new("kod", "Kod", 50), new("platnik", "Płatnik", 200), new("nip", "NIP", 100),
            new("kwotan", "Netto", 85, "N2"), new("vat", "VAT", 75, "N2"), new("kwota", "Brutto", 85, "N2"),
            new("zaplata", "Zapłata", 85, "N2"), new("pozostalo", "Pozostało", 85, "N2"),
            new("dokumentow", "Dok.", 45), new("id", "Id", 50, Widoczna: false)]);
        _dok = Gridy.Nowy("przegfak_dok", "Dokumenty faktury", [
            new("sdow", "Dokument", 110), new("data", "Data", 120, "yyyy-MM-dd HH:mm"), new("kwota", "Kwota", 85, "N2"),
            new("zaplata", "Zapłata", 85, "N2"), new("spzaplaty", "Forma", 45), new("id", "Id", 50)]);
        _fak.SelectionChanged += (_, _) => Dokumenty();
        _fak.CellFormatting += (_, e) =>
        {
            // An invoice with more than 1.00 left to pay is shown in red, so an unpaid remainder
            // of 0.50 stays black.
            if (e.RowIndex >= 0 && _fak.Rows[e.RowIndex].DataBoundItem is DataRowView v && v["pozostalo"] is decimal p && p > 1m) // rozliczona ⇒ czarny
                e.CellStyle!.ForeColor = Color.Firebrick;
        };

        // Usunięcie przywraca objęte nią dokumenty do puli do ponownego zafakturowania. Właściwe uprawnienie to 31.
        var kontekst = new ContextMenuStrip();
        kontekst.Items.Add("Drukuj duplikat", null, (_, _) => Druk(true));
        kontekst.Items.Add("Drukuj kopię", null, (_, _) => Druk(false));
        kontekst.Items.Add(new ToolStripSeparator());
        var usun = kontekst.Items.Add("Usuń (zwolnij dokumenty)", null, (_, _) => Usun());
        kontekst.Items.Add("Zmień odbiorcę", null, (_, _) => ZmienOdbiorce());
        // Permission is checked each time the menu opens, so the delete item follows the current
        // employee on the context.
        kontekst.Opening += (_, _) => usun.Enabled = _k.Pracownik?.MozeUsuwacDokumenty == true;
        _fak.ContextMenuStrip = kontekst;

        // Prawy przycisk na dokumencie — jego wydruk bez wychodzenia z faktury.
        var km = new ContextMenuStrip();
        km.Items.Add("Drukuj duplikat dokumentu", null, (_, _) => { long id = Gridy.IdBiezacego(_dok); if (id > 0) WydrukDokumentu.Pokaz(this, _k, id, 1); });
        _dok.ContextMenuStrip = km;

        // The default range runs from the first day of the current month to today.
        _od.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _do.Value = DateTime.Today;
        var filtr = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 7, 8, 0), BackColor = Ui.TloPaska };
        filtr.Controls.Add(Ui.Etykieta("Od:"));
        filtr.Controls.Add(_od);
        filtr.Controls.Add(Ui.Etykieta("Do:"));
        filtr.Controls.Add(_do);
        filtr.Controls.Add(Ui.Przycisk("Szukaj", (_, _) => Faktury(), 90));
        filtr.Controls.Add(_razem);

        var podzial = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360 };
        podzial.Panel1.Controls.Add(_fak);
        podzial.Panel2.Controls.Add(_dok);
        Controls.Add(podzial);
        // The fill panel is added before the docked bars, so WinForms lays it out last and it
        // takes only the space they leave.
        Controls.Add(filtr);
        var usunDok = Ui.Przycisk("Usuń", (_, _) => Usun(), 80);
        // This button is enabled once, at construction, and Usun checks the permission again when
        // it runs.
        usunDok.Enabled = k.Pracownik?.MozeUsuwacDokumenty == true;
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
            usunDok,
            Ui.Przycisk("Zmień odbiorcę", (_, _) => ZmienOdbiorce(), 120),
            Ui.Przycisk("Excel", (_, _) => _fak.SaveGridToExcel(true), 70),
            Ui.PrzyciskGlowny("Drukuj duplikat", (_, _) => Druk(true), 120)));
        Load += (_, _) => Faktury();
    }

    /// <summary>
    /// A nonzero zaznacz is passed to Gridy.Zasil so that ZmienOdbiorce can keep the edited invoice
    /// selected after the reload.
    /// </summary>
    private void Faktury(long zaznacz = 0)
    {
        var t = Ui.Bezpiecznie(this, () => _k.Faktury.FakturyZbiorcze(_od.Value, _do.Value), "Odczyt danych");
        if (t == null) return;
        Gridy.Zasil(_fak, t, zaznacz);
        // Totals cover every loaded row, so two invoices of 100.00 and 50.50 gross, with 0 and
        // 50.50 unpaid, give 150.50 gross and 50.50 remaining.
        _razem.Text = $"Faktur: {t.Rows.Count}   brutto {Ui.Kwota(t.Rows.Cast<DataRow>().Sum(r => r.Dec("kwota")))}   pozostało {Ui.Kwota(t.Rows.Cast<DataRow>().Sum(r => r.Dec("pozostalo")))}";
        // The document grid is refreshed for whichever invoice is current after the reload.
        Dokumenty();
    }

    private void Dokumenty()
    {
        long id = Gridy.IdBiezacego(_fak);
        // An id of 0 means there is no current invoice, so the document grid is cleared.
        _dok.DataSource = id == 0 ? null : Ui.Bezpiecznie(this, () => _k.Faktury.DokumentyFaktury(id), "Odczyt danych");
    }

    private void Druk(bool duplikat)
    {
        long id = Gridy.IdBiezacego(_fak);
        if (id > 0) PrzegladFakturZbiorczych.Drukuj(this, _k, id, duplikat);
    }

    /// <summary>Zmiana płatnika przy istniejącej fakturze, z ponownym wydrukiem faktury.</summary>
    private void ZmienOdbiorce()
    {
        long id = Gridy.IdBiezacego(_fak);
        // The user confirms before the payer dictionary opens, and nothing happens if no invoice
        // is current.
        if (id == 0 || !Ui.Pytanie(this, "Zmieniasz płatnika?", "Zmiana odbiorcy faktury")) return;
        using var f = FormSlownik.Goscie(_k, true);
        // The dialog is closed without a choice, or no payer id was returned, so the invoice is
        // left unchanged.
        if (f.ShowDialog(this) != DialogResult.OK || f.WybraneId == 0) return;
        if (!Ui.Bezpiecznie(this, () => _k.Faktury.ZmienOdbiorce(id, f.WybraneId))) return;
        // After a successful change, the invoice is printed as an original, not a duplicate, so it
        // carries the new payer.
        PrzegladFakturZbiorczych.Drukuj(this, _k, id, false);
        Faktury(zaznacz: id);
    }

    private void Usun()
    {
        // The permission is checked here because both the button and the context menu call this
        // method.
        if (_k.Pracownik?.MozeUsuwacDokumenty != true) { Ui.Uwaga(this, "Brak uprawnienia do usuwania dokumentów (31).", "beldaLor"); return; }
        var w = Gridy.WierszBiezacy(_fak);
        if (w == null) return;
        if (!Ui.Pytanie(this, "Usunąć fakturę zbiorczą " + w.Str("dokument").Trim()
            + "? Objęte nią dokumenty zostaną zwolnione i będzie można je ponownie zafakturować.", "Uwaga"))
            return;
        // The list is reloaded without a selection because the invoice is gone.
        if (Ui.Bezpiecznie(this, () => { _k.Faktury.UsunFaktureZbiorcza(w.Long("id")); })) Faktury();
    }
}

/// <summary>Wspólne pokazanie wydruku faktury zbiorczej — używane po wystawieniu i przy zmianie odbiorcy.</summary>
internal static class PrzegladFakturZbiorczych
{
    public static void Drukuj(IWin32Window w, Kontekst k, long idFaktury, bool duplikat)
    {
        // The header comes from the settings, and the duplicate flag chooses both the printed text
        // and the preview title.
        var linie = Ui.Bezpiecznie(w, () => k.Faktury.Wydruk(idFaktury, k.Ustawienia.Naglowek, duplikat), "Wydruk faktury zbiorczej");
        if (linie != null) FormPodgladBonu.PokazZDrukiem(w, duplikat ? "Duplikat faktury" : "Faktura zbiorcza", linie);
    }
}
