using System.Windows.Forms;
using weldaZa.Core.Dane;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Logika;

namespace weldaZa.Wspolne;

/// <summary>
/// Wydruk paragonu posprzedażowego na stanowiskowej drukarce fiskalnej
/// (patrz protokoły w weldaZa.Core/Fiskalne).
/// </summary>
public static class DrukFiskalny
{
    /// <summary>
    /// Po wystawieniu dokumentu: ewentualnie pytanie i wydruk paragonu.
    /// </summary>
    public static bool PoWystawieniu(IWin32Window w, Kontekst k, string? fiskal, string numer, Func<ParagonFiskalny> paragon)
    {
        // fiskal decides whether a receipt is printed at all, whether the user is asked first, and
        // the default answer to that question.
        var (fisk, wyborPytaniem, brakTerminala) = Fiskalizacja.Decyzja(fiskal);
        if (!fisk)
            return false;
        if (!k.Fiskalna.Ustawienia.Wlaczona)
        {
            // A fiskal value of "1" means a receipt is required, so the user is told it was not
            // printed; other values end silently.
            if (fiskal!.Trim() == "1")
                Ui.Uwaga(w, "Ten rodzaj dokumentu wymaga paragonu fiskalnego, ale drukarka fiskalna nie jest włączona na tym stanowisku (Narzędzia › Drukarka fiskalna). "
                           + "Paragon można wydrukować później z przeglądu dokumentów.", "weldaZa");
            return false;
        }
        // With brakTerminala the default answer is "no".
        if (wyborPytaniem && !Ui.Pytanie(w, "Drukować paragon na drukarce fiskalnej?", "Wystawianie dokumentu", !brakTerminala))
            return false;
        return Drukuj(w, k, numer, paragon);
    }

    /// <summary>
    /// Wykonanie wydruku z obsługą błędów (komunikat + ponowienie: ewentualnie po uzupełnieniu
    /// papieru w drukarce). Paragon trafia do dziennika zdarzeń. Zwraca: czy wydrukowano.
    /// </summary>
    public static bool Drukuj(IWin32Window w, Kontekst k, string numer, Func<ParagonFiskalny> paragon)
    {
        // A failure while building the receipt ends here, before the printer is touched.
        ParagonFiskalny p;
        try { p = paragon(); }
        catch (Exception ex) { Ui.Uwaga(w, "Nie można przygotować paragonu: " + ex.Message, "Paragon fiskalny"); return false; }
        p.Numer = numer;
        while (true)
        {
            // The cursor is restored in finally on every pass, including a retry.
            var kursor = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                k.Fiskalna.Drukuj(p);
                k.Dziennik.Zapisz(0, 0, k.IdPracownika, 0, $"Paragon fiskalny do {numer} na {p.Suma:0.00}|net");
                return true;
            }
            catch (NiepewnyWynikException ex)
            {
                // Wynik niepewny: paragon mógł się wydrukować – nie pytamy o ponowienie (ryzyko
                // podwójnego paragonu).
                k.Dziennik.Zapisz(0, 0, k.IdPracownika, 0, $"Paragon fiskalny do {numer} – wynik niepewny|net");
                Ui.Uwaga(w, ex.Message + "\n\nJeśli paragon się nie wydrukował, wydrukuj go ponownie z przeglądu dokumentów.", "Paragon fiskalny");
                return false;
            }
            catch (Exception ex) when (ex is BladDrukarkiException or IOException or InvalidOperationException)
            {
                // InvalidOperationException is shown with no retry, because printing the same
                // receipt again cannot change the outcome.
                if (ex is InvalidOperationException)   // ponowienie tym samym paragonem nie ma sensu
                {
                    Ui.Uwaga(w, ex.Message, "Paragon fiskalny");
                    return false;
                }
                // Only a printer error or an IOException offers Retry; any other answer returns
                // false.
                if (MessageBox.Show(w, ex.Message + "\n\nTransakcja na drukarce została anulowana. Ponowić wydruk paragonu?",
                        "Paragon fiskalny", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                    return false;
            }
            finally { Cursor.Current = kursor; }
        }
    }
}
