using System.Text;

namespace weldaZa.Core.Fiskalne;

/// <summary>
/// Strona kodowa Mazovia dla drukarek Posnet. Bez tego w nazwach
/// towarów zamiast „ą ę ł" pojawiają się przypadkowe znaki.
///
/// Przemapowane są tylko znaki polskie — znaki ASCII zostają bez zmian,
/// pozostałe zamieniane są na „?".
/// </summary>
public sealed class KodowanieMazovia : Encoding
{
    // Unicode -> kod strony Mazovia
    private static readonly Dictionary<char, byte> DoBajtu = new()
    {
        ['Ą'] = 0x8F, ['Ć'] = 0x95, ['Ę'] = 0x90, ['Ł'] = 0x9C,
        ['Ń'] = 0xA5, ['Ó'] = 0xA3, ['Ś'] = 0x98, ['Ź'] = 0xA0, ['Ż'] = 0xA1,
        ['ą'] = 0x86, ['ć'] = 0x8D, ['ę'] = 0x91, ['ł'] = 0x92,
        ['ń'] = 0xA4, ['ó'] = 0xA2, ['ś'] = 0x9E, ['ź'] = 0xA6, ['ż'] = 0xA7,
    };
    /// <summary>
    /// The reverse map needs every byte in the table to be unique, or ToDictionary throws when the
    /// type is first used.
    /// </summary>
    private static readonly Dictionary<byte, char> DoZnaku =
        DoBajtu.ToDictionary(x => x.Value, x => x.Key);

    /// <summary>
    /// One byte per character, so the byte count always equals the character count.
    /// </summary>
    public override int GetByteCount(char[] chars, int index, int count) => count;
    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
    {
        for (int i = 0; i < charCount; i++)
        {
            char c = chars[charIndex + i];
            // Characters that are not ASCII and not in the table become '?', which cannot be told
            // apart from a real '?' on the printer.
            bytes[byteIndex + i] = c < 128 ? (byte)c
                : DoBajtu.TryGetValue(c, out var b) ? b : (byte)'?';
        }
        return charCount;
    }

    public override int GetCharCount(byte[] bytes, int index, int count) => count;
    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
    {
        for (int i = 0; i < byteCount; i++)
        {
            byte b = bytes[byteIndex + i];
            // Bytes of 128 and above that are not in the table are read as '?'.
            chars[charIndex + i] = b < 128 ? (char)b
                : DoZnaku.TryGetValue(b, out var c) ? c : '?';
        }
        return byteCount;
    }

    public override int GetMaxByteCount(int charCount) => charCount;
    public override int GetMaxCharCount(int byteCount) => byteCount;
}
