/*
 * Issues one collective invoice covering the given documents. The constructor asks
 * k.Faktury.Projekt for a draft, which holds the payer, dates, amount, documents and any documents
 * already invoiced. It resolves the payer to a slowodb id and shows the contractor's code, name
 * and address. The contractor button can replace that id, and the Wystaw handler later reads the
 * same captured variable. A successful issue stores IdFaktury, prints the invoice and sets OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;
using WF = System.Windows.Forms;

namespace beldaLor.Formy;

/// <summary>Okno wystawiania faktury zbiorczej: kontrahent, data, numer.</summary>
public sealed class FormFakturaZbiorcza : WF.Form
{
    /// <summary>
    /// Stays 0 unless WystawFaktureZbiorcza returns an id.
    /// </summary>
    public long IdFaktury { get; private set; }

    public FormFakturaZbiorcza(Kontekst k, IReadOnlyList<long> dokumenty)
    {
        Ui.UstawFormularz(this, "Wystawianie faktury", new System.Drawing.Size(560, 280), true);
        var projekt = k.Faktury.Projekt(dokumenty);
        // When several rows share the payer code, MIN(id) picks the lowest id. An id of 0 counts
        // as no contractor, and Wystaw refuses it.
        var idSlowodb = k.Baza.SkalarLong("SELECT MIN(id) FROM slowodb WHERE kod=@k",
            new { k = projekt.KodPlatnika });

        var kontrahent = new WF.Label { AutoSize = true, MaximumSize = new System.Drawing.Size(380, 0), Font = Ui.CzcionkaPogrubiona, Padding = new WF.Padding(0, 6, 0, 0) };
        // The local function reads the captured idSlowodb, so it shows whichever contractor is
        // current each time it runs.
        void ZaladujKontrahenta()
        {
            var w = k.Plan.Kontrahent(idSlowodb);
            kontrahent.Text = w == null ? "(nie wybrano)"
                : $"{w.Long("kod")} {w.Str("kto").Trim()} {w.Str("miasto").Trim()} {w.Str("ulica").Trim()}";
        }
        ZaladujKontrahenta();
        var data = Ui.Data(110);
        data.Value = projekt.Data;
        var termin = Ui.Data(110);
        // The term is never earlier than the issue date. For example, a draft term three days
        // before the draft date is replaced by the date itself.
        termin.Value = projekt.Termin < projekt.Data ? projekt.Data : projekt.Termin;
        var numer = new WF.TextBox { Width = 200, MaxLength = 100, PlaceholderText = "(automatycznie)" };

        var siatka = new WF.TableLayoutPanel { Dock = WF.DockStyle.Fill, ColumnCount = 2, Padding = new WF.Padding(12) };
        siatka.Controls.Add(Ui.Przycisk("Kontrahent…", (_, _) =>
        {
            using var s = FormSlownik.Goscie(k, wybor: true);
            // A cancelled picker or a returned id of 0 leaves the current contractor unchanged.
            if (s.ShowDialog(this) == WF.DialogResult.OK && s.WybraneId != 0) { idSlowodb = s.WybraneId; ZaladujKontrahenta(); }
        }, 110));
        siatka.Controls.Add(kontrahent);
        siatka.Controls.Add(Ui.Etykieta("Data wystawienia"));
        siatka.Controls.Add(data);
        siatka.Controls.Add(Ui.Etykieta("Termin płatności"));
        siatka.Controls.Add(termin);
        siatka.Controls.Add(Ui.Etykieta("Nr faktury"));
        siatka.Controls.Add(numer);
        siatka.Controls.Add(Ui.Etykieta("Do zapłaty brutto"));
        // The suffix warns when the documents belong to more than one payer.
        siatka.Controls.Add(new WF.Label { Text = Ui.Kwota(projekt.Kwota) + $"   ({projekt.Dokumenty.Count} dok., zapłacono {Ui.Kwota(projekt.Zaplacono)})" +
            (projekt.IluPlatnikow > 1 ? $"   – {projekt.IluPlatnikow} płatników!" : ""),
            AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new WF.Padding(0, 6, 0, 0) });

        var wykonaj = Ui.PrzyciskGlowny("Wystaw", (_, _) =>
        {
            if (idSlowodb == 0) { Ui.Uwaga(this, "Wybierz kontrahenta.", "beldaLor"); return; }
            try
            {
                // Both dates lose their time part. The number text is passed as typed, even when
                // it is empty.
                IdFaktury = k.Faktury.WystawFaktureZbiorcza(projekt.Dokumenty, idSlowodb, data.Value.Date, termin.Value.Date,
                    numer.Text, k.IdPracownika, k.Ustawienia.FiliaStanowiska);
                // An exception thrown while printing is caught the same way, after IdFaktury has
                // already been set.
                PrzegladFakturZbiorczych.Drukuj(this, k, IdFaktury, duplikat: false);
                DialogResult = WF.DialogResult.OK;
            }
            catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Faktura zbiorcza"); }
            catch (Exception ex) { Ui.Blad(this, "Wystawienie faktury nie powiodło się:\n\n" + ex.Message, "beldaLor – błąd"); }
        }, 110);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(siatka);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, wykonaj));
        CancelButton = anuluj;
        // The warning only informs the user; issuing is still allowed.
        if (projekt.JuzZafakturowane.Count > 0)
            Shown += (_, _) => Ui.Uwaga(this, "Dokumenty są już objęte fakturą zbiorczą: " + string.Join(", ", projekt.JuzZafakturowane), "Faktura zbiorcza");
    }
}
