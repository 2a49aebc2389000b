/*
 * Models a worker whose rights are stored as flag strings, together with restaurant menu entries.
 * Most boolean permissions read a single 1-based position of `PermPrac` through `Moze`, where only
 * the character '1' grants the right. Screen access uses the same position scheme on `PermStoliki`
 * or `PermPotrawy`. `OpcjaMenu.Dostepna` indexes its `Jaka` string by the worker's id rather than
 * by a permission number.
 */
using System.Collections.Generic;

namespace beldaLor.Core.Model;

public sealed class Pracownik
{
    public long Id { get; set; }
    public string Nazwisko { get; set; } = "";
    public string Imie { get; set; } = "";
    public string Prawa { get; set; } = "";
    public string PermPrac { get; set; } = "";
    public string PermSlGosci { get; set; } = "";
    public string PermSlPotraw { get; set; } = "";
    public string PermSlSurowcow { get; set; } = "";
    public string PermStoliki { get; set; } = "";
    public string PermPotrawy { get; set; } = "";
    public int Grupa { get; set; }
    public int StartPotraw { get; set; }
    public string Filia { get; set; } = "";
    public int Czasomierz { get; set; }

    /// <summary>
    /// Positions are 1-based, and a position past the end of the string counts as denied. For
    /// example, with `PermPrac` "101", `Moze(1)` is true, `Moze(2)` is false, and `Moze(0)` and
    /// `Moze(4)` are both false.
    /// </summary>
    public bool Moze(int pozycja) => pozycja >= 1 && PermPrac.Length >= pozycja && PermPrac[pozycja - 1] == '1';

    public bool MozeWybieracFilie => Moze(40);
    public bool MozeStornowac => Moze(30);
    public bool MozeUsuwacDokumenty => Moze(31);
    public bool StartZeStolikow => Moze(16);
    public bool BezBonow => Moze(1);
    public bool MozeZmieniacCene => Moze(3);
    public bool WidziZamowieniaGrupy => Moze(7);
    public bool ZerujIloscPoPotrawie => Moze(19);
    public bool SprzedazPoCenie2 => Moze(23);
    public bool MozeEdytowacEkrany => Moze(35);
    public bool PoParagonieDoStolikow => Moze(39);

    public const int UprawnienieRezerwacji = 41;
    public bool MozeRezerwowac => Moze(UprawnienieRezerwacji);

    /// <summary>
    /// This requires an exact "9" with no trimming, so " 9" is not administrator.
    /// </summary>
    public bool Administrator => Prawa == "9";

    /// <summary>
    /// `stoliki` selects which flag string is checked. `poziom` is a 1-based position with the same
    /// rules as `Moze`.
    /// </summary>
    public bool MaEkran(bool stoliki, int poziom)
    {
        var perm = stoliki ? PermStoliki : PermPotrawy;
        return poziom >= 1 && perm.Length >= poziom && perm[poziom - 1] == '1';
    }

    // Pusto = pełny dostęp, znak '2' = prawo zmiany.
    public static bool MozeEdytowacSlownik(string perm) => perm.Trim().Length == 0 || perm.Contains('2');

    public bool MozeEdytowacGosci => MozeEdytowacSlownik(PermSlGosci);
    public bool MozeEdytowacPotrawy => MozeEdytowacSlownik(PermSlPotraw);
    public bool MozeEdytowacSurowce => MozeEdytowacSlownik(PermSlSurowcow);

    /// <summary>
    /// `Trim` drops the separating space when either part is empty, so a worker with only a surname
    /// shows just that surname.
    /// </summary>
    public string NazwaPelna => $"{Nazwisko} {Imie}".Trim();
    public override string ToString() => NazwaPelna;
}

public sealed class PozycjaMenu
{
    public int Numer { get; init; }
    public string Tekst { get; init; } = "";
    public List<OpcjaMenu> Opcje { get; } = new();
}

public sealed class OpcjaMenu
{
    public string Tekst { get; init; } = "";
    public int Pomeg { get; init; }
    public int Procedura { get; init; }
    public string Jaka { get; init; } = "";

    /// <summary>
    /// The worker id is used as a 1-based index into `Jaka`, and ids beyond its length are allowed.
    /// For example, with `Jaka` "10 3", id 1 is allowed ('1'), id 2 is refused ('0'), id 4 is
    /// allowed ('3') and id 5 is allowed (past the end). An empty `Jaka` allows every positive id.
    /// </summary>
    public bool Dostepna(long idPracownika)
    {
        if (idPracownika <= 0) return false;
        if (idPracownika > Jaka.Length) return true;
        return "123".Contains(Jaka[(int)idPracownika - 1]);
    }
}
