/*
 * Drives the room price list and the housekeeping module through the same core calls the forms
 * use, each test on its own BazaTestowa database wrapped in a Kontekst. The price list test saves
 * two consecutive weekly periods for group A and checks overlap detection. It then prices a
 * four-night stay that spans both weeks, and shows that two periods on one day make pricing throw.
 * The housekeeping test puts four rooms into different states for today, then works through PINs,
 * manual and automatic assignment, maintenance reports, timed cleaning and the statistics built
 * from that work.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>
/// Zaplecze przez te same wywołania rdzenia co formularze 010: cennik pokoi (FormCennik, FormOkresCennika,
/// ceny w FormRezerwacja) i pokojowe (FormPokojowe).
/// </summary>
public class ZapleczeTesty
{
    /// <summary>
    /// Read once so every stay and assignment in a test is measured against the same day.
    /// </summary>
    private static readonly DateTime Dzis = DateTime.Today;

    [Fact]
    public void Cennik_OkresyGrupCenaPodanaUpustyINachodzenie()
    {
        // Disposing the test database at the end of the method keeps the tests independent of each
        // other.
        using var b = new BazaTestowa();
        var k = new Kontekst(b.Baza);
        // Cena (200) is the base price used on days without a period, and Cena1 (180) is the price
        // picked by Rodzaj 2 in week 2.
        var pokoj = new Pokoj { Numer = "101", Grupa = "A", Cena = 200, Cena1 = 180, Cena2 = 150 };
        k.Pokoje.Zapisz(pokoj);
        // pon falls on a Monday, so index 0 of Rodzaj and Upust is Monday and indexes 5 and 6 are
        // Saturday and Sunday.
        var pon = new DateTime(2026, 6, 1);

        // FormOkresCennika: tydzień 1 – cena podstawowa, w weekend kwota 250 zł, bez upustu kontrahenta;
        // tydzień 2 – cena specjalna 1 z upustem 10% i upustem kontrahenta
        var t1 = new OkresCennika { Grupa = "A", OdDnia = pon, DoDnia = pon.AddDays(6), Inne = "00" };
        // Only the weekend gets Rodzaj 4, so Monday to Friday of week 1 keep the default kind and
        // price at the room's base 200.
        t1.Rodzaj[5] = t1.Rodzaj[6] = 4;
        t1.Upust[5] = t1.Upust[6] = 250;
        var t2 = new OkresCennika { Grupa = "A", OdDnia = pon.AddDays(7), DoDnia = pon.AddDays(13), Inne = "10",
            Rodzaj = Enumerable.Repeat(2, 7).ToArray(), Upust = Enumerable.Repeat(10m, 7).ToArray() };
        foreach (var o in new[] { t1, t2 })
        {
            // t2 starts the day after t1 ends, so neither period overlaps when it is saved.
            Assert.False(k.Cennik.Nachodzi(o));
            k.Cennik.Zapisz(o);
        }
        // okres nachodzący w tej samej grupie – odmowa; w innej grupie – wolno
        var trzeci = new OkresCennika { Grupa = "A", OdDnia = pon.AddDays(13), DoDnia = pon.AddDays(20) };
        // trzeci starts on pon+13, which is t2's last day, so sharing one day is already an
        // overlap.
        Assert.True(k.Cennik.Nachodzi(trzeci));
        trzeci.Grupa = "B";
        Assert.False(k.Cennik.Nachodzi(trzeci));
        // edycja zapisanego okresu nie nachodzi sama na siebie
        Assert.False(k.Cennik.Nachodzi(t2));
        // Lista returns periods by start date, and Rodzaj[6] shows that the Sunday kind survives a
        // save and reload.
        Assert.Equal([("A", pon, "00", 4), ("A", pon.AddDays(7), "10", 2)],
            k.Cennik.Lista().Select(o => (o.Grupa, o.OdDnia, o.Inne, o.Rodzaj[6])));

        // pobyt wg cennika od piątku na 4 doby: 200 + 250 + 250 + 180 − 10% (− 5% upustu kontrahenta w tygodniu 2)
        var r = new Rezerwacja { PokojId = pokoj.Id, Data = pon.AddDays(4), IloscDni = 4, Cena = -(int)RodzajCeny.WgCennika };
        // Friday base 200, Saturday 250, Sunday 250, then Monday in week 2 at 180 minus 10% = 162,
        // so 200 + 250 + 250 + 162 = 862.
        Assert.Equal(862m, k.Ceny.WartoscPobytu(pokoj, r, 0));
        // The extra 5% applies only in week 2: 5% of 180 is 9, so 862 − 9 = 853.
        Assert.Equal(853m, k.Ceny.WartoscPobytu(pokoj, r, 5));
        // dzień bez okresu – cena podstawowa pokoju
        Assert.Equal(new Cena(200, 0), k.Ceny.WgCennika(pokoj, pon.AddDays(-1), out _));

        // dwa okresy na ten sam dzień (zapisane z pominięciem sprawdzenia) – błąd cennika
        k.Cennik.Zapisz(new OkresCennika { Grupa = "A", OdDnia = pon.AddDays(2), DoDnia = pon.AddDays(2) });
        // The error names the group and the first conflicting day, so the price list can be
        // corrected by hand.
        Assert.Equal($"Nieprawidłowe dane w cenniku – dwa okresy grupy 'A' nachodzą na siebie ({pon.AddDays(2):yyyy-MM-dd}).",
            Assert.Throws<InvalidOperationException>(() => k.Ceny.WgCennika(pokoj, pon.AddDays(2), out _)).Message);
        // Removing the duplicate by its Id brings the list back to the two valid periods.
        k.Cennik.Usun(k.Cennik.Lista().Single(o => o.OdDnia == pon.AddDays(2)).Id);
        Assert.Equal(2, k.Cennik.Lista().Count);
    }

    [Fact]
    public void Pokojowe_PrzydzialRecznyIAutomatycznyZgloszeniaPracaStatystykiIPin()
    {
        using var b = new BazaTestowa();
        var k = new Kontekst(b.Baza);
        // Logging in sets the employee whose Id is recorded with assignments and closed reports.
        k.Pracownik = k.Uzytkownicy.Zaloguj("admin", "1234");
        var p = Enumerable.Range(1, 4).Select(i => new Pokoj { Numer = "10" + i, Typ = "2" }).ToArray();
        foreach (var x in p) k.Pokoje.Zapisz(x);
        var gosc = new Gosc { Nazwisko = "Kowalski", Imie = "Jan" };
        var maria = new Gosc { Nazwisko = "Wiśniewska", Imie = "Maria", Plec = "P" };
        var zofia = new Gosc { Nazwisko = "Zielińska", Imie = "Zofia", Plec = "P" };
        foreach (var g in new[] { gosc, maria, zofia }) k.Goscie.Zapisz(g);
        // Every stay must be accepted, otherwise the room states checked below would not hold.
        void Pobyt(Pokoj pok, DateTime od, int doby, string rodzaj) =>
            Assert.True(k.Recepcja.Zapisz(new Rezerwacja { PokojId = pok.Id, GoscId = gosc.Id, PlatnikId = gosc.Id, Data = od, IloscDni = doby, Cena = 100 }, rodzaj).Ok);
        Pobyt(p[0], Dzis.AddDays(-1), 1, "Z");   // 101 wyjazd dziś
        Pobyt(p[1], Dzis, 2, "R");               // 102 przyjazd dziś
        Pobyt(p[2], Dzis.AddDays(-1), 3, "Z");   // 103 zajęty
        k.Pokoje.UstawPosprzatany(p[3].Id, true); // 104 wolny i posprzątany

        // zakładka Personel: pokojowe ze słownika gości, PIN
        Assert.Equal([("Maria Wiśniewska", false), ("Zofia Zielińska", false)], k.Pokojowe.Pokojowe().Select(o => (o.Nazwa, o.MaPin)));
        // Setting a PIN turns MaPin on for that person only.
        k.Pokojowe.UstawPin(maria.Id, "4321");
        Assert.True(k.Pokojowe.Pokojowe().Single(o => o.Id == maria.Id).MaPin);
        // A correct PIN passes. A wrong PIN, a person with no PIN set and a guest who is not on
        // the staff list all fail.
        Assert.Equal((true, false, false, false), (k.Pokojowe.SprawdzPin(maria.Id, "4321"), k.Pokojowe.SprawdzPin(maria.Id, "1234"),
            k.Pokojowe.SprawdzPin(zofia.Id, ""), k.Pokojowe.SprawdzPin(gosc.Id, "4321")));
        // A deactivated person fails even with the right PIN and drops out of the active-only
        // list.
        k.Pokojowe.UstawPin(maria.Id, "4321", aktywna: false);
        Assert.False(k.Pokojowe.SprawdzPin(maria.Id, "4321"));
        Assert.Equal([zofia.Id], k.Pokojowe.Pokojowe(tylkoAktywne: true).Select(o => o.Id));

        // zakładka Przydział: stan pokoi dnia, przydział ręczny, potem automatyczny dla reszty
        Dictionary<long, PokojDoSprzatania> Plan() => k.Pokojowe.PokojeNaDzien(Dzis).ToDictionary(x => x.PokojId);
        // Rooms 101 to 104 map in order to departure, arrival, occupied and free.
        Assert.Equal([StanPokojuDnia.Wyjazd, StanPokojuDnia.Przyjazd, StanPokojuDnia.Zajety, StanPokojuDnia.Wolny],
            p.Select(x => Plan()[x.Id].Stan));
        // The manual assignment comes first, so the automatic pass leaves room 103 with Zofia.
        k.Pokojowe.Przydziel(Dzis, p[2].Id, zofia.Id, k.IdPracownika, 1);
        // The return value counts only the rooms assigned in this call, here 101 and 102; free
        // room 104 gets no one.
        Assert.Equal(2, k.Pokojowe.PrzydzielAutomatycznie(Dzis, [maria.Id, zofia.Id], k.IdPracownika));
        Assert.Equal([maria.Id, zofia.Id, zofia.Id, 0L], p.Select(x => Plan()[x.Id].PokojowaId));
        // Zofia's list holds both her automatic room 102 and her manual room 103, in room-number
        // order.
        Assert.Equal(["102", "103"], k.Pokojowe.PokojePokojowej(zofia.Id, Dzis, out bool bez).Select(x => x.Numer));
        Assert.False(bez);
        // Clearing works on the whole day, so every room goes back to PokojowaId 0.
        k.Pokojowe.UsunPrzydzial(Dzis);
        Assert.All(Plan().Values, x => Assert.Equal(0L, x.PokojowaId));

        // zakładka Zgłoszenia: nowe, otwarte przy pokoju, załatwione z odpowiedzią
        long zgl = k.Pokojowe.DodajZgloszenie(p[1].Id, zofia.Id, "U", " Cieknie kran ");
        Assert.Equal(1, Plan()[p[1].Id].OtwarteZgloszenia);
        Assert.Equal(("102", "Cieknie kran", "Zofia Zielińska"), Assert.Single(k.Pokojowe.Zgloszenia(true)) is var z ? (z.Pokoj, z.Opis, z.Pokojowa) : default);
        k.Pokojowe.Zalatw(zgl, k.IdPracownika, "Hydraulik wezwany");
        Assert.Empty(k.Pokojowe.Zgloszenia(true));
        Assert.Equal((true, "Hydraulik wezwany"), Assert.Single(k.Pokojowe.Zgloszenia(false)) is var zz ? (zz.Zalatwione, zz.Odpowiedz) : default);

        // zakładka Praca: start/stop po wyjeździe (30 min), stop bez startu przed przyjazdem; statystyki okresu
        k.Pokojowe.Rozpocznij(p[0].Id, zofia.Id, Dzis.AddHours(10));
        Assert.NotEqual(0, Plan()[p[0].Id].WTrakcie);
        k.Pokojowe.Zakoncz(p[0].Id, zofia.Id, Dzis.AddHours(10.5));
        // Stopping room 102 without a start still records the work and marks the room cleaned.
        k.Pokojowe.Zakoncz(p[1].Id, zofia.Id, Dzis.AddHours(11));
        Assert.True(k.Pokoje.Pobierz(p[0].Id)!.Posprzatany && k.Pokoje.Pobierz(p[1].Id)!.Posprzatany);
        // Room 101 is timed from 10:00 to 10:30 (30 minutes), while room 102 has no start, so its
        // minutes are null.
        Assert.Equal([("101", "po wyjeździe", (object)30L), ("102", "przygotowanie", DBNull.Value)],
            k.Pokojowe.Praca(Dzis, Dzis).Rows.Cast<DataRow>().Select(r => (r.Str("pokoj"), r.Str("rodzaj_opis"), r["minut"] is DBNull ? DBNull.Value : (object)Convert.ToInt64(r["minut"]))));
        DataRow st = Assert.Single(k.Pokojowe.Statystyki(Dzis, Dzis, "dzien").Rows.Cast<DataRow>());
        // Two rooms in one day give 2 per day. The single timed 30 minutes give 0.5 hours and a
        // 30-minute average, and the untimed room is not counted in that average.
        Assert.Equal(("Zofia Zielińska", 2, 1, 1, 2m, 0.5m, 30m),
            (st.Str("pokojowa"), st.Int("pokoi"), st.Int("po_wyjezdzie"), st.Int("przygotowanie"), st.Dec("pokoi_dziennie"), st.Dec("godzin"), st.Dec("srednio_min")));
        Assert.Equal((2, 30, 1), k.Pokojowe.MojDzien(zofia.Id, Dzis));
    }
}
