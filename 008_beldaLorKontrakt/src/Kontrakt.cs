/*
 * Defines the JSON data-transfer classes that KlientBeldaLor exchanges with the server, plus the
 * exception it throws. Request classes are serialized as request bodies, and response classes are
 * filled from JSON. Their property initializers therefore remain in force whenever a field is
 * absent from a response. Some classes add read-only members computed from the serialized fields,
 * such as a display name, a permission check or an activity flag. Nested objects and list
 * properties start as non-null instances, so code reading a response need not check them for null.
 */
using System.Net;

namespace beldaLor.Kontrakt;

/// <summary>
/// Returned by Ping; Kontrakt defaults to 1 when the server does not send it.
/// </summary>
public sealed class PingDto
{
    /// <summary>Wersja kontraktu klient/serwer – niezgodność = stary klient.</summary>
    public int Kontrakt { get; set; } = 1;
    public string Wersja { get; set; } = "";
    public string Restauracja { get; set; } = "";
    /// <summary>True, gdy ten serwer wymaga klucza (X-Klucz).</summary>
    public bool WymagaKlucza { get; set; }
}

/// <summary>
/// Body sent by DolaczStanowisko: a code together with the computer's name.
/// </summary>
public sealed class StanowiskoZadanie
{
    public string Kod { get; set; } = "";
    public string Komputer { get; set; } = "";
}

/// <summary>
/// The reply to DolaczStanowisko carries database connection settings; when the server omits them,
/// Port stays 3306, CharSet "latin1", Przekoduj true and Filia "0".
/// </summary>
public sealed class StanowiskoOdpowiedz
{
    public int Stanowisko { get; set; }
    public string Host { get; set; } = "";
    public string Komputer { get; set; } = "";
    public int Port { get; set; } = 3306;
    public string Baza { get; set; } = "";
    public string Uzytkownik { get; set; } = "";
    public string Haslo { get; set; } = "";
    public string CharSet { get; set; } = "latin1";
    public bool Przekoduj { get; set; } = true;
    public string Filia { get; set; } = "0";
    public string Restauracja { get; set; } = "";
}

/// <summary>
/// Body sent by Zaloguj.
/// </summary>
public sealed class LogowanieZadanie
{
    public string Haslo { get; set; } = "";
    public string Urzadzenie { get; set; } = "";
}

/// <summary>Odpowiedź na logowanie: żeton sesji + kim zostałeś.</summary>
public sealed class LogowanieOdpowiedz
{
    /// <summary>
    /// The client copies this into KlientBeldaLor.Token and sends it as the bearer token.
    /// </summary>
    public string Token { get; set; } = "";
    public PracownikDto Pracownik { get; set; } = new();
    public ParametryDto Parametry { get; set; } = new();
}

/// <summary>Zalogowany pracownik i jego uprawnienia.</summary>
public sealed class PracownikDto
{
    public long Id { get; set; }
    public string Nazwisko { get; set; } = "";
    public string Imie { get; set; } = "";
    /// <summary>
    /// Surname comes first and the result is trimmed, so Nazwisko "X" with an empty Imie gives "X"
    /// rather than "X ".
    /// </summary>
    public string Nazwa => (Nazwisko + " " + Imie).Trim();
    public int StartPotraw { get; set; }
    public int Grupa { get; set; }
    public bool Cena2 { get; set; }
    public bool ZerujIlosc { get; set; }
    public bool ZamowieniaGrupy { get; set; }
    /// <summary>Uprawnienia jako ciągi znaków '0'/'1'.</summary>
    public string PermStoliki { get; set; } = "";
    public string PermPotrawy { get; set; } = "";
    public string PermPrac { get; set; } = "";
    /// <returns>True, gdy pozycja = '1' w PermPrac (numeracja od 1).</returns>
    public bool Moze(int pozycja) => pozycja >= 1 && PermPrac.Length >= pozycja && PermPrac[pozycja - 1] == '1';
    /// <summary>
    /// A PermPrac shorter than 41 characters therefore denies this permission.
    /// </summary>
    public bool MozeRezerwowac => Moze(41);
}

