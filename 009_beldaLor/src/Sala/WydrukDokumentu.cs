/*
 * Builds the text of a printed sales document and shows it in a preview dialog with a print
 * button. Linie reads the document, its type, buyer, VAT rates and payment forms through the
 * Kontekst. It then queries the document's item rows, sums gross amounts per VAT symbol and
 * formats everything as fixed-width text lines. Pokaz gets those lines from Linie and, when
 * printing, passes the same lines to BonyKuchenne.Graficznie once per copy.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;

namespace beldaLor.Sala;

/// <summary>
/// Wydruk zatwierdzonego dokumentu sprzedaży.
/// </summary>
internal static class WydrukDokumentu
{
    /// <summary>Linie wydruku dokumentu z nagłówkiem, nabywcą, pozycjami i rozliczeniem.</summary>
    public static List<string> Linie(Kontekst k, long idDokumentu)
    {
        // An unknown id throws; Pokaz wraps this call and simply returns when it gets null back.
        var d = k.Rozliczenie.Dokument(idDokumentu) ?? throw new InvalidOperationException($"Brak dokumentu id={idDokumentu}");
        var rodzaj = k.Rozliczenie.Rodzaj(d.Long("typ"));
        var kontrahent = k.Rozliczenie.Kontrahent(d.Long("kod"));
        var vat = k.Parametry.StawkiVat();
        var formy = k.Parametry.FormyPlatnosci();
        var linie = new List<string>();
        linie.AddRange(k.Ustawienia.Naglowek);
        linie.Add("");
        linie.Add($"{rodzaj?.Nazwa ?? "Dokument"} nr {d.Str("sdow").Trim()}");
        linie.Add($"Data wystawienia: {d["data"]:yyyy-MM-dd}   sprzedaży: {d["datasp"]:yyyy-MM-dd}");
        if (kontrahent != null)
        {
            linie.Add("");
            linie.Add("Nabywca:");
            foreach (string s in new[] { kontrahent.Str("kto"), kontrahent.Str("kto1"),
                $"{kontrahent.Str("kodpocz").Trim()} {kontrahent.Str("miasto").Trim()}", kontrahent.Str("ulica") })
                if (s.Trim().Trim('-').Length > 0)
                    linie.Add("  " + s.Trim());
            if (kontrahent.Str("nip").Trim().Length > 0)
                linie.Add("  NIP: " + kontrahent.Str("nip").Trim());
        }
        linie.Add(new string('-', 48));
        var pozycje = k.Baza.Zapytanie(
                "SELECT o.ind_typ, o.usluga, o.ilosc, o.cena, o.upust, s.vat FROM obroty o " +
                "LEFT JOIN slpotraw s ON s.ind_typ=o.ind_typ WHERE o.idd=@id ORDER BY o.id", new { id = idDokumentu })
            .Rows.Cast<DataRow>().ToList();
        int lp = 0;
        // The sorted dictionary keeps the VAT summary rows ordered by symbol.
        var podVat = new SortedDictionary<string, decimal>();
        foreach (DataRow r in pozycje)
        {
            // The item gross is quantity times price rounded to two places, e.g. 3 x 4.99 = 14.97.
            // The per-symbol totals add up these rounded values.
            decimal brutto = Math.Round(r.Dec("ilosc") * r.Dec("cena"), 2);
            string symVat = r.Str("vat").Trim();
            podVat[symVat] = podVat.GetValueOrDefault(symVat) + brutto;
            linie.Add($"{++lp,2}. {r.Str("usluga").Trim()}");
            linie.Add($"{r.Dec("ilosc"),12:0.###} x {r.Dec("cena"),10:N2}  {symVat,-2}{brutto,16:N2}");
        }
        linie.Add(new string('-', 48));
        linie.Add($"{"Stawka",-10}{"Netto",12}{"VAT",12}{"Brutto",14}");
        foreach (var (sym, kwota) in podVat)
            linie.Add($"{vat.Opis(sym.Length > 0 ? sym[0] : 'A'),-10}{vat.Netto(kwota, sym),12:N2}{vat.Vat(kwota, sym),12:N2}{kwota,14:N2}");
        linie.Add(new string('-', 48));
        if (d.Dec("kaucja") != 0m)
            linie.Add($"{"Kaucja:",-20}{d.Dec("kaucja"),28:N2}");
        // The amount due adds the deposit to the document amount, e.g. 100.00 + 5.00 = 105.00.
        linie.Add($"{"RAZEM DO ZAPŁATY:",-20}{d.Dec("kwota") + d.Dec("kaucja"),28:N2}");
        string fp = d.Str("spzaplaty").Trim();
        // When no configured payment form has this symbol, the raw symbol is printed.
        linie.Add($"Forma płatności: {formy.FirstOrDefault(f => f.Symbol == fp)?.ToString() ?? fp}   termin: {d["termin"]:yyyy-MM-dd}");
        if (d.Dec("zaplata") != 0m)
            linie.Add($"Zapłacono: {d.Dec("zaplata"):N2}");
        // The note is read only when the result table has that column.
        string info = d.Table.Columns.Contains("dopisy1") ? d.Str("dopisy1").Trim() : "";
        if (info.Length > 0) { linie.Add(""); linie.Add(info); }
        linie.Add("");
        var wystawil = k.Pracownicy.Pobierz(d.Long("prac"));
        // When no employee is found, the raw employee number is printed in invariant format.
        linie.Add("Wystawił: " + (wystawil?.NazwaPelna ?? d.Long("prac").ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return linie;
    }

    public static void Pokaz(System.Windows.Forms.IWin32Window w, Kontekst k, long idDokumentu, int kopii)
    {
        var linie = Wspolne.Ui.Bezpiecznie<List<string>>(w, () => Linie(k, idDokumentu), "Wydruk dokumentu");
        if (linie == null)
            return;
        using var f = new FormPodgladBonu("Wydruk dokumentu", linie);
        var drukuj = Wspolne.Ui.Przycisk($"Drukuj ({Math.Max(1, kopii)})", (_, _) =>
        {
            Wspolne.Ui.Bezpiecznie(f, () =>
            {
                // A copy count below 1 is raised to 1, matching the button label.
                for (int i = 0; i < Math.Max(1, kopii); i++)
                    BonyKuchenne.Graficznie("", linie, "Dokument");
            }, "Wydruk dokumentu");
            f.Close();
        }, 100);
        // The button goes into the form's first FlowLayoutPanel; First throws if the form has
        // none.
        f.Controls.OfType<System.Windows.Forms.FlowLayoutPanel>().First().Controls.Add(drukuj);
        f.ShowDialog(w);
    }
}
