/*
 * Three payment statuses valued 0 to 2; Wszystkie is 0, the default.
 */
namespace weldaZa.Core.Repozytoria
{
    public enum StatusZaplaty
    {
        Wszystkie = 0,
        Zaplacone = 1,
        Niezaplacone = 2
    }
}
