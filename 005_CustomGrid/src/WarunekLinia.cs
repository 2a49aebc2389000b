/*
 * Holds one condition of a filter, made of a column, a link and a value, and renders the value as
 * an SQL operator with its operand. Only Wartosc, Zmienna and Lacznik go to JSON; setting Zmienna
 * or Lacznik creates a new Kolumna carrying just that header. WarunekSql joins the link's
 * SqlColumn, the column's SqlColumn and WartoscSql, so both objects must be set.
 */
using CustomGrid;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CustomGrid
{
  public class WarunekLinia
  {
    /// <summary>
    /// Nazwa pola w Kolumnie z przypisanym Headerem
    /// </summary>
    [JsonIgnore]
    public Kolumna Kolumna { get; set; }
    [JsonIgnore]
    public Kolumna LacznikX { get; set; }
    /// <summary>
    /// zawartość [filtra] lub prosty tekst "xxx" w JsonWarunku, definiuje FilterValue
    /// </summary>
    public string Wartosc { get; set; }

    [JsonIgnore]
    public string WartoscSql
    {
      get
      {
        // Only a value wrapped in brackets is parsed. An unescaped wildcard wins over a comma
        // list, which wins over a hyphen range; for example, [A-C] gives BETWEEN 'A' AND 'C'.
        // Anything else, brackets included, becomes an equality test.
        if (Wartosc.StartsWith("[") && Wartosc.EndsWith("]"))
        {
          var wyrazenie = Wartosc.Substring(1, Wartosc.Length - 2);
          if (Regex.IsMatch(wyrazenie, @"(?<!/)[_\?%\*]"))
          {
            return " LIKE '" + wyrazenie.Replace("?", "_").Replace("*", "%").Replace("'", "''") + "'";
          }
          var index = Regex.Split(wyrazenie, @"(?<!/),");
          if (index.Length > 1)
          {
            return " IN (" + string.Join(",", index.Select(s => "'" + s.Replace("'", "''") + "'")) + ")";
          }
          var zakres = Regex.Split(wyrazenie.Trim(), @"(?<!/)-");
          if (zakres.Length > 1)
          {
            if (string.IsNullOrWhiteSpace(zakres[0]))
            {
              return $" <= '" + zakres[1].Replace("'", "''") + "'";
            }
            if (string.IsNullOrWhiteSpace(zakres[1]))
            {
              return $" >= '" + zakres[0].Replace("'", "''") + "'";
            }
            return $" BETWEEN '{zakres[0].Replace("'", "''")}' AND '{zakres[1].Replace("'", "''")}'";
          }
        }
        return " = '" + Wartosc.Replace("'", "''") + "'";
      }
    }

    internal string WartoscSqlExp
    {
      get
      {
        // Doubled wildcards mark literal characters and become / escapes, so the later tests skip
        // them. Example: a*b__ becomes a*b/_ and then LIKE 'a%b/_' ESCAPE '/'.
        var wycinek = Wartosc.Replace(@"__", @"/_").Replace(@"??", @"/?").Replace(@"%%", @"/%").Replace(@"**", @"/*");
        if (Regex.IsMatch(wycinek, @"(?<!/)[_\?%\*]"))
        {
          wycinek = Regex.Replace(Regex.Replace(wycinek, @"(?<!/)\?", "_"), @"(?<!/)\*", "%");
          // The ? and * escapes are dropped because those characters are not SQL wildcards. Any
          // other slash not before _ or % is doubled so that the ESCAPE '/' clause reads it
          // literally.
          wycinek = Regex.Replace(wycinek.Replace(@"/?", "?").Replace(@"/*", "*"), @"/(?![_%])", "//");
          return " LIKE '" + wycinek.Replace("'", "''") + "' ESCAPE '/'";
        }
        wycinek = wycinek.Replace(@"/_", "_").Replace(@"/?", "?").Replace(@"/%", "%").Replace(@"/*", "*");
        // With no wildcard, all escapes are undone and a doubled comma marks a literal one, so
        // 1,2,,3 gives IN ('1','2,3').
        wycinek = wycinek.Replace(@",,", @"/,");
        if (Regex.IsMatch(wycinek, @"(?<!/),"))
        {
          var index = Regex.Split(wycinek, @"(?<!/),");
          return " IN (" + string.Join(",", index.Select(s => "'" + s.Replace("'", "''").Replace(@"/,", ",") + "'")) + ")";
        }
        wycinek = wycinek.Replace(@"/,", ",");
        // Doubled hyphens likewise stay literal, and a range with an empty side gives a one-sided
        // bound.
        wycinek = wycinek.Replace(@"--", @"/-");
        if (Regex.IsMatch(wycinek.Trim(), @"(?<!/)-"))
        {        
            var zakres = Regex.Split(wycinek.Trim(), @"(?<!/)-");
          if (string.IsNullOrWhiteSpace(zakres[0]))
          {
            return $" <= '" + zakres[1].Replace(@"/-",@"-").Replace("'", "''") + "'";
          }
          if (string.IsNullOrWhiteSpace(zakres[1]))
          {
            return $" >= '" + zakres[0].Replace(@"/-", @"-").Replace("'", "''") + "'";
          }
          return $" BETWEEN '{zakres[0].Replace(@"/-", @"-").Replace("'", "''")}' AND '{zakres[1].Replace(@"/-", @"-").Replace("'", "''")}'";
        }
        wycinek = wycinek.Replace(@"/-", @"-");
        // A value with spaces matches rows holding its words in that order, so ab cd gives LIKE
        // '%ab%cd%'.
        if (wycinek.Contains(" "))
        {
          return " LIKE '%" + wycinek.Replace(' ', '%').Replace("'", "''") + "%'";
        }
        return " = '" + wycinek.Replace("'", "''") + "'";
      }
    }

    public string WarunekSql
    {
      get
      {
        return $"{LacznikX.SqlColumn} {Kolumna.SqlColumn} {WartoscSql}";
      }
    }
    /// <summary>
    /// Nazwa kolumny z Headerem np. [dokument], używana  w Json
    /// </summary>
    public string Zmienna { get { return Kolumna?.Header; } set { Kolumna = new Kolumna { Header = value }; } }
    /// <summary>
    /// Nazwa lancznika (i/lub) z Headerem jak powyżej
    /// </summary>
    public string Lacznik { get { return LacznikX?.Header; } set { LacznikX = new Kolumna { Header = value }; } }
  }
}
