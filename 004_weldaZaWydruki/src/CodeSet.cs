/*
 * Declares the two code set choices, CodeA and CodeB, as an enum.
 */
namespace weldaZa.Wydruki;

public enum CodeSet
{
    CodeA,
    CodeB,
}
