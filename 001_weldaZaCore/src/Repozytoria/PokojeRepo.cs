/*
 * Loads and saves hotel rooms in slpoko, checks for duplicate room numbers and for reservations
 * before deletion, and sets a cleaned flag. Equipment is kept as a bool array where element i maps
 * to column xx(10+i), stored as "1" or "0". Zapisz and Mapuj share this mapping, so
 * Pokoj.IloscWyposazenia decides how many columns are touched.
 */
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

public sealed class PokojeRepo
{
    private readonly Baza _baza;
    public PokojeRepo(Baza baza) { _baza = baza; }

    public List<Pokoj> Lista() => _baza.Zapytanie("SELECT * FROM slpoko ORDER BY pokoj").Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>
    /// Runs the same query as Lista but returns the raw DataTable instead of mapped Pokoj objects.
    /// </summary>
    public System.Data.DataTable Tabela() => _baza.Zapytanie("SELECT * FROM slpoko ORDER BY pokoj");

    public Pokoj? Pobierz(long id)
    {
        var t = _baza.Zapytanie("SELECT * FROM slpoko WHERE id=@id", new { id });
        return t.Rows.Count == 1 ? Mapuj(t.Rows[0]) : null;
    }

    public long Zapisz(Pokoj p)
    {
        var v = new Dictionary<string, object?>
        {
            ["pokoj"] = p.Numer, ["typpok"] = p.Typ, ["grupap"] = p.Grupa,
            ["cena"] = p.Cena, ["cena1"] = p.Cena1, ["cena2"] = p.Cena2,
            ["innedane"] = p.Opis, ["pietro"] = p.Pietro, ["budynek"] = p.Budynek,
            ["nrchip"] = p.NrChip,
        };
        for (int i = 0; i < Pokoj.IloscWyposazenia; i++) v[$"xx{10 + i}"] = p.Wyposazenie[i] ? "1" : "0";

        if (p.Id == 0) return p.Id = _baza.Wstaw("slpoko", v);
        _baza.Aktualizuj("slpoko", p.Id, v);
        return p.Id;
    }

    /// <summary>
    /// Pass the room's own Id so that editing a room does not count its own number as taken.
    /// </summary>
    public bool CzyNumerZajety(string numer, long pomijajId) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM slpoko WHERE pokoj=@numer AND id<>@pomijajId", new { numer, pomijajId }) > 0;

    public bool CzyMoznaUsunac(long id) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM rezerwacje WHERE pokoj_id=@id", new { id }) == 0;

    public void Usun(long id) => _baza.Wykonaj("DELETE FROM slpoko WHERE id=@id", new { id });

    /// <summary>
    /// xx13 is column xx10+3, the one Mapuj reads into Wyposazenie[3] when IloscWyposazenia exceeds
    /// 3.
    /// </summary>
    public void UstawPosprzatany(long id, bool posprzatany) =>
        _baza.Wykonaj("UPDATE slpoko SET xx13=@v WHERE id=@id", new { v = posprzatany ? "1" : "0", id });

    public static Pokoj Mapuj(System.Data.DataRow r)
    {
        // Number, type and group are trimmed; the other text columns are kept as stored.
        var p = new Pokoj
        {
            Id = r.Long("id"), Numer = r.Str("pokoj").Trim(), Typ = r.Str("typpok").Trim(),
            Grupa = r.Str("grupap").Trim(), Cena = r.Dec("cena"), Cena1 = r.Dec("cena1"), Cena2 = r.Dec("cena2"),
            Opis = r.Str("innedane"), Pietro = r.Str("pietro"), Budynek = r.Str("budynek"), NrChip = r.Long("nrchip"),
        };
        for (int i = 0; i < Pokoj.IloscWyposazenia; i++) p.Wyposazenie[i] = r.Str($"xx{10 + i}") == "1";
        return p;
    }
}
