/*
 * Models one line of a print template as elements placed at columns, and turns those elements back
 * into text. LiniaWzoru keeps the list of elements and can work on it in three ways: Uporzadkuj
 * sorts and renumbers the elements, Rozsun pushes overlapping visible elements to the right and
 * then calls Uporzadkuj, and Zbuduj pads each element's Zrodlo out to its column. Tekst calls
 * Zbuduj only once Zmieniona is set; otherwise it returns Oryginal. UwagaWzoru holds a note or an
 * error tied to a zero-based line index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace weldaZa.Wydruki.Edytor;

/// <summary>
/// Pojedynczy element linii wzoru wydruku, zajmujący kolumny od Kolumna do Koniec.
/// </summary>
public class ElementWzoru
{
    /// <summary>
    /// Only changes the wording of Opis for Pole and Zmienna: when set, the width is reported as
    /// data-dependent instead of as the number in Szerokosc.
    /// </summary>
    public bool SzerokoscPrzyblizona;
    /// <summary>
    /// Zbuduj writes this string out verbatim. The display properties parse it by trimming braces
    /// and keeping the part before the first '|', so for Zmienna "{abc|5}" becomes "abc".
    /// </summary>
    public string Zrodlo = "";
    public RodzajElementu Rodzaj;
    /// <summary>Tabela i pole danych elementu.</summary>
    public string Tabela = "";
    public string NazwaPola = "";
    /// <summary>
    /// Zero-based column that Zbuduj pads spaces up to before writing Zrodlo.
    /// </summary>
    public int Kolumna;
    /// <summary>
    /// Columns the element is taken to occupy. Zbuduj and Rozsun advance by this value, not by the
    /// length of Zrodlo.
    /// </summary>
    public int Szerokosc;
    /// <summary>
    /// A zero-width Tekst still counts as visible, so Rozsun can push it right. Other zero-width
    /// kinds are never the reason for a shift.
    /// </summary>
    public bool Zerowy => Szerokosc == 0 && Rodzaj != RodzajElementu.Tekst;
    public bool Widoczny => !Zerowy;
    public int Koniec => Kolumna + Szerokosc;
    /// <summary>Szerokość wyznaczona przez dane (pole, zmienna, dane firmy, suma, licznik).</summary>
    public bool ZmiennaSzerokosc =>
        Rodzaj is RodzajElementu.Pole or RodzajElementu.Zmienna or RodzajElementu.DaneFirmy or RodzajElementu.Suma or RodzajElementu.Licznik;
    /// <summary>
    /// Breaks ties between elements in the same column. Uporzadkuj rewrites it to 0, 10, 20…, so a
    /// value between two neighbours places a new element between them.
    /// </summary>
    public int Kolejnosc;
    /// <summary>Sekcja drukowania elementu.</summary>
    public SekcjaWzoru Sekcja;
    public bool Pogrubiony;

    /// <summary>Płytka kopia elementu.</summary>
    public ElementWzoru Kopia() => (ElementWzoru)MemberwiseClone();

    /// <summary>Tekst wyświetlany dla elementu.</summary>
    public string TekstWyswietlany => Rodzaj switch
    {
        RodzajElementu.Tekst => Zrodlo,
        RodzajElementu.Pole => NazwaPola,
        RodzajElementu.Zmienna => Zrodlo.TrimStart('{').TrimEnd('}').Split('|')[0],
        RodzajElementu.DaneFirmy => Zrodlo.TrimStart('{').TrimEnd('}').Split('|')[0],
        RodzajElementu.Suma => "Σ" + Zrodlo.TrimStart('{').TrimEnd('}').Split('|')[0].TrimStart('#'),
        RodzajElementu.Licznik => Zrodlo.StartsWith("~L") ? "Lp" : "lp",
        RodzajElementu.Strona => "str",
        _ => Skrot
    };

    /// <summary>Krótka etykieta elementu ("F", "IMG", "#1"…).</summary>
    public string Skrot => Rodzaj switch
    {
        RodzajElementu.Czcionka => "F",
        RodzajElementu.Petla => Zrodlo == "~NEX" ? "NEX" : "END",
        RodzajElementu.Grupa => "#4",
        RodzajElementu.Sekcja => Zrodlo.Trim('[', ']'),
        RodzajElementu.KoniecWzoru => "[#]",
        RodzajElementu.Akumulacja => "+" + Zrodlo.Split('|')[0].TrimStart('[', '+'),
        RodzajElementu.Grafika => Zrodlo.StartsWith("~P") ? "IMG" : "EAN",
        RodzajElementu.Znacznik => Zrodlo,
        _ => Zrodlo
    };

    /// <summary>Pełny opis elementu.</summary>
    public string Opis => Rodzaj switch
    {
        RodzajElementu.Tekst => "Tekst stały",
        RodzajElementu.Pole => "Pole tabeli " + Tabela + ", kolumna " + NazwaPola + (SzerokoscPrzyblizona ? " (szerokość zależna od danych)" : $", szerokość {Szerokosc}"),
        RodzajElementu.Zmienna => "Zmienna wydruku " + Zrodlo + (SzerokoscPrzyblizona ? " (szerokość zależna od danych)" : ""),
        RodzajElementu.DaneFirmy => "Dane firmy/programu " + Zrodlo + " (Form1.d)",
        RodzajElementu.Suma => "Podsumowanie " + Zrodlo + " - wartość licznika ustawianego przez [+n|tabela|pole]; '*' na końcu zeruje licznik",
        RodzajElementu.Akumulacja => "Dodaje wartość pola do podsumowania: " + Zrodlo + " (nic nie drukuje)",
        RodzajElementu.Licznik => "Liczba porządkowa " + (Zrodlo.StartsWith("~L") ? "(ciągła)" : "w grupie") + ", cyfra = szerokość",
        RodzajElementu.Strona => "Numer strony",
        RodzajElementu.Czcionka => "Zmiana czcionki: nazwa,rozmiar,styl (0 zwykła, 1 pogrubiona, 2 kursywa, 4 podkreślona)",
        RodzajElementu.Petla => Zrodlo == "~NEX" ? "Początek pętli po wierszach tabeli (po nim [#4|tabela|pole])" : "Koniec pętli",
        RodzajElementu.Grupa => "Tabela pętli i pole grupujące: " + Tabela + "." + NazwaPola + " (zmiana wartości = nowa grupa)",
        RodzajElementu.Sekcja => Zrodlo switch
        { "[#1]" => "Sekcja nagłówka grupy (raz na grupę, przed wierszami)", "[#2]" => "Sekcja wiersza (powtarzana dla każdego wiersza)", "[#3]" => "Sekcja stopki grupy (po ostatnim wierszu grupy)", _ => "Sekcja " + Zrodlo },
        RodzajElementu.KoniecWzoru => "Koniec wzoru - dalszy tekst jest pomijany",
        RodzajElementu.Grafika => Zrodlo.StartsWith("~P") ? "Obraz: ~Pplik,szer,wys~P" : "Kod kreskowy: ~e(kod),szer,wys~e  lub EAN13 ~E..~E",
        RodzajElementu.Znacznik => Zrodlo switch
        { "~N" => "Początek/koniec nagłówka powtarzanego na każdej stronie", "~-" => "Nowa strona", "~x" => "Wyłączenie nagłówka strony", "~r" => "Początek ramki", "~R" => "Koniec ramki (prostokąt od ~r)", "~$" => "Przejście do następnego wiersza tabeli", _ => "Znacznik " + Zrodlo },
        _ => Zrodlo
    };
}

/// <summary>Jedna linia wzoru, rozbita na elementy w kolumnach.</summary>
public class LiniaWzoru
{
    /// <summary>Gdy false, Tekst zwraca oryginał bez zmian.</summary>
    public bool Zmieniona;
    public SekcjaWzoru SekcjaNaPoczatku;
    public bool NaglowekStrony;
    /// <summary>
    /// Uporzadkuj replaces this list with a new one, so any reference to the old list held
    /// elsewhere stops seeing reordering.
    /// </summary>
    public List<ElementWzoru> Elementy = new();
    /// <summary>Oryginalny tekst linii.</summary>
    public string Oryginal = "";

    /// <summary>Oryginalna linia gdy nietknięta, inaczej zserializowana bieżąca zawartość.</summary>
    public string Tekst => Zmieniona ? Zbuduj() : Oryginal;

    /// <summary>Sortuje elementy wg kolumny i numeruje ich kolejność co 10.</summary>
    public void Uporzadkuj()
    {
        // OrderBy is stable, so elements with equal column and order keep their list order. For
        // example, columns 5, 0, 5 with all Kolejnosc at 0 end up as second, first, third,
        // numbered 0, 10, 20.
        var rosnaco = Elementy.OrderBy(e => e.Kolumna).ThenBy(e => e.Kolejnosc).ToList();
        for (int i = 0; i < rosnaco.Count; i++) rosnaco[i].Kolejnosc = i * 10;
        Elementy = rosnaco;
    }

    /// <summary>
    /// Przesuwa widoczne elementy w prawo tak, aby żaden nie nachodził na poprzednie.
    /// </summary>
    public void Rozsun()
    {
        // koniec is the rightmost end reached so far. przesuniecie is the total shift so far,
        // added to every later element so that their spacing is kept.
        int koniec = 0, przesuniecie = 0;
        foreach (var e in Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc).ToList())
        {
            int nowa = e.Kolumna + przesuniecie;
            // Example: A at 0 width 5, B at 3 width 2, C at 6 width 1. B starts before 5, so the
            // shift becomes 2 and B moves to 5. C then moves to 8, which is past 7, so the shift
            // stays 2. Invisible elements are moved by the shift but never add to it.
            if (nowa < koniec && e.Widoczny) { przesuniecie += koniec - nowa; nowa = koniec; }
            e.Kolumna = nowa;
            koniec = Math.Max(koniec, e.Kolumna + e.Szerokosc);
        }
        // Re-sorts the list and renumbers Kolejnosc to match the new columns.
        Uporzadkuj();
    }

    /// <summary>
    /// Składa tekst linii z elementów, dopełniając spacjami do ich kolumn.
    /// Element nachodzący na poprzedni jest dopisywany bez cofania.
    /// </summary>
    public string Zbuduj()
    {
        var sb = new StringBuilder();
        int kol = 0;
        foreach (var e in Elementy.OrderBy(x => x.Kolumna).ThenBy(x => x.Kolejnosc))
        {
            // For example, after "abc" at column 0 with width 3, an element at column 5 gets 2
            // spaces in front of it.
            if (e.Kolumna > kol) { sb.Append(' ', e.Kolumna - kol); kol = e.Kolumna; }
            sb.Append(e.Zrodlo);
            // Moves the cursor by the declared width. If Zrodlo is longer than Szerokosc, later
            // padding ignores the extra characters and the following text ends up further right.
            kol += e.Szerokosc;
        }

        return sb.ToString();
    }
}

/// <summary>Uwaga lub błąd dotyczący linii wzoru.</summary>
public class UwagaWzoru
{
    /// <summary>
    /// Zero-based. ToString prints Linia + 1, so 4 shows as "linia 5: ", and a negative value drops
    /// the prefix.
    /// </summary>
    public int Linia;
    public bool Blad;
    public string Tekst;
    public override string ToString() =>
        (Blad ? "BŁĄD  " : "uwaga ") + (Linia >= 0 ? "linia " + (Linia + 1) + ": " : "") + Tekst;
}
