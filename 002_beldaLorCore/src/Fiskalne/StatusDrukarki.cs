/*
 * Turns a fiscal printer's numeric status into Polish text lines. Three static switch methods map
 * the transaction, device and print-mechanism codes to descriptions. Negative codes become "?" and
 * unlisted non-negative codes become their number, formatted with the invariant culture so the
 * digits do not depend on the current culture. Opis calls these methods and yields one line per
 * group of record fields.
 */
using System.Globalization;

namespace beldaLor.Core.Fiskalne;

/// Status drukarki fiskalnej. Opisywane są kody:
/// transakcja 0/16/17/33/48, urządzenie 0–3, mechanizm 0–3, 5–10;
/// pozostałe nieujemne kody są zwracane jako liczba, ujemne jako „?”.
public sealed record StatusDrukarki(
    Boolean TrybFiskalny,
    Int32 Transakcja,
    Boolean Naglowek,
    String NumerUnikatowy,
    Int32 StanUrzadzenia,
    Boolean KolejkaPusta,
    Boolean KonczySiePapier,
    Int32 Mechanizm,
    Int32 Paragonow,
    Int32 NumerOstatniegoParagonu)
{
    /// Opis kodu otwartej transakcji.
    public static String OpisTransakcji(Int32 ts)
        => ts switch
        {
            < 0 => "?",
            0 => "brak",
            16 => "paragon",
            17 => "paragon (tryb blokowy)",
            33 => "faktura",
            48 => "opakowania",
            _ => ts.ToString(CultureInfo.InvariantCulture),
        };

    /// Opis kodu stanu urządzenia.
    public static String OpisUrzadzenia(Int32 ds)
        => ds switch
        {
            < 0 => "?",
            0 => "gotowość",
            1 => "w menu",
            2 => "oczekiwanie na klawisz",
            3 => "oczekiwanie na reakcję użytkownika (wystąpił błąd)",
            _ => ds.ToString(CultureInfo.InvariantCulture),
        };

    /// Opis kodu pracy mechanizmu drukującego.
    public static String OpisMechanizmu(Int32 pr)
        => pr switch
        {
            < 0 => "?",
            0 => "brak błędu",
            1 => "podniesiona dźwignia",
            2 => "brak dostępu do mechanizmu",
            3 => "podniesiona pokrywa",
            5 => "brak papieru",
            6 => "nieodpowiednia temperatura lub zasilanie",
            7 => "chwilowy zanik zasilania",
            8 => "błąd obcinacza",
            9 => "błąd zasilacza",
            10 => "podniesiona pokrywa przy obcinaniu",
            _ => pr.ToString(CultureInfo.InvariantCulture),
        };

    /// Pola statusu z opisami po polsku, kolejność jak w odpowiedzi drukarki.
    public IEnumerable<String> Opis()
    {
        // Opis is an iterator, so the lines are built only as the caller enumerates them, and each
        // enumeration reads the record's fields again.
        yield return $"Tryb: {(TrybFiskalny ? "fiskalny" : "NIEFISKALNY")}, numer unikatowy: {NumerUnikatowy}";
        yield return $"Otwarta transakcja: {OpisTransakcji(Transakcja)}, nagłówek {(Naglowek ? "zaprogramowany" : "NIEZAPROGRAMOWANY")}";
        // The paper warning is appended only when KonczySiePapier is true. For example,
        // StanUrzadzenia 3 with KolejkaPusta false gives "Urządzenie: oczekiwanie na reakcję
        // użytkownika (wystąpił błąd), kolejka rozkazów niepusta".
        yield return $"Urządzenie: {OpisUrzadzenia(StanUrzadzenia)}, kolejka rozkazów {(KolejkaPusta ? "pusta" : "niepusta")}{(KonczySiePapier ? ", KOŃCZY SIĘ PAPIER" : "")}";
        yield return $"Mechanizm drukujący: {OpisMechanizmu(Mechanizm)}";
        // A negative Paragonow drops this last line, leaving four lines. NumerOstatniegoParagonu
        // is shown only together with Paragonow and is never checked on its own.
        if (Paragonow >= 0)
            yield return $"Paragonów poprawnie zakończonych: {Paragonow}, numer ostatniego paragonu: {NumerOstatniegoParagonu}";
    }
}
