/*
 * Five daily room states valued 0 to 4; Wolny is 0, the default.
 */
namespace weldaZa.Core.Repozytoria
{
    public enum StanPokojuDnia
    {
        Wolny = 0,
        Wyjazd = 1,
        WyjazdPrzyjazd = 2,
        Przyjazd = 3,
        Zajety = 4
    }
}