/// <summary>Parametry otoczenia przesyłane przy logowaniu.</summary>
public sealed class ParametryDto
{
    public string Restauracja { get; set; } = "";
    /// <summary>Nazwy oraz opisy dań do pokazywania na ekranie</summary>
    public List<string> NazwyDan { get; set; } = new();
    /// <summary>Jakie magazyny są możliwe na zamawianych pozycjach</summary>
    public List<MagazynDto> Magazyny { get; set; } = new();
    /// <summary>
    /// Flags read at login along with the other parameters; their use lies with the code that
    /// consumes ParametryDto.
    /// </summary>
    public bool LiczbaOsob { get; set; }
    public bool PokazujIndeksy { get; set; }
    public List<string> OpisyPotraw { get; set; } = new();
}

public sealed class MagazynDto
{
    public string Symbol { get; set; } = "";
    public string Nazwa { get; set; } = "";
    /// <summary>
    /// Symbol "M1" with Nazwa "Bar" is shown as "M1 - Bar".
    /// </summary>
    public override string ToString() => Symbol + " - " + Nazwa;
}

/// <summary>Ekran graficzny wskazany trybem i poziomem.</summary>
public sealed class EkranDto
{
    public string Tryb { get; set; } = "S";
    public string Poziom { get; set; } = "01";
    public int Rozmiar { get; set; } = 90;
    /// <summary>Marginesy</summary>
    public int Margines { get; set; }
    public List<KlawiszDto> Klawisze { get; set; } = new();
}

