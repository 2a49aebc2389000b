using beldaLor.Core.Ksef;
using beldaLor.Core.Sala;

namespace beldaLor.Core.Konfiguracja;

/// <summary>
/// Ustawienia programu z <c>rest.ini</c>: stanowisko, filia, magazyn, nagłówek
/// drukarki, flagi drukarki fiskalnej, rezerwacje i KSeF.
/// </summary>
public sealed class UstawieniaProgramu
{
    /// <summary>Numer stanowiska z <c>rest.ini</c> (`Root/stanowisko`); domyślnie 1.</summary>
    public int Stanowisko { get; init; } = 1;

    /// <summary>Filia = litery i cyfry z klucza `Filia` sekcji `Root`,
    /// puste = "0".</summary>
    public string Filia { get; init; } = "0";

    /// <summary>Pierwszy znak filii, a gdy filia pusta – "0".</summary>
    public string FiliaStanowiska => Filia.Length > 0 ? Filia.Substring(0, 1) : "0";

    /// <summary>Magazyn domyślny z `magazyn` sekcji `Root`.</summary>
    public string MagazynDomyslny { get; init; } = "";

    /// <summary>Klucz `Root/Specuser` równy „Specuser”.</summary>
    public bool SpecUser { get; init; }

    /// <summary>Nagłówek drukarki – do 8 linii.</summary>
    public string[] Naglowek { get; init; } = Array.Empty<string>();

    /// <summary>Katalog roboczy programu (`Root/sciezka`).</summary>
    public string Sciezka { get; init; } = "";

    /// <summary>Katalog z plikiem `rest.ini`.</summary>
    public string KatalogIni { get; init; } = "";

    /// <summary>Katalog z obrazkami (`NET/KatalogObrazkow`).</summary>
    public string KatalogObrazkow { get; init; } = "";

    /// <summary>Drukarka online (domyślnie true) – wyłącza ją `Root/OnLine` = Nie.</summary>
    public bool DrukarkaOnLine { get; init; } = true;

    /// <summary>Klucz z `rest.ini` `[NET]/DrukarkaFiskalna` – nazwa drukarki fiskalnej.</summary>
    public string DrukarkaFiskalna { get; init; } = "";

    /// <summary>Wąskie bony (SzerDrukBon = 34, domyślnie 40).</summary>
    public bool WaskieBony { get; init; }

    /// <summary>Bony bez polskich znaków (toascii = Tak).</summary>
    public bool BonyBezPolskichZnakow { get; init; }

    /// <summary>Pokazywać indeksy produktów (`Typy` = Tak).</summary>
    public bool PokazujIndeksy { get; init; }

    /// <summary>Serwis fiskalny (`Root/SerFis` = Tak).</summary>
    public bool SerwisFiskalny { get; init; }
    public bool DziennikFiskalnej { get; init; }

