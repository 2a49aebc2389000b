/*
 * Maintains the slusl catalogue of sellable services. It covers filtered listing, loading and
 * saving by id, checking that the ind_typ symbol is unique, and checks that stop a service from
 * being deleted once it is used elsewhere. Flags are stored as "1" or "0" and read back through
 * Flaga.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

public sealed class UslugiRepo
{
    private readonly Baza _baza;
    public UslugiRepo(Baza baza) { _baza = baza; }

    public DataTable Lista(string? filtr, bool tylkoAktywne = false)
    {
        var warunki = new List<string>();
        // The filter is a trimmed substring match on symbol, name or group.
        if (!string.IsNullOrWhiteSpace(filtr)) warunki.Add("(ind_typ LIKE @f OR nazwa LIKE @f OR grupa LIKE @f)");
        // When the blokada column is missing, tylkoAktywne has no effect and all services are
        // listed.
        if (tylkoAktywne && _baza.MaKolumne("slusl", "blokada")) warunki.Add("blokada<>'1'");
        return _baza.Zapytanie("SELECT * FROM slusl" + (warunki.Count > 0 ? " WHERE " + string.Join(" AND ", warunki) : "") + " ORDER BY ind_typ",
            new { f = $"%{filtr?.Trim()}%" });
    }

    public Usluga? Pobierz(long id)
    {
        var t = _baza.Zapytanie("SELECT * FROM slusl WHERE id=@id", new { id });
        return t.Rows.Count == 1 ? Mapuj(t.Rows[0]) : null;
    }

    public long Zapisz(Usluga u)
    {
        var v = new Dictionary<string, object?>
        {
            ["ind_typ"] = u.Symbol, ["nazwa"] = u.Nazwa, ["cena"] = u.Cena, ["vat"] = u.Vat,
            ["pkwiu"] = u.Pkwiu, ["jm"] = u.Jm, ["grupa"] = u.Grupa, ["pasek"] = u.KodPaskowy,
            ["dopisek"] = u.Opis, ["gastro"] = u.Gastronomiczna ? "1" : "0", ["blokada"] = u.Blokada ? "1" : "0",
        };
        if (u.Id == 0) return u.Id = _baza.Wstaw("slusl", v);
        _baza.Aktualizuj("slusl", u.Id, v);
        return u.Id;
    }

    /// <summary>
    /// Excludes the service's own row, so saving it with an unchanged symbol is not reported as a
    /// clash.
    /// </summary>
    public bool SymbolZajety(string symbol, long pomijajId) =>
        _baza.SkalarLong("SELECT COUNT(*) FROM slusl WHERE ind_typ=@symbol AND id<>@pomijajId", new { symbol, pomijajId }) > 0;

    public string? DlaczegoNieMoznaUsunac(Usluga u)
    {
        // Sales rows refer to a service by its symbol, while pending room services use its id, so
        // both keys are needed. Each table is checked only if it exists.
        if (_baza.TabelaIstnieje("obroty") && _baza.SkalarLong("SELECT COUNT(*) FROM obroty WHERE ind_typ=@s", new { s = u.Symbol }) > 0)
            return "Usługa występuje w dokumentach sprzedaży. Zamiast usuwać – zablokuj sprzedaż.";
        if (_baza.TabelaIstnieje("uslczeka") && _baza.SkalarLong("SELECT COUNT(*) FROM uslczeka WHERE usluga_id=@id", new { id = u.Id }) > 0)
            return "Usługa jest przypisana do pokoju (usługi oczekujące).";
        return null;
    }

    public void Usun(long id) => _baza.Wykonaj("DELETE FROM slusl WHERE id=@id", new { id });

    /// <summary>
    /// Rates come back as distinct strings sorted as text, not as numbers.
    /// </summary>
    public List<string> StawkiVat() => _baza.Zapytanie("SELECT DISTINCT vat FROM slusl WHERE vat<>'' ORDER BY vat")
        .Rows.Cast<DataRow>().Select(r => r.Str("vat")).ToList();

    public static Usluga Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"), Symbol = r.Str("ind_typ"), Nazwa = r.Str("nazwa"), Cena = r.Dec("cena"), Vat = r.Str("vat"),
        Pkwiu = r.Str("pkwiu"), Jm = r.Str("jm"), Grupa = r.Str("grupa"), KodPaskowy = r.Str("pasek"), Opis = r.Str("dopisek"),
        Gastronomiczna = r.Flaga("gastro"), Blokada = r.Flaga("blokada"),
    };
}
