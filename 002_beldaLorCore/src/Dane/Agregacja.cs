/*
 * Groups the live rows of an in-memory DataTable by one or more key values and builds a new table
 * with one row per group. Each result row holds a string key column, the key values, and then one
 * column per Agregat. Klucz joins each row's key values into one string, and rows with equal
 * strings share a group. Groups keep the order in which their keys first appear. Wiersze rebuilds
 * the same key strings to return the source rows of one group, so it must get the same key
 * functions that Grupuj used.
 */
using System.Data;
using System.Globalization;

namespace beldaLor.Core.Dane;

/// <summary>
/// Grupowanie i agregacja wierszy tabeli w pamięci (liczba, suma, minimum, maksimum, średnia, pierwsza wartość).
/// </summary>
public static class Agregacja
{
    /// <summary>Kolumna techniczna z kluczem grupowania w wyniku.</summary>
    public const string KolumnaKlucza = "_klucz";

    /// <summary>Grupowanie po kolumnach ze źródła.</summary>
    public static DataTable Grupuj(DataTable zrodlo, string[] klucze, params Agregat[] agregaty)
        => Grupuj(zrodlo,
            klucze.Select(k => (Nazwa: k,
                                Wartosc: (Func<DataRow, object?>)(r => Normalizuj(r[k])),
                                Typ: zrodlo.Columns.Contains(k) ? zrodlo.Columns[k]!.DataType : typeof(string)))
                  .ToArray(),
            agregaty);

    /// <summary>Grupowanie z własnym polem grupującym (np. data → miesiąc).</summary>
    public static DataTable Grupuj(DataTable zrodlo, (string Nazwa, Func<DataRow, object?> Wartosc, Type Typ)[] klucze, params Agregat[] agregaty)
    {
        // Column order is fixed: the technical key column comes first, then the key columns, then
        // one column per aggregate in the order given.
        var wynik = new DataTable();
        wynik.Columns.Add(KolumnaKlucza, typeof(string));
        foreach (var (nazwa, _, typ) in klucze)
            wynik.Columns.Add(nazwa, typ == typeof(DBNull) ? typeof(string) : typ);
        foreach (var a in agregaty)
        {
            // An explicit Typ wins; otherwise Licz gets int, Pierwsza gets object and the numeric
            // functions get decimal.
            var typ = a.Typ ?? (a.Funkcja == Funkcja.Licz ? typeof(int) : typeof(decimal));
            if (a.Typ is null && a.Funkcja == Funkcja.Pierwsza)
                typ = typeof(object);
            wynik.Columns.Add(a.Nazwa, typ);
        }
        // Maps each key string to the key values of the group's first row plus the group's rows;
        // kolejnosc keeps first-appearance order for the output.
        var grupy = new Dictionary<string, (object?[] K, List<DataRow> W)>();
        var kolejnosc = new List<string>();
        foreach (var r in zrodlo.Rows.Cast<DataRow>())
        {
            // Values of a deleted row cannot be read, so such rows are skipped here and in
            // Wiersze.
            if (r.RowState == DataRowState.Deleted)
                continue;
            var wart = klucze.Select(k => k.Wartosc(r)).ToArray();
            var klucz = Klucz(wart);
            if (!grupy.TryGetValue(klucz, out var grupa))
            {
                // The stored values come from the first row. Two DateTime values that differ only
                // in milliseconds give the same key string and share a group, which then shows the
                // first one.
                grupa = (wart, new List<DataRow>());
                grupy[klucz] = grupa;
                kolejnosc.Add(klucz);
            }
            grupa.W.Add(r);
        }
        foreach (var k in kolejnosc)
        {
            var (wart, w) = grupy[k];
            var nowy = wynik.NewRow();
            // Storing the key string lets a caller pass it back to Wiersze to list the rows behind
            // this result row.
            nowy[KolumnaKlucza] = k;
            for (var i = 0; i < klucze.Length; i++)
                nowy[klucze[i].Nazwa] = wart[i] ?? DBNull.Value;
            foreach (var a in agregaty)
                nowy[a.Nazwa] = Oblicz(a, w) ?? DBNull.Value;
            wynik.Rows.Add(nowy);
        }
        wynik.AcceptChanges();
        return wynik;
    }

    /// <summary>Wiersze źródła należące do grupy o podanym kluczu.</summary>
    public static DataTable Wiersze(DataTable zrodlo, string[] klucze, string klucz)
        => Wiersze(zrodlo, klucze.Select(k => (Func<DataRow, object?>)(r => Normalizuj(r[k]))).ToArray(), klucz);

