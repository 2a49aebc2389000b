/*
 * Builds and reads the printer's frames and explains its error codes. Tresc joins a command and
 * its mnemonic fields with tabs, ZTokenem can insert an @NNNN token, and Buduj encodes the text
 * with Kodowanie.Cp1250 and wraps it in STX, '#', a CRC-16 in hex and ETX. Parsuj reverses this:
 * it strips the frame, checks the CRC and splits the fields into a PosnetOdpowiedz. That record
 * reads error codes, flags and numbers from the fields. PosnetBledy turns a code into a Polish
 * description. Every member is static or on an immutable record, so nothing is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace beldaLor.Core.Fiskalne;

// =============================================================================
//  Ramka: STX, treść rozkazu (pola rozdzielone tabulatorami), opcjonalnie token
//  @NNNN, znak '#', suma kontrolna CRC-16 jako cztery cyfry szesnastkowe, ETX.
// =============================================================================

/// <summary>Framing and CRC-16 of the POSNET frame.</summary>
public static class PosnetRamka
{
    public const byte Stx = 0x02;
    public const byte Etx = 0x03;
    public const char Tab = '\t';

    /// <summary>CRC-16 wielomian x^16 + x^12 + x^5 + x^0, inicjał 0.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> dane)
    {
        // The parameters are polynomial 0x1021, start value 0, no bit reflection and no final XOR,
        // the same as CRC-16/XMODEM; the printer must compute the same value over the same bytes.
        ushort crc = 0x0000;
        foreach (byte b in dane)
        {
            // Each input byte is XORed into the high byte, so bits are processed most significant
            // first.
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
            {
                // When the top bit would fall off, the shifted value is XORed with 0x1021. The
                // x^16 term is dropped by the ushort truncation.
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }
        return crc;
    }

    /// <summary>Treść rozkazu bez ramki: rozkaz, taby i pary mnemonik–wartość.</summary>
    public static string Tresc(string rozkaz, params (string K, string V)[] pola)
    {
        // Every piece ends with a tab, the command included. For example, Tresc("scnt", ("rd",
        // "1")) gives "scnt\trd1\t", and with no fields it gives "scnt\t".
        var sb = new StringBuilder(rozkaz).Append(Tab);
        foreach (var (k, v) in pola)
        {
            // The key goes in unchanged; only the value is cleaned, so a tab or ETX inside a value
            // can't split a field or end the frame early.
            sb.Append(k).Append(Czysc(v)).Append(Tab);
        }
        return sb.ToString();
    }

    /// <summary>Znak sterujący w tekście pola rozwalałby ramkę – zastępujemy spacją.</summary>
    private static string Czysc(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // Every control character except '\n' becomes a space, so a newline in a value passes
            // through unchanged.
            sb.Append(ch != '\n' && char.IsControl(ch) ? ' ' : ch);
        }
        return sb.ToString();
    }

    /// <summary>Pełna ramka STX…#CRC…ETX.</summary>
    public static byte[] Buduj(string tresc)
    {
        // The CRC is computed over these encoded bytes only; STX, '#' and ETX are not included.
        byte[] dane = Kodowanie.Cp1250.GetBytes(tresc);
        // "X4" gives four upper-case hex digits with leading zeros, so the trailer length is
        // fixed; Parsuj relies on it being exactly four characters.
        string crc = Crc16(dane).ToString("X4", CultureInfo.InvariantCulture);
        // The seven extra bytes are STX, '#', four CRC digits and ETX. For example, 10 content
        // bytes give 17: '#' at index 11, the CRC at 12..15 and ETX at 16.
        var ramka = new byte[dane.Length + 7];
        ramka[0] = Stx;
        dane.CopyTo(ramka, 1);
        ramka[dane.Length + 1] = (byte)'#';
        Encoding.ASCII.GetBytes(crc).CopyTo(ramka, dane.Length + 2);
        ramka[^1] = Etx;
        return ramka;
    }

    /// <summary>
    /// Shorthand for building the text with Tresc and then framing it.
    /// </summary>
    public static byte[] Buduj(string rozkaz, params (string K, string V)[] pola) => Buduj(Tresc(rozkaz, pola));

    /// <summary>Wstawia token @NNNN zaraz po nazwie rozkazu; cztery cyfry (modulo 10000).</summary>
    public static string ZTokenem(string tresc, int token)
    {
        // The token goes after the first tab, that is, right after the command name.
        int koniecRozkazu = tresc.IndexOf(Tab);
        // For example, token 12345 becomes "@2345\t", so ZTokenem("trend\tto100\t", 12345) gives
        // "trend\t@2345\tto100\t".
        string pole = '@' + (token % 10_000).ToString("0000", CultureInfo.InvariantCulture) + Tab;
        // Text without any tab gets a tab added first, so "trend" with token 42 becomes
        // "trend\t@0042\t".
        return koniecRozkazu >= 0
            ? tresc[..(koniecRozkazu + 1)] + pole + tresc[(koniecRozkazu + 1)..]
            : tresc + Tab + pole;
    }

    /// <summary>Treść odpowiedzi bez pola tokenu.</summary>
    public static string BezTokenu(string tresc)
        => string.Join(Tab, tresc.Split(Tab).Where(c => c.Length != 5 || c[0] != '@' || !c.Skip(1).All(char.IsDigit)));

    /// <summary>
    /// Rozbija odpowiedź na rozkaz, pola mnemonik–wartość i token.
    /// Suma kontrolna to <c>#</c> i cztery cyfry szesnastkowe na końcu treści.
    /// </summary>
    public static PosnetOdpowiedz Parsuj(ReadOnlySpan<byte> ramka)
    {
        // The first STX and the last ETX mark the frame. If either is missing or they are out of
        // order, the whole input is treated as content.
        int start = ramka.IndexOf(Stx);
        int end = ramka.LastIndexOf(Etx);
        var tresc = start >= 0 && end > start ? ramka.Slice(start + 1, end - start - 1) : ramka;

        bool crcOk = true;
        // LastIndexOf is used so that a '#' inside a field value is not taken for the checksum
        // marker.
        int hash = tresc.LastIndexOf((byte)'#');
        if (hash >= 0)
        {
            string slad = Encoding.ASCII.GetString(tresc[(hash + 1)..]);
            // The CRC is compared only when exactly four hex digits follow '#'. Otherwise CrcOk
            // stays true.
            if (slad.Length == 4 && ushort.TryParse(slad, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort crc))
            {
                crcOk = crc == Crc16(tresc[..hash]);
            }
            // Everything from '#' onward is cut off whether or not the trailer could be read, so
            // it never reaches the fields.
            tresc = tresc[..hash];
        }

        string tekst = Kodowanie.Cp1250.GetString(tresc);
        // RemoveEmptyEntries drops the empty piece after the trailing tab and any double tabs, so
        // para[0] below always exists.
        var czesci = tekst.Split(Tab, StringSplitOptions.RemoveEmptyEntries);
        // An empty reply gives an empty command rather than an exception.
        string rozkaz = czesci.Length > 0 ? czesci[0] : "";
        var pola = new Dictionary<string, string>(StringComparer.Ordinal);
        string? token = null;
        foreach (string para in czesci.Skip(1))
        {
            // The token is kept without '@'. If several '@' pieces appear, the last one wins.
            if (para[0] == '@')
            {
                token = para[1..];
            }
            else if (para.StartsWith("?c", StringComparison.Ordinal))
            {
                // "?c" must be tested before the bare '?' case, because it also starts with '?'.
                pola.TryAdd("?c", para[2..]);
            }
            else if (para[0] == '?')
            {
                // TryAdd keeps the first value when a key repeats, here and in the two other
                // branches.
                pola.TryAdd("?", para[1..]); // na błędzie jest tylko kod, bez mnemonika
            }
            else if (para.Length >= 2)
            {
                // The first two characters are the mnemonic and the rest is the value, so "bn12"
                // becomes bn = "12". One-character pieces are dropped.
                pola.TryAdd(para[..2], para[2..]);
            }
        }
        // Tekst goes through BezTokenu, so the token is left out. This keeps KodBledu's digit
        // fallback from reading the token's digits as an error code.
        return new PosnetOdpowiedz(rozkaz, pola, BezTokenu(tekst), crcOk, token);
    }

    /// <summary>Kwota w groszach, zaokrąglona od zera.</summary>
    public static string Grosze(decimal kwota)
        => Math.Round(kwota * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>Ilość z dwoma miejscami po kropce.</summary>
    public static string Ilosc(decimal il)
        => il.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Jedna odpowiedź drukarki ze stanem sumy kontrolnej.</summary>
public sealed record PosnetOdpowiedz(string Rozkaz, IReadOnlyDictionary<string, string> Pola, string Tekst, bool CrcOk, string? Token = null)
{
    /// <summary>Odpowiedź błędna: "ERR" albo pole z kodem błędu.</summary>
    public bool Blad => Rozkaz.Equals("ERR", StringComparison.OrdinalIgnoreCase)
        || Pola.ContainsKey("?") || Pola.ContainsKey("?c");

    /// <summary>Kod błędu z pola '?', '?c' albo 'er', a w ostateczności pierwsza liczba w polach odpowiedzi.</summary>
    public string KodBledu => Pola.TryGetValue("?", out string? k) ? k.Trim()
        : Pola.TryGetValue("?c", out string? kc) ? kc.Trim()
        : Pola.TryGetValue("er", out string? er) ? er.Trim() // ERR(rozkaz, kod) – kod w polu er
        : Tekst.Split(PosnetRamka.Tab).Skip(1).Select(c => new string(c.SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).ToArray()))
            .FirstOrDefault(s => s.Length > 0) ?? "";

    /// <summary>Opis kodu błędu.</summary>
    public string OpisBledu => PosnetBledy.Opis(KodBledu, bladRamki: Rozkaz.Equals("ERR", StringComparison.OrdinalIgnoreCase));

    /// <summary>Pole flagowe – pierwszy znak wartości '1', 't', 'T', 'y' lub 'Y'.</summary>
    public bool Flaga(string kod)
        => Pola.TryGetValue(kod, out string? v) && v.Length > 0 && "1tTyY".Contains(v[0]);

    /// <summary>Pole liczbowe albo -1, kiedy brak lub nie jest liczbą.</summary>
    public int Liczba(string kod)
        => Pola.TryGetValue(kod, out string? v) && int.TryParse(v.Trim(), out int n) ? n : -1;
}

/// <summary>Opisy kodów błędów POSNET.</summary>
public static class PosnetBledy
{
    public static string Opis(string kod, bool bladRamki = false)
    {
        // A null, empty or non-numeric code gives an empty description rather than an exception.
        if (!int.TryParse((kod ?? "").Trim(), out int n))
        {
            return "";
        }
        // przy błędzie ramki najpierw kody ramki
        if (bladRamki && Ramki.TryGetValue(n, out var rol))
        {
            // For ERR replies the frame table is tried first. The two tables have no key in
            // common, so this order only decides which lookup answers first, not the text
            // returned.
            return rol;
        }
        if (Polecenia.TryGetValue(n, out var opis))
        {
            return opis;
        }
        // Codes 1–15 appear only in Ramki, so they are still described when the reply is not ERR.
        if (Ramki.TryGetValue(n, out var zRamki))
        {
            return zRamki;
        }
        // This covers unlisted codes in the range. For example, 1002 gives the generic
        // fiscal-memory text, while 1000 and 1001 were already answered by Polecenia.
        if (n is >= 1000 and < 1100)
        {
            return "Błąd pamięci fiskalnej";
        }
        // Likewise, 2900, 2904 and 2907 have their own entries, and other codes from 2901 to 2999
        // fall back here.
        if (n is >= 2900 and < 3000)
        {
            return "Błąd pamięci chronionej";
        }
        // A number in neither table nor range gets an empty description, the same as a non-numeric
        // code.
        return "";
    }

    /// <summary>
    /// Frame-level codes, looked up first when the reply command is ERR.
    /// </summary>
    private static readonly Dictionary<int, string> Ramki = new()
    {
        [1] = "Nierozpoznana komenda",
        [2] = "Brak obowiązkowego pola",
        [3] = "Błąd konwersji pola (np. przecinek w kwocie, przekroczony zakres)",
        [4] = "Błędny token",
        [5] = "Zła suma kontrolna",
        [6] = "Błąd budowy ramki, brak mnemonika parametru",
        [10] = "Niewłaściwa długość pola danych",
        [11] = "Zapełniony bufor odbiorczy",
        [12] = "Nie można wykonać rozkazu w trybie natychmiastowym",
        [13] = "Nie znaleziono rozkazu o podanym tokenie",
        [14] = "Zapełniona kolejka wejściowa",
        [15] = "Błąd budowy ramki, brak sumy kontrolnej",
    };

    /// <summary>
    /// Command-level codes. These are checked first for ordinary replies that carry '?' or '?c'.
    /// </summary>
    private static readonly Dictionary<int, string> Polecenia = new()
    {
        [30] = "Rezygnacja, przerwanie funkcji",
        [50] = "Błąd wykonywania operacji przez kasę",
        [323] = "Funkcja zablokowana w konfiguracji",
        [360] = "Znaleziono zworę serwisową",
        [361] = "Nie znaleziono zwory",
        [382] = "Próba wykonania raportu zerowego",
        [383] = "Brak raportu dobowego",
        [400] = "Błędna wartość",
        [460] = "Błąd zegara w trybie fiskalnym",
        [484] = "Minął czas pracy kasy, sprzedaż zablokowana",
        [499] = "Aktywny protokół Thermal – zmień protokół drukarki na POSNET",
        [700] = "Błędny adres IP",
        [703] = "Błąd stawki VAT",
        [730] = "Port zajęty przez komputer",
        [731] = "Port zajęty przez TCP/IP (inne stanowisko)",
        [733] = "Port zajęty",
        [738] = "Nieprawidłowa konfiguracja Ethernetu",
        [752] = "Protokół Thermal jest niedostępny na interfejsie TCP/IP",
        [1000] = "Błąd fatalny pamięci fiskalnej",
        [1001] = "Wypięta pamięć fiskalna",
        [1950] = "Przekroczony zakres totalizerów paragonu",
        [1951] = "Wpłata formą płatności przekracza maksymalną wpłatę",
        [1952] = "Suma form płatności przekracza maksymalną wpłatę",
        [1953] = "Formy płatności pokrywają już do zapłaty",
        [1954] = "Wpłata reszty przekracza maksymalną wpłatę",
        [1956] = "Przekroczony zakres total",
        [1957] = "Przekroczony maksymalny zakres paragonu",
        [1958] = "Przekroczony zakres wartości opakowań",
        [1961] = "Wpłata reszty zbyt duża",
        [1962] = "Wpłata formą płatności wartości 0",
        [1990] = "Niedozwolone stornowanie towaru – błędny stan transakcji",
        [1992] = "Brak pozycji na paragonie",
        [2000] = "Błąd pola VAT (błędny numer stawki lub nieaktywna stawka)",
        [2001] = "Ilość niecałkowita",
        [2002] = "Brak nagłówka",
        [2004] = "Brak aktywnych stawek VAT",
        [2005] = "Brak trybu transakcji",
        [2006] = "Błąd pola cena (cena <= 0)",
        [2007] = "Błąd pola ilość (ilość <= 0)",
        [2008] = "Błąd kwoty total",
        [2009] = "Kwota total równa zero",
        [2010] = "Przekroczony zakres totalizerów dobowych",
        [2020] = "Zmiana daty niedozwolona",
        [2022] = "Zbyt duża różnica dat",
        [2023] = "Różnica czasu większa niż 2 godziny",
        [2031] = "Błąd pola NIP",
        [2033] = "Urządzenie w trybie fiskalnym",
        [2034] = "Urządzenie w trybie niefiskalnym",
        [2035] = "Niezerowe totalizery",
        [2036] = "Urządzenie w stanie tylko do odczytu",
        [2038] = "Urządzenie w trybie transakcji (otwarty paragon)",
        [2039] = "Zerowe totalizery",
        [2041] = "Próba zakończenia paragonu z wartością 0",
        [2054] = "Formy płatności nie pokrywają kwoty do zapłaty lub reszty",
        [2055] = "Błędna linia",
        [2056] = "Tekst pusty",
        [2057] = "Przekroczony rozmiar tekstu",
        [2060] = "Błędny stan transakcji",
        [2062] = "Jest drukowana część innego dokumentu",
        [2063] = "Błąd parametru",
        [2064] = "Brak rozpoczęcia wydruku lub transakcji",
        [2096] = "Błędna długość NIP – wymagane dokładnie 10 cyfr",
        [2102] = "Stawka nieaktywna",
        [2103] = "Nieprawidłowa stawka VAT",
        [2104] = "Błąd nazwy towaru",
        [2105] = "Błąd przypisania stawki (nazwa towaru sprzedawana wcześniej w innej stawce)",
        [2106] = "Towar zablokowany",
        [2533] = "Pusty numer faktury",
        [2535] = "Puste dane nabywcy",
        [2701] = "Błąd identyfikatora stawki podatkowej",
        [2702] = "Błędny identyfikator dodatkowej stopki",
        [2705] = "Błędny identyfikator typu formy płatności",
        [2706] = "Brak zasilacza",
        [2801] = "Błąd weryfikacji wartości rabatu/narzutu",
        [2802] = "Błąd weryfikacji wartości linii sprzedaży",
        [2803] = "Błąd weryfikacji wartości opakowania",
        [2804] = "Błąd weryfikacji wartości formy płatności",
        [2805] = "Błąd weryfikacji wartości fiskalnej (to)",
        [2806] = "Błąd weryfikacji wartości opakowań dodatnich",
        [2807] = "Błąd weryfikacji wartości opakowań ujemnych",
        [2808] = "Błąd weryfikacji wartości wpłaconych form płatności",
        [2809] = "Błąd weryfikacji wartości reszt",
        [2900] = "Stan pamięci chronionej nie pozwala na wydruk dokumentu",
        [2904] = "Pamięć chroniona zapełniona",
        [2907] = "Brak dostępu do pamięci chronionej",
        [3733] = "Sprzedaż zablokowana – brak przekazanych kluczy do Repozytorium",
    };
}
