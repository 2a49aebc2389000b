/*
 * Closes a stock period. The user picks a cut-off moment, enters a password and can preview the
 * stock, back up the whole database or run the closing. The closing records the stock as an
 * opening-balance document and removes earlier PZ and stocktake documents. All three actions go
 * through k.Inwentaryzacja. The backup and the closing both require HasloOk to pass first, and
 * each asks for a confirmation. The closing can also set the warehouse opening-balance date,
 * depending on the checkbox.
 */
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// „Zamknięcie okresu”: stany surowców na wskazaną chwilę zapisywane są jako bilans otwarcia
/// (INW-Zamknięcie), a dokumenty PZ i inwentaryzacji sprzed tej chwili – usuwane.
/// </summary>
public sealed class FormZamkniecieOkresu : Form
{
    public FormZamkniecieOkresu(Kontekst k)
    {
        Ui.UstawFormularz(this, "Zamknięcie okresu", new System.Drawing.Size(560, 300), true);

        var haslo = new TextBox { Width = 140, UseSystemPasswordChar = true };
        var dzien = Ui.DataGodzina(140);
        // Defaults to midnight at the start of today.
        dzien.Value = DateTime.Today;
        var bilans = new CheckBox
        {
            Text = "Ustaw datę bilansu otwarcia magazynu na dzień zamknięcia", AutoSize = true,
            Checked = true
        };

        // The panel has two columns, so the controls fill its cells in pairs, label first and
        // value second.
        var uklad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        uklad.Controls.Add(Ui.Etykieta("Do dnia i godziny"));
        uklad.Controls.Add(dzien);
        uklad.Controls.Add(Ui.Etykieta("Hasło"));
        uklad.Controls.Add(haslo);
        // An empty label fills the first column so that the checkbox lands in the second column,
        // under the inputs.
        uklad.Controls.Add(new Label());
        uklad.Controls.Add(bilans);
        var opis = new Label
        {
            AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0), ForeColor = Color.DimGray,
            Padding = new Padding(0, 8, 0, 0),
            Text = "Stany surowców na magazynach na wskazaną chwilę zostaną zapisane jako dokument " +
                   "bilansu otwarcia (INW-Zamknięcie, B.O.), a dokumenty PZ i inwentaryzacji sprzed tej daty " +
                   "– usunięte (wcześniej zapisywana jest kopia tabel dokupz i obrpz)."
        };
        uklad.Controls.Add(opis);
        uklad.SetColumnSpan(opis, 2);
        Controls.Add(uklad);

        Button podglad = Ui.Przycisk("Podgląd stanów", (_, _) =>
        {
            // Previews the stock one second before the chosen moment, e.g. picking midnight shows
            // the state at 23:59:59 of the previous day.
            var dane = Ui.Bezpiecznie(this, () => k.Inwentaryzacja.StanyNaZamkniecie(dzien.Value.AddSeconds(-1)),
                "Odczyt danych");
            if (dane == null)
            {
                return;
            }

            var linie = new List<string>(k.Ustawienia.Naglowek) { "" };
            linie.Add($"STANY NA ZAMKNIĘCIE OKRESU   {dzien.Value:yyyy-MM-dd HH:mm}");
            linie.Add("");
            linie.Add($"{"Indeks",-6} {"Nazwa",-26} {"Mag",3} {"Stan",12} {"Cena zak.",10} {"Wartość",12}");
            // Names are cut to 26 characters to keep the columns aligned, and each row value is
            // the stock multiplied by the purchase price, rounded to 2 decimals.
            linie.AddRange(dane.Select(x => $"{x.Indeks,-6} {(x.Nazwa.Length > 26 ? x.Nazwa[..26] : x.Nazwa),-26} {x.Magazyn,3} {x.Stan,12:N3} {x.CenaZak,10:N2} {Math.Round(x.Stan * x.CenaZak, 2),12:N2}"));
            // The total rounds the unrounded sum of the products once, so it can differ by a cent
            // from adding up the rounded row values.
            linie.Add($"{"Razem",-64} {Math.Round(dane.Sum(x => x.Stan * x.CenaZak), 2),12:N2}");
            FormPodgladBonu.PokazZDrukiem(this, "Stany na zamknięcie okresu", linie);
        }, 120);

        // Compares the typed text with a fixed value and shows a warning when it does not match.
        // Both the backup and the closing check it before asking anything else.
        bool HasloOk()
        {
            if (haslo.Text == "abfg")
            {
                return true;
            }

            Ui.Uwaga(this, "Błędne hasło.");
            return false;
        }

        Button kopia = Ui.Przycisk("Kopia bazy", (_, _) =>
        {
            if (!HasloOk() || !Ui.Pytanie(this, "Utworzyć kopię całej bazy (nowa baza wrest{rrrrmmdd} na " +
                                                "tym samym serwerze)?", "Kopia", false))
            {
                return;
            }

            // A wait cursor is shown while the call blocks the UI thread, and the finally block
            // restores it even on failure.
            Cursor = Cursors.WaitCursor;
            try
            {
                Ui.Info(this, "Kopia bazy zapisana jako: " + k.Inwentaryzacja.KopiaBazy(), "beldaLor");
            }
            catch (Exception ex)
            {
                Ui.Blad(this, "Kopia bazy nie powiodła się:\n\n" + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }, 100);

        Button wykonaj = Ui.PrzyciskGlowny("Wykonaj", (_, _) =>
        {
            if (!HasloOk())
            {
                return;
            }

            if (!Ui.Pytanie(this, $"Zamknąć okres na dzień {dzien.Value:yyyy-MM-dd HH:mm}?\n\n" +
                                  "Dokumenty PZ i inwentaryzacji sprzed tej chwili zostaną usunięte, " +
                                  "a stany zapisane jako bilans otwarcia. Zalecana jest wcześniej kopia bazy.",
                    "Zamknięcie okresu"))
            {
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // Unlike the preview, the closing is given the exact chosen moment, together with
                // the flag that decides whether the opening-balance date is set.
                WynikZamkniecia z = k.Inwentaryzacja.ZamknijOkres(dzien.Value, k.IdPracownika, bilans.Checked);
                Ui.Info(this, $"Okres zamknięty.\n\nBilans otwarcia: dokument id {z.IdBilansu}, " +
                              $"pozycji {z.Pozycji}.\nUsunięto dokumentów: {z.UsunieteDokumenty}, " +
                              $"pozycji: {z.UsunietePozycje}.\n" +
                              $"Kopie tabel: {string.Join(", ", z.Kopie)}." +
                              (bilans.Checked ? $"\nData bilansu otwarcia: {dzien.Value:yyyy-MM-dd HH:mm}." : ""),
                    "beldaLor");
                // The form closes only on success. On an exception the error is shown and the
                // inputs stay available for another attempt.
                Close();
            }
            catch (Exception ex)
            {
                Ui.Blad(this, "Zamknięcie okresu nie powiodło się:\n\n" + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }, 110);

        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 90), wykonaj, kopia, podglad));
    }
}
