/*
 * A dialog that builds a bill for one order. It shows the order's items in a grid and lets the
 * user choose the document type, payment form, payment amount, discount, guest and extra text,
 * then issues the document through _k.Rozliczenie.Wystaw. Each action that changes the order or a
 * choice ends in Odswiez, which reloads the items from storage and recomputes the totals, the VAT
 * table and the button captions. The Load handler re-reads the order and guest before the first
 * display. A successful issue fills Wynik, runs printing and KsefUi, and closes the dialog with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Druk;
using beldaLor.Formy;
using beldaLor.Kontrakt;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Wystawianie rachunku: pozycje, rodzaj dokumentu, forma płatności, gość, upusty</summary>
public sealed class FormRachunek : Form
{
    private readonly Kontekst _k;
    private readonly Pracownik _prac;
    /// <summary>
    /// Not readonly because UstawGoscia replaces it with a fresh copy from _k.Sala.Pobierz, so the
    /// flags read later follow the stored order.
    /// </summary>
    private Zamowienie _zam;
    /// <summary>
    /// Never empty after the constructor, so _rodzaje[0] always has an element.
    /// </summary>
    private readonly List<RodzajSprzedazy> _rodzaje;
    private readonly List<FormaPlatnosci> _formy;
    private RodzajSprzedazy _rodzaj;
    private FormaPlatnosci _forma;
    /// <summary>
    /// Payment has three modes. Both fields unset means paying the full amount, _bezWplaty means
    /// zero, and _wplata holds an explicit amount; PrzelaczWplate and KwotaWplaty keep the two
    /// fields from being set together.
    /// </summary>
    private decimal? _wplata;
    private bool _bezWplaty;

    /// <summary>
    /// Stays null unless Wystaw succeeds, so a caller can read it after the dialog returns OK.
    /// </summary>
    public WynikRachunku? Wynik { get; private set; }

    private string _dopisy = "";
    /// <summary>
    /// Replaced on every Odswiez; Wplata and KwotaWplaty read DoZaplaty from the latest totals.
    /// </summary>
    private SumyRachunku _sumy = new SumyRachunku();
    /// <summary>
    /// AutoGenerateColumns is false, so only the seven columns added in the constructor are shown,
    /// bound to item properties by DataPropertyName.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 11) };
    private readonly Label _gosc = new() { Dock = DockStyle.Fill, Font = Dotyk.Srednia, Padding = new Padding(6) };
    private readonly Label _podsumowanie = new() { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 12), Padding = new Padding(6) };
    private readonly Label _doZaplaty = new() { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI Semibold", 22), TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        ForeColor = System.Drawing.Color.DarkGreen };
    /// <summary>
    /// Captions of these buttons are written by Odswiez, so they start empty.
    /// </summary>
    private readonly Button _bRodzaj, _bForma, _bUpust, _bWplata, _bDopisy;
    private readonly DateTimePicker _dataSp = new() { Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill, Font = Dotyk.Srednia };
    private readonly DateTimePicker _termin = new() { Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill, Font = Dotyk.Srednia };

    public FormRachunek(Kontekst k, Pracownik prac, Zamowienie zam)
    {
        _k = k; _prac = prac; _zam = zam;
        Dotyk.Ustaw(this, $"Wystawianie rachunku – zamówienie {zam.Id}, stolik {zam.Stolik}", new System.Drawing.Size(1100, 720));
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimumSize = new System.Drawing.Size(900, 600);
        // Document types are filtered by the station's branch and blocking setting; if none
        // remain, a receipt type is added as the only choice.
        _rodzaje = k.Rozliczenie.RodzajeDokumentow(k.Ustawienia.FiliaStanowiska, k.Ustawienia.BlokadaDokumentow);
        if (_rodzaje.Count == 0) _rodzaje.Add(k.Rozliczenie.Paragon());
        _rodzaj = _rodzaje[0];
        _formy = k.Parametry.FormyPlatnosci();
        // Defaults to the form matching the order's symbol, otherwise the first configured form;
        // First throws if no forms are configured.
        _forma = _formy.FirstOrDefault(f => f.Symbol == zam.FormaPlatnosci) ?? _formy.First();

        _grid.Columns.Add(Kol("Indeks", "Indeks", 80));
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Nazwa", HeaderText = "Potrawa", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(Kol("Ilosc", "Ilość", 70, "0.###"));
        _grid.Columns.Add(Kol("CenaCennikowa", "Cena", 85, "N2"));
        _grid.Columns.Add(Kol("Upust", "Upust %", 75, "0.##"));
        _grid.Columns.Add(Kol("Wartosc", "Wartość", 95, "N2"));
        _grid.Columns.Add(Kol("Vat", "VAT", 50));
        _grid.RowTemplate.Height = 30;

        _bRodzaj = Dotyk.Przycisk("", (_, _) => WybierzRodzaj());
        _bForma = Dotyk.Przycisk("", (_, _) => WybierzForme());
        _bUpust = Dotyk.Przycisk("Upust %", (_, _) => Upust());
        _bWplata = Dotyk.Przycisk("", (_, _) => PrzelaczWplate());
        _bDopisy = Dotyk.Przycisk("Dopisy", (_, _) => Dopisy());
        foreach (var p in new[] { _bRodzaj, _bForma, _bUpust, _bWplata, _bDopisy }) p.Font = Dotyk.Pogrubiona;
        // Only staff with the discount right (position 14) can change discounts here.
        _bUpust.Enabled = prac.Moze(14);

        var gorne = new TableLayoutPanel { Dock = DockStyle.Top, Height = 110, ColumnCount = 2, BackColor = Ui.TloPaska };
        gorne.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        gorne.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        gorne.Controls.Add(_gosc, 0, 0);
        var bgo = Dotyk.Przycisk("Gość…", (_, _) => ZmienGoscia());
        bgo.Font = Dotyk.Pogrubiona;
        gorne.Controls.Add(bgo, 1, 0);

        var prawa = new TableLayoutPanel { Dock = DockStyle.Right, Width = 330, ColumnCount = 2, RowCount = 7, Padding = new Padding(4) };
        prawa.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        prawa.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Seven equal rows of 100/7, about 14.29 percent each.
        for (int i = 0; i < 7; i++) prawa.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 7));
        prawa.Controls.Add(_bRodzaj, 0, 0); prawa.SetColumnSpan(_bRodzaj, 2);
        prawa.Controls.Add(_bForma, 0, 1); prawa.SetColumnSpan(_bForma, 2);
        prawa.Controls.Add(_bWplata, 0, 2);
        prawa.Controls.Add(Dotyk.Przycisk("Kwota wpłaty…", (_, _) => KwotaWplaty()), 1, 2);
        prawa.Controls.Add(_bUpust, 0, 3);
        prawa.Controls.Add(_bDopisy, 1, 3);
        prawa.Controls.Add(new Label { Text = "Data sprzedaży", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 4);
        prawa.Controls.Add(_dataSp, 1, 4);
        prawa.Controls.Add(new Label { Text = "Termin płatności", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 5);
        prawa.Controls.Add(_termin, 1, 5);
        prawa.Controls.Add(_podsumowanie, 0, 6); prawa.SetColumnSpan(_podsumowanie, 2);

        var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 84, ColumnCount = 3, Padding = new Padding(6) };
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        dol.Controls.Add(Dotyk.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }), 0, 0);
        dol.Controls.Add(_doZaplaty, 1, 0);
        var bWys = Dotyk.Przycisk("Wystaw dokument", (_, _) => Wystaw(), System.Drawing.Color.SeaGreen);
        dol.Controls.Add(bWys, 2, 0);

        // WinForms docks controls in reverse z-order, so dol, gorne and prawa take their edges
        // first and the grid, added first, fills what is left.
        Controls.Add(_grid); Controls.Add(prawa); Controls.Add(gorne); Controls.Add(dol);
        // With no CancelButton, Escape does not close the dialog; only the Anuluj button sets
        // Cancel.
        CancelButton = null;
        // If the order was deleted elsewhere, the exception thrown by UstawGoscia goes to
        // Ui.Bezpiecznie instead of escaping Load.
        Load += (_, _) => Ui.Bezpiecznie(this, () => { UstawGoscia(false); Odswiez(); }, "Rachunek");
    }

    private static DataGridViewTextBoxColumn Kol(string pole, string naglowek, int szer, string? format = null)
    {
        var c = new DataGridViewTextBoxColumn { DataPropertyName = pole, HeaderText = naglowek, Width = szer };
        // Only formatted numeric columns are right-aligned; Indeks and Vat keep the default
        // alignment.
        if (format != null) { c.DefaultCellStyle.Format = format; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
        return c;
    }

    /// <summary>Ustawia nagłówek „gościa", aktualizuje upust z kartoteki gości i ceny specjalne</summary>
    private void UstawGoscia(bool poZmianie)
    {
        // Re-read on every call so that UpustSpecjalny, AutoCena and KodGoscia reflect storage,
        // not the copy passed in.
        _zam = _k.Sala.Pobierz(_zam.Id) ?? throw new InvalidOperationException("Zamówienie zostało usunięte na innym stanowisku.");
        DataRow? kon = _k.Rozliczenie.Kontrahent(_zam.KodGoscia);
        // After a guest change the guest discount is always reapplied. On first load it is applied
        // only when no special discount exists, so a manual discount survives reopening the
        // dialog.
        if (poZmianie || !_zam.UpustSpecjalny) _k.Rozliczenie.UstawUpustGoscia(_zam.Id, _zam.UpustGoscia);
        // Runs, with its message, on every call while AutoCena is positive, including the initial
        // load.
        if (_zam.AutoCena > 0) { _k.Rozliczenie.CenySpecjalne(_zam.Id, _zam.AutoCena); Ui.Info(this, "Zmieniono ceny na specjalne ceny gościa.", "Uwaga"); }
        // An unknown guest code gives a one-line fallback; otherwise there are three lines, with
        // the postal code stripped of leading and trailing dashes.
        _gosc.Text = kon == null ? $"Gość: kod {_zam.KodGoscia} – brak w słowniku"
            : $"Gość: {kon.Long("kod")}  {kon.Str("kto").Trim()} {kon.Str("kto1").Trim()}\n" +
              $"{kon.Str("kodpocz").Trim().Trim('-')} {kon.Str("miasto").Trim()}, {kon.Str("ulica").Trim()}\n" +
              $"NIP: {kon.Str("nip").Trim()}     upust gościa: {kon.Dec("upust"):0.##}%";
    }

    private void ZmienGoscia()
    {
        using var f = FormSlownik.Goscie(_k, true);
        // A cancelled picker or a missing dictionary row leaves the guest unchanged.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        DataRow? row = _k.Slowniki.Pobierz(SlownikiRepo.Goscie, f.WybraneId);
        if (row == null) return;
        // Passing true forces the new guest's discount onto the order before totals are refreshed.
        Ui.Bezpiecznie(this, () => { _k.Sala.UstawGoscia(_zam.Id, row.Long("kod")); UstawGoscia(true); Odswiez(); }, "Zmiana gościa");
    }

    private void Upust()
    {
        // A new discount replaces any existing one, so the user must confirm when a special
        // discount is already set.
        if (_zam.UpustSpecjalny && !Ui.Pytanie(this, "Został już nadany upust, ponowne nadanie upustu zlikwiduje nadane upusty. Kontynuować?", "beldaLor", true)) return;
        decimal? u = FormLiczby.Pobierz(this, 'U');
        if (u == null) return;
        // A discount of 0 clears the local flag, so the next Upust call does not ask for
        // confirmation.
        Ui.Bezpiecznie(this, () => { _k.Sala.UstawRabat(_zam.Id, u.Value); _zam.UpustSpecjalny = u.Value != 0; Odswiez(); }, "Upust");
    }

    private void WybierzRodzaj()
    {
        // With a single document type there is nothing to choose.
        if (_rodzaje.Count <= 1) return;
        var wyb = FormWybor.Wybierz(this, "Rodzaj dokumentu", _rodzaje.Select(r => (r.ToString(), r)), 220, 80);
        if (wyb != null) { _rodzaj = wyb; Odswiez(); }
    }

    private void WybierzForme()
    {
        var wyb = FormWybor.Wybierz(this, "Forma płatności", _formy.Select(f => (f.ToString(), f)), 200, 80);
        if (wyb != null) { _forma = wyb; Odswiez(); }
    }

    private void PrzelaczWplate()
    {
        // From an explicit amount or no payment it goes back to the full amount; from the full
        // amount it goes to no payment.
        if (_bezWplaty || _wplata != null) { _bezWplaty = false; _wplata = null; }
        else _bezWplaty = true;
        Odswiez();
    }

    private void KwotaWplaty()
    {
        // The prompt shows the current amount due so the user can enter a partial or larger
        // payment.
        decimal? v = FormLiczby.Pobierz(this, 'R', null, $"Wpłata – do zapłaty {_sumy.DoZaplaty:N2}");
        if (v == null) return;
        _wplata = v.Value; _bezWplaty = false; Odswiez();
    }

    private void Dopisy()
    {
        using var f = new FormOpis(Array.Empty<string>(), _dopisy, 250);
        if (f.ShowDialog(this) == DialogResult.OK) { _dopisy = f.Opis; Odswiez(); }
    }

    /// <summary>
    /// With DoZaplaty 120.50 the default gives 120.50, no payment gives 0, and an entered 100 gives
    /// 100.
    /// </summary>
    private decimal Wplata => _bezWplaty ? 0 : (_wplata ?? _sumy.DoZaplaty);

    private void Odswiez()
    {
        // Items come from storage each time, so price and discount changes made by other calls
        // show up here.
        var pozycje = _k.Rozliczenie.Pozycje(_zam.Id);
        _grid.DataSource = pozycje;
        _sumy = _k.Rozliczenie.Sumy(pozycje);
        StawkiVat vat = _k.Parametry.StawkiVat();
        var linie = new List<string> { $"{"",-7}{"Netto",9}{"VAT",8}{"Brutto",10}" };
        // WgVat maps each rate to a gross amount; net and VAT per rate are derived from that gross
        // through StawkiVat, in rate order.
        foreach (var (s, w) in _sumy.WgVat.OrderBy(x => x.Key))
        {
            decimal brutto = w;
            linie.Add($"{vat.Opis(s),-7}{vat.Netto(brutto, s.ToString()),9:N2}{vat.Vat(brutto, s.ToString()),8:N2}{brutto,10:N2}");
        }
        linie.Add($"{"Razem",-7}{_sumy.Netto,9:N2}{_sumy.Vat,8:N2}{_sumy.Brutto,10:N2}");
        // A deposit line appears only when the deposit is nonzero.
        if (_sumy.Kaucja != 0) linie.Add($"Kaucja {_sumy.Kaucja,27:N2}");
        _podsumowanie.Text = string.Join("\n", linie);
        _doZaplaty.Text = $"Do zapłaty: {_sumy.DoZaplaty:N2}";
        _bRodzaj.Text = "Dokument: " + _rodzaj;
        _bForma.Text = "Płatność: " + _forma;
        _bWplata.Text = _bezWplaty ? "Bez wpłaty" : _wplata != null ? $"Wpłata {_wplata:N2}" : "Wpłata całości";
        _bWplata.BackColor = _bezWplaty ? System.Drawing.Color.MistyRose : System.Drawing.Color.FromArgb(235, 238, 243);
        _bDopisy.Text = _dopisy.Length > 0 ? "Dopisy ✓" : "Dopisy";
        // Items with discounts 10, 10 and 0 give one distinct value and the caption "Upust 10%";
        // two different values give "Upust *".
        var upusty = pozycje.Where(p => p.Upust != 0).Select(p => p.Upust).Distinct().ToList();
        _bUpust.Text = upusty.Count == 0 ? "Upust %" : upusty.Count == 1 ? $"Upust {upusty[0]:0.##}%" : "Upust *";
    }

    private void Wystaw()
    {
        // The row count comes from the last Odswiez.
        if (_grid.Rows.Count == 0) { Ui.Uwaga(this, "Zamówienie nie ma pozycji.", "beldaLor"); return; }
        // A guest is required. The picker is offered, and if no guest is chosen the issue stops.
        if (_zam.KodGoscia == 0)
        {
            ZmienGoscia();
            if (_zam.KodGoscia == 0) return;
        }
        if (!FormPotwierdz.Zapytaj(this, "Wystawiam dokument – jestem pewien", "Pomyłka, rezygnacja z rachunku")) return;

        string korOryg = ""; DateTime korData = DateTime.Today;
        // Corrections and documents with Ksef equal to 2 need the original's number and date; a
        // cancelled dialog or an empty number stops the issue.
        if (_rodzaj.Korekta || _rodzaj.Ksef == 2)
        {
            using var fk = new FormKorekta(_k, "");
            if (fk.ShowDialog(this) != DialogResult.OK || fk.Numer.Length == 0) return;
            korOryg = fk.Numer; korData = fk.Data;
        }

        // The sale time joins the picked date with the current time of day. DokumentKasowy is true
        // unless station parameter 18 equals "1".
        var dane = new DaneRachunku
        {
            IdZamowienia = _zam.Id, Rodzaj = _rodzaj, KodGoscia = _zam.KodGoscia, FormaPlatnosci = _forma.Symbol,
            DataSprzedazy = _dataSp.Value.Date + DateTime.Now.TimeOfDay,
            Termin = _termin.Value.Date, Zaplata = Wplata, Dopisy = _dopisy, NumerOryginalu = korOryg, DataOryginalu = korData,
            Pracownik = _prac.Id, Stanowisko = _k.Ustawienia.Stanowisko, Filia = _k.Ustawienia.FiliaStanowiska,
            FiliaNumeru = _k.Ustawienia.Filia, Osob = _zam.Osob, Rola = _zam.Rola,
            PodmianaMagazynow = _k.Ustawienia.PodmianaMagazynow,
            DokumentKasowy = _k.Parametry.ParStan(_k.Ustawienia.Stanowisko, 18) != "1",
        };
        Wynik = Ui.Bezpiecznie(this, () => _k.Rozliczenie.Wystaw(dane), "Wystawienie dokumentu");
        // A null result leaves the dialog open with Wynik null, so the user can retry or cancel.
        if (Wynik == null) return;
        // fiskalizacja / wydruki / wysyłka do KSeF
        if (_rodzaj.Fiskal > 0 || _rodzaj.FakturaFiskalna)
            DrukFiskalny.Dokument(this, _k, _prac, Wynik.IdDokumentu, _rodzaj);
        else if (_rodzaj.Wydruki > 0)
            WydrukDokumentu.Pokaz(this, _k, Wynik.IdDokumentu, _rodzaj.Wydruki);
        // KsefUi is called for every issued document, with the type's Ksef value.
        KsefUi.PoWystawieniu(this, _k, Wynik.IdDokumentu, _rodzaj.Ksef);
        DialogResult = DialogResult.OK; Close();
    }
}
