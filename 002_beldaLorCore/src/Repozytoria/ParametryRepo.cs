using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Dostęp do tablicy startmag: parametry systemu i stanowisk, menu kelnerskie,
/// formy płatności, magazyny, stawki VAT, drukarki bonów, grupy faktur i karty menu.
/// Odczyt całej tablicy jest cache'owany i odświeżany po każdym zapisie.
/// </summary>
public sealed class ParametryRepo
{
    /// Maksymalna długość pola tresc.
    public const int DlugoscTresci = 30;

    /// Maksymalna długość pola jaka.
    public const int DlugoscJaka = 52;

    public ParametryRepo(Baza baza) => _baza = baza;

    /// _baza — warstwa danych.
    private Baza _baza;

    private List<(int pomeg, string tresc, string nrtpor, string jaka)>? _cache;

    /// Wymusza ponowny odczyt z bazy.
    public void Odswiez() => _cache = null;

    private List<(int pomeg, string tresc, string nrtpor, string jaka)> Wszystkie()
        => _cache ??= _baza.Zapytanie("SELECT pomeg, tresc, nrtpor, jaka FROM startmag ORDER BY pomeg")
            .Rows.Cast<DataRow>()
            .Select(r => (r.Int("pomeg"), r.Str("tresc"), r.Str("nrtpor"), r.Str("jaka"))).ToList();

    /// Tresc pozycji o danym numerze; brak pozycji → domyslna.
    public string Tresc(int pomeg, string domyslna = "") => (from x in Wszystkie() where x.pomeg == pomeg select x.tresc).FirstOrDefault() ?? domyslna;

    /// Pozycje o numerach od..do.
    private IEnumerable<(int pomeg, string tresc, string nrtpor, string jaka)> Zakres(int od, int @do)
        => Wszystkie().Where(x => x.pomeg >= od && x.pomeg <= @do);

    /// Par(x) — x-ty znak (od 1) parametrów ogólnych (pomeg 0); brak pozycji → 49 zer.
    public string Par(int x)
    {
        var t = Tresc(0, new('0', 49));
        // x starts at 1. A position beyond the stored text returns "" rather than throwing.
        return t.Length >= x ? t[x - 1].ToString() : "";
    }

    /// Menu kelnerskie: pozycje główne 1001..1008 i ich opcje 1100..1999
    /// (procedura z nrtpor, dostęp z jaka); zwracane tylko pozycje z opcjami.
    public List<PozycjaMenu> Menu()
    {
        var menu = new List<PozycjaMenu>();
        var caly = Zakres(1000, 1999).ToList();
        foreach (var r in caly.Where(r => r.pomeg is >= 1001 and <= 1008))
            menu.Add(new PozycjaMenu { Numer = r.pomeg - 1000, Tekst = r.tresc.Trim() });
        foreach (var r in caly.Where(r => r.pomeg >= 1100))
        {
            // The hundreds digit picks the main item, e.g. 1305 → 3 → item 1003. Options 1900–1999
            // give 9 and never find a main item.
            var nrPozycji = r.pomeg / 100 % 10;
            var pozycja = menu.FirstOrDefault(x => x.Numer == nrPozycji);
            // Options whose main item is missing, and options with blank text, are skipped.
            if (pozycja == null || r.tresc.Trim().Length == 0) continue;
            pozycja.Opcje.Add(new OpcjaMenu
                { Pomeg = r.pomeg, Tekst = r.tresc.Trim(),
                    Procedura = int.TryParse(r.nrtpor.Trim(), out var p) ? p : 0, Jaka = r.jaka });
        }
        // Main items without any option are not returned.
        return menu.Where(m => m.Opcje.Count > 0).ToList();
    }

    /// Formy płatności — lista „symbol - opis”: formy domyślne uzupełnione
    /// pozycjami 25001..25049 spoza nich; pierwsza forma danego symbolu wygrywa.
    public List<FormaPlatnosci> FormyPlatnosci()
    {
        // domyślne formy płatności
        var bazowe = new List<string> { "G - Gotówka", "P - Przelew", "C - Czek", "K - Karta", "A - Pyszne" };
        foreach (var r in Zakres(25001, 25049))
        {
            var nr = r.pomeg - 25000;
            // Positions already covered by the defaults (1–5) are never overwritten. For example,
            // 25007 pads position 6 with "" and sets position 7.
            if (bazowe.Count < nr)
            {
                while (bazowe.Count < nr) bazowe.Add("");
                bazowe[nr - 1] = r.tresc;
            }
        }
        return bazowe.Where(t => t.Trim().Length > 0)
            .Select(t => new FormaPlatnosci(t.Trim().Substring(0, 1), OpisPoMyslniku(t)))
            .GroupBy(f => f.Symbol).Select(g => g.First()).ToList();
    }

