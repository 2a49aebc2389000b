using System.Linq;

namespace weldaZa.Core.Model;

/// <summary>Rodzaje rezerwacji – wartość zapisywana w polu <c>rodzaj</c>.</summary>
public static class RodzajRezerwacji
{
    /// <summary>
    /// Values are single-letter codes stored in the rodzaj field; changing them breaks matching
    /// against rows already saved.
    /// </summary>
    public const string Rezerwacja = "R";
    public const string Zameldowanie = "Z";
    public const string RezerwacjaGodzinowa = "G";
    public const string ZameldowanieGodzinowe = "M";

    /// <summary>Czy wpis reprezentuje faktyczne zameldowanie (a nie rezerwację)?</summary>
    public static bool JestMeldunkiem(string? r) => r is Zameldowanie or ZameldowanieGodzinowe;

    /// <summary>Czy wpis dotyczy rezerwacji / meldunku godzinowego?</summary>
    public static bool JestGodzinowa(string? r) => r is RezerwacjaGodzinowa or ZameldowanieGodzinowe;

    /// <summary>
    /// Any code outside the four known ones, including null, is described as "Nieokreślony" instead
    /// of throwing.
    /// </summary>
    public static string Opis(string? r) => r switch
    {
        Rezerwacja => "Rezerwacja",
        Zameldowanie => "Meldunek",
        RezerwacjaGodzinowa => "Rezerwacja godzinowa",
        ZameldowanieGodzinowe => "Meldunek godzinowy",
        _ => "Nieokreślony"
    };
}

/// <summary>Pokój.</summary>
public sealed class Pokoj
{
    /// <summary>Liczba pozycji wyposażenia.</summary>
    public const int IloscWyposazenia = 10;

    /// <summary>
    /// Plain data holder; the price properties below feed CenyPokoi, which picks Cena, Cena1 or
    /// Cena2 by price kind.
    /// </summary>
    public long Id { get; set; }
    public string Numer { get; set; } = "";
    /// <summary>
    /// Default "1" makes LiczbaMiejsc return 1 for a new room.
    /// </summary>
    public string Typ { get; set; } = "1";
    public string Grupa { get; set; } = "";
    public decimal Cena { get; set; }
    public decimal Cena1 { get; set; }
    public decimal Cena2 { get; set; }
    public string Opis { get; set; } = "";
    public string Pietro { get; set; } = "";
    public string Budynek { get; set; } = "";
    public long NrChip { get; set; }
    /// <summary>Wyposazenie[3] – czy pokój posprzątany, Wyposazenie[9] – czy pokój wyłączony.</summary>
    public bool[] Wyposazenie { get; set; } = new bool[IloscWyposazenia];

    /// <summary>
    /// Backed by slot 3 of Wyposazenie, so assigning a shorter array makes this throw
    /// IndexOutOfRangeException.
    /// </summary>
    public bool Posprzatany { get => Wyposazenie[3]; set => Wyposazenie[3] = value; }
    /// <summary>
    /// Backed by slot 9; needs Wyposazenie to hold at least ten entries.
    /// </summary>
    public bool Wylaczony { get => Wyposazenie[9]; set => Wyposazenie[9] = value; }

    /// <summary>Liczba miejsc wynikająca z typu pokoju – część numeryczna (do 4 cyfr) na początku pola TYP (np. "2D" → 2); 0 gdy nie da się ustalić.</summary>
    public int LiczbaMiejsc
    {
        get
        {
            // A null Typ is treated as empty, which gives 0 places.
            var t = (Typ ?? "").Trim();
            int n = 0;
            while (n < t.Length && n < 4 && char.IsDigit(t[n])) n++;
            // At most four leading digits are read, so int.Parse cannot overflow; "12AB" gives 12
            // and "X2" gives 0.
            return n > 0 ? int.Parse(t[..n]) : 0;
        }
    }

    /// <summary>Cena noclegu wg wskazanego rodzaju ceny – domyślnie <see cref="Cena"/>.</summary>
    public decimal CenaWgRodzaju(RodzajCeny r) => r switch
    {
        RodzajCeny.Specjalna1 => Cena1,
        RodzajCeny.Specjalna2 => Cena2,
        _ => Cena
    };

