/*
 * Runs reception workflows against a throwaway database: saving, checking and deleting
 * reservations, check-in, resizing and moving stays, group bookings, room release, prepayment and
 * refund, assigning a sales document, and pending room services. Each test creates its own Stan.
 * Stan logs in the admin, saves three rooms and two guests, and is disposed at the end, so no
 * database state passes from one test to the next. Reservations come from Stan.Nowa, which saves
 * through Recepcja.Zapisz and reloads the record, so assertions see stored values and not the
 * object that was passed in. Some tests replace K.Pracownik partway through to see how the checks
 * change with the employee's permissions.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using Xunit;

namespace weldaZa.Core.Testy;

/// <summary>
/// Zadania recepcji z grafiku (J9–J19) – przez te same wywołania rdzenia co formularze 010:
/// FormRezerwacja, FormGrafik(Menu), FormZmianaTerminu, FormRezerwacjaGrupowa, FormDokumentKasowy,
/// FormDokumenty (wybór), FormPokoj, FormUslugiPokoju, FormRachunek.
/// </summary>
public class RecepcjaTesty
{
    /// <summary>Baza z programu, zalogowany admin/1234, pokoje jednoosobowe 101–103 i dwóch gości.</summary>
    private sealed class Stan : IDisposable
    {
        /// <summary>
        /// Owns the test database. Dispose releases it, so each test starts from a fresh copy.
        /// </summary>
        public readonly BazaTestowa B = new();
        public readonly Kontekst K;
        /// <summary>
        /// The rooms and guests carry no id when declared. The saves in the constructor fill in the
        /// ids that every later reservation uses through P1.Id, Jan.Id and the others.
        /// </summary>
        public readonly Pokoj P1 = new() { Numer = "101" }, P2 = new() { Numer = "102" }, P3 = new() { Numer = "103" };
        public readonly Gosc Jan = new() { Nazwisko = "Kowalski", Imie = "Jan" };
        public readonly Gosc Anna = new() { Nazwisko = "Nowak", Imie = "Anna" };

        public Stan()
        {
            K = new Kontekst(B.Baza);
            // K.Pracownik is set before anything else, because Recepcja checks such as OcenZmiane
            // decide by the current employee's permissions.
            K.Pracownik = K.Uzytkownicy.Zaloguj("admin", "1234");
            foreach (var p in new[] { P1, P2, P3 }) K.Pokoje.Zapisz(p);
            K.Goscie.Zapisz(Jan);
            K.Goscie.Zapisz(Anna);
        }

        /// <summary>
        /// Every reservation made here has price 150 and uses the guest as its own payer. The
        /// rodzaj argument is passed to Zapisz, so the same helper creates either R reservations or
        /// Z check-ins. A refused save fails the test at once and shows the returned message. On
        /// success a fresh copy is returned from the repository, so callers see stored fields such
        /// as Rodzaj, WaznaDoDnia and Idem.
        /// </summary>
        public Rezerwacja Nowa(Pokoj p, Gosc g, DateTime od, int doby, string rodzaj = "R")
        {
            var r = new Rezerwacja { PokojId = p.Id, GoscId = g.Id, PlatnikId = g.Id, Data = od, IloscDni = doby, Cena = 150 };
            WynikOperacji w = K.Recepcja.Zapisz(r, rodzaj);
            Assert.True(w.Ok, w.Komunikat);
            return K.Rezerwacje.Pobierz(r.Id)!;
        }

        /// <summary>
        /// The null-forgiving operator assumes the record still exists. After a delete, Pobierz
        /// returns null, as the first test shows.
        /// </summary>
        public Rezerwacja Pobierz(long id) => K.Rezerwacje.Pobierz(id)!;

        public void Dispose() => B.Dispose();
    }

    private static readonly DateTime Dzis = DateTime.Today;

    [Fact]
    public void Rezerwacja_ZapisKolizjaBrakGosciaIUsuniecie()
    {
        using var t = new Stan();
        // The reservation is built by hand so Sprawdz can run before anything is saved. Its Id
        // stays 0 until Zapisz succeeds.
        var r = new Rezerwacja { PokojId = t.P1.Id, GoscId = t.Jan.Id, PlatnikId = t.Jan.Id, Data = Dzis.AddDays(5), IloscDni = 3 };

        WynikOperacji s = t.K.Recepcja.Sprawdz(r, "R");
        // A free room and a future date give Ok with no warnings.
        Assert.True(s.Ok && s.Ostrzezenia.Count == 0);
        Assert.True(t.K.Recepcja.Zapisz(r, "R").Ok);
        Assert.Equal(("R", 3), (t.Pobierz(r.Id).Rodzaj, t.Pobierz(r.Id).IloscDni));
        // edycja zapisanej rezerwacji nie koliduje sama ze sobą
        Assert.Empty(t.K.Recepcja.Sprawdz(r, "R").Ostrzezenia);

        // nakładająca się rezerwacja w tym samym pokoju: ostrzeżenie do potwierdzenia (PotwierdzOstrzezenia)
        var druga = new Rezerwacja { PokojId = t.P1.Id, GoscId = t.Anna.Id, PlatnikId = t.Anna.Id, Data = Dzis.AddDays(7), IloscDni = 2 };
        // The first stay covers nights 5, 6 and 7 and leaves on day 8. This one covers nights 7
        // and 8, so night 7 is shared. The warning names the guest of the existing entry, while Ok
        // stays true.
        s = t.K.Recepcja.Sprawdz(druga, "R");
        Assert.True(s.Ok);
        Assert.StartsWith("W tym okresie pokój ma już wpisy:", Assert.Single(s.Ostrzezenia));
        Assert.Contains("Kowalski Jan", s.Ostrzezenia[0]);
        // dzień wyjazdu jest wolny
        druga.Data = Dzis.AddDays(8);
        // Starting on day 8, the new stay covers nights 8 and 9, which lie after nights 5 to 7 of
        // the first stay, so no warning appears.
        Assert.Empty(t.K.Recepcja.Sprawdz(druga, "R").Ostrzezenia);

        // brak gościa
        druga.GoscId = 0;
        Assert.Equal("Należy wybrać gościa i płatnika.", t.K.Recepcja.Zapisz(druga, "R").Komunikat);
        // A refused save leaves Id at 0, which shows nothing was inserted.
        Assert.Equal(0, druga.Id);

        // usunięcie z menu paska
        Assert.True(t.K.Recepcja.PrzygotujUsuniecie(r).Ok);
        // Usun returns nothing to check, so the removal is confirmed by Pobierz returning null.
        t.K.Recepcja.Usun(r);
        Assert.Null(t.K.Rezerwacje.Pobierz(r.Id));
        // zapis i usunięcie w dzienniku zdarzeń
        Assert.Equal(2, t.B.Baza.SkalarLong("SELECT COUNT(*) FROM syslog WHERE idr=@id AND co IN (101100, 101200)", new { id = r.Id }));
    }

    [Fact]
    public void Zameldowanie_ZRezerwacjiBrakMiejscaBlednaDataIPokojDoSprzatania()
    {
        using var t = new Stan();
        // The room is first marked as cleaned, so the test can see that check-in clears this flag.
        t.K.Pokoje.UstawPosprzatany(t.P1.Id, true);
        Assert.True(t.K.Pokoje.Pobierz(t.P1.Id)!.Posprzatany);
        // A pending service queued on the room before check-in does not block Zamelduj. It comes
        // back as a warning that carries the service count (1).
        t.K.UslugiOczekujace.Dopisz(new UslugaOczekujaca { PokojId = t.P1.Id, UslugaId = 1, Nazwa = "Minibar", Cena = 10 });
        // The stay starts today and runs two nights, so its date allows check-in.
        Rezerwacja r = t.Nowa(t.P1, t.Jan, Dzis, 2);

        WynikOperacji w = t.K.Recepcja.Zamelduj(r);

        Assert.True(w.Ok, w.Komunikat);
        Assert.Equal("Do tego pokoju są przypisane usługi (1) – sprawdź, czy są przypisane prawidłowo.", Assert.Single(w.Ostrzezenia));
        Rezerwacja z = t.Pobierz(r.Id);
        // After check-in, Rodzaj becomes Z and WaznaDoDnia is set to today.
        Assert.Equal(("Z", Dzis), (z.Rodzaj, z.WaznaDoDnia));
        Assert.False(t.K.Pokoje.Pobierz(t.P1.Id)!.Posprzatany);

        // drugi gość w jednoosobowym pokoju – odmowa
        Rezerwacja druga = t.Nowa(t.P1, t.Anna, Dzis, 1);
        // Room 101 holds one person, and the first guest already occupies it today (1/1 in the
        // message). The second check-in is therefore refused, and the stored reservation stays R.
        Assert.Equal("W pokoju 101 w wybranym okresie nie można zameldować gościa z powodu braku miejsca (1/1).",
            t.K.Recepcja.Zamelduj(druga).Komunikat);
        Assert.Equal("R", t.Pobierz(druga.Id).Rodzaj);

        // przyszła rezerwacja
        Rezerwacja przyszla = t.Nowa(t.P2, t.Anna, Dzis.AddDays(3), 1);
        // A stay that starts three days ahead cannot be checked in. The object passed in is left
        // without a WaznaDoDnia value.
        Assert.StartsWith("Nie można zająć pokoju z powodu błędnej daty.", t.K.Recepcja.Zamelduj(przyszla).Komunikat);
        Assert.Null(przyszla.WaznaDoDnia);
    }

    [Fact]
    public void ZmianaTerminu_KazdyRodzajZmianyIPrzeniesienieNaZajetyPokoj()
    {
        using var t = new Stan();
        // This check-in began yesterday for three nights. A second check-in fills room 103 from
        // today, so a later move into that room can be refused.
        Rezerwacja m = t.Nowa(t.P1, t.Jan, Dzis.AddDays(-1), 3, "Z");
        t.Nowa(t.P3, t.Anna, Dzis, 2, "Z");
        Uzytkownik admin = t.K.Pracownik!;
        // recepcjonista: edycja bez prawa zmian pobytów rozliczonych
        t.K.Pracownik = new Uzytkownik { Id = 1, Login = "recepcja", Uprawnienia = "10000000000" };

        // The stored room, date and length passed back unchanged give BrakZmian.
        Assert.Equal(RodzajZmiany.BrakZmian, t.K.Recepcja.OcenZmiane(m, m.PokojId, m.Data, m.IloscDni).Rodzaj);

        // przeciągnięcie końca paska: tylko liczba dób
        Assert.Equal(RodzajZmiany.TylkoDlugosc, t.K.Recepcja.OcenZmiane(m, t.P1.Id, m.Data, 5).Rodzaj);
        // The test reloads the record to confirm that ZmienDlugosc wrote the new night count to
        // the database.
        t.K.Recepcja.ZmienDlugosc(m, 5);
        Assert.Equal(5, t.Pobierz(m.Id).IloscDni);

        // meldunek do innego pokoju: oryginał do dziś, reszta pobytu w nowym pokoju
        m = t.Pobierz(m.Id);
        // m is reloaded with 5 nights. For this user, a change of room alone on a check-in is
        // classed as a move.
        OcenaZmiany o = t.K.Recepcja.OcenZmiane(m, t.P2.Id, m.Data, m.IloscDni);
        Assert.Equal(RodzajZmiany.PrzeniesienieMeldunku, o.Rodzaj);
        Assert.True(t.K.Recepcja.PrzeniesMeldunek(m, t.P2.Id).Ok);
        // The stay began yesterday, so after the move the original keeps one night (yesterday).
        // The remaining 4 of the 5 nights become a new Z record in room 102 from today, for the
        // same guest.
        Assert.Equal(1, t.Pobierz(m.Id).IloscDni);
        Rezerwacja kopia = t.K.Rezerwacje.PokojuOdDnia(t.P2.Id, Dzis).Single();
        Assert.Equal(("Z", 4, t.Jan.Id), (kopia.Rodzaj, kopia.IloscDni, kopia.GoscId));

        // na zajęty pokój – odmowa, nic się nie zmienia
        Assert.Equal(RodzajZmiany.PrzeniesienieMeldunku, t.K.Recepcja.OcenZmiane(kopia, t.P3.Id, kopia.Data, kopia.IloscDni).Rodzaj);
        // The change is still classed as a move although room 103 is full. The refusal comes from
        // PrzeniesMeldunek, and the copy stays in room 102.
        Assert.Equal("W pokoju 103 w wybranym okresie nie można zameldować gościa z powodu braku miejsca.",
            t.K.Recepcja.PrzeniesMeldunek(kopia, t.P3.Id).Komunikat);
        Assert.Equal(t.P2.Id, t.Pobierz(kopia.Id).PokojId);

        // zmiana daty meldunku – odmowa z komunikatem programu
        o = t.K.Recepcja.OcenZmiane(kopia, t.P2.Id, Dzis.AddDays(1), 4);
        // For a user without the right to change settled stays, moving a check-in's start date by
        // one day gets this exact refusal.
        Assert.Equal((RodzajZmiany.Odmowa, "Nie można zmienić daty zameldowania w pokoju, który był już zajęty. Pozostaw dotychczasową datę."),
            (o.Rodzaj, o.Komunikat));

        // zwykła rezerwacja: FormZmianaTerminu → Sprawdz na kopii → ZmienTermin
        Rezerwacja r = t.Nowa(t.P1, t.Anna, Dzis.AddDays(10), 2);
        // A plain reservation ten days ahead may change its room, date and length at once.
        // ZmienTermin then stores all three, as the reload confirms.
        Assert.Equal(RodzajZmiany.Zwykla, t.K.Recepcja.OcenZmiane(r, t.P2.Id, Dzis.AddDays(11), 3).Rodzaj);
        Assert.True(t.K.Recepcja.ZmienTermin(r, t.P2.Id, Dzis.AddDays(11), 3).Ok);
        Rezerwacja po = t.Pobierz(r.Id);
        Assert.Equal((t.P2.Id, Dzis.AddDays(11), 3), (po.PokojId, po.Data, po.IloscDni));

        // z prawem zmian rozliczonych meldunek idzie zwykłą drogą – zajęty pokój docelowy odmawia
        t.K.Pracownik = admin;
        Assert.Equal(RodzajZmiany.Zwykla, t.K.Recepcja.OcenZmiane(kopia, t.P3.Id, kopia.Data, kopia.IloscDni).Rodzaj);
        // With the admin's rights the same move goes through ZmienTermin. That call returns not
        // Ok, and the stored PokojId stays room 102, so a refused change writes nothing.
        Assert.False(t.K.Recepcja.ZmienTermin(kopia, t.P3.Id, kopia.Data, kopia.IloscDni).Ok);
        Assert.Equal(t.P2.Id, t.Pobierz(kopia.Id).PokojId);
    }

    [Fact]
    public void RezerwacjaGrupowa_IOperacjeGrupowePlatnika()
    {
        using var t = new Stan();
        var firma = new Gosc { Nazwisko = "Biuro Podróży", Plec = "F" };
        t.K.Goscie.Zapisz(firma);
        List<Pokoj> pokoje = t.K.Pokoje.Lista();
        // All three rooms are free for today and two nights before the group is booked.
        HashSet<long> wolne = t.K.Rezerwacje.PokojeWolneWOkresie(Dzis, 2);
        Assert.Equal(3, wolne.Count);
        // Rooms 101 and 102 are booked for the company payer. Room 103 is left out so it can later
        // take a reservation that has no group.
        var p = new ParametryRezerwacjiGrupowej
        {
            PlatnikId = firma.Id, Od = Dzis, Doby = 2, Opis = "Wycieczka",
            Pokoje = pokoje.Where(x => x.Numer != "103").ToList(),
        };

        (long idGrupy, int liczba) = t.K.Recepcja.RezerwacjaGrupowa(p);

        // One reservation is created for each selected room, giving two, all under one group id
        // that carries the description.
        Assert.Equal(2, liczba);
        Assert.Equal("Wycieczka", t.K.Rezerwacje.Grupa(idGrupy).opis);
        Assert.Equal(["101", "102"], t.K.Rezerwacje.RezerwacjeGrupy(idGrupy).Rows.Cast<DataRow>().Select(w => w.Str("pokoj").Trim()));
        // te same pokoje drugi raz – odmowa
        var ex = Assert.Throws<InvalidOperationException>(() => t.K.Recepcja.RezerwacjaGrupowa(p));
        Assert.Equal("Pokoje zostały w międzyczasie zajęte: 101, 102. Odśwież listę pokoi.", ex.Message);

        // DoGrafiku returns grid entries that wrap reservations. Any reservation of the group
        // serves as the starting point for the group actions below.
        Rezerwacja r = t.K.Rezerwacje.DoGrafiku(Dzis, Dzis).First(x => x.Rezerwacja.GrupaId == idGrupy).Rezerwacja;
        Assert.Equal(2, t.K.Recepcja.RezerwacjeGrupowe(r).Count);
        // PotwierdzGrupowo returns how many reservations it confirmed, here both. Guarantee
        // toggling is checked only on r.
        Assert.Equal(2, t.K.Recepcja.PotwierdzGrupowo(r));
        t.K.Recepcja.PrzelaczGwarancje(r);
        Assert.True(t.Pobierz(r.Id).Gwarantowana);
        (int ile, List<string> bledy) = t.K.Recepcja.ZajmijGrupowo(r);
        Assert.Equal(2, ile);
        Assert.Empty(bledy);
        Assert.All(t.K.Rezerwacje.TegoSamegoPlatnika(r), x => Assert.True(x.Potwierdzona && x.Rodzaj == "Z" && x.PokojZajety));

        // odwołanie grupy płatnika w innym terminie; rezerwacja w pokoju 103 bez grupy dostaje ją z menu
        Rezerwacja a = t.Nowa(t.P3, firma, Dzis.AddDays(5), 1);
        t.Nowa(t.P1, firma, Dzis.AddDays(5), 1);
        // ZapewnijGrupe gives a reservation without a group a new group id, larger than the first
        // group's, and stores it on the reservation.
        long grupaA = t.K.Rezerwacje.ZapewnijGrupe(a, t.K.IdPracownika);
        Assert.True(grupaA > idGrupy && t.Pobierz(a.Id).GrupaId == grupaA);
        // FormGrupaRezerwacji: opis grupy i odłączenie rezerwacji
        t.K.Rezerwacje.ZapiszOpisGrupy(grupaA, "Konferencja");
        Assert.Equal(("Konferencja", "Biuro Podróży"), (t.K.Rezerwacje.Grupa(grupaA).opis, t.K.Rezerwacje.Grupa(grupaA).platnik));
        // Only a was put into the new group, so detaching it leaves the group with no rows.
        t.K.Rezerwacje.UsunZGrupy([a.Id]);
        Assert.Equal(0, t.K.Rezerwacje.RezerwacjeGrupy(grupaA).Rows.Count);
        // Returns 2: both of the payer's day-5 reservations are cancelled although a no longer has
        // a group, and TegoSamegoPlatnika then finds none.
        Assert.Equal(2, t.K.Recepcja.OdwolajGrupowo(a));
        Assert.Empty(t.K.Rezerwacje.TegoSamegoPlatnika(a));
    }

    [Fact]
    public void Zajecie_OdwolanieZwolnienieIPowielenie()
    {
        using var t = new Stan();
        Rezerwacja r = t.Nowa(t.P1, t.Jan, Dzis, 2);
        // The stay is checked in first because release and the cancelling of occupancy act on an
        // occupied stay.
        Assert.True(t.K.Recepcja.Zamelduj(r).Ok);
        r = t.Pobierz(r.Id);

        // The room is marked as cleaned so the test can see that releasing it clears the flag.
        t.K.Pokoje.UstawPosprzatany(t.P1.Id, true);
        // PrzelaczZwolnienie toggles the release and returns the new state. The first call returns
        // true and sets PokojZwolniony. The second call returns false and leaves the stay occupied
        // but not released.
        Assert.True(t.K.Recepcja.PrzelaczZwolnienie(r));
        r = t.Pobierz(r.Id);
        Assert.True(r.PokojZwolniony);
        Assert.False(t.K.Pokoje.Pobierz(t.P1.Id)!.Posprzatany);
        Assert.False(t.K.Recepcja.PrzelaczZwolnienie(r));
        r = t.Pobierz(r.Id);
        Assert.True(r.PokojZajety && !r.PokojZwolniony);

        // odwołanie zajęcia: z powrotem zwykła rezerwacja, którą wolno przesunąć
        Assert.True(t.K.Recepcja.OdwolajZajecie(r).Ok);
        r = t.Pobierz(r.Id);
        Assert.Equal(("R", false), (r.Rodzaj, r.PokojZajety));
        // A second cancellation is refused because the record is already of kind R.
        Assert.Equal("To nie jest meldunek.", t.K.Recepcja.OdwolajZajecie(r).Komunikat);
        t.K.Pracownik = new Uzytkownik { Id = 1, Login = "recepcja", Uprawnienia = "10000000000" };
        // A user without the right to change settled stays may now move the start date, which the
        // previous test refused for a check-in.
        Assert.Equal(RodzajZmiany.Zwykla, t.K.Recepcja.OcenZmiane(r, r.PokojId, Dzis.AddDays(1), r.IloscDni).Rodzaj);

        // powielenie na następny okres (FormWybierzDate podpowiada dzień wyjazdu)
        Assert.Empty(t.K.Rezerwacje.Kolizje(r.PokojId, r.DataDo, r.IloscDni, 0));
        // Powiel copies the stay so that it starts on the departure day (today + 2), with the same
        // length, guest and price, and returns the number of copies made, 1.
        Assert.Equal(1, t.K.Recepcja.Powiel(r, r.DataDo));
        Rezerwacja nowa = t.K.Rezerwacje.PokojuOdDnia(t.P1.Id, r.DataDo).Single();
        Assert.Equal(("R", 2, t.Jan.Id, 150m), (nowa.Rodzaj, nowa.IloscDni, nowa.GoscId, nowa.Cena));
    }

    [Fact]
    public void Przedplata_KPIZwrotKW()
    {
        using var t = new Stan();
        Rezerwacja r = t.Nowa(t.P1, t.Jan, Dzis.AddDays(3), 2);

        // A cash prepayment of 200 for a reservation three days ahead produces the first KP. The
        // reservation's Rekasy now holds that document's id.
        DokumentKasowy kp = t.K.Kasa.Przedplata(r.Id, r.GoscId, "G", 200, "Przedpłata", t.K.IdPracownika, "");

        Assert.Equal(("KP     1", 200m), (kp.Nr, kp.Kwota));
        r = t.Pobierz(r.Id);
        Assert.Equal(kp.Id, r.Rekasy);
        Assert.Equal(200m, t.K.Kasa.StanKasy());
        // A linked prepayment does not stop the deletion check, but it adds this single warning.
        Assert.Equal("Do tej rezerwacji jest przypisana przedpłata.", Assert.Single(t.K.Recepcja.PrzygotujUsuniecie(r).Ostrzezenia));
        // ProForma counts the linked prepayment as already paid.
        Assert.Equal(200m, t.K.Rachunki.ProForma(r.Id, []).wplacone);

        // zwrot: FormGrafikMenu pobiera KP rezerwacji, formularz wypłaca jego kwotę
        decimal kwota = t.K.Kasa.Pobierz(r.Rekasy)!.Kwota;
        // The refund amount is passed as negative, the same sign the resulting KW carries.
        DokumentKasowy kw = t.K.Kasa.ZwrotPrzedplaty(r.Id, r.GoscId, "G", -kwota, "Zwrot przedpłaty", t.K.IdPracownika, "");

        // KW numbering starts at 1, separate from KP, while NrPozycji goes on to 2 after the
        // prepayment. Rekasy is cleared to 0 and the cash balance returns to 0.
        Assert.Equal(("KW     1", -200m, 2L), (kw.Nr, kw.Kwota, kw.NrPozycji));
        Assert.Equal(0, t.Pobierz(r.Id).Rekasy);
        Assert.Equal(0m, t.K.Kasa.StanKasy());
    }

    [Fact]
    public void DokumentyRezerwacji_PrzypisanieDokumentuSprzedazy()
    {
        using var t = new Stan();
        // A one-night check-in and a PA with one 150 line and no payments, issued for the same
        // guest.
        Rezerwacja r = t.Nowa(t.P1, t.Jan, Dzis, 1, "Z");
        RodzajDokumentu pa = t.K.Rachunki.Repo.RodzajeDokumentow().Single(x => x.Symbol == "PA");
        (long id, string numer) = t.K.Rachunki.Wystaw(new Rachunek
        {
            PlatnikId = t.Jan.Id, Rodzaj = pa,
            Pozycje = [new PozycjaRachunku { IndTyp = "POKÓJ", Nazwa = "Nocleg", Ilosc = 1, Cena = 150, Vat = "B" }],
        });

        // FormDokumenty w trybie wyboru → Recepcja.PrzypiszDokument
        t.K.Recepcja.PrzypiszDokument(r, id);

        r = t.Pobierz(r.Id);
        // PrzypiszDokument stores the document id in the stay's Idem.
        Assert.Equal(id, r.Idem);
        // With a document assigned, deletion is refused even for the logged-in admin.
        Assert.Equal("Nie można modyfikować pobytów rozliczonych. Skontaktuj się z przełożonym.", t.K.Recepcja.PrzygotujUsuniecie(r).Komunikat);
        Assert.Equal("Pobyt jest rozliczony – nie można odwołać zajęcia.", t.K.Recepcja.OdwolajZajecie(r).Komunikat);
        // „Wystawione dokumenty…”: FormDokumenty z listą id rezerwacji
        DataTable lista = t.K.Dokumenty.Lista($"d.id IN ({r.Idem})", new DateTime(1900, 1, 1), new DateTime(2999, 12, 31));
        Assert.Equal((numer, 150m), (lista.Rows[0].Str("sdow").Trim(), lista.Rows[0].Dec("kwota")));
        Assert.Single(lista.Rows);
    }

    [Fact]
    public void UslugiOczekujace_PokojuIGosciaIRachunekZaNie()
    {
        using var t = new Stan();
        // The occupied stay lets PlatnikPokoju find the first guest as the room's payer.
        t.Nowa(t.P1, t.Jan, Dzis, 2, "Z");
        var naPokoj = new UslugaOczekujaca { PokojId = t.P1.Id, UslugaId = 1, Nazwa = "Minibar", Ilosc = 2, Cena = 12.5m };
        // Dopisz returns the new id, which is kept for the moves below.
        naPokoj.Id = t.K.UslugiOczekujace.Dopisz(naPokoj);
        // With a GoscId set, the service belongs to that guest. Listing by room alone therefore
        // returns only the minibar.
        t.K.UslugiOczekujace.Dopisz(new UslugaOczekujaca { PokojId = t.P1.Id, GoscId = t.Anna.Id, UslugaId = 1, Nazwa = "Parking", Cena = 30 });

        Assert.Equal("Minibar", Assert.Single(t.K.UslugiOczekujace.Lista(t.P1.Id)).Nazwa);
        Assert.Equal("Parking", Assert.Single(t.K.UslugiOczekujace.Lista(t.P1.Id, t.Anna.Id)).Nazwa);
        // płatnik pokoju – rachunek z FormUslugiPokoju bez wyboru gościa
        Assert.Equal(t.Jan.Id, t.K.UslugiOczekujace.PlatnikPokoju(t.P1.Id));

        // przeniesienie usługi pokoju na gościa i z powrotem na pokój
        t.K.UslugiOczekujace.Przenies([naPokoj.Id], 0, t.Anna.Id);
        // Room 0 with a guest id lists that guest's services: the parking and the minibar that was
        // just moved.
        Assert.Equal(2, t.K.UslugiOczekujace.Lista(0, t.Anna.Id).Count);
        // The minibar is moved back so the second guest's bill holds only the parking.
        t.K.UslugiOczekujace.Przenies([naPokoj.Id], t.P1.Id, 0);

        // rachunek za usługi gościa (TrybRachunku.ZaUslugi): usługi z pokoi płatnika nie wchodzą bez pytania
        Gosc anna = t.K.Goscie.Pobierz(t.Anna.Id)!;
        RodzajDokumentu pa = t.K.Rachunki.Repo.RodzajeDokumentow().Single(x => x.Symbol == "PA");
        List<PozycjaRachunku> pozycje = t.K.Rachunki.PozycjeZaUslugi(anna, zPokoiPlatnika: false);
        // Without zPokoiPlatnika the second guest gets only her own parking at 30.
        Assert.Equal(("Parking", 30m), (Assert.Single(pozycje).Nazwa, pozycje[0].Wartosc));
        t.K.Rachunki.Wystaw(new Rachunek { PlatnikId = anna.Id, Rodzaj = pa, Pozycje = pozycje });
        Assert.Empty(t.K.UslugiOczekujace.Lista(0, t.Anna.Id));

        // rachunek za usługi z pokoju płatnika (pytanie „Wyszukać usługi z pokoju gościa?” – tak)
        pozycje = t.K.Rachunki.PozycjeZaUslugi(t.K.Goscie.Pobierz(t.Jan.Id)!, zPokoiPlatnika: true);
        // With zPokoiPlatnika the room payer gets the room's minibar: 2 × 12.5 = 25.
        Assert.Equal(25m, Assert.Single(pozycje).Wartosc);
        t.K.Rachunki.Wystaw(new Rachunek { PlatnikId = t.Jan.Id, Rodzaj = pa, Pozycje = pozycje });
        // Issuing the bill removes the pending services it used.
        Assert.Empty(t.K.UslugiOczekujace.Lista(t.P1.Id));
    }
}