    /// Magazyny 24000..24019 — „symbol - opis”; pierwsza pozycja symbolu wygrywa.
    public List<Magazyn> Magazyny() => Zakres(24000, 24019)
        .Where(r => r.tresc.Trim().Length > 0)
        .Select(r => new Magazyn(r.tresc.Trim().Substring(0, 1), OpisPoMyslniku(r.tresc)))
        .GroupBy(m => m.Symbol).Select(g => g.First()).ToList();

    /// Stawki VAT A–F z pozycji 111111 (po 5 znaków); Z i 0 zawsze 0.
    public StawkiVat StawkiVat()
    {
        var stawki = StawkiVatDomyslne();
        var zapis = Tresc(111111);
        // When nothing is stored, the defaults are returned, A=22 and B=7.
        if (zapis.Length == 0) return new StawkiVat(stawki);
        for (var i = 0; i < 6; i++)
            stawki["ABCDEF"[i]] = Val(zapis.Length > i * 5 ? zapis.Substring(i * 5, Math.Min(5, zapis.Length - i * 5)) : "");
        // Z and 0 are reset to zero whatever was read.
        stawki['Z'] = 0m; stawki['0'] = 0m;
        return new StawkiVat(stawki);
    }

    private static Dictionary<char, decimal> StawkiVatDomyslne() => new()
    {
        ['A'] = 22, ['B'] = 7, ['C'] = 0, ['D'] = 0, ['E'] = 0, ['F'] = 0, ['Z'] = 0, ['0'] = 0
    };

    /// Nazwy grup (pomeg 18001..18038) według numeru grupy.
    public Dictionary<string, string> NazwyGrup()
        => Zakres(18001, 18038).Where(r => r.tresc.Trim().Length > 0)
            .ToDictionary(r => (r.pomeg - 18000).ToString(), r => r.tresc.Trim());

    /// Rodzaje zamówień: lista domyślna nadpisana pozycjami 27001..27099.
    public List<string> RodzajeZamowien()
    {
        var lista = new List<string> { "N - Zwykłe", "W - Odroczone- wesele", "B - Odroczone- bankiet",
            "K - Odroczone- konferencja", "Z - Zawieszone", "R - Realizacja w wyznaczonym dniu" };
        foreach (var r in Zakres(27001, 27099))
        {
            var nr = r.pomeg - 27000;
            while (lista.Count < nr) lista.Add("");
            lista[nr - 1] = r.tresc;
        }
        return lista.Where(x => x.Trim().Length > 0).ToList();
    }

    /// Nazwa rachunku próbnego (pomeg 230000).
    public string NazwaRachunkuProbnego() => Tresc(230000, "RACHUNEK PRÓBNY").Trim();

