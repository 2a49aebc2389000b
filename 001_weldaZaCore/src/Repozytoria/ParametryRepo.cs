using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Dostęp do tabeli <c>startmag</c>.
///
/// Para (<c>pomeg</c>, <c>tresc</c>) ma dwa znaczenia zależnie od zakresu:
/// dla pozycji menu — klucz i tekst; dla parametrów — identyfikator parametru i jego wartość.
/// </summary>
public sealed class ParametryRepo
{
    private readonly Baza _baza;
    private Dictionary<int, (string Tresc, string Jaka, string Nrtpor)>? _cache;

    public ParametryRepo(Baza baza) => _baza = baza;

    /// <summary>Wyzerowanie bufora — po zapisie tabeli <c>startmag</c>.</summary>
    public void Odswiez() => _cache = null;

    private Dictionary<int, (string Tresc, string Jaka, string Nrtpor)> Wszystkie()
    {
        // The whole table is loaded once and reused until Odswiez clears the cache, so edits to
        // startmag stay invisible until then.
        if (_cache is not null) return _cache;
        var rezultat = _baza.Zapytanie("SELECT pomeg, tresc, jaka, nrtpor FROM startmag ORDER BY pomeg");
        // Rows are grouped by pomeg and only the first row of each group is kept, so a duplicated
        // key never throws here; later duplicates are ignored.
        return _cache = rezultat.Rows.Cast<DataRow>()
            .GroupBy(r => r.Int("pomeg"))
            .ToDictionary(g => g.Key, g => (g.First().Str("tresc"), g.First().Str("jaka"), g.First().Str("nrtpor")));
    }

    /// <summary>
    /// Treść pozycji menu lub wartość parametru; <paramref name="domyslna"/> gdy brak wiersza lub treść jest pusta.
    /// </summary>
    public string Tresc(int pomeg, string domyslna = "") =>
        Wszystkie().TryGetValue(pomeg, out var w) && w.Tresc.Trim().Length > 0 ? w.Tresc.Trim() : domyslna;

    /// <summary>Drugie pole pary (<c>jaka</c>); <paramref name="domyslna"/> gdy brak wiersza lub pole jest puste.</summary>
    public string Jaka(int pomeg, string domyslna = "") =>
        Wszystkie().TryGetValue(pomeg, out var w) && w.Jaka.Trim().Length > 0 ? w.Jaka.Trim() : domyslna;

    /// <summary>Nazwy wariantów cen — <c>401001</c>/<c>401002</c>/<c>401003</c>.</summary>
    public string[] NazwyCen() =>
        new[] { Tresc(401001, "podstawowa"), Tresc(401002, "specjalna 1"), Tresc(401003, "specjalna 2") };

    /// <summary>
    /// Nazwy haków wyposażenia — dziesięć parametrów 8001…8010.
    /// </summary>
    public string[] NazwyWyposazenia()
    {
        // Domyślne wartości — parametry startmag 8001-8010.
        string[] domyslne = { "Łazienka", "Wanna", "Prysznic", "Posprzątany", "Telewizor", "Radio",
            "Nowa wykładzina", "Telefon", "Świeżo malowany", "Wyłączony z eksploatacji" };
        return Enumerable.Range(0, Model.Pokoj.IloscWyposazenia).Select(i => Tresc(8001 + i, domyslne[i])).ToArray();
    }

