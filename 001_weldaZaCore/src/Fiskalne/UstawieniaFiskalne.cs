/*
 * Holds a station's fiscal printer settings, loads them from the FISKALNA section of an ini file
 * and writes them back. ZPlikuIni builds a default instance and uses its property values as the
 * fallback for every missing or unreadable key, so the defaults are defined only in the property
 * initializers. Payment forms round-trip through text: FormyTekst renders the map as "code:type"
 * pairs joined by semicolons, and ParsujFormy reads that text back. ZapiszDoIni sets every key and
 * then saves the file once.
 */
using System.Text;
using weldaZa.Core.Konfiguracja;

namespace weldaZa.Core.Fiskalne;

/// <summary>Ustawienia drukarki fiskalnej POSNET (TCP/IP) stanowiska – sekcja [FISKALNA] pliku weldaza.ini.</summary>
public sealed class UstawieniaFiskalne
{
    private const string Sekcja = "FISKALNA";

    public bool Wlaczona { get; set; }
    public string Adres { get; set; } = "";
    public int Port { get; set; } = 6666;
    public int TimeoutMs { get; set; } = 2000;
    /// <summary>1250 – WIN1250, 620 – Mazovia, 28592 – Latin2.</summary>
    public int StronaKodowa { get; set; } = 1250;
    /// <summary>Symbol usługi przed nazwą pozycji.</summary>
    public bool SymbolWNazwie { get; set; }
    public int DlugoscNazwy { get; set; } = 40;
    public bool NipNaParagonie { get; set; }
    public string RozkazNip { get; set; } = "trnipset";
    /// <summary>Zaliczki odejmowane od sprzedaży w tej samej stawce.</summary>
    public bool UsuwajZaliczki { get; set; } = true;
    public string SeparatorIlosci { get; set; } = ",";
    /// <summary>Czy wysyłać formy płatności (trpayment).</summary>
    public bool Platnosci { get; set; }
    /// <summary>Kod formy płatności programu → typ płatności POSNET.</summary>
    public Dictionary<string, int> FormyPlatnosci { get; set; } = ParsujFormy("G:0;K:2;C:3;P:8;H:5");
    /// <summary>Typ płatności dla kwoty niepokrytej wpłatami.</summary>
    public int TypPozostale { get; set; } = 5;
    public bool Log { get; set; }

    /// <summary>
    /// Only 620 and 28592 select another encoding; any other value, including an unknown code page,
    /// falls back to Cp1250.
    /// </summary>
    public Encoding Kodowanie() => StronaKodowa switch
    {
        620 => new KodowanieMazovia(),
        28592 => Encoding.GetEncoding(28592),
        _ => weldaZa.Core.Kodowanie.Cp1250,
    };

    /// <summary>Formy płatności w postaci „G:0;K:2”.</summary>
    public string FormyTekst() => string.Join(";", FormyPlatnosci.Select(f => $"{f.Key}:{f.Value}"));

    /// <summary>Odczyt form płatności z tekstu „G:0;K:2” (wpisy bez typu liczbowego są pomijane).</summary>
    public static Dictionary<string, int> ParsujFormy(string tekst)
    {
        // Keys are compared case-insensitively, so "g:0" and "G:0" share one entry and a later
        // duplicate overwrites an earlier one.
        var wynik = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A null text is treated as empty; its single empty entry has no colon, so the result is
        // an empty map.
        foreach (string wpis in (tekst ?? "").Split(';'))
        {
            int dwukropek = wpis.IndexOf(':');
            // Example "G:0;K:x;:3;C:3" gives G→0 and C→3: "K:x" fails to parse and ":3" has its
            // colon at index 0, so both entries are skipped.
            if (dwukropek > 0 && int.TryParse(wpis[(dwukropek + 1)..].Trim(), out int typ))
                wynik[wpis[..dwukropek].Trim()] = typ;
        }
        return wynik;
    }

