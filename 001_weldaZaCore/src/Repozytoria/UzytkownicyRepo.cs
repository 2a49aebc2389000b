/*
 * Authenticates panel users against the alsah table, where the login is kept in the nazwisko
 * column, and lists the users.
 */
using weldaZa.Core.Dane;
using weldaZa.Core.Model;

namespace weldaZa.Core.Repozytoria;

/// <summary>Logowanie do panelu – z tabeli alsah.</summary>
public sealed class UzytkownicyRepo
{
    private readonly Baza _baza;
    public UzytkownicyRepo(Baza baza) { _baza = baza; }

    public Uzytkownik? Zaloguj(string login, string haslo)
    {
        // Several rows may share a login. The first one whose trimmed password equals the trimmed
        // input, compared case-sensitively, is returned; null means no match.
        var t = _baza.Zapytanie("SELECT * FROM alsah WHERE nazwisko=@login", new { login = login.Trim() });
        foreach (System.Data.DataRow r in t.Rows)
            if (string.Equals(r.Str("haslo").Trim(), haslo.Trim(), StringComparison.Ordinal)) return Mapuj(r);
        return null;
    }

    public bool Istnieje(string login) => _baza.SkalarLong("SELECT COUNT(*) FROM alsah WHERE nazwisko=@login", new { login = login.Trim() }) > 0;

    public List<Uzytkownik> Lista() => _baza.Zapytanie("SELECT * FROM alsah ORDER BY nazwisko").Rows.Cast<System.Data.DataRow>().Select(Mapuj).ToList();

    /// <summary>
    /// Login and first name are trimmed; the rights columns keep their stored text.
    /// </summary>
    private static Uzytkownik Mapuj(System.Data.DataRow r) => new()
    {
        Id = r.Long("id"), Login = r.Str("nazwisko").Trim(), Imie = r.Str("imie").Trim(),
        Prawa = r.Str("prawa"), Uprawnienia = r.Str("perm_prac"),
    };
}
