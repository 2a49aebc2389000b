namespace beldaLor.Core.Fiskalne;

/// <summary>Pozycja paragonu lub faktury fiskalnej: indeks i nazwa potrawy, stawka VAT, ilość, cena brutto,
/// rodzaj opakowania (0 = towar, 1/4 = wydanie opakowania, 2/3 = zwrot) i kaucja za sztukę.</summary>
public sealed record PozycjaFiskalna(
    string Indeks,
    string Nazwa,
    string Vat,
    decimal Ilosc,
    decimal Cena,
    int Opak,
    decimal Kaucja);
