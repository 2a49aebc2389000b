/*
 * Five change kinds with explicit values 0 to 4; BrakZmian is 0, the default.
 */
namespace weldaZa.Core.Logika
{
    public enum RodzajZmiany
    {
        BrakZmian = 0,
        Zwykla = 1,
        TylkoDlugosc = 2,
        PrzeniesienieMeldunku = 3,
        Odmowa = 4
    }
}
