/*
 * Plain data holders for housekeeping: a room attendant, one room's cleaning entry for a chosen
 * day, and a report sent to an attendant. They hold no logic beyond computed properties that turn
 * a day state or a report code into a sort rank or a Polish label for display.
 */
namespace weldaZa.Core.Repozytoria;

public sealed class Pokojowa
{
    public long Id { get; set; }
    public string Nazwa { get; set; } = "";
    public bool Aktywna { get; set; } = true;
    public bool MaPin { get; set; }

    /// <summary>
    /// Any code that formats the object as text, such as string interpolation, gets the attendant's
    /// name alone.
    /// </summary>
    public override string ToString() => Nazwa;
}

/// <summary>Pokój do sprzątania w wybranym dniu.</summary>
public sealed class PokojDoSprzatania
{
    public long PokojId { get; set; }
    public string Numer { get; set; } = "";
    public string Pietro { get; set; } = "";
    public string Budynek { get; set; } = "";
    public int Miejsc { get; set; }
    public string GodzinaPrzyjazdu { get; set; } = "";
    public StanPokojuDnia Stan { get; set; }
    public string Uwagi { get; set; } = "";
    public bool Posprzatany { get; set; }
    public bool Wylaczony { get; set; }
    public int Osob { get; set; }
    public bool Sniadanie { get; set; }
    public long PokojowaId { get; set; }
    public string Pokojowa { get; set; } = "";
    public int Kolejnosc { get; set; }
    public long WTrakcie { get; set; }
    public int OtwarteZgloszenia { get; set; }

    /// <summary>Do posortowania rosnąco według stanu pokoju.</summary>
    public int Priorytet => Stan switch
    {
        StanPokojuDnia.WyjazdPrzyjazd => 1,
        StanPokojuDnia.Przyjazd => 2,
        StanPokojuDnia.Wyjazd => 3,
        StanPokojuDnia.Zajety => 4,
        _ => 5,
    };

    /// <summary>
    /// The arrival hour is appended only when it is non-empty, so Przyjazd with GodzinaPrzyjazdu
    /// "14:00" reads "przyjazd 14:00". Any state not listed reads "wolny", not just a free room.
    /// </summary>
    public string OpisStanu => Stan switch
    {
        StanPokojuDnia.WyjazdPrzyjazd => "wyjazd i przyjazd" + (GodzinaPrzyjazdu.Length > 0 ? " " + GodzinaPrzyjazdu : ""),
        StanPokojuDnia.Przyjazd => "przyjazd" + (GodzinaPrzyjazdu.Length > 0 ? " " + GodzinaPrzyjazdu : ""),
        StanPokojuDnia.Wyjazd => "wyjazd",
        StanPokojuDnia.Zajety => "zajęty",
        _ => "wolny",
    };
}

/// <summary>Zgłoszenie do pokojowej – usterka/rzecz znaleziona/uwaga.</summary>
public sealed class Zgloszenie
{
    public long Id { get; set; }
    public DateTime Data { get; set; }
    public long PokojId { get; set; }
    public string Pokoj { get; set; } = "";
    public long PokojowaId { get; set; }
    public string Pokojowa { get; set; } = "";
    /// <summary>
    /// Defaults to "U", so a new report shows as "usterka" until another code is set.
    /// </summary>
    public string Rodzaj { get; set; } = "U";
    public string Opis { get; set; } = "";
    public bool Zalatwione { get; set; }
    public string Odpowiedz { get; set; } = "";
    public DateTime? DataZalatwienia { get; set; }

    /// <summary>
    /// Only "U" and "Z" are recognised, and any other code falls back to "uwaga".
    /// </summary>
    public string RodzajOpis => Rodzaj switch
    {
        "U" => "usterka",
        "Z" => "rzecz znaleziona",
        _ => "uwaga",
    };
}
