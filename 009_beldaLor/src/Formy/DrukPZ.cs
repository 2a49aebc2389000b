/*
 * Prints a PZ receipt document as an original or a duplicate. The repository builds the print
 * lines, and the document's "sdow" field supplies a title. Both go to a preview window that can
 * also print.
 */
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>Wydruk dokumentu PZ, oryginał/duplikat.</summary>
internal static class DrukPZ
{
    public static void Drukuj(IWin32Window w, Kontekst k, long id, bool duplikat)
    {
        var linie = Bezpiecznie(w, () => k.Zakupy.Wydruk(id, k.Ustawienia.Naglowek, duplikat), "Wydruk dokumentu PZ");
        if (linie == null) return;
        // The "sdow" value is trimmed and used as the title. If the document is not found, the id
        // is used instead, so id 42 gives the caption "Dokument 42" or "Duplikat 42".
        string tytul = k.Zakupy.Dokument(id)?.Str("sdow").Trim() ?? id.ToString();
        FormPodgladBonu.PokazZDrukiem(w, (duplikat ? "Duplikat " : "Dokument ") + tytul, linie);
    }
}
