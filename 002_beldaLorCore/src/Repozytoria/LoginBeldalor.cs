using System;

namespace beldaLor.Core.Repozytoria;

// ---------------------------------------------------------------
// PozycjaPlanu — jeden wiersz produkcji / planu żywieniowego.
// ---------------------------------------------------------------
public sealed record PozycjaPlanu
{
    /// <summary>Identyfikator pozycji</summary>
    public long Id { get; init; }

    /// <summary>Klucz potrawy</summary>
    public long IdPotrawy { get; init; }

    /// <summary>Indeks towaru / kod potrawy</summary>
    public string Indeks { get; init; } = "";

    /// <summary>Nazwa wyświetlana</summary>
    public string Nazwa { get; init; } = "";

    /// <summary>Ile szt. potrawy należy wyprodukować</summary>
    public decimal Ilosc { get; init; }

    /// <summary>Cena sprzedaży (jednostkowa)</summary>
    public decimal Cena { get; init; }

    /// <summary>Wartość = Ilosc × Cena, zaokrąglona do 2 miejsc</summary>
    public decimal Wartosc => Math.Round(Ilosc * Cena, 2);

    /// <summary>Magazyn docelowy</summary>
    public string Magazyn { get; init; } = "";

    /// <summary>Symbol stawki VAT</summary>
    public string Vat { get; init; } = "";

    /// <summary>Jednostka miary</summary>
    public string Jm { get; init; } = "";

    /// <summary>Cena GAS</summary>
    public decimal CenaGas { get; init; }

    /// <summary>Czy towar jest w słowniku</summary>
    public bool WSlowniku { get; init; } = true;
}

// ---------------------------------------------------------------
// NaglowekPlanu — nagłówek partii (dokumentu planu).
// ---------------------------------------------------------------
public sealed record NaglowekPlanu(
    long     Id,
    DateTime Data,
    string   Czas,
    DateTime? Termin,
    string   CzasTerminu,
    long     IdKontrahenta,
    string   Opis);
