namespace beldaLor.Core.Repozytoria;

public static class TekstExt
{
    /// <summary>Val(string) VB6 jako rozszerzenie napisu – <see cref="ParametryRepo.Val"/>.</summary>
    public static decimal Val(this string s) => ParametryRepo.Val(s);
}
