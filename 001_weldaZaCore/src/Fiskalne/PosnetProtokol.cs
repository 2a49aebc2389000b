using System.Text;

namespace weldaZa.Core.Fiskalne;

/// <summary>
/// Ramka komunikacji z drukarkami Posnet.
/// Ramka ma postać:  STX  rozkaz  TAB  (nazwa parametru  wartość  TAB)*  "#"  suma_kontrolna  ETX
/// Suma kontrolna to CRC-16 (wielomian 1021, wartość startowa 0) zapisana czterema cyframi
/// szesnastkowymi; obejmuje treść rozkazu razem ze znakami pośrednimi TAB.
/// </summary>
public static class PosnetRamka
{
    public const byte Stx = 0x02, Etx = 0x03, Tab = 0x09;

    /// <summary>CRC-16/XMODEM (0x1021, wartość początkowa 0, bez odbicia bitów).</summary>
    public static ushort Crc16(ReadOnlySpan<byte> dane)
    {
        // Start value 0 and no bit reflection; another start value would give checksums the
        // printer rejects.
        ushort crc = 0x0000;
        foreach (byte b in dane)
        {
            // The byte goes into the high half, so the register is shifted MSB-first.
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    /// <summary>
    /// Treść rozkazu (bez STX, ETX i sumy kontrolnej):
    /// rozkaz, potem dla każdego parametru nazwa (2 znaki lub pusta) + wartość, wszystko rozdzielone TAB-ami.
    /// </summary>
    public static byte[] Tresc(string rozkaz, IEnumerable<(string nazwa, string wartosc)> parametry, Encoding kodowanie)
    {
        var bufor = new List<byte>();
        // The command name is always ASCII; only parameter values use the printer's code page.
        bufor.AddRange(Encoding.ASCII.GetBytes(rozkaz));
        bufor.Add(Tab);

        foreach (var (nazwa, wartosc) in parametry)
        {
            // An empty name is allowed, so a value can be sent without a two-letter name.
            if (nazwa.Length != 2 && nazwa.Length != 0)
                throw new ArgumentException("Nazwa parametru POSNET musi mieć 2 znaki: " + nazwa);
            // TAB, STX and ETX inside a value would split the field or end the frame early, so
            // they become spaces.
            string v = wartosc.Replace('\t', ' ').Replace('\u0002', ' ').Replace('\u0003', ' ');
            bufor.AddRange(Encoding.ASCII.GetBytes(nazwa));
            bufor.AddRange(kodowanie.GetBytes(v));
            bufor.Add(Tab);
        }
        return bufor.ToArray();
    }

    /// <summary>Kompletna ramka gotowa do wysłania.</summary>
    public static byte[] Zbuduj(string rozkaz, IEnumerable<(string nazwa, string wartosc)> parametry, Encoding kodowanie)
    {
        var tresc = Tresc(rozkaz, parametry, kodowanie);
        // "X4" pads with zeros, so a checksum of 0x00AF is sent as "00AF" and the frame length
        // stays fixed.
        var crc = Crc16(tresc).ToString("X4", System.Globalization.CultureInfo.InvariantCulture);

        // Seven extra bytes: STX, '#', four hex digits of the checksum and ETX; for a 10-byte body
        // the frame is 17 bytes.
        var ramka = new byte[tresc.Length + 7];
        ramka[0] = Stx;
        tresc.CopyTo(ramka, 1);
        ramka[tresc.Length + 1] = (byte)'#';
        Encoding.ASCII.GetBytes(crc).CopyTo(ramka, tresc.Length + 2);
        ramka[ramka.Length - 1] = Etx;
        return ramka;
    }

    /// <summary>
    /// Rozbiera odpowiedź drukarki. Oczekuje ramki (z lub bez STX/ETX) – zwraca rozkaz,
    /// parametry i kod błędu. Sumę kontrolną sprawdza (jeśli obecna).
    /// </summary>
    public static OdpowiedzPosnet Rozbierz(ReadOnlySpan<byte> ramka, Encoding kodowanie)
    {
        if (ramka.Length > 0 && ramka[0] == Stx) ramka = ramka[1..];
        if (ramka.Length > 0 && ramka[^1] == Etx) ramka = ramka[..^1];

        // The last '#' is used, so a '#' inside a value does not cut the checksum off.
        int idxCrc = ramka.LastIndexOf((byte)'#');
        // A frame with no '#', or with a checksum that is not four hex digits, counts as correct.
        bool crcOk = true;
        ReadOnlySpan<byte> bezCrc = ramka;
        if (idxCrc >= 0)
        {
            bezCrc = ramka[..idxCrc];
            string crcText = Encoding.ASCII.GetString(ramka[(idxCrc + 1)..]);
            if (crcText.Length == 4 && ushort.TryParse(crcText, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var odebrane))
                crcOk = odebrane == Crc16(bezCrc);
        }

        string tresc = kodowanie.GetString(bezCrc);
        var czesci = tresc.Split('\t');
        var odp = new OdpowiedzPosnet
        {
            Rozkaz = czesci[0],
            CrcPoprawne = crcOk
        };

        foreach (var czesc in czesci.Skip(1))
        {
            if (czesc.Length == 0) continue;
            if (czesc[0] == '?')
            {
                // A '?' with no number after it, or with text that is not a number, gives the code
                // -1.
                odp.KodBledu = int.TryParse(czesc[1..], out var k) ? k : -1;
                continue;
            }
            // A one-character field has no room for a two-letter name and is dropped.
            if (czesc.Length < 2) continue;
            var nazwa = czesc[..2];
            // A repeated name keeps only the last value.
            odp.Parametry[nazwa] = czesc[2..];
        }

        // Odpowiedź ERR bez "?kod" niesie kod błędu w parametrze "er"
        if (odp.Rozkaz == "ERR" && odp.KodBledu is null)
            odp.KodBledu = odp.Parametry.TryGetValue("er", out var er) && int.TryParse(er, out var k) ? k : -1;

        return odp;
    }
}

/// <summary>Rozpoznana odpowiedź drukarki.</summary>
public sealed class OdpowiedzPosnet
{
    public string Rozkaz { get; set; } = "";
    public Dictionary<string, string> Parametry { get; } = new();
    public int? KodBledu { get; set; }
    public bool CrcPoprawne { get; set; } = true;

    /// <summary>Drukarka potwierdziła wykonanie rozkazu (bez kodu błędu).</summary>
    public bool Ok => KodBledu is null && Rozkaz != "ERR";

    public string? this[string nazwa] => Parametry.TryGetValue(nazwa, out var v) ? v : null;

    public override string ToString() => $"{Rozkaz}{(KodBledu is int k ? $" ?{k}" : "")}" +
        string.Concat(Parametry.Select(p => $" {p.Key}={p.Value}"));
}

/// <summary>Drukarka odpowiedziała kodem błędu "?kod".</summary>
public sealed class BladDrukarkiException : Exception
{
    public string Rozkaz { get; }
    public int Kod { get; }

    public BladDrukarkiException(string rozkaz, int kod, string? opis)
        : base($"Drukarka fiskalna zgłosiła błąd {kod} przy rozkazie „{rozkaz}”" + (opis is null ? "." : $": {opis}."))
    {
        Rozkaz = rozkaz;
        Kod = kod;
    }
}

/// <summary>
/// Nie uzyskano pewnej odpowiedzi po wysłaniu rozkazu (zerwane połączenie, timeout) –
/// NIE WIADOMO czy operacja się wykonała. Operatora trzeba ostrzec, żeby nie powtarzał
/// rozkazu w ciemno (np. drukowania paragonu).
/// </summary>
public sealed class NiepewnyWynikException : Exception
{
    public NiepewnyWynikException(string komunikat, Exception? przyczyna = null)
        : base(komunikat, przyczyna) { }
}
