using System.Data;

namespace beldaLor.Core.Dane;

/// <summary>
/// Odczyt wartości z wierszy DataTable z obsługą DBNull i właściwym trymowaniem
/// pól znakowych. Wszystkie odczyty w projekcie idą przez te metody — żadnego
/// rzutowania `(string)` / `(decimal)` poza nimi.
/// </summary>
public static class DataRowExt
{
    private static object? Pole(DataRow r, string kol)
        => !r.Table.Columns.Contains(kol) || r[kol] == DBNull.Value ? null : r[kol];

    public static string Str(this DataRow r, string kol)
        => (Pole(r, kol)?.ToString() ?? "").TrimEnd();

    public static int Int(this DataRow r, string kol)
    {
        var v = Pole(r, kol);
        if (v is null) return 0;
        if (v is string s) return int.TryParse(s.Trim(), out var i) ? i : 0;
        // Values that cannot be converted, such as overflow or bad text, give 0 instead of
        // throwing.
        try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    public static long Long(this DataRow r, string kol)
    {
        var v = Pole(r, kol);
        if (v is null) return 0;
        // Strings go through Convert with the invariant culture, and bad text gives 0.
        try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    public static decimal Dec(this DataRow r, string kol)
    {
        var v = Pole(r, kol);
        if (v is null) return 0m;
        // NumberStyles.Any without thousands separators, with the invariant culture, means "1,5" is not read as 1.5.
        if (v is string s) return decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                                                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
        try { return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }

    public static DateTime? Data(this DataRow r, string kol)
    {
        var v = Pole(r, kol);
        DateTime dt;
        switch (v)
        {
            case DateTime d: dt = d; break;
            case string s when DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                                 System.Globalization.DateTimeStyles.None, out var p): dt = p; break;
            default: return null;
        }
        // Daty do roku 1900 włącznie (pusta data, 0000-00-00) traktowane są jako brak daty.
        return dt.Year <= 1900 ? null : dt.Date;
    }

    /// <summary>
    /// Flaga: wartość 1, T, Y lub TAK (bez względu na wielkość liter i spacje) oznacza prawdę.
    /// </summary>
    public static bool Flaga(this DataRow r, string kol)
    {
        // A missing or null column gives an empty string and so reads as false.
        var tekst = r.Str(kol).Trim().ToUpperInvariant();
        return tekst is "1" or "T" or "Y" or "TAK";
    }
}