    /// <summary>Podmiana magazynu, klucz `ini` `Root/PodmagXY` – pary znaków
    /// źródło/cel.</summary>
    public IReadOnlyDictionary<string, string> PodmianaMagazynow { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Zmiana cen zakupu w przyjęciu (klucz `ini` `Root/ZmienCenyPZ` = TAK).</summary>
    public bool ZmianaCenyZakupuPrzyDopisaniu { get; init; }

    /// <summary>Blokada dokumentów – klucz `ini` `Root/blokadadok`.</summary>
    public string BlokadaDokumentow { get; init; } = "";

    /// <summary>Ustawienia ekranu rezerwacji – <c>rest.ini</c> sekcja <c>[Rezerwacje]</c>
    /// (Od/Do – godziny; Czas – domyślna długość; Ostrzezenie).</summary>
    public UstawieniaRezerwacji Rezerwacje { get; init; } =
        new(10, 24, 120, 120, 30);

    /// <summary>Ustawienia KSeF – <c>rest.ini</c> sekcja <c>[Root]</c>
    /// `ksefHost`/`ksefPort`/`trybksef`. Host domyślnie 127.0.0.1, port 10010, tryb 0.</summary>
    public UstawieniaKsef Ksef { get; init; } = new("127.0.0.1", 10010, 0);

    public static UstawieniaProgramu ZPlikuIni(IniFile ini)
    {
        // filia: same litery i cyfry wpisu; pusta filia → "0"
        string filiaCalosc = new string(ini.Czytaj("Root", "Filia", "0").Where(char.IsLetterOrDigit).ToArray());
        // [Header]/li1..li8 – linie nagłówka drukarki
        string[] naglowek = Enumerable.Range(1, 8)
            .Select(i => ini.Czytaj("Header", $"li{i}", ""))
            .ToArray();
        // The defaults apply only when all eight lines are empty. Empty lines are dropped below,
        // closing gaps while keeping order.
        if (naglowek.All(s => s.Length == 0))
            naglowek = new[] { "Oblavik s.j.", "ul. Przykładowa 1", "00-000 Przykładowo" };    // nagłówek domyślny
        string host = ini.Czytaj("Root", "ksefHost", "").Trim();
        return new UstawieniaProgramu
        {
            Stanowisko = int.TryParse(ini.Czytaj("Root", "stanowisko", "1").Trim(), out int s) && s > 0 ? s : 1,
            Filia = filiaCalosc.Length > 0 ? filiaCalosc : "0",
            MagazynDomyslny = ini.Czytaj("Root", "magazyn", ""),
            Naglowek = naglowek.Where(x => x.Length > 0).ToArray(),
            SpecUser = ini.Czytaj("Root", "Specuser", "") == "Specuser",
            Sciezka = ini.Czytaj("Root", "sciezka", ""),
            KatalogIni = Path.GetDirectoryName(Path.GetFullPath(ini.Sciezka)) ?? "",
            KatalogObrazkow = ini.Czytaj("NET", "KatalogObrazkow", ""),
            WaskieBony = ini.Czytaj("Root", "SzerDrukBon", "40").Trim() == "34",
            BonyBezPolskichZnakow = ini.Czytaj("Root", "toascii", "").Trim()
                .Equals("Tak", StringComparison.OrdinalIgnoreCase),
            PokazujIndeksy = ini.Czytaj("Root", "Typy", "").Trim()
                .Equals("Tak", StringComparison.OrdinalIgnoreCase),
            SerwisFiskalny = ini.Czytaj("Root", "SerFis", "").Trim()
                .Equals("Tak", StringComparison.OrdinalIgnoreCase),
            DrukarkaOnLine = !ini.Czytaj("Root", "OnLine", "").Trim()
                .Equals("Nie", StringComparison.OrdinalIgnoreCase),
            DrukarkaFiskalna = ini.Czytaj("NET", "DrukarkaFiskalna", ""),
            DziennikFiskalnej = ini.Czytaj("NET", "DziennikFiskalnej", "").Split(';')[0].Trim() == "1",
            PodmianaMagazynow = Podmiana(ini.Czytaj("Root", "PodmagXY", "")),
            BlokadaDokumentow = ini.Czytaj("Root", "blokadadok", ""),
            Rezerwacje = Rez(ini),
            ZmianaCenyZakupuPrzyDopisaniu = ini.Czytaj("Root", "ZmienCenyPZ", "")
                .Trim().Equals("TAK", StringComparison.OrdinalIgnoreCase),
            Ksef = new UstawieniaKsef(host is { Length: > 0 } ? host : "127.0.0.1",
                int.TryParse(ini.Czytaj("Root", "ksefPort", "").Trim(), out int p) && p > 0 ? p : 10010,
                int.TryParse(ini.Czytaj("Root", "trybksef", "").Trim(), out int t) ? t : 0),
        };
    }

    // wartości domyślne: Od 10, Do 24, Czas 120 (min),
    // Ostrzeżenie 120 min, krok 30
    private static UstawieniaRezerwacji Rez(IniFile ini)
    {
        int L(string k, int d, int min, int max)
        {
            // Text after ';' is ignored, so "12 ; note" gives 12. A value outside min..max gives
            // the default.
            string w = ini.Czytaj("Rezerwacje", k, "").Split(';')[0].Trim();
            return int.TryParse(w, out int x) && x >= min && x <= max ? x : d;
        }
        int od = L("Od", 10, 0, 23), doG = L("Do", 24, 1, 30);
        // Do must come after Od. Od 20, Do 8 gives min(30, 32) = 30; Od 10, Do 5 gives 22.
        if (doG <= od) doG = Math.Min(30, od + 12);
        return new UstawieniaRezerwacji(od, doG, L("Czas", 120, 15, 720),
            L("Ostrzezenie", 120, 0, 1440), 30);
    }

    private static Dictionary<string, string> Podmiana(string t)
    {
        var dict = new Dictionary<string, string>();
        t = t.Trim();
        // Characters are read in pairs, so "1235" maps 1→2 and 3→5. An odd last character is
        // ignored, and TryAdd keeps the first mapping for a repeated source.
        for (int i = 0; i + 1 < t.Length; i += 2)
            dict.TryAdd(t[i].ToString(), t[i + 1].ToString());
        return dict;
    }
}
