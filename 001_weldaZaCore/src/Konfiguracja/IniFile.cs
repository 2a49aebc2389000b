/*
 * Loads an .ini file into an in-memory map of sections to key/value pairs, with section and key
 * names matched regardless of case. The map is read in CP1250 and written back in CP1250. The
 * constructor parses the file once, and Czytaj and Ustaw work only on the map. Changes reach disk
 * only when Zapisz rewrites the whole file from the map, so comment lines that were skipped on
 * reading do not come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace weldaZa.Core.Konfiguracja;

/// <summary>
/// Plik .ini iHotela (sekcje i klucze), czytany i zapisywany w kodowaniu CP1250.
/// </summary>
public sealed class IniFile
{
    public IniFile(string sciezka)
    {
        Sciezka = sciezka;
        // If the file is missing, the map stays empty, so every Czytaj returns its default until
        // Ustaw and Zapisz create the file.
        if (!File.Exists(sciezka)) return;
        Dictionary<string, string>? biezaca = null;
        foreach (var surowa in File.ReadAllLines(sciezka, Kodowanie.Cp1250))
        {
            var linia = surowa.Trim();
            if (linia.Length == 0 || linia.StartsWith(';') || linia.StartsWith('#')) continue;
            if (linia.StartsWith('[') && linia.EndsWith(']'))
            {
                var nazwa = linia[1..^1].Trim();
                // A repeated section header reuses the earlier dictionary, so the keys of both
                // merge, and a later value for the same key wins.
                if (!_sekcje.TryGetValue(nazwa, out biezaca))
                    _sekcje[nazwa] = biezaca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var znakRownosci = linia.IndexOf('=');
            // Lines before any header and lines with no key before "=" are dropped. Only the first
            // "=" splits the line, so "A=b=c" gives key A and value "b=c".
            if (znakRownosci > 0 && biezaca is not null)
                biezaca[linia[..znakRownosci].Trim()] = linia[(znakRownosci + 1)..].Trim();
        }
    }

    public string Sciezka { get; }
    public bool Istnieje => File.Exists(Sciezka);

    public string Czytaj(string sekcja, string klucz, string domyslna = "") =>
        _sekcje.TryGetValue(sekcja, out var s) && s.TryGetValue(klucz, out var w) ? w : domyslna;

    public void Ustaw(string sekcja, string klucz, string wartosc)
    {
        if (!_sekcje.TryGetValue(sekcja, out var s))
            _sekcje[sekcja] = s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        s[klucz] = wartosc;
    }

    /// <summary>Zapisuje wszystkie sekcje i klucze na dysk.</summary>
    public void Zapisz()
    {
        var wyj = new StringBuilder();
        foreach (var (sekcja, klucze) in _sekcje)
        {
            wyj.AppendLine($"[{sekcja}]");
            foreach (var (k, v) in klucze) wyj.AppendLine($"{k}={v}");
            wyj.AppendLine();
        }
        File.WriteAllText(Sciezka, wyj.ToString(), Kodowanie.Cp1250);
    }

    private readonly Dictionary<string, Dictionary<string, string>> _sekcje =
        new(StringComparer.OrdinalIgnoreCase);
}
