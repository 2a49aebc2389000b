/*
 * Five price kinds numbered from 1, so the default value 0 matches no named member.
 */
namespace weldaZa.Core.Model
{
    public enum RodzajCeny
    {
        WgCennika = 1,
        Podstawowa = 2,
        Specjalna1 = 3,
        Specjalna2 = 4,
        Podana = 5
    }
}