    public override string ToString() => Numer;
}

/// <summary>Kontrahent – gość lub firma (rozróżnienie flagą <see cref="JestFirma"/>).</summary>
public sealed class Gosc
{
    /// <summary>
    /// A company uses Nazwisko as its name; Imie may carry the rest of it.
    /// </summary>
    public long Id { get; set; }
    public string Nazwisko { get; set; } = "";
    public string Imie { get; set; } = "";
    public string Imie2 { get; set; } = "";
    public DateTime? DataUrodzenia { get; set; }
    public string MiejsceUrodzenia { get; set; } = "";
    public string Panstwo { get; set; } = "";
    public long PanstwoId { get; set; }
    public string Miasto { get; set; } = "";
    public string Ulica { get; set; } = "";
    public string KodPocztowy { get; set; } = "";
    public string Dowod { get; set; } = "";
    public string Nip { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>Upust w procentach.</summary>
    public int Upust { get; set; }
    /// <summary>Blokada kontrahenta.</summary>
    public bool Blokada { get; set; }
    public string GrupaHotelowa { get; set; } = "";
    /// <summary>
    /// Anything other than "F" counts as a person, so case matters: "f" is not a company.
    /// </summary>
    public string Plec { get; set; } = "M";          // 'F' oznacza firmę
    public string Opis { get; set; } = "";
    public long NabywcaId { get; set; }
    public string TypGoscia { get; set; } = "";

    /// <summary>Firma – kontrahent z płcią 'F'.</summary>
    public bool JestFirma => Plec == "F";

    /// <summary>
    /// For a company Imie is appended only when present; for a person the Trim removes the space
    /// when Imie is empty.
    /// </summary>
    public string NazwaPelna => JestFirma ? $"{Nazwisko}{(Imie.Length > 0 ? " " + Imie : "")}" : $"{Nazwisko} {Imie}".Trim();

    /// <summary>
    /// Empty parts are skipped: Ulica "", KodPocztowy "00-001", Miasto "X" gives "00-001 X" with no
    /// leading comma.
    /// </summary>
    public string Adres => string.Join(", ", new[] { Ulica, $"{KodPocztowy} {Miasto}".Trim() }.Where(s => s.Length > 0));

    public override string ToString() => NazwaPelna;
}

/// <summary>Usługa sprzedawana dodatkowo w hotelu.</summary>
public sealed class Usluga
{
    public long Id { get; set; }
    /// <summary>Symbol pokazywany na liście usług.</summary>
    public string Symbol { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string Vat { get; set; } = "";
    public string Pkwiu { get; set; } = "";
    public string Jm { get; set; } = "szt";
    public string Grupa { get; set; } = "";
    public decimal Cena { get; set; }
    /// <summary>Usługa gastronomiczna.</summary>
    public bool Gastronomiczna { get; set; }
    /// <summary>Czy usługa jest zablokowana do sprzedaży.</summary>
    public bool Blokada { get; set; }
    public string KodPaskowy { get; set; } = "";
    public string Opis { get; set; } = "";
}

/// <summary>Rezerwacja pokoju – rola zależna od <see cref="Rodzaj"/>.</summary>
public sealed class Rezerwacja
{
    /// <summary>
    /// Nightly stays and hourly entries share this type; JestGodzinowa switches how dates and value
    /// are computed.
    /// </summary>
    public long Id { get; set; }
    /// <summary>R – rezerwacja, Z – zameldowanie, G/M – odpowiedniki godzinowe.</summary>
    public string Rodzaj { get; set; } = RodzajRezerwacji.Rezerwacja;
    public long PokojId { get; set; }
    public long GoscId { get; set; }
    /// <summary>Płatnik-kontrahent – gość lub firma.</summary>
    public long PlatnikId { get; set; }
    /// <summary>Stawka za dobę lub godzinę – gdy &lt; 0, bezwzględna wartość określa rodzaj ceny.</summary>
    public decimal Cena { get; set; } = -1;
    /// <summary>
    /// Hourly entries ignore IloscDni when working out DataDo and the stay value.
    /// </summary>
    public DateTime Data { get; set; } = DateTime.Today;
    /// <summary>Godzina meldunku <c>hhmm</c>.</summary>
    public string Godzina { get; set; } = "1600";
    public int IloscDni { get; set; } = 1;
    /// <summary>Rezerwacja ważna do dnia (opcjonalnie).</summary>
    public DateTime? WaznaDoDnia { get; set; }
    /// <summary>Rezerwacja ważna do godziny <c>hhmm</c> ('' = bez ograniczenia).</summary>
    public string WaznaDoGodz { get; set; } = "";
    /// <summary>Godzina potwierdzenia rezerwacji <c>hhmm</c> ('9999' = niepotwierdzona).</summary>
    public string PotwierdzonaGodz { get; set; } = "9999";
    public DateTime? PotwierdzonaDnia { get; set; }
    /// <summary>Odniesienie do kasy (pole <c>rekasy</c>).</summary>
    public long Rekasy { get; set; }
    /// <summary>Odniesienie do rachunku, z którym rezerwacja została rozliczona. 0 = nierozliczona.</summary>
    public long Idem { get; set; }
    /// <summary>Odniesienie do proformy.</summary>
    public long Idemp { get; set; }
    public string TypRezerwacji { get; set; } = "";
    /// <summary>Dodatkowe informacje o rezerwacji.</summary>
    public string Info { get; set; } = "";
    /// <summary>Stan zajętości pokoju ('N' – zwolniony, 'Z' – zajęty).</summary>
    public string Zajety { get; set; } = "";
    public bool Sniadanie { get; set; }
    /// <summary>Identyfikator grupy (0 dla pojedynczych rezerwacji).</summary>
    public long GrupaId { get; set; }
    /// <summary>Czy rezerwacja gwarantowana.</summary>
    public bool Gwarantowana { get; set; }