    public static UstawieniaFiskalne ZPlikuIni(IniFile ini)
    {
        // This default instance only supplies fallback values for the keys read below.
        var d = new UstawieniaFiskalne();
        // The key is read with an empty default, so a missing or non-numeric value returns the
        // default; for example, Port=abc gives 6666.
        int Liczba(string klucz, int domyslna) => int.TryParse(ini.Czytaj(Sekcja, klucz, ""), out int v) ? v : domyslna;
        // Only the exact text "1" after trimming reads as true; a missing key falls back to the
        // default written as "1" or "0", and any other text, such as "true", reads as false.
        bool Flaga(string klucz, bool domyslna) => ini.Czytaj(Sekcja, klucz, domyslna ? "1" : "0").Trim() == "1";
        return new UstawieniaFiskalne
        {
            Wlaczona = Flaga("Wlaczona", d.Wlaczona),
            Adres = ini.Czytaj(Sekcja, "Adres", d.Adres),
            Port = Liczba("Port", d.Port),
            TimeoutMs = Liczba("TimeoutMs", d.TimeoutMs),
            StronaKodowa = Liczba("StronaKodowa", d.StronaKodowa),
            SymbolWNazwie = Flaga("SymbolWNazwie", d.SymbolWNazwie),
            DlugoscNazwy = Liczba("DlugoscNazwy", d.DlugoscNazwy),
            NipNaParagonie = Flaga("NipNaParagonie", d.NipNaParagonie),
            RozkazNip = ini.Czytaj(Sekcja, "RozkazNip", d.RozkazNip),
            UsuwajZaliczki = Flaga("UsuwajZaliczki", d.UsuwajZaliczki),
            SeparatorIlosci = ini.Czytaj(Sekcja, "SeparatorIlosci", d.SeparatorIlosci),
            Platnosci = Flaga("Platnosci", d.Platnosci),
            FormyPlatnosci = ParsujFormy(ini.Czytaj(Sekcja, "FormyPlatnosci", d.FormyTekst())),
            TypPozostale = Liczba("TypPozostale", d.TypPozostale),
            Log = Flaga("Log", d.Log),
        };
    }

    /// <summary>Zapisuje ustawienia w sekcji [FISKALNA] pliku .ini.</summary>
    public void ZapiszDoIni(IniFile ini)
    {
        ini.Ustaw(Sekcja, "Wlaczona", Wlaczona ? "1" : "0");
        ini.Ustaw(Sekcja, "Adres", Adres);
        ini.Ustaw(Sekcja, "Port", Port.ToString());
        ini.Ustaw(Sekcja, "TimeoutMs", TimeoutMs.ToString());
        ini.Ustaw(Sekcja, "StronaKodowa", StronaKodowa.ToString());
        ini.Ustaw(Sekcja, "SymbolWNazwie", SymbolWNazwie ? "1" : "0");
        ini.Ustaw(Sekcja, "DlugoscNazwy", DlugoscNazwy.ToString());
        ini.Ustaw(Sekcja, "NipNaParagonie", NipNaParagonie ? "1" : "0");
        ini.Ustaw(Sekcja, "RozkazNip", RozkazNip);
        ini.Ustaw(Sekcja, "UsuwajZaliczki", UsuwajZaliczki ? "1" : "0");
        ini.Ustaw(Sekcja, "SeparatorIlosci", SeparatorIlosci);
        ini.Ustaw(Sekcja, "Platnosci", Platnosci ? "1" : "0");
        // Written in the form that ParsujFormy reads back; the pair order follows the dictionary's
        // enumeration order.
        ini.Ustaw(Sekcja, "FormyPlatnosci", FormyTekst());
        ini.Ustaw(Sekcja, "TypPozostale", TypPozostale.ToString());
        ini.Ustaw(Sekcja, "Log", Log ? "1" : "0");
        // The ini file is saved once, after every key has been set.
        ini.Zapisz();
    }
}