    /// <summary>
    /// Formy płatności — wiersze 25001…25049: <c>tresc</c> w postaci litera + " - " + opis.
    /// Bez wpisów — awaryjnie sama gotówka.
    /// </summary>
    public Dictionary<string, string> FormyPlatnosci()
    {
        var wynik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pomeg, wiersz) in Wszystkie())
        {
            // The bounds are exclusive, so only 25001 to 25049 count; 25000 and 25050 are skipped.
            if (pomeg <= 25000 || pomeg >= 25050) continue;
            var tresc = wiersz.Tresc.Trim();
            if (tresc.Length == 0) continue;
            var myslnik = tresc.IndexOf('-');
            // The key is the first character of the trimmed text and the dictionary ignores case,
            // so "g - Cash" and "G - Card" collide and the later row wins. Without a dash after
            // the first character the whole text becomes the description.
            wynik[tresc[..1]] = myslnik > 0 ? tresc[(myslnik + 1)..].Trim() : tresc;
        }
        // With no usable row the result always holds at least cash, so callers never get an empty
        // list.
        if (wynik.Count == 0) wynik["G"] = "Gotówka";
        return wynik;
    }

    /// <summary>
    /// Stawki VAT z tabeli <c>startmag</c> — wiersz 111111, sześć pozycji po 5 znaków (A–F).
    /// </summary>
    public Dictionary<string, decimal> StawkiVat()
    {
        // The defaults also cover "0" and "Z", which the stored row can never override because
        // only A to F are read.
        var wynik = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = 23m, ["B"] = 8m, ["C"] = 5m, ["D"] = 0m, ["E"] = 0m, ["F"] = 0m, ["0"] = 0m, ["Z"] = 0m,
        };
        var wiersz = Wszystkie().TryGetValue(111111, out var w) ? w.Tresc : "";
        const string litery = "ABCDEF";
        // Each rate takes five characters, so "23.00 8.00 5.00" gives A=23, B=8, C=5. A short row
        // fills only the letters it covers and the rest keep their defaults.
        for (var i = 0; i * 5 + 5 <= wiersz.Length && i < 6; i++)
        {
            // Invariant culture means a comma decimal does not parse as a fraction, and an
            // unparsable slice keeps the default rate.
            if (decimal.TryParse(wiersz.Substring(i * 5, 5).Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var stawka))
                wynik[litery[i].ToString()] = stawka;
        }
        return wynik;
    }

    /// <summary>
    /// Opisy form płatności — wiersze 25001…25049.
    /// Klucz = pierwsza litera <c>tresc</c>; wartość = opis z <c>jaka</c>.
    /// </summary>
    public Dictionary<string, string> PytaniaFormPlatnosci()
    {
        var wynik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pomeg, wiersz) in Wszystkie())
        {
            if (pomeg <= 25000 || pomeg >= 25050) continue;
            var tresc = wiersz.Tresc.Trim();
            var opis = wiersz.Jaka.Trim();
            if (tresc.Length == 0 || opis.Length == 0) continue;
            wynik[tresc[..1]] = opis;
        }
        return wynik;
    }

    /// <summary>Dane firmy — pola <c>jaka</c> wierszy 403001…403008.</summary>
    public string[] DaneFirmy() => Enumerable.Range(1, 8).Select(i => Jaka(403000 + i)).ToArray();

    /// <summary>
    /// Menu główne: 8 pól (1001…1008) z przyporządkowanymi opcjami 1100…1999.
    /// Opcja należy do pola, gdy cyfra setek jej kodu (<c>pomeg</c>) równa się numerowi pola;
    /// <c>nrtpor</c> opcji niesie kod, <c>jaka</c> — uprawnienia.
    /// </summary>
    public List<Model.PozycjaMenu> Menu()
    {
        var wszystkie = Wszystkie();
        var pola = new SortedDictionary<int, Model.PozycjaMenu>();
        foreach (var (pomeg, szczegoly) in wszystkie)
            if (pomeg is >= 1001 and <= 1008)
                pola[pomeg - 1000] = new() { Pomeg = pomeg, Tekst = szczegoly.Tresc.Trim(), NrMenu = pomeg - 1000 };

        foreach (var (pomeg, szczegoly) in wszystkie)
        {
            if (pomeg is <= 1099 or >= 2000) continue;
            // The hundreds digit picks the field, so 1305 belongs to field 3 with order 5. Options
            // 1000 to 1099 are skipped because digit 0 has no field.
            var nr = (pomeg / 100) % 10;
            // An option whose field row 100x is missing is dropped.
            if (!pola.TryGetValue(nr, out var pole)) continue;
            pole.Opcje.Add(new Model.PozycjaMenu
            {
                Pomeg = pomeg,
                Tekst = szczegoly.Tresc.Trim(),
                Kod = int.TryParse(szczegoly.Nrtpor.Trim(), out var k) ? k : 0,
                Uprawnienia = szczegoly.Jaka,
                NrMenu = nr,
                Kolejnosc = pomeg % 100,
            });
        }

        // Options are sorted by the last two digits of pomeg, because dictionary enumeration order
        // is not guaranteed.
        foreach (var pole in pola.Values)
            pole.Opcje.Sort((a, b) => a.Kolejnosc.CompareTo(b.Kolejnosc));

        // The fields come out ordered by number because of the SortedDictionary.
        return pola.Values.ToList();
    }
}
