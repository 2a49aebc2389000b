/*
 * Reads and writes price-list periods in the cennik table. Each row holds a group, an inclusive
 * date range and seven per-weekday rodzaj/upust pairs. Zapisz flattens the two seven-element
 * arrays into the numbered columns rodzaj1..7 and upust1..7, and Mapuj rebuilds them, so both must
 * keep the same 1..7 numbering.
 */
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

/// <summary>Grupy cenowe: okresy od–do z rodzajami i upustami dla dni tygodnia.</summary>
public sealed class CennikRepo
{
    private readonly Baza _baza;
    public CennikRepo(Baza baza) { _baza = baza; }

    public List<OkresCennika> Lista() => _baza.Zapytanie("SELECT * FROM cennik ORDER BY grupa, oddnia").Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>Okresy obowiązujące w danym dniu.</summary>
    public List<OkresCennika> OkresyNaDzien(string grupa, DateTime dzien) =>
        _baza.Zapytanie("SELECT * FROM cennik WHERE grupa=@grupa AND @dzien BETWEEN oddnia AND dodnia", new { grupa, dzien = dzien.Date })
            .Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>
    /// Checks for an inclusive overlap within one group and ignores the period's own row. For
    /// example, an existing 1–10 range clashes with a new 10–15 range because 10&lt;=10 and
    /// 15&gt;=1.
    /// </summary>
    public bool Nachodzi(OkresCennika o) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM cennik WHERE grupa=@g AND @od<=dodnia AND @do>=oddnia AND id<>@id",
            new { g = o.Grupa, od = o.OdDnia.Date, @do = o.DoDnia.Date, o.Id }) > 0;

    public long Zapisz(OkresCennika o)
    {
        var v = new Dictionary<string, object?>
        {
            ["grupa"] = o.Grupa, ["oddnia"] = o.OdDnia.Date, ["dodnia"] = o.DoDnia.Date, ["inne"] = o.Inne,
        };
        for (int i = 0; i < 7; i++) { v[$"rodzaj{i + 1}"] = o.Rodzaj[i]; v[$"upust{i + 1}"] = o.Upust[i]; }
        // Id 0 means a new row, and the generated key is written back into o.Id.
        if (o.Id == 0) return o.Id = _baza.Wstaw("cennik", v);
        _baza.Aktualizuj("cennik", o.Id, v);
        return o.Id;
    }

    public void Usun(long id) => _baza.Wykonaj("DELETE FROM cennik WHERE id=@id", new { id });

    public static OkresCennika Mapuj(System.Data.DataRow r)
    {
        // If either date is null, it falls back to today.
        var o = new OkresCennika { Id = r.Long("id"), Grupa = r.Str("grupa").Trim(), OdDnia = r.Data("oddnia") ?? DateTime.Today, DoDnia = r.Data("dodnia") ?? DateTime.Today, Inne = r.Str("inne") };
        for (int i = 0; i < 7; i++) { o.Rodzaj[i] = r.Int($"rodzaj{i + 1}"); o.Upust[i] = r.Dec($"upust{i + 1}"); }
        return o;
    }
}
