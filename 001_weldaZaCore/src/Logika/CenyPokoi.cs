using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;

namespace weldaZa.Core.Logika;

/// <summary>Cena wraz z upustem procentowym.</summary>
public readonly record struct Cena(decimal Kwota, decimal UpustProcent)
{
    /// <summary>
    /// Rounded to two decimals: 100.00 with 15% gives 85.00, and a discount above 100 gives a
    /// negative amount.
    /// </summary>
    public decimal PoUpuscie => Math.Round(Kwota * (100 - UpustProcent) / 100, 2);
}

/// <summary>Wyliczanie ceny danego pokoju w danym dniu z uwzględnieniem cennika hotelowego oraz upustów.</summary>
public sealed class CenyPokoi
{
    private readonly CennikRepo _cennik;

    public CenyPokoi(CennikRepo cennik) => _cennik = cennik;

    /// <summary>Cena/upust wynikające z cennika hotelowego dla grupy danego pokoju w podanym dniu. Gdy okresy cennika się nakładają – rzuca wyjątek.</summary>
    public Cena WgCennika(Pokoj pokoj, DateTime dzien, out bool uwzglednijUpustIndywidualny)
    {
        uwzglednijUpustIndywidualny = true;
        var okresy = _cennik.OkresyNaDzien(pokoj.Grupa, dzien);
        // With no period for the group that day, the base price applies with no discount.
        if (okresy.Count == 0) return new Cena(pokoj.Cena, 0);
        if (okresy.Count > 1)
            throw new InvalidOperationException($"Nieprawidłowe dane w cenniku – dwa okresy grupy '{pokoj.Grupa}' nachodzą na siebie ({dzien:yyyy-MM-dd}).");

        var o = okresy[0];
        // DayOfWeek puts Sunday at 0; shifting by 6 mod 7 gives Monday 0 and Sunday 6, matching
        // the array order.
        int idx = ((int)dzien.DayOfWeek + 6) % 7; // poniedziałek = 0
        // Read before the switch so it is set even when the kind code throws.
        uwzglednijUpustIndywidualny = o.UpustIndywidualny;
        decimal dnia = o.Upust[idx];
        return o.Rodzaj[idx] switch
        {
            4 => new Cena(dnia, 0),                  // cena podana w cenniku
            3 => new Cena(pokoj.Cena2, dnia),        // cena pokoju i upust z cennika
            2 => new Cena(pokoj.Cena1, dnia),
            1 => new Cena(pokoj.Cena, dnia),
            _ => throw new InvalidOperationException("Nieprawidłowe dane w cenniku – sprawdź okres " + o.OdDnia.ToShortDateString())
        };
    }

    /// <summary>Cena danego pokoju w danym dniu (z rezerwacji lub cennika). <paramref name="upustKontrahenta"/> dodawany do upustu z cennika (gdy upust indywidualny włączony).</summary>
    public Cena NaDzien(Pokoj pokoj, Rezerwacja r, DateTime dzien, int upustKontrahenta)
    {
        // A manually entered price always gets the customer discount, whatever the price list
        // flags say.
        if (r.Cena >= 0) return new Cena(r.Cena, upustKontrahenta);  // cena wprowadzona przy rezerwacji

        Cena baza;
        bool indywidual = true;
        switch (r.RodzajCeny)
        {
            // Only the price-list path can switch off the customer discount.
            case RodzajCeny.WgCennika:
                baza = WgCennika(pokoj, dzien, out indywidual);
                break;
            case RodzajCeny.Specjalna1:
                baza = new Cena(pokoj.Cena1, 0);
                break;
            case RodzajCeny.Specjalna2:
                baza = new Cena(pokoj.Cena2, 0);
                break;
            default:
                baza = new Cena(pokoj.Cena, 0);
                break;
        }

        if (!indywidual) return baza;
        // The discounts add up: a 10% list discount plus a 5% customer discount gives 15%, not a
        // compounded 14.5%.
        return baza with { UpustProcent = baza.UpustProcent + upustKontrahenta };
    }

    /// <summary>Wartość pobytu w pokoju za wszystkie dni (po upustach).</summary>
    public decimal WartoscPobytu(Pokoj pokoj, Rezerwacja r, int upustKontrahenta)
    {
        // Hourly entries are priced once, for their own date.
        if (r.JestGodzinowa)
            return NaDzien(pokoj, r, r.Data, upustKontrahenta).PoUpuscie;

        decimal suma = 0;
        // Each night is priced on its own date, so periods and weekdays can differ inside one
        // stay; zero or negative IloscDni gives 0.
        for (int i = 0; i < r.IloscDni; i++)
            suma += NaDzien(pokoj, r, r.Data.AddDays(i), upustKontrahenta).PoUpuscie;
        return suma;
    }
}