    /// <summary>
    /// Only an explicit "N" means released; empty Zajety is neither released nor occupied.
    /// </summary>
    public bool PokojZwolniony => Zajety == "N";
    /// <summary>
    /// A nightly check-in always counts as occupied, whatever Zajety holds; an hourly check-in
    /// ("M") relies on Zajety.
    /// </summary>
    public bool PokojZajety => Rodzaj == RodzajRezerwacji.Zameldowanie || Zajety == "Z";
    /// <summary>
    /// Both "9999" and an empty string mean unconfirmed.
    /// </summary>
    public bool Potwierdzona => PotwierdzonaGodz != "9999" && PotwierdzonaGodz.Length > 0;
    public bool JestMeldunkiem => RodzajRezerwacji.JestMeldunkiem(Rodzaj);
    public bool JestGodzinowa => RodzajRezerwacji.JestGodzinowa(Rodzaj);
    /// <summary>Data końcowa pobytu – dla rezerwacji godzinowej data właściwa, w przeciwnym razie data + ilość dni.</summary>
    public DateTime DataDo => JestGodzinowa ? Data : Data.AddDays(IloscDni);

    /// <summary>
    /// Settled once a bill id is set; a zero or negative value counts as unsettled.
    /// </summary>
    public bool Rozliczona => Idem > 0;

