/*
 * Records a schema change, shown by its description, and an update result that is Ok only without
 * errors.
 */
namespace beldaLor.Core.Dane;

public sealed record ZmianaStruktury(
    RodzajZmiany Rodzaj, string Tabela, string Nazwa, string Opis, string Sql)
{
    public override string ToString() => Opis;
}

public sealed record WynikAktualizacji(
    IReadOnlyList<string> Wykonane, IReadOnlyList<string> Bledy)
{
    public bool Ok => Bledy.Count == 0;
}

public static class ZmianyStrukturyExt
{
    /// <summary>
    /// Other kinds don't count; empty input gives false.
    /// </summary>
    public static bool Istotne(this IEnumerable<ZmianaStruktury> zmiany) =>
        zmiany.Any(z => z.Rodzaj is RodzajZmiany.Tabela or RodzajZmiany.Kolumna or RodzajZmiany.Poprawka);
}
