namespace beldaLor.Core.Sala;

/// <summary>Rezerwacja stolika – wiersz tabeli `rezstol` (z nazwiskiem pracownika, który ją przyjął).</summary>
public sealed class Rezerwacja
{
    public long Id { get; set; }
    public string Stolik { get; set; } = "";
    public DateTime Od { get; set; }
    public DateTime Do { get; set; }
    public int Osob { get; set; } = 2;
    public string Nazwisko { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Uwagi { get; set; } = "";
    /// <summary>R = zarezerwowana, P = przyszli, N = nie przyszli, O = odwołana.</summary>
    public string Stan { get; set; } = "R";
    public long Kto { get; set; }
    public string KtoNazwa { get; set; } = "";
    public DateTime Utworzono { get; set; }
    public DateTime Zmieniono { get; set; }
    /// <summary>Zamówienie wystawione, gdy goście przyszli (kolumna idz).</summary>
    public long IdZamowienia { get; set; }
    public string Filia { get; set; } = "0";

    /// <summary>Zajmuje stolik (stany R i P).</summary>
    public bool Aktywna => Stan is "R" or "P";

    /// <summary>Opis w jednej linii do dziennika.</summary>
    public string Opis => $"stolik {Stolik}, {Od:dd.MM.yyyy HH:mm}–{Do:HH:mm}, {Nazwisko}, osób {Osob}";

    public Rezerwacja Kopia() => (Rezerwacja)MemberwiseClone();
}

/// <summary>Wpis historii rezerwacji (tabela `rezstollog`) z nazwiskiem pracownika.</summary>
public sealed record WpisRezerwacji(long Id, long IdRezerwacji, DateTime Data, long Kto, string Pracownik, string Skad, string Akcja, string Opis);

/// <summary>Stany rezerwacji (kolumna `rezstol.stan`).</summary>
public static class StanRezerwacji
{
    public static string Nazwa(string stan) => stan switch
    {
        "R" => "zarezerwowana",
        "P" => "przyszli",
        "N" => "nie przyszli",
        "O" => "odwołana",
        _ => stan
    };

    public static bool Poprawny(string stan) => stan is "R" or "P" or "N" or "O";
}