    /// <summary>Rodzaj ceny wyliczony z bezwzględnej wartości ceny (&lt; 0).</summary>
    public RodzajCeny RodzajCeny => Cena >= 0 ? RodzajCeny.Podana : (RodzajCeny)Math.Clamp((int)-Cena, 1, 4);
}

/// <summary>Wiersz widoku harmonogramu (graficzny plan pokoi).</summary>
public sealed class PozycjaGrafiku
{
    /// <summary>
    /// Each row wraps one reservation plus display text joined from guest, payer and group data.
    /// </summary>
    public Rezerwacja Rezerwacja { get; init; } = new();
    public string NrPokoju { get; init; } = "";
    public string Gosc { get; init; } = "";
    public string Miasto { get; init; } = "";
    public string Ulica { get; init; } = "";
    public string Platnik { get; init; } = "";
    public string PlatnikMiasto { get; init; } = "";
    public string Grupa { get; init; } = "";
    public string OpisGrupy { get; set; } = "";
    public string Opis { get; init; } = "";
    /// <summary>Czy pozycja pasuje do frazy wyszukiwania (gość, miejscowość, adres, płatnik, grupa) – bez uwzględniania wielkości liter.</summary>
    public bool PasujeDo(string? fraza)
    {
        // A null or blank phrase matches every row, so an empty search shows the whole schedule.
        if (string.IsNullOrWhiteSpace(fraza)) return true;
        fraza = fraza.Trim();
        // Grupa and Opis are not searched; the group is matched through OpisGrupy only.
        bool W(string s) => s.Contains(fraza, StringComparison.CurrentCultureIgnoreCase);
        return W(Gosc) || W(Miasto) || W(Ulica) || W(Platnik) || W(PlatnikMiasto) || W(OpisGrupy);
    }
}

/// <summary>Okres obowiązywania stawek cennika – rodzaj ceny i upust w kolejnych dniach tygodnia.</summary>
public sealed class OkresCennika
{
    /// <summary>
    /// One period per price group; CenyPokoi rejects two periods covering the same day.
    /// </summary>
    public long Id { get; set; }
    public string Grupa { get; set; } = "";
    public DateTime OdDnia { get; set; } = DateTime.Today;
    public DateTime DoDnia { get; set; } = DateTime.Today;
    /// <summary>7 rodzajów cen dla dni tygodnia od poniedziałku (indeksy 0..6).</summary>
    public int[] Rodzaj { get; set; } = Enumerable.Repeat(1, 7).ToArray();
    /// <summary>7 pozycji upustu (procenty) lub ceny podanej dla dni tygodnia od poniedziałku.</summary>
    public decimal[] Upust { get; set; } = new decimal[7];
    /// <summary>Pozycja <c>inne</c> – pierwszy znak określa upust indywidualny, drugi upust grupowy.</summary>
    public string Inne { get; set; } = "1";

    /// <summary>
    /// With an empty Inne both discount flags are off; the default "1" turns only the individual
    /// discount on.
    /// </summary>
    public bool UpustIndywidualny => Inne.Length > 0 && Inne[0] == '1';
    public bool UpustGrupowy => Inne.Length > 1 && Inne[1] == '1';
}

/// <summary>Pracownik korzystający z programu.</summary>
public sealed class Uzytkownik
{
    /// <summary>
    /// Holds the logged-in employee; permission flags are read by position from Uprawnienia.
    /// </summary>
    public long Id { get; set; }
    public string Login { get; set; } = "";
    public string Imie { get; set; } = "";
    public string Prawa { get; set; } = "";
    public string Uprawnienia { get; set; } = "";

    /// <summary>Pojedyncze uprawnienie (numerowane od 1) – znak '0' gdy brak pozycji w ciągu.</summary>
    public char Uprawnienie(int n) => n >= 1 && n <= Uprawnienia.Length ? Uprawnienia[n - 1] : '0';

    /// <summary>Czy pracownik może edytować. True dla '1' i '2' na pozycji 1.</summary>
    public bool MozeEdytowac => Uprawnienie(1) is '1' or '2';
    /// <summary>Czy wolno modyfikować rozliczony rachunek (uprawnienie #11).</summary>
    public bool MozeModyfikowacRozliczone => Uprawnienie(11) == '1';
    /// <summary>Uprawnienie #10.</summary>
    public bool BlokadaZakonczonychRozliczonych => Uprawnienie(10) == '1';

    public override string ToString() => $"{Login} {Imie}".Trim();
}

/// <summary>Pozycja menu systemu z ciągiem <see cref="Uprawnienia"/> określającym dostęp pracowników.</summary>
public sealed class PozycjaMenu
{
    public string Tekst { get; init; } = "";
    public int Pomeg { get; init; }
    public int Kod { get; init; }
    public int NrMenu { get; init; }
    public int Kolejnosc { get; init; }
    /// <summary>Ciąg znaków uprawnień – pozycja odpowiada identyfikatorowi pracownika.</summary>
    public string Uprawnienia { get; init; } = "";

    /// <summary>Czy pracownik o podanym identyfikatorze ma uprawnienie – pozycja '1' na właściwym miejscu ciągu.</summary>
    public bool Dostepna(long idPracownika) =>
        idPracownika >= 1 && idPracownika <= Uprawnienia.Length && Uprawnienia[(int)idPracownika - 1] == '1';

    /// <summary>Podpozycje (dzieci).</summary>
    public List<PozycjaMenu> Opcje { get; } = [];
}
