using weldaZa.Core.Dane;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>Ocena zmiany rezerwacji przeciągniętej na grafiku (Recepcja.OcenZmiane) – bez bazy.</summary>
public class LogikaTesty
{
    private const string Edycja = "10000000000";
    private const string BezEdycji = "00000000000";
    private const string Rozliczone = "10000000001";

    [Theory]
    // nic się nie zmienia
    [InlineData("Z", 0, Edycja, 1, 0, 3, RodzajZmiany.BrakZmian)]
    // brak uprawnienia do edycji
    [InlineData("R", 0, BezEdycji, 2, 0, 3, RodzajZmiany.Odmowa)]
    // zero dób
    [InlineData("R", 0, Edycja, 1, 0, 0, RodzajZmiany.Odmowa)]
    // meldunek: zmiana daty w zajętym pokoju
    [InlineData("Z", 0, Edycja, 1, 1, 3, RodzajZmiany.Odmowa)]
    // meldunek: tylko liczba dób
    [InlineData("Z", 0, Edycja, 1, 0, 5, RodzajZmiany.TylkoDlugosc)]
    // meldunek: tylko pokój
    [InlineData("Z", 0, Edycja, 2, 0, 3, RodzajZmiany.PrzeniesienieMeldunku)]
    // rezerwacja zapłacona: zmiana pokoju i daty
    [InlineData("R", 7, Edycja, 2, 1, 3, RodzajZmiany.Odmowa)]
    // zwykła rezerwacja
    [InlineData("R", 0, Edycja, 2, 1, 4, RodzajZmiany.Zwykla)]
    // uprawnienie do zmian rozliczonych: meldunek ze zmianą daty
    [InlineData("Z", 0, Rozliczone, 1, 1, 3, RodzajZmiany.Zwykla)]
    public void OcenZmiane_RozpoznajeRodzajZmiany(string rodzaj, long idem, string uprawnienia,
        long nowyPokoj, int przesuniecie, int noweDni, RodzajZmiany oczekiwany)
    {
        var k = new Kontekst(new Baza(new UstawieniaPolaczenia()))
        {
            Pracownik = new Uzytkownik { Id = 1, Login = "admin", Uprawnienia = uprawnienia },
        };
        var r = new Rezerwacja { Id = 10, Rodzaj = rodzaj, PokojId = 1, Data = DateTime.Today.AddDays(-1), IloscDni = 3, Idem = idem };

        OcenaZmiany ocena = k.Recepcja.OcenZmiane(r, nowyPokoj, r.Data.AddDays(przesuniecie), noweDni);

        Assert.Equal(oczekiwany, ocena.Rodzaj);
        Assert.Equal(oczekiwany is RodzajZmiany.Odmowa or RodzajZmiany.PrzeniesienieMeldunku, ocena.Komunikat.Length > 0);
    }
}
