/*
 * Loads the whole INI file into memory as text lines when constructed, answers lookups by scanning
 * those lines, and edits them in place. Nothing is written to disk until Zapisz is called. A
 * section runs from its header to the next header line, and both sections and keys match
 * case-insensitively.
 */
namespace beldaLor.Core.Konfiguracja;

/// <summary>Plik INI w kodowaniu CP1250 – odczyt i zapis kluczy w sekcjach.</summary>
public sealed class IniFile
{
    public string Sciezka { get; }

    /// <summary>
    /// Lines are kept verbatim, so comments and the layout of lines that are never changed survive
    /// a save.
    /// </summary>
    private readonly List<string> _linie = new();

    public IniFile(string sciezka)
    {
        Sciezka = sciezka;
        // A missing file leaves the list empty, so Czytaj returns defaults and Ustaw builds the
        // content from scratch.
        if (File.Exists(sciezka))
            _linie.AddRange(File.ReadAllLines(sciezka, Kodowanie.Cp1250));
    }

    public bool Istnieje => File.Exists(Sciezka);

    /// <summary>Nazwa sekcji: "[Root]" -> "Root".</summary>
    private static string? NazwaSekcji(string linia)
    {
        string t = linia.Trim();
        // Any trimmed line starting with '[' and containing ']' counts as a header; " [ A ] x"
        // gives "A".
        return t.StartsWith('[') && t.Contains(']')
            ? t.Substring(1, t.IndexOf(']') - 1).Trim()
            : null;
    }

    private int Sekcja(string sekcja)
    {
        // The first matching header wins, so a later duplicate section is never read.
        for (int i = 0; i < _linie.Count; i++)
            if (string.Equals(NazwaSekcji(_linie[i]), sekcja, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    private int Klucz(int start, string klucz)
    {
        for (int i = start + 1; i < _linie.Count && NazwaSekcji(_linie[i]) == null; i++)
        {
            string t = _linie[i];
            int p = t.IndexOf('=');
            // The key needs text before its first '='; a line like "=x" is skipped.
            if (p > 0 && string.Equals(t.Substring(0, p).Trim(), klucz, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    public bool MaSekcje(string sekcja) => Sekcja(sekcja) >= 0;

    public string Czytaj(string sekcja, string klucz, string domyslna = "")
    {
        int s = Sekcja(sekcja);
        if (s < 0) return domyslna;
        int k = Klucz(s, klucz);
        if (k < 0) return domyslna;
        // The value starts after the first '=', so "a=b=c" yields "b=c"; one pair of surrounding
        // double quotes is then removed.
        string w = _linie[k][(_linie[k].IndexOf('=') + 1)..].Trim();
        return w.Length >= 2 && w[0] == '"' && w[^1] == '"' ? w[1..^1] : w;
    }

    /// <summary>Zmiana istniejącego klucza, a brakującego – nowy klucz na końcu sekcji (brakująca sekcja – na końcu pliku).</summary>
    public void Ustaw(string sekcja, string klucz, string wartosc)
    {
        int s = Sekcja(sekcja);
        if (s < 0)
        {
            if (_linie.Count > 0 && _linie[^1].Trim().Length > 0)
                _linie.Add("");
            _linie.Add("[" + sekcja + "]");
            _linie.Add(klucz + "=" + wartosc);
            return;
        }
        int k = Klucz(s, klucz);
        if (k >= 0)
        {
            _linie[k] = klucz + "=" + wartosc;
            return;
        }
        int koniec = s + 1;
        // The key goes after the section's last non-blank line, so trailing blank lines stay
        // before the next header.
        for (int i = s + 1; i < _linie.Count && NazwaSekcji(_linie[i]) == null; i++)
            if (_linie[i].Trim().Length > 0)
                koniec = i + 1;
        _linie.Insert(koniec, klucz + "=" + wartosc);
    }

    public void Zapisz() => File.WriteAllLines(Sciezka, _linie, Kodowanie.Cp1250);
}
