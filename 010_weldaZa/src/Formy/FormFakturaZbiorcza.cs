/*
 * Issues, logs and prints a consolidated invoice for the given document ids. The constructor reads
 * the guest and invoice kind and shows them with the passed document text and gross amount. Wystaw
 * issues the invoice, writes a journal entry, sets IdFaktury and the OK result, then prints it
 * with the configured payment forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;
using weldaZa.Wydruki;

namespace weldaZa.Formy;

/// <summary>
/// Okno wystawiania faktury zbiorczej do wskazanych dokumentów.
/// </summary>
public sealed class FormFakturaZbiorcza : Form
{
    private readonly Kontekst _k;
    private readonly List<long> _ids;
    private readonly DateTimePicker _data = FormularzPol.Data(), _termin = FormularzPol.Data();
    private readonly TextBox _numer = new() { PlaceholderText = "(automatycznie)" }, _uwagi = FormularzPol.Wielowierszowy(54);

    /// <summary>Identyfikator wystawionej faktury; <c>0</c> gdy okno zostało anulowane.</summary>
    public long IdFaktury { get; private set; }

    public FormFakturaZbiorcza(Kontekst k, List<long> ids, string dokumenty, decimal kwota, DateTime data, DateTime termin, long kod)
    {
        _k = k;
        _ids = ids;
        Ui.UstawFormularz(this, "Wystawianie faktury zbiorczej", new Size(560, 420), true);
        var gosc = Ui.Bezpiecznie(this, () => k.Goscie.Pobierz(kod), "Odczyt danych");
        var rodzaj = Ui.Bezpiecznie(this, () => k.Dokumenty.RodzajFakturyZbiorczej(), "Odczyt danych");

        var f = new FormularzPol(1);
        f.Dodaj("Kontrahent:", new Label
        {
            Text = $"{kod}: {gosc?.NazwaPelna}  {gosc?.Adres}",
            AutoEllipsis = true,
            Font = Ui.CzcionkaPogrubiona,
        });
        f.Dodaj("Do dokumentów:", new Label { Text = dokumenty, AutoEllipsis = true });
        f.Dodaj("Do zapłaty brutto:", new Label { Text = Ui.Kwota(kwota) + " zł", Font = Ui.CzcionkaPogrubiona });
        f.Dodaj("Rodzaj:", new Label { Text = rodzaj?.ToString() ?? "?" });
        f.Dodaj("Nr faktury:", _numer);
        f.Dodaj("Data wystawienia:", _data);
        f.Dodaj("Termin płatności:", _termin);
        f.Dodaj("Uwagi:", _uwagi);
        f.Zakoncz();
        _data.CustomFormat = _termin.CustomFormat = "yyyy-MM-dd";
        // Dates with a year of 1900 or earlier, such as DateTime.MinValue, are replaced by today.
        _data.Value = data.Year > 1900 ? data : DateTime.Today;
        _termin.Value = termin.Year > 1900 ? termin : DateTime.Today;

        var glowny = Ui.PrzyciskGlowny("Wystaw i drukuj", (_, _) => Wystaw(), 130);
        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close()), glowny));
    }

    private void Wystaw()
    {
        (long Id, string Numer) wynik = default;
        // Issuing and the journal entry run in one guarded call; on failure the window stays open
        // and IdFaktury stays 0.
        if (!Ui.Bezpiecznie(this, () =>
        {
            wynik = _k.Dokumenty.WystawFaktureZbiorcza(_ids, _data.Value, _termin.Value, _uwagi.Text.Trim(), _k.IdPracownika, _numer.Text);
            _k.Dziennik.Zapisz(0, 0, _k.IdPracownika, 0, $"Faktura zbiorcza {wynik.Numer} do {_ids.Count} dok.|net");
        }, "Faktura zbiorcza")) return;
        // IdFaktury and OK are set before printing, so a print failure still leaves the invoice
        // reported as issued to the caller.
        IdFaktury = wynik.Id;
        DialogResult = DialogResult.OK;
        // If reading the payment forms yields null, printing gets an empty list.
        var formy = Ui.Bezpiecznie(this, () => _k.Parametry.FormyPlatnosci(), "Odczyt danych") ?? new();
        Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujFaktureZbiorcza(this, _k, wynik.Id, formy), "Wydruk faktury");
        Close();
    }
}
