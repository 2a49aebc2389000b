/*
 * Prints an order's items as kitchen tickets through k.Bony.Drukuj, handing it a callback that
 * sends each printer's lines either to an on-screen preview or to a Windows printer. It then shows
 * one warning box per error it gets back and returns the overall result.
 */
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Druk;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

// ---------------------------------------------------------------------------
// BonyKuchenne — wydruk bonów i praca z drukarkami Windows.
// ---------------------------------------------------------------------------
public static class BonyKuchenne
{
    public static bool Drukuj(IWin32Window w, Kontekst k, Pracownik prac, Zamowienie z, IReadOnlyList<string> nazwyDan)
    {
        // The callback returns true once Wyslij returns, so the user learns of problems only
        // through wynik.Bledy below.
        WynikBonow wynik = k.Bony.Drukuj(z, prac, k.Ustawienia.Stanowisko, nazwyDan,
            k.Ustawienia.WaskieBony, k.Ustawienia.BonyBezPolskichZnakow,
            (d, linie, tytul) => { Wyslij(w, d, linie, tytul); return true; });
        foreach (string blad in wynik.Bledy)
        {
            MessageBox.Show(w, blad + "\n\nPozycje zostają do ponownego wydruku.", "Wydruk bonu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return wynik.Ok;
    }

    public static void Wyslij(IWin32Window w, DrukarkaBonowDane d, IReadOnlyList<string> linie, string tytul)
    {
        // A printer named EKRAN, in any letter case and ignoring surrounding spaces, opens a modal
        // preview instead of printing, but only while Tryb3 is 0; any other Tryb3 value sends the
        // lines to DrukarkiWindows.Wyslij.
        if (d.Nazwa.Trim().Equals("EKRAN", StringComparison.OrdinalIgnoreCase) && d.Tryb3 == 0)
        {
            using var podglad = new FormPodgladBonu(tytul, linie);
            podglad.ShowDialog(w);
            return;
        }

        DrukarkiWindows.Wyslij(d, linie, tytul);
    }

    public static void Graficznie(string drukarka, IReadOnlyList<string> linie, string tytul)
    {
        DrukarkiWindows.Graficznie(drukarka, linie, tytul);
    }
}
