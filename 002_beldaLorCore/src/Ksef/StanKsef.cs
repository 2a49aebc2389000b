/*
 * Explicit values 0 to 3 keep each member's number independent of declaration order.
 */
namespace beldaLor.Core.Ksef;

public enum StanKsef
{
    NieDotyczy = 0,
    DoWyslania = 1,
    Wyslany = 2,
    Blad = 3
}