/// <summary>
/// One key on the screen grid: where it sits (X, Y), how it is drawn (fonts, colours, Bitmapa) and
/// what it carries (item ids, prices, counts, reservation details).
/// </summary>
public sealed class KlawiszDto
{
    public long Id { get; set; }
    public long Idt { get; set; }
    public string Typ { get; set; } = "";
    public string Indeks { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string NazwaPotrawy { get; set; } = "";
    /// <summary>Opisy klawisza</summary>
    public List<string> Opisy { get; set; } = new();
    /// <summary>Nazwa pliku obrazka na serwerze</summary>
    public string Bitmapa { get; set; } = "";
    public string PoziomDocelowy { get; set; } = "00";
    public int X { get; set; }
    public int Y { get; set; }
    public int Czcionka1 { get; set; } = 9;
    public int Czcionka2 { get; set; } = 9;
    public int Tlo { get; set; }
    public int Kolor1 { get; set; }
    public int Kolor2 { get; set; }
    public decimal Cena { get; set; }
    public decimal Cena2 { get; set; }
    public int Zamowien { get; set; }
    public int Osob { get; set; }
    public string Procedura { get; set; } = "";
    public long RezerwacjaId { get; set; }
    public string RezerwacjaOpis { get; set; } = "";
}

/// <summary>
/// ToString returns Nazwa, so a list of categories shows only their names.
/// </summary>
public sealed class KategoriaDto
{
    /// <summary>Poziom, który ta kategoria otwiera</summary>
    public string Poziom { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public override string ToString() => Nazwa;
}

public sealed class PotrawaDto
{
    /// <summary>
    /// Bitmapa here is the name passed to KlientBeldaLor.Obrazek or AdresObrazka.
    /// </summary>
    public long Idt { get; set; }
    public string Indeks { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string Grupa { get; set; } = "";
    /// <summary>Nazwa pliku obrazka – do pobrania z /api/obrazek.</summary>
    public string Bitmapa { get; set; } = "";
    public decimal Cena { get; set; }
}

/// <summary>
/// The short form used in order lists; unlike ZamowienieDto, its Pozycje is a single string rather
/// than a list.
/// </summary>
public sealed class ZamowienieSkrotDto
{
    public long Id { get; set; }
    public DateTime Data { get; set; }
    public string Stolik { get; set; } = "";
    public string KelnerNazwa { get; set; } = "";
    public long Kelner { get; set; }
    public string Gosc { get; set; } = "";
    public string Opis { get; set; } = "";
    public decimal Wartosc { get; set; }
    public string Pozycje { get; set; } = "";
}

/// <summary>
/// The full order, returned by Zamowienie, NoweZamowienie, Storno, OpisPozycji, ZmienPozycje and
/// LiczbaOsob, and optionally inside WynikDto and DodajPozycjeOdpowiedz.
/// </summary>
public sealed class ZamowienieDto
{
    public long Id { get; set; }
    public string Numer { get; set; } = "";
    public string Stolik { get; set; } = "";
    public string KelnerNazwa { get; set; } = "";
    public long Kelner { get; set; }
    public long KodGoscia { get; set; }
    public string Gosc { get; set; } = "";
    public int Osob { get; set; }
    public string Opis { get; set; } = "";
    public string Upust { get; set; } = "";
    public DateTime Data { get; set; }
    public decimal Razem { get; set; }
    public decimal DoZaplaty { get; set; }
    public List<PozycjaDto> Pozycje { get; set; } = new();
}

/// <summary>
/// Id is the idPozycji that the client puts into item paths for Storno, OpisPozycji and
/// ZmienPozycje.
/// </summary>
public sealed class PozycjaDto
{
    public long Id { get; set; }
    public string Indeks { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public decimal Ilosc { get; set; }
    public decimal Cena { get; set; }
    public decimal Upust { get; set; }
    public decimal Wartosc { get; set; }
    public string Magazyn { get; set; } = "";
    public string Opis { get; set; } = "";
    public int Kolejnosc { get; set; }
    public bool Wydrukowana { get; set; }
    public bool Korekta { get; set; }
}

/// <summary>Otwierając zamówienie podaje się stolik albo rezerwację.</summary>
public sealed class NoweZamowienieZadanie
{
    /// <summary>
    /// Sent by NoweZamowienie; the client's own defaults match the ones here.
    /// </summary>
    public string Stolik { get; set; } = "";
    public int Osob { get; set; } = 1;
    public long IdRezerwacji { get; set; }
}

/// <summary>
/// An Id of 0 makes ZapiszRezerwacje create a new reservation; the default Stan "R" makes a freshly
/// built instance count as Aktywna.
/// </summary>
public sealed class RezerwacjaDto
{
    public long Id { get; set; }
    public string Stan { get; set; } = "R";
    public string StanNazwa { get; set; } = "";
    public string Stolik { get; set; } = "";
    public int Osob { get; set; } = 2;
    public DateTime Od { get; set; }
    public DateTime Do { get; set; }
    public long Kto { get; set; }
    public string KtoNazwa { get; set; } = "";
    public string Nazwisko { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Uwagi { get; set; } = "";
    public DateTime Utworzono { get; set; }
    public DateTime Zmieniono { get; set; }
    /// <summary>True dla stanów R i P.</summary>
    public bool Aktywna => Stan is "R" or "P";
    /// <summary>Powiązane zamówienie.</summary>
    public long IdZamowienia { get; set; }
}

/// <summary>
/// One table row on the reservation schedule, labelled with its hall.
/// </summary>
public sealed class StolikRezerwacjiDto
{
    public string Indeks { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string Sala { get; set; } = "";
    public string NazwaSali { get; set; } = "";
}

/// <summary>Wszystko, co potrzebne do narysowania grafiku dnia: stoliki,
/// rezerwacje oraz zakres godzin.</summary>
public sealed class GrafikRezerwacjiDto
{
    /// <summary>
    /// If the server omits the hour range or duration, the schedule uses 10, 24 and 120 as
    /// initialized.
    /// </summary>
    public DateTime Dzien { get; set; }
    public int GodzinaOd { get; set; } = 10;
    public int GodzinaDo { get; set; } = 24;
    public int CzasMinut { get; set; } = 120;
    public List<StolikRezerwacjiDto> Stoliki { get; set; } = new();
    public List<RezerwacjaDto> Rezerwacje { get; set; } = new();
}

/// <summary>Wpis historii rezerwacji.</summary>
public sealed class WpisRezerwacjiDto
{
    public long IdRezerwacji { get; set; }
    public DateTime Data { get; set; }
    public long Kto { get; set; }
    public string Pracownik { get; set; } = "";
    public string Skad { get; set; } = "";
    public string Akcja { get; set; } = "";
    /// <summary>Co kto poprawił w rezerwacji</summary>
    public string Opis { get; set; } = "";
}

/// <summary>
/// The same body shape is used for both the POST and the PUT in ZapiszRezerwacje.
/// </summary>
public sealed class ZapiszRezerwacjeZadanie
{
    public RezerwacjaDto Rezerwacja { get; set; } = new();
    /// <summary>Zapis mimo wykrytej kolizji czasowej – kelner widział ostrzeżenie.</summary>
    public bool MimoKolizji { get; set; }
}

/// <summary>
/// Kolizje lists overlapping reservations; calling ZapiszRezerwacje again with mimoKolizji true
/// sets MimoKolizji in the next request.
/// </summary>
public sealed class ZapiszRezerwacjeOdpowiedz
{
    public bool Zapisano { get; set; }
    public RezerwacjaDto? Rezerwacja { get; set; }
    /// <summary>Rezerwacje, które zajmują ten stolik w tym samym czasie.</summary>
    public List<RezerwacjaDto> Kolizje { get; set; } = new();
    public string? Komunikat { get; set; }
}

/// <summary>
/// Body sent by StanRezerwacji, carrying the new state code.
/// </summary>
public sealed class StanRezerwacjiZadanie
{
    public string Stan { get; set; } = "";
}

/// <summary>Jedna pozycja zamówienia, wskazana nazwą klawisza.</summary>
public sealed class DodajPozycjeZadanie
{
    /// <summary>
    /// Ilosc defaults to 1 when the caller leaves it unset.
    /// </summary>
    public string NazwaKlawisza { get; set; } = "";
    public long Idt { get; set; }
    public string Indeks { get; set; } = "";
    public decimal Ilosc { get; set; } = 1;
    /// <summary>Liczba podana przez kelnera, gdy serwer o nią poprosił.</summary>
    public decimal? IloscPodana { get; set; }
    public int Kolejnosc { get; set; }
    /// <summary>
    /// Unset nullable members are sent as JSON null, because the web defaults do not skip null
    /// values.
    /// </summary>
    public decimal? Cena { get; set; }
    /// <summary>Magazyn wybrany przez kelnera</summary>
    public string? Magazyn { get; set; }
    public string? Opis { get; set; }
}

public sealed class DodajPozycjeOdpowiedz
{
    /// <summary>
    /// When Wymaga is set, the caller can collect a magazyn or a number and send the item again
    /// with Magazyn or IloscPodana filled in.
    /// </summary>
    public bool Dodano { get; set; }
    /// <summary>Czego serwer potrzebuje przed wstawieniem pozycji:
    /// "magazyn" – lista leci w Magazyny, "liczba" – liczba od kelnera.</summary>
    public string? Wymaga { get; set; }
    public List<MagazynDto> Magazyny { get; set; } = new();
    /// <summary>Domyślna wartość pokazywana przy "liczba".</summary>
    public decimal? IloscDomyslna { get; set; }
    public string? Komunikat { get; set; }
    public ZamowienieDto? Zamowienie { get; set; }
}

/// <summary>
/// Each field is nullable, and fields left unset are sent as null.
/// </summary>
public sealed class ZmianaPozycjiZadanie
{
    public decimal? Ilosc { get; set; }
    public int? Kolejnosc { get; set; }
    public string? Opis { get; set; }
}

/// <summary>
/// Wraps the text sent by OpisPozycji.
/// </summary>
public sealed class TekstZadanie
{
    public string Tekst { get; set; } = "";
}

/// <summary>
/// LiczbaOsob passes an int here, which is widened to decimal.
/// </summary>
public sealed class LiczbaZadanie
{
    public decimal Wartosc { get; set; }
}

/// <summary>Wynik operacji bez modelu (wydruk, kasowanie) – linie do pokazania.</summary>
public sealed class WynikDto
{
    /// <summary>
    /// Ok starts true, so it stays true if the server omits it.
    /// </summary>
    public bool Ok { get; set; } = true;
    public List<string> Linie { get; set; } = new();
    public string? Komunikat { get; set; }
    public ZamowienieDto? Zamowienie { get; set; }
}

/// <summary>
/// Read by Wyslij from the body of any non-success response.
/// </summary>
public sealed class BladDto
{
    public string Komunikat { get; set; } = "";
}

/// <summary>Błąd biznesowy albo transportowy – komunikat i powód.</summary>
public sealed class BeldaLorException(string message, HttpStatusCode? status = null, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Null for timeouts and connection failures raised by Wyslij; otherwise it holds the HTTP
    /// status of the rejected response.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
    /// <summary>Serwer odrzucił żeton: trzeba zalogować się ponownie.</summary>
    public bool WymagaLogowania => Status == HttpStatusCode.Unauthorized;
}