    /// <summary>Wiersze grupy – z własnym polem grupującym (np. data zamiast daty i pory).</summary>
    public static DataTable Wiersze(DataTable zrodlo, Func<DataRow, object?>[] klucze, string klucz)
    {
        // Clone copies only the schema; matching rows are copied in by ImportRow.
        var wynik = zrodlo.Clone();
        foreach (var r in zrodlo.Rows.Cast<DataRow>())
        {
            if (r.RowState != DataRowState.Deleted && Klucz(klucze.Select(k => k(r)).ToArray()) == klucz)
                wynik.ImportRow(r);
        }
        return wynik;
    }

    /// <summary>
    /// Every group built by Grupuj holds at least one row, so the empty branches matter only for
    /// direct calls. Numeric functions convert values through Dziesietna, so nulls count as 0:
    /// values 4 and null give a Srednia of 2. Averages of 1, 2, 2 round to 1.6667, and an unknown
    /// function yields null, which is stored as DBNull.
    /// </summary>
    private static object? Oblicz(Agregat a, List<DataRow> w)
    {
        switch (a.Funkcja)
        {
            case Funkcja.Licz:
                return w.Count;
            case Funkcja.Pierwsza:
                return w.Count == 0 ? null : a.Wartosc!(w[0]);
        }
        var liczby = w.Select(r => Dziesietna(a.Wartosc!(r))).ToList();
        if (liczby.Count == 0)
            return 0m;
        return a.Funkcja switch
        {
            Funkcja.Suma => liczby.Sum(),
            Funkcja.Min => liczby.Min(),
            Funkcja.Max => liczby.Max(),
            Funkcja.Srednia => Math.Round(liczby.Average(), 4),
            _ => null,
        };
    }

    private static decimal Dziesietna(object? v)
    {
        if (v is null || v is DBNull)
            return 0m;
        // wartość, której nie da się zamienić na liczbę, jest traktowana jako 0
        try
        {
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// The unit-separator character keeps ("a","bc") and ("ab","c") distinct. null, DBNull and the
    /// empty string all become "", dates are cut to whole seconds, and numbers use invariant
    /// culture, so keys do not depend on regional settings.
    /// </summary>
    private static string Klucz(object?[] wartosci)
        => string.Join("\u001f", wartosci.Select(v => v switch
        {
            null or DBNull => "",
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()!.TrimEnd(),
        }));

    // końcowe spacje (np. z kolumn CHAR) są obcinane, więc "x" i "x " trafiają do jednej grupy
    private static object? Normalizuj(object? v)
        => v is string s ? s.TrimEnd() : (v is DBNull ? null : v);
}

/// <summary>Opis agregatu obliczanego dla każdej grupy.</summary>
public sealed record Agregat(string Nazwa, Funkcja Funkcja, Func<DataRow, object?>? Wartosc = null, Type? Typ = null)
{
    /// <summary>
    /// Count needs no value function; the column name defaults to "ile".
    /// </summary>
    public static Agregat Licz(string nazwa = "ile")
        => new(nazwa, Funkcja.Licz, null, typeof(int));

    public static Agregat Suma(string nazwa, Func<DataRow, decimal> f)
        => new(nazwa, Funkcja.Suma, r => f(r), typeof(decimal));

    /// <summary>Suma kolumny.</summary>
    public static Agregat Suma(string nazwa, string kolumna)
        => Suma(nazwa, r => r.Dec(kolumna));

    public static Agregat Min(string nazwa, string kolumna)
        => new(nazwa, Funkcja.Min, r => r.Dec(kolumna), typeof(decimal));

    public static Agregat Max(string nazwa, string kolumna)
        => new(nazwa, Funkcja.Max, r => r.Dec(kolumna), typeof(decimal));

    public static Agregat Srednia(string nazwa, string kolumna)
        => new(nazwa, Funkcja.Srednia, r => r.Dec(kolumna), typeof(decimal));

    /// <summary>Wartość kolumny z pierwszego wiersza grupy.</summary>
    public static Agregat Pierwsza(string nazwa, string kolumna, Type? typ = null)
        => new(nazwa, Funkcja.Pierwsza, r => r[kolumna], typ);

    /// <summary>
    /// This overload requires the column type; in the column-based overload a null type makes
    /// Grupuj create an object column.
    /// </summary>
    public static Agregat Pierwsza(string nazwa, Func<DataRow, object?> f, Type typ)
        => new(nazwa, Funkcja.Pierwsza, f, typ);
}