    /// Data bilansu otwarcia z pozycji 20000101. Niepoprawny zapis → 2000-01-01.
    public DateTime DataBilansuOtwarcia()
    {
        var tekst = Tresc(20000101).Trim();
        // Formats are tried in order and the first exact match wins. Text in any other form falls
        // through to the fixed date.
        foreach (var wzorzec in new[] { "yyyy.MM.dd HH:mm", "yyyy.MM.dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy.MM.dd HH:mm:ss" })
            if (DateTime.TryParseExact(tekst, wzorzec, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
        return new DateTime(2000, 1, 1);
    }

    /// x-ty znak parametrów stanowiska (pomeg 500000+N).
    public string ParStan(int stanowisko, int x)
    {
        var t = Tresc(500000 + stanowisko);
        return t.Length >= x ? t[x - 1].ToString() : "";
    }

    /// Nazwy dań w kolejności (pomeg 22221..22228); brak pozycji → nazwy
    /// domyślne, brakujące pomegi = puste nazwy.
    public List<string> NazwyDan()
    {
        var caly = Zakres(22221, 22228).ToList();
        if (caly.Count == 0) return new() { "PRZYSTAWKI", "ZUPA", "DANIE GŁÓWNE", "DESER", "INNE 1", "INNE 2", "INNE 3", "INNE 4" };
        // The list length comes from the highest pomeg found, so if only 22221 and 22224 exist,
        // the list has 4 entries and the middle two are "".
        var ile = caly.Max(w => w.pomeg) - 22220;
        var wynik = Enumerable.Repeat("", ile).ToList();
        foreach (var w in caly)
            wynik[w.pomeg - 22221] = w.tresc.Trim();
        return wynik;
    }

    /// Niepuste opisy potraw 23001..23199 w kolejności.
    public List<string> OpisyPotraw() => Zakres(23001, 23199).Select(r => r.tresc.Trim()).Where(t => t.Length > 0).ToList();

    /// Pełna nazwa magazynu o danym symbolu (24000..24019); brak → symbol.
    public string PelnaNazwaMagazynu(string symbol)
        => Zakres(24000, 24019).Select(r => r.tresc.Trim()).FirstOrDefault(t => t.Length > 0 && symbol.Length > 0 && t[0] == symbol[0]) ?? symbol;

    /// Drukarki bonów stanowiska (pomeg 26PSN: P = pole 0–4,
    /// S = (stanowisko−1)%10, N = numer drukarki 1–9).
    public List<DrukarkaBonowDane> DrukarkiBonow(int stanowisko)
    {
        var by = new Dictionary<int, string[]>();  // numer -> [nazwa, magazyny, tryb2, tryb3, port]
        foreach (var r in Zakres(26000, 26499))
        {
            var nr = r.pomeg.ToString("00000");
            // In "26213" the fourth digit '1' must match (stanowisko−1)%10, and a last digit of
            // '0' is skipped because printers are numbered 1–9. This must stay in step with
            // PomegDrukarkiBonow.
            if (nr[3] != (char)('0' + (stanowisko - 1) % 10) || nr[4] == '0') continue;
            var pole = nr[2] - '0';
            // Only fields 0–4 exist, so pomeg 26500 and above is not read even though the range
            // allows it.
            if (pole > 4) continue;
            var numer = nr[4] - '0';
            if (!by.TryGetValue(numer, out var column)) by[numer] = column = new[] { "", "", "", "", "" };
            column[pole] = r.tresc.Trim();
        }
        // Tryb2 and Tryb3 pass through Val, so a non-numeric entry becomes 0. Printers with an
        // empty name are dropped even if other fields are set.
        return by.OrderBy(k => k.Key).Select(k => new DrukarkaBonowDane(k.Key, k.Value[0], k.Value[1], (int)Val(k.Value[2]), (int)Val(k.Value[3]), k.Value[4]))
            .Where(x => x.Nazwa.Length > 0).ToList();
    }

    /// Zapis treści pozycji (najwyżej 30 znaków); brak wiersza → nowy wiersz.
    public void ZapiszTresc(int pomeg, string tresc) => Zapisz(pomeg, "tresc", tresc, DlugoscTresci);

    /// Zapis ciągu „jaka” (dostęp do pozycji menu, najwyżej 52 znaki).
    public void ZapiszJaka(int pomeg, string jaka) => Zapisz(pomeg, "jaka", jaka, DlugoscJaka);

    public string Jaka(int pomeg, string domyslna = "")
        => (from x in Wszystkie() where x.pomeg == pomeg select x.jaka).FirstOrDefault() ?? domyslna;

    private void Zapisz(int pomeg, string kolumna, string wartosc, int maks)
    {
        wartosc ??= "";
        // Longer values are silently cut to the column limit instead of being rejected.
        if (wartosc.Length > maks) wartosc = wartosc[..maks];
        // Checks whether the row exists, then updates it or inserts it. On insert, the columns not
        // being written are stored as "".
        if (_baza.SkalarLong("SELECT COUNT(*) FROM startmag WHERE pomeg=@p", new { p = pomeg }) > 0)
            _baza.Wykonaj($"UPDATE startmag SET {kolumna}=@w WHERE pomeg=@p", new { w = wartosc, p = pomeg });
        else
            _baza.Wstaw("startmag", new Dictionary<string, object?> { ["pomeg"] = pomeg, ["tresc"] = kolumna == "tresc" ? wartosc : "", ["nrtpor"] = "", ["jaka"] = kolumna == "jaka" ? wartosc : "" });
        // Writes go straight to the database, so the cache has to be dropped or reads would return
        // old values.
        Odswiez();
    }

    /// Surowy ciąg parametrów stanowiska (pomeg 500000+N);
    /// brak pozycji → "11110000000000".
    public string ParametryStanowiska(int stanowisko) => Tresc(500000 + stanowisko, "11110000000000");

    /// Konfiguracja drukarki fiskalnej stanowiska = pomeg 500100+N;
    /// brak pozycji → "111121111011100".
    public string DrukarkaFiskalnaStanowiska(int stanowisko)
        => Tresc(500100 + stanowisko, "111121111011100");

    /// Adres drukarki fiskalnej stanowiska.
    public string AdresDrukarkiFiskalnej(int stanowisko) => Tresc(beldaLor.Core.Fiskalne.KonfiguracjaFiskalna.PomegAdresu(stanowisko)).Trim();

    public void ZapiszAdresDrukarkiFiskalnej(int stanowisko, string adres) =>
        ZapiszTresc(beldaLor.Core.Fiskalne.KonfiguracjaFiskalna.PomegAdresu(stanowisko), adres.Trim());

    /// Pomeg pola drukarki bonów: 26000 + pole*100 + ((stanowisko−1)%10)*10 + numer.
    public static int PomegDrukarkiBonow(int stanowisko, int numer, int pole) => 26000 + pole * 100 + (stanowisko - 1) * 10 % 100 + numer;

    /// Zapis drukarek bonów 1–9: pole 0=nazwa, 1=magazyny, 2=tryb2,
    /// 3=tryb3, 4=port; drukarka bez nazwy czyści swoje pola.
    public void ZapiszDrukarkiBonow(int stanowisko, IEnumerable<DrukarkaBonowDane> drukarki)
    {
        var by = drukarki.ToDictionary(d => d.Numer);
        for (var numer = 1; numer <= 9; numer++)
        {
            by.TryGetValue(numer, out var d);
            // A missing printer number, or one with a blank name, writes empty fields so that
            // earlier settings for that slot are cleared.
            var puste = d == null || d.Nazwa.Trim().Length == 0;
            ZapiszTresc(PomegDrukarkiBonow(stanowisko, numer, 0), puste ? "" : d!.Nazwa.Trim());
            // Warehouse symbols are stored without whitespace, uppercased, and with duplicates
            // removed, so " a b a" becomes "AB".
            ZapiszTresc(PomegDrukarkiBonow(stanowisko, numer, 1), puste ? "" : new string(d!.Magazyny.Where(c => !char.IsWhiteSpace(c)).Distinct().ToArray()).ToUpperInvariant());
            ZapiszTresc(PomegDrukarkiBonow(stanowisko, numer, 2), puste ? "0" : d!.Tryb2 == 1 ? "1" : "0");
            ZapiszTresc(PomegDrukarkiBonow(stanowisko, numer, 3), puste ? "0" : d!.Tryb3 == 1 ? "1" : "0");
            ZapiszTresc(PomegDrukarkiBonow(stanowisko, numer, 4), puste ? "" : d!.Port.Trim().ToUpperInvariant());
        }
    }

    /// Zapis stawek VAT A–F w pozycji 111111 (po 5 znaków).
    public void ZapiszStawkiVat(IReadOnlyList<decimal> af)
    {
        // Each rate is formatted as "00.00" and cut to 5 characters so the six rates sit in fixed
        // 5-character slots, e.g. 23 → "23.00" and 8 → "08.00". A value of 100 or more gives six
        // characters and loses its last one. Missing entries in af are written as 0.
        var zapis = string.Join("", Enumerable.Range(0, 6).Select(i => (i < af.Count ? af[i] : 0m).ToString("00.00", CultureInfo.InvariantCulture)[..5]));
        ZapiszTresc(111111, zapis);
    }

    /// Zapis mapowania symbol→znak stawki drukarki w pozycji 111112
    /// (para znaków dla każdego symbolu „ABCDEF0Z”).
    public void ZapiszStawkiDrukarki(IReadOnlyDictionary<char, char> mapa)
        => ZapiszTresc(111112, string.Concat("ABCDEF0Z".Select(l => $"{l}{(mapa.TryGetValue(l, out var v) && v != '\0' ? char.ToUpperInvariant(v) : ' ')}")));

    /// Zapis daty bilansu otwarcia w polu 20000101 (format yyyy.MM.dd HH:mm).
    public void ZapiszDateBilansuOtwarcia(DateTime d) => ZapiszTresc(20000101, d.ToString("yyyy.MM.dd HH:mm", CultureInfo.InvariantCulture));

    /// Znak grupy faktur: 1–9 cyfry „1”–„9”, 10 „0”, 11 „_”,
    /// 12..37 litery „A”…„Z”, od 38 „*”.
    public static string ZnakGrupyFaktury(int nr) => nr switch
    {
        < 10 => nr.ToString(),
        10 => "0",
        11 => "_",
        >= 38 => "*",
        _ => ((char)(nr + 53)).ToString()
    };

    /// Wszystkie grupy faktur (1..38) ze znakiem i nazwą (pomeg 18000+grupa).
    public List<(int Grupa, string Znak, string Nazwa)> NazwyGrupFaktur()
        => Enumerable.Range(1, 38).Select(i => (i, ZnakGrupyFaktury(i), Tresc(18000 + i).Trim())).ToList();

    /// Zapis nazw grup faktur 1..38.
    public void ZapiszNazwyGrupFaktur(IReadOnlyDictionary<int, string> nazwy)
    {
        foreach (var (grupa, nazwa) in nazwy)
            if (grupa is >= 1 and <= 38) ZapiszTresc(18000 + grupa, (nazwa ?? "").Trim());
    }

    /// 36 grup karty menu (pomeg 8001..8036) ze znakiem i nagłówkiem.
    public List<(int Pomeg, string Znak, string Naglowek)> GrupyKartyMenu()
        => Enumerable.Range(8001, 36).Select(p => (p, ZnakGrupyMenu(p), Tresc(p).Trim())).ToList();

    /// Znak grupy karty menu: 8001..8010 = cyfry „0“…„9“,
    /// 8011..8036 = litery „A“…„Z“.
    public static string ZnakGrupyMenu(int pomeg) => ((char)(pomeg - 8001 + (pomeg - 8001 > 9 ? 55 : 48))).ToString();

    /// Zapis nagłówków grup karty menu (pomeg 8001..8099).
    public void ZapiszGrupyKartyMenu(IReadOnlyDictionary<int, string> naglowki)
    {
        // This accepts up to 8099, but GrupyKartyMenu reads only 8001..8036.
        foreach (var (pomeg, naglowek) in naglowki)
            if (pomeg is >= 8001 and <= 8099) ZapiszTresc(pomeg, (naglowek ?? "").Trim());
    }

    /// Karta menu (slpotraw) z nagłówkami grup; pomija pozycje grup bez
    /// nagłówka oraz, gdy nie zZablokowanymi, pozycje nieaktywne (nieakt = T).
    public DataTable KartaMenu(bool zZablokowanymi)
    {
        var naglowki = GrupyKartyMenu().Where(g => g.Naglowek.Length > 0)
            .ToDictionary(g => g.Znak, g => g.Naglowek);
        // Older tables may lack these columns, so a constant with the same alias is selected
        // instead and the result shape stays the same.
        string K(string kol, string zast) => _baza.MaKolumne("slpotraw", kol) ? kol : zast + " AS " + kol;
        var dt = _baza.Zapytanie($"SELECT ind_typ, nazw_mat, {K("nazwa", "''")}, cena, jm, {K("gram", "0")}, grupa, {K("nieakt", "''")} FROM slpotraw ORDER BY grupa, nazw_mat");
        dt.Columns.Add("naglowek", typeof(string));
        // A snapshot copy is taken because rows are removed from dt.Rows inside the loop.
        foreach (var r in dt.Rows.Cast<DataRow>().ToList())
        {
            var g = r.Str("grupa").Trim();
            var znak = g.Length > 0 ? g.Substring(0, 1).ToUpperInvariant() : "";
            // A group letter with no header hides the row, which matches the comparison with the
            // uppercased first character.
            if (!naglowki.TryGetValue(znak, out var naglowek)
                || (!zZablokowanymi && r.Str("nieakt").Trim().ToUpperInvariant() == "T"))
            { dt.Rows.Remove(r); continue; }
            r["naglowek"] = naglowek; r["grupa"] = znak;
        }
        // Commits the naglowek and grupa assignments so callers see unchanged rows rather than
        // pending edits.
        dt.AcceptChanges();
        return dt;
    }

    /// Menu kelnerskie (pomeg 1001–1899) do edycji; sort po pomeg.
    public DataTable MenuEdycja() => _baza.Zapytanie(
        "SELECT id, pomeg, tresc, nrtpor, jaka FROM startmag WHERE pomeg BETWEEN 1001 AND 1899 ORDER BY pomeg");

    /// Zapisuje edytowaną pozycję (treść, procedura, dostępy); procedura
    /// = same cyfry, najwyżej 3; dostęp = tylko znaki 0/1, najwyżej 52;
    /// treść najwyżej 30 znaków.
    public void ZapiszPozycjeMenu(long id, string tresc, string procedura, string dostep)
    {
        procedura = (procedura ?? "").Trim();
        if (procedura.Length > 3) throw new InvalidOperationException("Numer procedury menu może mieć najwyżej 3 cyfry (pole nrtpor).");
        if (procedura.Length > 0 && !procedura.All(char.IsDigit)) throw new InvalidOperationException("Numer procedury – same cyfry.");
        // Every character other than '0' and '1' is dropped rather than rejected.
        dostep = new string((dostep ?? "").Where(c => c is '0' or '1').ToArray());
        if (dostep.Length > DlugoscJaka) dostep = dostep[..DlugoscJaka];
        tresc = (tresc ?? "").Trim();
        if (tresc.Length > DlugoscTresci) tresc = tresc[..DlugoscTresci];
        _baza.Wykonaj("UPDATE startmag SET tresc=@t, nrtpor=@p, jaka=@j WHERE id=@id",
            new { t = tresc, p = procedura, j = dostep, id });
        Odswiez();
    }

    /// Dodaje pozycję główną menu (najniższy wolny pomeg 1001–1008).
    public int DodajMenu(string tekst)
    {
        var zajete = MenuEdycja().Rows.Cast<DataRow>().Select(r => r.Int("pomeg")).ToHashSet();
        // FirstOrDefault returns 0 when all of 1001–1008 are taken, which is what the next check
        // relies on.
        var nowy = Enumerable.Range(1001, 8).FirstOrDefault(x => !zajete.Contains(x));
        if (nowy == 0) throw new InvalidOperationException("Menu może mieć najwyżej 8 pozycji głównych (1001–1008).");
        _baza.Wstaw("startmag", new Dictionary<string, object?> { ["pomeg"] = nowy, ["tresc"] = tekst, ["nrtpor"] = "", ["jaka"] = "" });
        Odswiez();
        return nowy;
    }

    /// Dodaje opcję na koniec bloku opcji danej pozycji głównej
    /// (pomeg 1000+menu*100+nr).
    public int DodajOpcjeMenu(int menu, string tekst, string procedura = "", string dostep = "1111111111")
    {
        if (menu is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(menu));
        var od = 1000 + menu * 100;
        var max = MenuEdycja().Rows.Cast<DataRow>().Select(r => r.Int("pomeg"))
            .Where(x => x > od && x < od + 100).DefaultIfEmpty(od).Max();
        // Option numbers stay within od+1..od+99 so the hundreds digit keeps pointing at the same
        // main item.
        if (max >= od + 99) throw new InvalidOperationException("Menu ma już 99 opcji.");
        _baza.Wstaw("startmag", new Dictionary<string, object?> { ["pomeg"] = max + 1, ["tresc"] = tekst, ["nrtpor"] = procedura, ["jaka"] = dostep });
        Odswiez();
        return max + 1;
    }

    /// Usuwa pozycję; pozycję główną tylko wtedy, gdy nie ma opcji.
    public void UsunPozycjeMenu(long id)
    {
        var dt = _baza.Zapytanie("SELECT pomeg FROM startmag WHERE id=@id", new { id });
        if (dt.Rows.Count == 0) return;
        var pomeg = dt.Rows[0].Int("pomeg");
        // For main item 1003, the options checked are 1301..1399.
        if (pomeg is >= 1001 and <= 1008 && _baza.SkalarLong(
                "SELECT COUNT(*) FROM startmag WHERE pomeg BETWEEN @od AND @do",
                new { od = 1000 + (pomeg - 1000) * 100 + 1, @do = 1000 + (pomeg - 1000) * 100 + 99 }) > 0)
            throw new InvalidOperationException("Najpierw usuń opcje tego menu.");
        _baza.Wykonaj("DELETE FROM startmag WHERE id=@id", new { id });
        Odswiez();
    }

    /// Zamiana sąsiednich opcji (tylko opcje, w obrębie jednej pozycji głównej).
    public bool PrzesunOpcjeMenu(long id, int kierunek)
    {
        var wiersze = MenuEdycja().Rows.Cast<DataRow>().Select(r => (id: r.Long("id"), pomeg: r.Int("pomeg"))).ToList();
        var idx = wiersze.FindIndex(x => x.id == id);
        if (idx < 0 || wiersze[idx].pomeg < 1100) return false;
        var cel = idx + Math.Sign(kierunek);
        // The target must also be an option with the same pomeg/100, so a move never crosses into
        // another main item's block.
        if (cel < 0 || cel >= wiersze.Count || wiersze[cel].pomeg < 1100 || wiersze[cel].pomeg / 100 != wiersze[idx].pomeg / 100) return false;
        // The two rows swap their pomeg values, and the cache is dropped only after both updates.
        _baza.Wykonaj("UPDATE startmag SET pomeg=@p WHERE id=@id", new { p = wiersze[cel].pomeg, id = wiersze[idx].id });
        _baza.Wykonaj("UPDATE startmag SET pomeg=@p WHERE id=@id", new { p = wiersze[idx].pomeg, id = wiersze[cel].id });
        Odswiez();
        return true;
    }

    /// Ustawia znak na danej pozycji ciągu „jaka” ('1' albo '0'),
    /// dopełniając brakujące pozycje znakiem '0'.
    public static string UstawZnak(string ciag, int pozycja, bool wartosc) {
        // Padding to pozycja guarantees that index pozycja−1 exists. pozycja must be 1 or more.
        var c = (ciag ?? "").TrimEnd().PadRight(pozycja, '0').ToCharArray();
        c[pozycja - 1] = wartosc ? '1' : '0'; return new string(c);
    }

    /// Ustawia dostęp pracownika do pozycji menu: idPracownika 1–52 =
    /// pozycja w kolumnie jaka.
    public void UstawDostepDoMenu(long idPracownika, IReadOnlyDictionary<long, bool> opcje)
    {
        // The employee number is used directly as the character position in jaka, so it must fit
        // within the 52-character column.
        if (idPracownika is < 1 or > DlugoscJaka) throw new InvalidOperationException($"Dostęp do menu zapisywany jest dla pracowników nr 1–{DlugoscJaka}.");
        foreach (DataRow r in MenuEdycja().Rows)
            if (opcje.TryGetValue(r.Long("id"), out var v))
                _baza.Wykonaj("UPDATE startmag SET jaka=@j WHERE id=@id",
                    new { j = UstawZnak(r.Str("jaka"), (int)idPracownika, v), id = r.Long("id") });
        Odswiez();
    }

    /// Rodzaje dokumentów (dokseth); fiskal i zakup = „1” lub „T”.
    public List<RodzajDokumentu> RodzajeDokumentow() => _baza.Zapytanie("SELECT * FROM dokseth ORDER BY id").Rows.Cast<DataRow>().Select(r =>
    {
        var id = r.Long("id"); var sym = r.Str("symbol").Trim(); var naz = r.Str("nazwa").Trim();
        var fis = r.Str("fiskal").Trim(); var fiskalny = fis == "1" || fis == "T";
        var zak = r.Str("zakup").Trim(); var zakup = zak == "1" || zak == "T";
        return new RodzajDokumentu(id, sym, naz, fiskalny, zakup);
    }).ToList();

    /// <summary>
    /// "G - Gotówka" → "Gotówka". Without a dash, the first character (the symbol) is dropped
    /// instead.
    /// </summary>
    private static string OpisPoMyslniku(string t) { var m = t.IndexOf('-'); return (m >= 0 ? t[(m + 1)..] : t.Length > 1 ? t[1..] : t).Trim(); }

    /// Val(string) VB6 — liczba z początkowego fragmentu ciągu (np. "5ARK" → 5);
    /// brak liczby → 0.
    public static decimal Val(string s)
    {
        s = (s ?? "").Trim();
        var i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '.' or ',' || (i == 0 && s[i] is '+' or '-'))) i++;
        return decimal.TryParse(s[..i].Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var w) ? w : 0m;
    }
}
