/*
 * Parses a fixed-width print template into lines of typed elements, checks it and builds sample
 * data for a test print. Wczytaj splits the text into lines, Tokenizuj cuts each line into text
 * runs and tokens found by ZnajdzToken and typed by Utworz, and Analizuj walks all elements in
 * column order to give each a section and a bold flag. Sprawdz relies on those sections, so
 * Analizuj must run again after any change to the elements. PolaUzyte and DanePrzykladowe collect
 * the tables, columns and variables the tokens name, merge them with a PolaDostepne and fill a
 * DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace weldaZa.Wydruki.Edytor;

/// <summary>
/// Kind of a template element, set by Utworz from the token's opening characters; Tekst is also the
/// fallback for any token it cannot classify.
/// </summary>
public enum RodzajElementu
{
    Tekst,
    Pole,
    Zmienna,
    DaneFirmy,
    Suma,
    Akumulacja,
    Licznik,
    Strona,
    Czcionka,
    Petla,      // ~NEX ~END
    Grupa,      // [#4|tabela|grupa]
    Sekcja,     // [#1] [#2] [#3]
    KoniecWzoru,// [#]
    Znacznik,   // ~N ~r ~R
    Grafika,    // ~E ~e ~P
}

/// <summary>
/// Section an element falls in, tracked by Analizuj as a running state across lines; Naglowek is
/// the state before any marker.
/// </summary>
public enum SekcjaWzoru
{
    Naglowek,       // [#1]
    PetlaStart,     // ~NEX
    NaglowekGrupy,  // [#2]
    Wiersz,
    StopkaGrupy,    // [#3]..[#4]
    Wszystkie,
    PoPetli,        // po ~END
    Ignorowane,     // za [#]
}

/// <summary>
/// Wzór.txt to tekst z tokenami o stałej szerokości - ta sama logika co w Drukuj.
/// </summary>
public class Wzor
{
    /// <summary>
    /// Lines in file order; the index into this list is the line number that Sprawdz reports,
    /// counting from zero.
    /// </summary>
    public List<LiniaWzoru> Linie = new List<LiniaWzoru>();

    public static Wzor Wczytaj(string tekst)
    {
        Wzor w = new Wzor();
        // A null text yields one empty line, since splitting an empty string gives a single
        // element; CRLF is normalized first and any stray CR removed, so line ends stay consistent
        // with the CRLF used by Zapisz.
        foreach (string s in (tekst ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            LiniaWzoru l = new LiniaWzoru();
            l.Oryginal = s.Replace("\r", "");
            l.Elementy = Tokenizuj(l.Oryginal, 0);
            w.Linie.Add(l);
        }
        // Sections depend on markers in earlier lines, so they can only be set after every line is
        // tokenized.
        w.Analizuj();
        return w;
    }

    public string Zapisz()
    {
        // No trailing line break is added after the last line.
        return string.Join("\r\n", Linie.Select(l => l.Tekst));
    }

    /// <summary>
    /// Characters that may open a token; any other character is always plain text.
    /// </summary>
    const string ZnakiPoczatku = "[{~";

    /// <summary>
    /// Kolumna advances by each token's Szerokosc, not its source length, so columns follow the
    /// printed layout: in "[t|p|10] x" the token starts at 0 and the text x at 11. Kolejnosc
    /// numbers elements in creation order and breaks ties between elements in the same column, such
    /// as zero-width markers.
    /// </summary>
    public static List<ElementWzoru> Tokenizuj(string linia, int kolumnaStartowa)
    {
        List<ElementWzoru> wynik = new List<ElementWzoru>();
        StringBuilder bufor = new StringBuilder();
        int buforKolumna = 0;
        int kolumna = kolumnaStartowa;
        int kolejnosc = 0;

        // Emits the pending text as one element starting at the column where its first character
        // was buffered.
        Action zrzucTekst = () =>
        {
            if (bufor.Length > 0)
            {
                wynik.Add(new ElementWzoru
                {
                    Rodzaj = RodzajElementu.Tekst,
                    Zrodlo = bufor.ToString(),
                    Kolumna = buforKolumna,
                    Szerokosc = bufor.Length,
                    Kolejnosc = kolejnosc++
                });
                bufor.Clear();
            }
        };

        for (int i = 0; i < linia.Length; i++)
        {
            char c = linia[i];
            // A token is tried at every position first, so a character such as [ with no matching
            // closer falls through to plain text.
            string token = ZnajdzToken(linia, i);
            if (token != null)
            {
                zrzucTekst();
                ElementWzoru e = Utworz(token);
                e.Kolumna = kolumna;
                e.Kolejnosc = kolejnosc++;
                wynik.Add(e);
                kolumna += e.Szerokosc;
                // Skips the rest of the token's source characters; the loop's own increment moves
                // past the last one.
                i += token.Length - 1;
            }
            else if (c == ' ')
            {
                // Spacja w tekście jest znaczącą tylko gdy co najmniej dwie z rzędu
                // ('zeskanowane  SZTUCE' = pole + 2 spacje), a wiodące wyrównanie
                // do szerokości pola - spacja poprzedzająca token jest odstępem.
                int ile = 0;
                while (i + ile < linia.Length && linia[i + ile] == ' ')
                {
                    ile++;
                }
                bool poTokenie = i + ile < linia.Length && ZnajdzToken(linia, i + ile) != null;
                // Worked cases: "Ab cd" stays one element at column 0; "Ab  cd" gives "Ab" at 0
                // and "cd" at 4; a single space before a token, at line start or at line end is
                // dropped but still advances the column.
                if (ile >= 2 || bufor.Length == 0 || i + ile >= linia.Length || poTokenie)
                {
                    zrzucTekst();
                    kolumna += ile;
                    i += ile - 1;
                }
                else
                {
                    bufor.Append(' ');
                    kolumna++;
                }
            }
            else
            {
                // Only the first character of a run sets the run's start column.
                if (bufor.Length == 0)
                {
                    buforKolumna = kolumna;
                }
                bufor.Append(c);
                kolumna++;
            }
        }
        zrzucTekst();
        return wynik;
    }

    /// <summary>
    /// Returns the token's source text starting at i, or null. Brackets run to the next ] and
    /// braces to the next }, and a brace pair must hold at least one character. After ~ come fixed
    /// tokens (~NEX, ~END, ~page), then ~L or ~l with one digit, then ~F, ~E, ~e and ~P, which run
    /// through their closing pair so "~Fa,10,1~F" is one token, then two-character markers.
    /// </summary>
    public static string ZnajdzToken(string s, int i)
    {
        char c = s[i];
        if (ZnakiPoczatku.IndexOf(c) < 0)
        {
            return null;
        }
        if (c == '[')
        {
            int k = s.IndexOf(']', i + 1);
            return k > i ? s.Substring(i, k - i + 1) : null;
        }
        if (c == '{')
        {
            int k = s.IndexOf('}', i + 1);
            return k > i + 1 ? s.Substring(i, k - i + 1) : null;
        }

        // A lone ~ at the end of the line cannot form a token.
        if (i + 1 >= s.Length)
        {
            return null;
        }
        string reszta = s.Substring(i);
        if (reszta.StartsWith("~NEX") || reszta.StartsWith("~END"))
        {
            return reszta.Substring(0, 4);
        }
        if (reszta.StartsWith("~page"))
        {
            return "~page";
        }

        char t = s[i + 1];
        if (t == 'L' || t == 'l')
        {
            if (i + 2 < s.Length && char.IsDigit(s[i + 2]))
            {
                return s.Substring(i, 3);
            }
        }
        if (t == 'F' || t == 'E' || t == 'e' || t == 'P')
        {
            // The search starts after the opener so the opening pair is not matched as its own
            // closer.
            int k = s.IndexOf("~" + t, i + 2, StringComparison.Ordinal);
            return k > 0 ? s.Substring(i, k - i + 2) : null;
        }
        if ("$N-xrR".IndexOf(t) >= 0)
        {
            return s.Substring(i, 2);
        }
        return null;
    }

    /// <summary>
    /// Width defaults to the source length; section tags, accumulations, loops, markers, fonts and
    /// graphics get width 0 so they take no room in the layout.
    /// </summary>
    public static ElementWzoru Utworz(string zrodlo)
    {
        ElementWzoru e = new ElementWzoru
        {
            Zrodlo = zrodlo,
            Rodzaj = RodzajElementu.Tekst,
            Szerokosc = zrodlo.Length
        };

        if (string.IsNullOrEmpty(zrodlo))
        {
            return e;
        }

        if (zrodlo[0] == '[' && zrodlo.EndsWith("]"))
        {
            string wnetrze = zrodlo.Substring(1, zrodlo.Length - 2);
            string[] cz = wnetrze.Split('|');
            // [#] ends the template; other [#..] tags are section markers, and only
            // [#4|table|field] with at least three parts becomes a group.
            if (wnetrze == "#")
            {
                e.Rodzaj = RodzajElementu.KoniecWzoru;
                e.Szerokosc = 0;
            }
            else if (wnetrze.StartsWith("#"))
            {
                if (cz[0] == "#4" && cz.Length >= 3)
                {
                    e.Rodzaj = RodzajElementu.Grupa;
                    e.Tabela = cz[1];
                    e.NazwaPola = cz[2];
                }
                else
                {
                    e.Rodzaj = RodzajElementu.Sekcja;
                }
                e.Szerokosc = 0;
            }
            else if (cz[0].StartsWith("+"))
            {
                e.Rodzaj = RodzajElementu.Akumulacja;
                e.Tabela = cz.Length > 1 ? cz[1] : "";
                e.NazwaPola = cz.Length > 2 ? cz[2] : "";
                e.Szerokosc = 0;
            }
            else
            {
                // Any other bracket token is a table field: part 0 is the table, part 1 the
                // column, and width parts start at index 2.
                e.Rodzaj = RodzajElementu.Pole;
                e.Tabela = cz[0];
                e.NazwaPola = cz.Length > 1 ? cz[1] : "";
                UstawSzerokosc(e, cz, 2);
            }
            return e;
        }

        if (zrodlo[0] == '{' && zrodlo.EndsWith("}"))
        {
            string[] cz = zrodlo.Substring(1, zrodlo.Length - 2).Split('|');
            if (cz[0].StartsWith("#"))
            {
                e.Rodzaj = RodzajElementu.Suma;
            }
            else if (cz[0].StartsWith("$"))
            {
                e.Rodzaj = RodzajElementu.Zmienna;
            }
            else
            {
                e.Rodzaj = RodzajElementu.DaneFirmy;
            }
            // NazwaPola keeps the prefix, so a variable is stored as "$name"; width parts start at
            // index 1.
            e.NazwaPola = cz[0];
            UstawSzerokosc(e, cz, 1);
            return e;
        }

        if (zrodlo[0] == '~' && zrodlo.Length >= 2)
        {
            char c = zrodlo[1];
            e.Szerokosc = 0;
            if (zrodlo == "~NEX" || zrodlo == "~END")
            {
                e.Rodzaj = RodzajElementu.Petla;
                return e;
            }
            if (zrodlo == "~page")
            {
                e.Rodzaj = RodzajElementu.Strona;
                // ~page reserves two columns, flagged as approximate.
                e.Szerokosc = 2;
                e.SzerokoscPrzyblizona = true;
                return e;
            }
            if ((c == 'L' || c == 'l') && zrodlo.Length == 3 && char.IsDigit(zrodlo[2]))
            {
                e.Rodzaj = RodzajElementu.Licznik;
                // The digit is the counter width, so ~L7 is seven columns wide.
                e.Szerokosc = zrodlo[2] - '0';
                return e;
            }
            if (c == 'F')
            {
                e.Rodzaj = RodzajElementu.Czcionka;
                // Inner text sits between the leading and trailing ~F, so "~FArial,10,1~F" gives
                // parts Arial, 10 and 1; bold is bit 1 of the third part, so styles 1 and 3 are
                // bold and 2 is not.
                string[] p = zrodlo.Length > 4
                    ? zrodlo.Substring(2, zrodlo.Length - 4).Split(',')
                    : new string[0];
                int st;
                e.Pogrubiony = p.Length > 2 && int.TryParse(p[2].Trim(), out st) && (st & 1) == 1;
                return e;
            }
            if (c == 'E' || c == 'e' || c == 'P')
            {
                e.Rodzaj = RodzajElementu.Grafika;
                return e;
            }
            if ("$N-xrR".IndexOf(c) >= 0 && zrodlo.Length == 2)
            {
                e.Rodzaj = RodzajElementu.Znacznik;
                return e;
            }
            // An unrecognised ~ token keeps its full source length as width, like plain text.
            e.Szerokosc = zrodlo.Length;
        }
        return e;
    }

    /// <summary>
    /// With two numbers at indeks and indeks+1 the larger wins, so 12|2 gives 12 and 5|20* gives
    /// 20; with one number any trailing * is ignored; without a number the source length, at least
    /// 1, is used and flagged approximate.
    /// </summary>
    static void UstawSzerokosc(ElementWzoru e, string[] cz, int indeks)
    {
        int min, max;
        if (cz.Length > indeks + 1 && int.TryParse(cz[indeks], out min) && int.TryParse(cz[indeks + 1].TrimEnd('*'), out max))
        {
            e.Szerokosc = min < max ? max : min;
        }
        else if (cz.Length > indeks && int.TryParse(cz[indeks].TrimEnd('*'), out min))
        {
            e.Szerokosc = min;
        }
        else
        {
            e.Szerokosc = Math.Max(e.Zrodlo.Length, 1);
            e.SzerokoscPrzyblizona = true;
        }
    }

    /// <summary>
    /// Zmienia szerokość zachowując wszystkie pozostałe parametry. Gdy pole ma
    /// elastyczną szerokość (min..max), zmienia tę która będzie realnie użyta.
    /// </summary>
    public static string ZmienSzerokosc(ElementWzoru e, int nowa)
    {
        // A counter keeps its two-character prefix and takes one digit, so a request for 15
        // becomes 9.
        if (nowa < 1) nowa = 1;
        string z = e.Zrodlo;
        if (e.Rodzaj == RodzajElementu.Licznik)
        {
            return z.Substring(0, 2) + Math.Min(nowa, 9);
        }
        char pocz = z[0];
        char kon = z[z.Length - 1];
        string[] cz = z.Substring(1, z.Length - 2).Split('|');
        // Width parts start at 2 for fields and at 1 for other tokens, matching where Utworz reads
        // them for fields and brace tokens.
        int indeks = e.Rodzaj == RodzajElementu.Pole ? 2 : 1;
        List<string> lista = new List<string>(cz);
        int min, max;
        if (lista.Count > indeks + 1 && int.TryParse(lista[indeks], out min)
            && int.TryParse(lista[indeks + 1].TrimEnd('*'), out max))
        {
            // For a min|max pair the value UstawSzerokosc would use is replaced, keeping a
            // trailing *: "[t|p|5|20*]" with 30 becomes "[t|p|5|30*]", and "[t|p|12|2]" with 15
            // becomes "[t|p|15|2]".
            if (min < max) lista[indeks + 1] = nowa + (lista[indeks + 1].EndsWith("*") ? "*" : "");
            else lista[indeks] = nowa.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (lista.Count > indeks)
        {
            lista[indeks] = nowa + (lista[indeks].EndsWith("*") ? "*" : "");
        }
        else
        {
            while (lista.Count < indeks) lista.Add("");
            // Missing parts are padded with empties so the width lands at its index: "[t]" with 8
            // becomes "[t||8]".
            lista.Add(nowa.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return pocz + string.Join("|", lista) + kon;
    }

    /// <summary>
    /// Ustala sekcję każdego wiersza na podstawie kolejności elementów - tak jak
    /// robi to Drukuj przy wczytywaniu.
    /// </summary>
    public void Analizuj()
    {
        // State carries over between lines: the section, a page-header flag toggled by each ~N and
        // the bold flag of the last font token.
        SekcjaWzoru sekcja = SekcjaWzoru.Naglowek;
        bool naglowekStrony = false;
        bool pogrubienie = false;
        foreach (LiniaWzoru l in Linie)
        {
            // Each line records the state it starts with, before its own markers apply.
            l.SekcjaNaPoczatku = sekcja;
            l.NaglowekStrony = naglowekStrony;
            // Elements are visited in print order, column then creation order, so a marker affects
            // itself and the elements after it.
            foreach (ElementWzoru e in l.Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc))
            {
                switch (e.Rodzaj)
                {
                    case RodzajElementu.Petla:
                        // ~NEX starts the loop section and ~END moves to the after-loop section,
                        // and these apply even after [#].
                        sekcja = e.Zrodlo == "~NEX" ? SekcjaWzoru.PetlaStart : SekcjaWzoru.PoPetli;
                        break;
                    case RodzajElementu.Sekcja:
                        if (sekcja != SekcjaWzoru.Ignorowane)
                        {
                            // [#1] maps to group header, [#2] to row, [#3] to group footer and any
                            // other section tag to Wszystkie; after [#] section tags change
                            // nothing.
                            sekcja = e.Zrodlo == "[#1]" ? SekcjaWzoru.NaglowekGrupy
                                : e.Zrodlo == "[#2]" ? SekcjaWzoru.Wiersz
                                : e.Zrodlo == "[#3]" ? SekcjaWzoru.StopkaGrupy
                                : SekcjaWzoru.Wszystkie;
                        }
                        break;
                    case RodzajElementu.KoniecWzoru:
                        sekcja = SekcjaWzoru.Ignorowane;
                        break;
                    case RodzajElementu.Znacznik:
                        if (e.Zrodlo == "~N")
                        {
                            naglowekStrony = !naglowekStrony;
                        }
                        break;
                    case RodzajElementu.Czcionka:
                        pogrubienie = e.Pogrubiony;
                        break;
                }
                // The element gets the section after its own token is applied, so ~NEX itself
                // lands in PetlaStart.
                e.Sekcja = sekcja;
                // Font tokens keep their own parsed flag; every other element inherits the bold
                // state of the last font seen.
                if (e.Rodzaj != RodzajElementu.Czcionka)
                {
                    e.Pogrubiony = pogrubienie;
                }
            }
        }
    }

    /// <summary>
    /// Display label for a section; Ignorowane and any unlisted value fall to the default.
    /// </summary>
    public static string NazwaSekcji(SekcjaWzoru s)
    {
        switch (s)
        {
            case SekcjaWzoru.Naglowek: return "Nagłówek";
            case SekcjaWzoru.PetlaStart: return "Pętla";
            case SekcjaWzoru.NaglowekGrupy: return "Nagł. grupy";
            case SekcjaWzoru.Wiersz: return "Wiersz";
            case SekcjaWzoru.StopkaGrupy: return "Stopka grupy";
            case SekcjaWzoru.Wszystkie: return "Sekcja 0";
            case SekcjaWzoru.PoPetli: return "Po pętli";
            default: return "Pomijane";
        }
    }

    /// <summary>
    /// PolaUzyte() odnosi się do CAŁEGO wzoru - tutaj sprawdzane jest każde pole
    /// z osobna, z podaniem linii.
    /// </summary>
    public List<UwagaWzoru> Sprawdz(PolaDostepne dostepne, int szerokoscStrony)
    {
        // Issues with Blad set are errors, the rest warnings; Linia is the zero-based line index
        // and -1 means the template as a whole.
        List<UwagaWzoru> u = new List<UwagaWzoru>();
        // petla is true between ~NEX and ~END, petlaOd holds the line of the open ~NEX, and
        // tabelaPetli keeps the last group table, which is not cleared at ~END.
        bool petla = false;
        bool grupaPrzed = false;   // pętla już była ale nie ma [#4|...]
        int petlaOd = -1;
        string tabelaPetli = "";
        bool koniecWzoru = false;
        for (int linia = 0; linia < Linie.Count; linia++)
        {
            // Elements are ordered as in Analizuj so loop state changes at the same points that
            // set each element's section.
            List<ElementWzoru> els = Linie[linia].Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc).ToList();
            foreach (ElementWzoru e in els)
            {
                // Everything after [#], on its line and on later lines, is left unchecked.
                if (koniecWzoru) break;
                switch (e.Rodzaj)
                {
                    case RodzajElementu.Petla:
                        if (e.Zrodlo == "~NEX")
                        {
                            // The message turns the earlier zero-based line into a one-based
                            // number.
                            if (petla) u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = "Zagnieżdżona pętla ~NEX (poprzednia z linii " + (petlaOd + 1) + " nie ma ~END)" });
                            petla = true;
                            grupaPrzed = true;
                            petlaOd = linia;
                        }
                        else
                        {
                            if (!petla) u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = "~END bez ~NEX" });
                            // A loop that reaches ~END without a group tag is only a warning.
                            if (grupaPrzed) u.Add(new UwagaWzoru { Linia = linia, Tekst = "Pętla bez [#4|tabela|pole] - zadziała tylko przy wydruku jednej tabeli (stary tryb Drukuj)" });
                            petla = false;
                            grupaPrzed = false;
                        }
                        break;
                    case RodzajElementu.Grupa:
                        if (!petla) u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = e.Zrodlo + " poza pętlą ~NEX" });
                        grupaPrzed = false;
                        // The group sets the loop's table, which later field checks compare
                        // against.
                        tabelaPetli = e.Tabela;
                        SprawdzPole(u, linia, e, dostepne);
                        break;
                    case RodzajElementu.Sekcja:
                        if (!petla)
                        {
                            u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = e.Zrodlo + " poza pętlą ~NEX" });
                        }
                        else if (grupaPrzed)
                        {
                            u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = "Sekcja " + e.Zrodlo + " przed [#4|tabela|pole] - Drukuj nie zna tabeli pętli" });
                        }
                        break;
                    case RodzajElementu.KoniecWzoru:
                        koniecWzoru = true;
                        if (petla) u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = "Koniec wzoru [#] wewnątrz pętli" });
                        break;
                    case RodzajElementu.Pole:
                    case RodzajElementu.Akumulacja:
                        SprawdzPole(u, linia, e, dostepne);
                        // Fields of another table inside a grouped loop get a warning; elements
                        // still in PetlaStart, such as ones after ~NEX before any section tag, are
                        // exempt. This reads Sekcja, so it depends on Analizuj having run.
                        if (petla && !grupaPrzed &&
                            tabelaPetli.Length > 0
                            && e.Tabela != tabelaPetli
                            && e.Sekcja != SekcjaWzoru.PetlaStart)
                        {
                            u.Add(new UwagaWzoru { Linia = linia, Tekst = "Pole " + e.Zrodlo + " w pętli po tabeli " + tabelaPetli + " - wydrukuje bieżący wiersz innej tabeli" });
                        }
                        break;
                    case RodzajElementu.Zmienna:
                        // Variables are checked only when the .values data listed any, and the
                        // name match is case-sensitive.
                        if (dostepne != null && dostepne.Zmienne.Count > 0 && !dostepne.Zmienne.Contains(e.NazwaPola))
                        {
                            u.Add(new UwagaWzoru { Linia = linia, Tekst = "Zmienna " + e.NazwaPola + " nie występuje w ostatnim wydruku (.values)" });
                        }
                        break;
                    case RodzajElementu.Czcionka:
                        string[] cz = e.Zrodlo.Length > 4
                            ? e.Zrodlo.Substring(2, e.Zrodlo.Length - 4).Split(',')
                            : new string[0];
                        int rozmiar, styl;
                        // A font needs three comma parts with numeric size and style; a token too
                        // short to hold inner text gets no parts and is reported.
                        if (cz.Length < 3 || !int.TryParse(cz[1].Trim(), out rozmiar) || !int.TryParse(cz[2].Trim(), out styl))
                        {
                            u.Add(new UwagaWzoru { Linia = linia, Blad = true, Tekst = "Błędna czcionka " + e.Zrodlo + " (wymagane: nazwa,rozmiar,styl)" });
                        }
                        break;
                }
            }
            // Leaving here also skips the overlap and width checks for the line holding [#].
            if (koniecWzoru)
            {
                break;
            }
            // nakładanie się pól w tej samej linii
            List<ElementWzoru> widoczne = els.Where(x => x.Widoczny).ToList();
            // Only adjacent visible elements in column order are compared; an overlap means one
            // starts before the previous one's end.
            for (int i = 1; i < widoczne.Count; i++)
            {
                if (widoczne[i].Kolumna < widoczne[i - 1].Koniec)
                {
                    u.Add(new UwagaWzoru { Linia = linia, Tekst = "Nakładają się: " + Skroc(widoczne[i - 1].Zrodlo) + " i " + Skroc(widoczne[i].Zrodlo) });
                }
            }
            // A page width of 0 or less turns this check off.
            if (szerokoscStrony > 0 && widoczne.Count > 0 && widoczne.Max(x => x.Koniec) > szerokoscStrony)
            {
                u.Add(new UwagaWzoru { Linia = linia, Tekst = "Linia wychodzi poza szerokość strony (" + widoczne.Max(x => x.Koniec) + " > " + szerokoscStrony + ")" });
            }
        }
        // A loop still open at the end is reported at its ~NEX line.
        if (petla)
        {
            u.Add(new UwagaWzoru { Linia = petlaOd, Blad = true, Tekst = "Pętla ~NEX bez ~END" });
        }
        if (!koniecWzoru)
        {
            u.Add(new UwagaWzoru { Linia = -1, Tekst = "Brak znacznika końca wzoru [#]" });
        }
        return u;
    }

    /// <summary>
    /// Nothing is checked when no tables are known. The table lookup is case-insensitive through
    /// the dictionary's comparer, and so is the column match; an element with an empty column name
    /// is checked for its table only.
    /// </summary>
    static void SprawdzPole(List<UwagaWzoru> u, int nr, ElementWzoru e, PolaDostepne d)
    {
        if (d == null || d.Tabele.Count == 0)
        {
            return;
        }
        List<string> kolumny;
        if (!d.Tabele.TryGetValue(e.Tabela, out kolumny))
        {
            u.Add(new UwagaWzoru { Linia = nr, Tekst = "Tabela " + e.Tabela + " nie występuje w ostatnim wydruku (.values)" });
        }
        else if (e.NazwaPola.Length > 0 && !kolumny.Contains(e.NazwaPola, StringComparer.OrdinalIgnoreCase))
        {
            u.Add(new UwagaWzoru { Linia = nr, Tekst = "Kolumna " + e.Tabela + "." + e.NazwaPola + " nie występuje w ostatnim wydruku (.values)" });
        }
    }

    static string Skroc(string s)
    {
        // Truncates to 25 characters plus an ellipsis for messages.
        return s.Length > 25 ? s.Substring(0, 25) + "…" : s;
    }

    /// <summary>
    /// Pola które wzór próbuje pobrać (zebrane z tokenów) - dodawane do danych
    /// przykładowych żeby .rep miał wszystkie kolumny.
    /// </summary>
    public PolaDostepne PolaUzyte()
    {
        // Only fields, accumulations and group tags add columns and only variables add names;
        // company data and sums are not collected, and DodajKolumne skips empty table names.
        PolaDostepne p = new PolaDostepne();
        foreach (ElementWzoru e in Linie.SelectMany(l => l.Elementy))
        {
            switch (e.Rodzaj)
            {
                case RodzajElementu.Pole:
                case RodzajElementu.Akumulacja:
                case RodzajElementu.Grupa:
                    p.DodajKolumne(e.Tabela, e.NazwaPola);
                    break;
                case RodzajElementu.Zmienna:
                    if (!p.Zmienne.Contains(e.NazwaPola))
                    {
                        p.Zmienne.Add(e.NazwaPola);
                    }
                    break;
            }
        }
        return p;
    }

    /// <summary>
    /// Syntetyczne dane do testu wzoru: .rep z kontrolami z tokenów oraz pary
    /// (nazwa,wartość) zmiennych użytych we wzorze. Numeryczne pola z przedziałem
    /// (np. [tabela|pole|12|2]) idą do kolumn numerycznych.
    /// </summary>
    public DataSet DanePrzykladowe(PolaDostepne dostepne, out Dictionary<string, string> zmienne)
    {
        // Keys are "table|column"; numeric columns become decimal and group columns get repeating
        // group labels.
        HashSet<string> numeryczne = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> grupowe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> numeryczneZmienne = new HashSet<string>();
        foreach (ElementWzoru e in Linie.SelectMany(l => l.Elementy))
        {
            string[] cz = e.Zrodlo.Trim('[', ']', '{', '}').Split('|');
            if (e.Rodzaj == RodzajElementu.Akumulacja)
            {
                numeryczne.Add(e.Tabela + "|" + e.NazwaPola);
            }
            int min, max;
            // A field counts as numeric when its two width numbers satisfy min >= max: [t|p|12|2]
            // is numeric, [t|p|5|20] stays text; accumulated fields are always numeric.
            if (e.Rodzaj == RodzajElementu.Pole && cz.Length >= 4 && int.TryParse(cz[2], out min) && int.TryParse(cz[3], out max) && min >= max)
            {
                numeryczne.Add(e.Tabela + "|" + e.NazwaPola);
            }
            if (e.Rodzaj == RodzajElementu.Grupa)
            {
                grupowe.Add(e.Tabela + "|" + e.NazwaPola);
            }
            // Variables use the same rule with width parts at indexes 1 and 2.
            if (e.Rodzaj == RodzajElementu.Zmienna && cz.Length >= 3 && int.TryParse(cz[1], out min) && int.TryParse(cz[2], out max) && min >= max)
            {
                numeryczneZmienne.Add(e.NazwaPola);
            }
        }
        // Template columns come first, then any extra columns from the last print, so column order
        // follows the template.
        PolaDostepne p = PolaUzyte();
        if (dostepne != null)
        {
            foreach (KeyValuePair<string, List<string>> t in dostepne.Tabele)
            {
                foreach (string k in t.Value)
                {
                    p.DodajKolumne(t.Key, k);
                }
            }
        }
        DataSet ds = new DataSet();
        foreach (KeyValuePair<string, List<string>> t in p.Tabele)
        {
            DataTable dt = new DataTable(t.Key);
            foreach (string k in t.Value)
            {
                // A column that is both numeric and a group column becomes decimal.
                dt.Columns.Add(k, numeryczne.Contains(t.Key + "|" + k) ? typeof(decimal) : typeof(string));
            }
            for (int wiersz = 1; wiersz <= 5; wiersz++)
            {
                DataRow r = dt.NewRow();
                foreach (DataColumn k in dt.Columns)
                {
                    if (k.DataType == typeof(decimal))
                    {
                        // Each table has five rows, and numeric cells run 1023.45, 2023.45 and so
                        // on.
                        r[k] = 1000m * wiersz + 23.45m;
                    }
                    else if (grupowe.Contains(t.Key + "|" + k.ColumnName))
                    {
                        // Integer division pairs rows into groups: rows 1 to 5 give Grupa 1, 1, 2,
                        // 2, 3.
                        r[k] = "Grupa " + ((wiersz + 1) / 2);
                    }
                    else
                    {
                        // Text cells are the column name and row number, such as "Nazwa 3".
                        r[k] = k.ColumnName + " " + wiersz;
                    }
                }
                dt.Rows.Add(r);
            }
            ds.Tables.Add(dt);
        }
        zmienne = new Dictionary<string, string>();
        // Variables from the template and the last print are merged without duplicates; numeric
        // ones get 1234.56 in the current culture, others a placeholder such as "<Data>" for
        // "$Data".
        foreach (string z in p.Zmienne.Concat(dostepne != null ? dostepne.Zmienne : new List<string>()).Distinct())
        {
            zmienne[z] = numeryczneZmienne.Contains(z) ? 1234.56m.ToString(System.Globalization.CultureInfo.CurrentCulture) : "<" + z.TrimStart('$') + ">";
        }
        return ds;
    }
}
