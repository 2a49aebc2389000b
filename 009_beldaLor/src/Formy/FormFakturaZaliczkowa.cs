/*
 * Collects advance-payment amounts, a customer, dates, payment details and options, then issues an
 * advance invoice through k.Faktury.WystawZaliczke. The constructor builds a two-column grid with
 * one amount field per advance item returned by PozycjeZaliczek. Each change to an amount
 * refreshes the total and, until the payment field has been edited by hand, copies that total into
 * the payment field. When the form is shown, it closes if no advance document type exists and
 * otherwise opens the customer picker. Wykonaj checks the input, issues the document, optionally
 * prints a fiscal receipt, shows the printout and runs the KSeF step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Sala;
using beldaLor.Wspolne;
using WF = System.Windows.Forms;

namespace beldaLor.Formy;

/// <summary>
/// Faktura zaliczkowa: kwoty zaliczek, opcjonalny paragon zaliczkowy i wydruk dokumentu.
/// </summary>
public sealed class FormFakturaZaliczkowa : WF.Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Stays 0 until a customer is picked, and Wykonaj treats 0 as no customer.
    /// </summary>
    private long _kod;
    private readonly WF.Label _klient;
    /// <summary>
    /// Keyed by the item's Indeks, and those keys are passed unchanged as Kwoty when the document
    /// is issued.
    /// </summary>
    private readonly Dictionary<string, WF.NumericUpDown> _kwoty = new();
    private readonly WF.Label _razem;
    private readonly WF.NumericUpDown _zaplata;
    private readonly WF.DateTimePicker _dataSp, _termin;
    private readonly WF.TextBox _dopis;
    private readonly WF.CheckBox _korekta, _paragon;
    private readonly WF.ComboBox _forma;
    /// <summary>
    /// Becomes true the first time the user edits the payment field directly and is never reset, so
    /// from then on Przelicz leaves the payment value alone.
    /// </summary>
    private bool _zaplataReczna;

    public FormFakturaZaliczkowa(Kontekst k)
    {
        _k = k;
        Ui.UstawFormularz(this, "Faktura zaliczkowa", new System.Drawing.Size(560, 520), true);
        _klient = new WF.Label { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new WF.Padding(0, 6, 0, 0), Text = "(nie wybrano)" };
        _razem = new WF.Label { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new WF.Padding(0, 6, 0, 0) };
        _zaplata = new WF.NumericUpDown { Minimum = -99999999, Maximum = 99999999, DecimalPlaces = 2, Width = 120, TextAlign = WF.HorizontalAlignment.Right, ThousandsSeparator = true };
        _dataSp = Ui.Data(110);
        _termin = Ui.Data(110);
        _dopis = new WF.TextBox { Width = 380, MaxLength = 250 };
        _korekta = new WF.CheckBox { Text = "Korekta (zwrot) zaliczki – dokument FK", AutoSize = true };
        _paragon = new WF.CheckBox { Text = "Paragon zaliczkowy (wydruk na drukarce fiskalnej)", AutoSize = true };
        _forma = WyborKontrahenta.FormyPlatnosci(k);

        var siatka = new WF.TableLayoutPanel { Dock = WF.DockStyle.Fill, ColumnCount = 2, Padding = new WF.Padding(12), AutoScroll = true };
        siatka.ColumnStyles.Add(new WF.ColumnStyle(WF.SizeType.Absolute, 170));
        siatka.Controls.Add(Ui.Przycisk("Klient…", (_, _) => WybierzKlienta(), 100));
        siatka.Controls.Add(_klient);

        WF.Button anuluj;

        // A null result gives no amount rows, so only the fixed rows appear.
        foreach (var z in Ui.Bezpiecznie(this, () => k.Faktury.PozycjeZaliczek(), "Odczyt danych") ?? new List<Core.Repozytoria.PozycjaZaliczki>())
        {
            var nud = new WF.NumericUpDown { Minimum = -99999999, Maximum = 99999999, DecimalPlaces = 2, Width = 120, TextAlign = WF.HorizontalAlignment.Right, ThousandsSeparator = true };
            nud.ValueChanged += (_, _) => Przelicz();
            // If two items share an Indeks, the later control replaces the earlier one in the
            // dictionary. Both controls stay in the grid, but only the later one counts in Suma.
            _kwoty[z.Indeks] = nud;
            siatka.Controls.Add(Ui.Etykieta(z.Nazwa ?? ""));
            siatka.Controls.Add(nud);
        }
        siatka.Controls.Add(Ui.Etykieta("Razem"));
        siatka.Controls.Add(_razem);
        siatka.Controls.Add(Ui.Etykieta("Termin płatności"));
        siatka.Controls.Add(_termin);
        siatka.Controls.Add(Ui.Etykieta("Data sprzedaży"));
        siatka.Controls.Add(_dataSp);
        siatka.Controls.Add(Ui.Etykieta("Kwota zapłaty"));
        siatka.Controls.Add(_zaplata);
        siatka.Controls.Add(Ui.Etykieta("Forma płatności"));
        siatka.Controls.Add(_forma);
        siatka.Controls.Add(Ui.Etykieta("Dopis pod dokumentem"));
        siatka.Controls.Add(_dopis);
        // The empty labels fill the first column so that each checkbox lands in the second column.
        siatka.Controls.Add(new WF.Label());
        siatka.Controls.Add(_korekta);
        siatka.Controls.Add(new WF.Label());
        siatka.Controls.Add(_paragon);
        // The Focused check separates user typing from the value set by Przelicz.
        _zaplata.ValueChanged += (_, _) => { if (_zaplata.Focused) _zaplataReczna = true; };
        var wykonaj = Ui.PrzyciskGlowny("Wykonaj", (_, _) => Wykonaj(), 110);
        anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(siatka);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, wykonaj));
        CancelButton = anuluj;
        // The first call fills the total and payment with zero before any amount is entered.
        Przelicz();
        Shown += (_, _) =>
        {
            // If no advance type is found, the warning is shown and the form closes without
            // opening the customer picker.
            if (_k.Faktury.RodzajZaliczki(_k.Ustawienia.FiliaStanowiska, false) is null)
            {
                Ui.Uwaga(this, "Brak dokumentu FZ w spisie dokumentów (parametry dokumentów, procedura 705) – dodaj.", "Brak dokumentu");
                Close();
                return;
            }
            WybierzKlienta();
        };
    }

    /// <summary>
    /// Amounts may be negative, down to -99999999. For example, 100 and 250.50 give 350.50.
    /// </summary>
    private decimal Suma => _kwoty.Values.Sum(n => n.Value);

    private void Przelicz()
    {
        _razem.Text = Ui.Kwota(Suma);
        if (!_zaplataReczna)
            _zaplata.Value = Math.Max(_zaplata.Minimum, Math.Min(_zaplata.Maximum, Suma));
    }

    private void WybierzKlienta()
    {
        var w = WyborKontrahenta.Wybierz(this, _k);
        // Cancelling the picker keeps the previously chosen customer.
        if (w == null) return;
        (_kod, var nazwa) = w.Value;
        _klient.Text = nazwa;
    }

    private void Wykonaj()
    {
        if (_kod == 0) { Ui.Uwaga(this, "Wybierz klienta.", "Faktura zaliczkowa"); return; }
        // Amounts that cancel out, such as 100 and -100, are refused here as well.
        if (Suma == 0m) { Ui.Uwaga(this, "Nie wybrano pozycji dokumentu – wpisz kwotę zaliczki.", "Wybierz zaliczkę"); return; }
        var p = _k.Pracownik;
        // With no logged-in employee, the method returns without any message.
        if (p == null) return;
        var stan = _k.Ustawienia.Stanowisko;
        WynikRachunku wynik;
        RodzajSprzedazy? druk;
        try
        {
            wynik = _k.Faktury.WystawZaliczke(new Core.Repozytoria.DaneZaliczki
            {
                KodKlienta = _kod,
                Kwoty = _kwoty.ToDictionary(x => x.Key, x => x.Value.Value),
                DataSprzedazy = _dataSp.Value.Date,
                Termin = _termin.Value.Date,
                Zaplata = _zaplata.Value,
                FormaPlatnosci = (_forma.SelectedItem as Core.Model.FormaPlatnosci)?.Symbol ?? "G",
                Dopis = _dopis.Text.Trim(),
                Korekta = _korekta.Checked,
                Pracownik = p.Id,
                Stanowisko = stan,
                Filia = _k.Ustawienia.FiliaStanowiska,
                FiliaNumeru = _k.Ustawienia.Filia,
                DokumentKasowy = _k.Parametry.ParStan(stan, 18) != "1",
            });
        }
        catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Faktura zaliczkowa"); return; }
        catch (Exception ex) { Ui.Blad(this, "Wystawienie faktury zaliczkowej nie powiodło się:\n\n" + ex.Message, "beldaLor – błąd"); return; }
        // The document type is looked up again after issuing, using the correction flag. A null
        // result skips the fiscal receipt and the KSeF step, but the printout is still shown.
        druk = _k.Faktury.RodzajZaliczki(_k.Ustawienia.FiliaStanowiska, _korekta.Checked);
        if (_paragon.Checked && druk != null)
            DrukFiskalny.Dokument(this, _k, p, wynik.IdDokumentu, druk with { Fiskal = 1 }, false);
        WydrukDokumentu.Pokaz(this, _k, wynik.IdDokumentu, 1);
        if (druk != null)
            KsefUi.PoWystawieniu(this, _k, wynik.IdDokumentu, druk.Ksef);
        DialogResult = WF.DialogResult.OK;
    }
}
