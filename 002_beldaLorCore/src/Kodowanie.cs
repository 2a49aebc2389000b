namespace beldaLor.Core;

/// <summary>
/// Zamiana kodowania tekstu między UTF-8 (C#) a Windows-1250 / Latin-1 (baza MySQL).
/// Baza przechowuje bajty Windows-1250, które wracają jako tekst Latin-1 (jeden znak na bajt).
/// Każdy odczyt przechodzi przez <see cref="ZLatin1"/>, a każdy zapis przez <see cref="DoLatin1"/>.
/// </summary>
public static class Kodowanie
{
    private static readonly System.Text.Encoding Cp1252;

    static Kodowanie()
    {
        Cp1250 = InitCp1250();
        Cp1252 = System.Text.Encoding.GetEncoding(1252);
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public static System.Text.Encoding Cp1250 { get; }

    private static System.Text.Encoding InitCp1250()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(1250);
    }

    /// <summary>"Tekst Latin-1" (każdy znak to jeden bajt CP1250) -> zwykły tekst.</summary>
    public static string ZLatin1(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s!;
        // szybka droga: czysty ASCII nie wymaga konwersji
        bool maZnakiSpozaAscii = false;
        foreach (char c in s) if (c >= 128) { maZnakiSpozaAscii = true; break; }
        if (!maZnakiSpozaAscii) return s;

        var bajty = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // znak spoza Latin-1 (np. „ lub €) zamieniany jest na swój bajt CP1252, a gdy go nie ma, na '?'
            if (c < 256) bajty[i] = (byte)c;
            else
            {
                byte[] bajt1252 = Cp1252.GetBytes(c.ToString());
                bajty[i] = bajt1252.Length == 1 ? bajt1252[0] : (byte)'?';
            }
        }
        return Cp1250.GetString(bajty);
    }

    /// <summary>Odwrotność <see cref="ZLatin1"/>: tekst C# -> bajty Windows-1250, żeby trafiły
    /// do bazy w oryginalnym kodowaniu.</summary>
    public static string DoLatin1(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        bool maZnakiSpozaAscii = false;
        foreach (char c in s) if (c >= 128) { maZnakiSpozaAscii = true; break; }
        if (!maZnakiSpozaAscii) return s;

        // Tekst kodujemy w Windows-1250, a każdy bajt zapisujemy jako jeden znak.
        // Bajty 0x80–0x9F zamieniamy na odpowiadający im znak CP1252, o ile taki istnieje.
        byte[] bajt = Cp1250.GetBytes(s);                       // pl chars -> their 1250 bytes
        var sb = new System.Text.StringBuilder(bajt.Length);     // treat each byte as Latin-1
        foreach (byte b in bajt)
        {
            if (b < 0x80 || b >= 0xA0)
            {
                sb.Append((char)b);   // bajt wprost jako znak Latin-1
                continue;
            }
            // 0x80–0x9F: znak CP1252 dla tego bajtu
            string z = Cp1252.GetString(new[] { b });
            sb.Append(z.Length == 1 && z[0] != 0xFFFD && z[0] != '?' ? z[0] : (char)b);
        }
        return sb.ToString();
    }
}
