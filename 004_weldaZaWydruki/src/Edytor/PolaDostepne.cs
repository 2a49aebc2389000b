using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace weldaZa.Wydruki.Edytor;

/// <summary>
/// Co wzór "wie" - wyciągnięte z ostatniego wydruku (.values). Przy drukowaniu
/// pole nieistniejące w .rep daje tylko ostrzeżenie i drukuje spacje. W edytorze
/// same pola nieistniejące to ostrzeżenie, więc łatwo sprawdzić wzór bez drukowania.
/// </summary>
public class PolaDostepne
{
    /// <summary>
    /// Tabela -> kolumny (w kolejności z wydruku, bez duplikatów).
    /// </summary>
    public Dictionary<string, List<string>> Tabele = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    public List<string> Zmienne = new List<string>();
    public List<string> DaneFirmy = new List<string>();

    public void DodajKolumne(string tabela, string kolumna)
    {
        // Columns without a table name are dropped.
        if (string.IsNullOrEmpty(tabela))
        {
            return;
        }
        List<string> kol;
        if (!Tabele.TryGetValue(tabela, out kol))
        {
            kol = new List<string>();
            Tabele.Add(tabela, kol);
        }
        // Column names are compared without case, so the first spelling seen is kept.
        if (!string.IsNullOrEmpty(kolumna) && !kol.Contains(kolumna, StringComparer.OrdinalIgnoreCase))
        {
            kol.Add(kolumna);
        }
    }

    /// <summary>
    /// Plik .values - sekcje "Zmienne $", "Zmienne {}" i "Zmienne tabeli ...",
    /// kolumny tabel w liniach tabela|kolumna.
    /// </summary>
    public static PolaDostepne WczytajValues(string plik)
    {
        PolaDostepne p = new PolaDostepne();
        if (plik == null || !File.Exists(plik))
        {
            return p;
        }
        string nazwa = "";
        // The .values file is read in code page 1250; on .NET 10 this needs the code pages
        // encoding provider registered, or GetEncoding throws.
        foreach (string surowa in File.ReadAllLines(plik, System.Text.Encoding.GetEncoding(1250)))
        {
            string s = surowa.Trim();
            // Blank lines and "---" separators never change the current section.
            if (s.Length == 0 || s.StartsWith("---"))
            {
                continue;
            }
            if (s == "Zmienne $")
            {
                nazwa = "$";
            }
            else if (s == "Zmienne {}")
            {
                nazwa = "{}";
            }
            else if (s.StartsWith("Zmienne tabeli "))
            {
                nazwa = "t";
                // Registers the table even if it lists no columns; 15 is the length of "Zmienne
                // tabeli ".
                p.DodajKolumne(s.Substring(15).Trim(), null);
            }
            else if (nazwa == "$" && !p.Zmienne.Contains(s))
            {
                p.Zmienne.Add(s);
            }
            else if (nazwa == "{}" && !p.DaneFirmy.Contains(s))
            {
                p.DaneFirmy.Add(s);
            }
            else if (nazwa == "t" && s.Contains("|"))
            {
                // Only the first two parts of "tabela|kolumna" are used; lines without "|" in a
                // table section are skipped.
                p.DodajKolumne(s.Split('|')[0], s.Split('|')[1]);
            }
        }
        return p;
    }
}
