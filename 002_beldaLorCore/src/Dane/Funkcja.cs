/*
 * Six members, implicitly numbered 0 through 5 in declaration order.
 */
namespace beldaLor.Core.Dane;

public enum Funkcja
{
    Licz,
    Suma,
    Min,
    Max,
    Srednia,
    Pierwsza,
}
