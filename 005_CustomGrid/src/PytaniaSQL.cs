/*
 * Turns the grid's filter text into SQL WHERE fragments and builds id lists from a table of marked
 * rows. ObliczLinijke splits a line of bracketed column names, links and values. It maps each name
 * to a column's SqlColumn and hands each value to ObliczWarunek, which turns comma- or
 * space-separated tokens into equality, LIKE and range tests joined by or. The two GetIdemy
 * overloads collect the id column of rows whose zaznacz column reads 0 or 1. Single quotes in
 * values are doubled, but column names are inserted as given.
 */
using System;
using System.Collections.Generic;

namespace CustomGrid
{
  /// <summary>
  /// Kass do tworzenia pytań SQL - od tekstów zapytań nas filtra
  /// </summary>
  public class PytaniaSQL
    {
        /// <summary>
        /// Tworzy warunek SQL dla danej zmiennej zgodnie z wyrażeniami z filtra
        /// </summary>
        /// <param name="zmienna">Nazwa zmiennej SQL</param>
        /// <param name="linia">wyrażenie filtra</param>
        public static string ObliczWarunek(string zmienna,string linia)
        {
            // A blank filter becomes a test for the empty string rather than no condition.
            if (linia.Trim().Length == 0) return zmienna + " = ''";
            // The extra comma flushes the last token, so the loop only has to emit on separators.
            // Example: zmienna nr and linia A*,5-9 give nr like 'A%' or nr >='5' and nr <='9'.
            string ln = linia + ",";
            string wynik = "";
            string wartosc = "";
            string przedzial = "";
            string lacznik = "";
            bool CzyPrzedział = false;
            bool CzyFiltr = false;
            for (int lit = 0; lit < ln.Length; lit++)
            {
                var s = ln.Substring(lit, 1);
                // A comma that ends a token holding a wildcard or a range is handled here first,
                // and the flag is cleared so the next token starts plain.
                if (s == "," && CzyFiltr)
                {
                    wynik = wynik + lacznik + zmienna + " like '" + wartosc.Replace("'", "''") + "'";
                    wartosc = "";
                    lacznik = " or ";
                    CzyFiltr = false;
                }
                else if (s == "," && CzyPrzedział)
                {
                    // An empty part before the hyphen, as in -9, gives an upper bound only; an
                    // empty part after it, as in 5-, gives a lower bound only.
                    if (przedzial.Length == 0)
                    {
                        wynik = wynik + lacznik + zmienna + " <='" + wartosc.Replace("'", "''") + "'";
                        wartosc = "";
                        przedzial = "";
                        lacznik = " or ";
                    }
                    else if (wartosc.Length == 0)
                    {
                        wynik = wynik + lacznik + zmienna + " >='" + przedzial.Replace("'", "''") + "'";
                        wartosc = "";
                        przedzial = "";
                        lacznik = " or ";
                    }
                    else
                    {
                        wynik = wynik + lacznik + zmienna + " >='" + przedzial.Replace("'", "''") + "' and " + zmienna + " <='" + wartosc.Replace("'", "''") + "'";
                        wartosc = "";
                        przedzial = "";
                        lacznik = " or ";
                    }
                    CzyPrzedział = false;
                }
                else if (s == "," || s == " ")
                {
                    // Columns whose expression starts with concat get a case-insensitive contains
                    // test, so abc becomes upper(col) like '%ABC%'.
                    if (zmienna.Length > 5 && zmienna.Substring(0, 6) == "concat")
                    {
                        wartosc = "%" + wartosc.ToUpper() + "%";
                        wynik = wynik + lacznik + "upper(" + zmienna + ") like '" + wartosc.Replace("'", "''") + "'";
                    }
                    else
                    {
                        wynik = wynik + lacznik + zmienna + " ='" + wartosc.Replace("'", "''") + "'";
                    }
                    wartosc = "";
                    lacznik = " or ";
                }
                else if (ln.PadRight(1).Substring(lit, 2) == "^-")
                {
                    wartosc = wartosc + "-";
                    lit++;
                }
                else if (s == "-")
                {
                    // Whatever was read so far becomes the lower bound, and the text after the
                    // hyphen collects into wartosc as the upper bound.
                    CzyPrzedział = true;
                    przedzial = wartosc;
                    wartosc = "";
                }
                else if (s == "?" || s == "_")
                {
                    CzyFiltr = true;
                    wartosc = wartosc + "_";
                }
                else if (s == "*" || s == "%")
                {
                    CzyFiltr = true;
                    wartosc = wartosc + "%";
                }
                else
                {
                    wartosc = wartosc + s;
                }
            }

            return wynik;
        }
    /// <summary>
    /// Ocenia linijkę filtra i zamienia na wyrażenie SQL na podstawie grup
    /// </summary>
    public static string ObliczLinijke(string linia,Kolumna[] grupy)
        {
            string CoDalej = "";
            string tekst = "";
            string lacznik = "";
            string wyrazenie = "";
            string sql_wyrazenie = "";
            // The appended [END] closes the last condition, whose value runs until the next [, and
            // it stops the loop when read as a name. Example with headers Numer mapped to nr and
            // Typ mapped to typ: [Numer]1-5[lub][Typ]A* gives (nr >='1' and nr <='5') or (typ like
            // 'A%').
            linia = linia + "[END]";
            for (var lit = 0; lit < linia.Length; lit++)
            {

                if (CoDalej == "")
                {
                    // This reduces to an opening bracket while no name is pending; any other
                    // character outside brackets is skipped.
                    if (!(tekst.Length == 0 && linia.Substring(lit, 1) != "[") && tekst.Length == 0 && linia.Substring(lit, 1) == "[")
                    {
                        CoDalej = "poczatekWyrazenia";
                    }
                }
                else if (CoDalej == "poczatekWyrazenia")
                {
                    if (linia.Substring(lit, 1) == "]")
                    {
                        // koniec wyrażenia
                        if (tekst == "END") break;
                        // i, lub and bez are links, stored for the next condition and rendered as
                        // and, or and and not.
                        if (tekst == "i" || tekst == "lub" || tekst == "bez")
                        {
                            CoDalej = "";
                            lacznik = tekst;
                            tekst = "";
                        }
                        else
                        {
                            CoDalej = "poczatekWarunku";
                        }
                    }
                    else
                    {
                        tekst = tekst + linia.Substring(lit, 1);
                    }
                }
                else if (CoDalej == "poczatekWarunku")
                {
                    if (linia.Substring(lit, 1) == "[")
                    {
                        CoDalej = "";
                        string kolumna = null;
                        // Headers are tried first, then SqlColumn names. When several groups
                        // match, the last one wins, and an unknown name throws.
                        for(int g=0;g<grupy.Length;g++)
                        {
                            // zamiana tekstu grupy na nazwę pola SQL
                            if (grupy[g].Header == tekst) kolumna = grupy[g].SqlColumn;
                        }
                        if (kolumna == null)
                        {
                            // dopuszczalna jest także bezpośrednia nazwa pola SQL jednej z grup
                            for (int g = 0; g < grupy.Length; g++)
                            {
                                if (grupy[g].SqlColumn == tekst) kolumna = grupy[g].SqlColumn;
                            }
                        }
                        if (kolumna == null)
                        {
                            throw new ArgumentException("Nieznana kolumna filtra: " + tekst, nameof(linia));
                        }
                        tekst = kolumna;
                        if (lacznik.Length > 0)
                        {
                            // This needs a previous expression: a link before the first column
                            // leaves an empty pair of brackets.
                            sql_wyrazenie = "(" + sql_wyrazenie + ")";
                            string x = ObliczWarunek(tekst, wyrazenie);
                            sql_wyrazenie = sql_wyrazenie + (lacznik == "i" ? " and " : (lacznik == "lub" ? " or " : " and not ")) + "(" + x + ")";
                        }
                        else
                        {
                            sql_wyrazenie = ObliczWarunek(tekst, wyrazenie);
                        }
                        tekst = "";
                        wyrazenie = "";
                        lacznik = "";
                        CoDalej = "";
                        // Stepping back makes the [ that ended this value be read again in the
                        // empty state, where it opens the next bracket.
                        lit = lit - 1;
                    }
                    else
                    {
                        wyrazenie = wyrazenie + linia.Substring(lit, 1);
                    }
                }

            }
            return sql_wyrazenie;
        }
    /// <summary>
    /// Zwraca wyrażenie SQL dla identyfikatorów niezaznaczonych dokumentów
    /// </summary>
    public static string GetIdemy(System.Data.DataTable dt)
        {
            string idemy = "";

            for (int d = 0; d < dt.Rows.Count; d++)
            {
                // Expects columns "zaznacz" and "id" and compares them as text. With no matching
                // rows the result is " idd in (NULL)", which matches no document.
                if (dt.Rows[d]["zaznacz"].ToString() == "0") idemy = idemy + dt.Rows[d]["id"].ToString() + ",";
            }
            // Drops the trailing comma. The ids are inserted unquoted, as their text.
            if (idemy.Length != 0) idemy = idemy.Remove(idemy.Length - 1);
            idemy = " idd in (" + (idemy.Length != 0 ? idemy : "NULL") + ")";
            return idemy;
        }
    /// <summary>
    /// Zwraca wyrażenie SQL dla identyfikatorów zaznaczonych dokumentów, 
    /// </summary>
    public static string GetIdemy(System.Data.DataTable dt, bool korekty = true)
        {
            // A call with only the table resolves to the overload above, so this one is reached
            // only with an explicit flag. With korekty true it returns the bare list, such as
            // 12,15, or an empty string when no row reads 1. With false the list is wrapped in idd
            // in (...).
            string idemy = "";

            for (int d = 0; d < dt.Rows.Count; d++)
            {
                if (dt.Rows[d]["zaznacz"].ToString() == "1") idemy = idemy + dt.Rows[d]["id"].ToString() + ",";
            }
            if (idemy.Length != 0) idemy = idemy.Remove(idemy.Length - 1);
            if (korekty == false) idemy = " idd in (" + idemy + ")";
            return idemy;
        }
    }
}
