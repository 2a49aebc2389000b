/*
 * Handles reception work on bookings: checking, saving, checking in, rescheduling, moving, group
 * actions, guarantees, documents and deletion. Each operation takes a Rezerwacja, validates it,
 * changes it through the repositories in the shared Kontekst, and writes a journal entry tagged
 * with one of the operation codes below. Zapisz runs Sprawdz before saving, and Zamelduj and
 * ZajmijGrupowo go through Zapisz. ZmienTermin validates a clone first, and OcenZmiane decides
 * which change path the caller should take. The only state the class holds besides the context is
 * MozliwaRezDni, which Zamelduj reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;

namespace weldaZa.Core.Logika
{
    /// <summary>
    /// Operacje recepcyjne na rezerwacjach.
    /// Logika walidacji i decyzji wydzielona tu, żeby dało się ją przetestować
    /// bez formularza.
    /// </summary>
    public sealed class Recepcja
    {
        /// <summary>
        /// Shared context supplying the room, booking, guest and journal repositories, the
        /// database, the current employee and that employee's id. Every method here works only
        /// through it.
        /// </summary>
        private readonly Kontekst _k;

        /// <summary>
        /// Operation codes passed to Dziennik.Zapisz to tag journal entries. Note that
        /// KodOperacjiGrupowej is also used by PrzelaczGwarancje.
        /// </summary>
        public const int KodZapisuRezerwacji = 101100;
        public const int KodUsunieciaRezerwacji = 101200;
        public const int KodZameldowania = 101300;
        public const int KodOdwolaniaGrupowego = 100100;
        public const int KodOperacjiGrupowej = 100200;

        public Recepcja(Kontekst k) { _k = k; }

        /// <summary>
        /// How many days past today a check-in date may lie. With the default 0, Zamelduj accepts
        /// only today or earlier. With 2 and today the 5th, dates up to the 7th pass.
        /// </summary>
        public int MozliwaRezDni { get; set; }

        // ==================================================================
        //  WALIDACJA REZERWACJI
        // ==================================================================

        /// <summary>
        /// Walidacja przed zapisem rezerwacji (czy goscId/platnikId, miejsca w pokoju itp.).
        /// Błędy blokują zapis, ostrzeżenia nie.
        /// </summary>
        public WynikOperacji Sprawdz(Rezerwacja r, string rodzajDocelowy)
        {
            // Hard errors return at once in this order. Everything after the room lookup only adds
            // warnings to a successful result.
            if (r.GoscId == 0 || r.PlatnikId == 0)
                return WynikOperacji.Blad("Należy wybrać gościa i płatnika.");
            if (r.PokojId == 0)
                return WynikOperacji.Blad("Nie wybrano pokoju.");
            // IloscDni counts hours for hourly bookings and nights otherwise, so only the message
            // differs.
            if (r.IloscDni < 1)
                return WynikOperacji.Blad(r.JestGodzinowa ? "Liczba godzin musi być większa od zera." : "Liczba dób musi być większa od zera.");

            Pokoj? pok = _k.Pokoje.Pobierz(r.PokojId);
            if (pok is null)
                return WynikOperacji.Blad("Pokój nie istnieje w bazie danych.");

            // miejsca w pokoju – tylko dla meldunków
            if (rodzajDocelowy == "Z" && pok.LiczbaMiejsc > 0)
            {
                // Capacity is checked only when the target kind is "Z" and the room has a positive
                // LiczbaMiejsc. The span runs from the first to the last night inclusive: Data on
                // the 10th with 3 days covers the 10th to the 12th. Passing r.Id keeps an edited
                // booking from counting itself. With 2 places and 2 already checked in, the save
                // is blocked.
                int zajete = _k.Rezerwacje.IloscZameldowanych(r.PokojId, r.Data, r.Data.AddDays(r.IloscDni - 1), r.Id);
                if (zajete >= pok.LiczbaMiejsc)
                    return WynikOperacji.Blad($"W pokoju {pok.Numer} w wybranym okresie nie można zameldować gościa z powodu braku miejsca ({zajete}/{pok.LiczbaMiejsc}).");
            }

            var w = WynikOperacji.Sukces();
            if (pok.Wylaczony)
                w.Ostrzezenia.Add($"Pokój {pok.Numer} jest oznaczony jako wyłączony z eksploatacji.");

            // kolizje z innymi wpisami w grafiku (bez godzinówki)
            if (!RodzajRezerwacji.JestGodzinowa(rodzajDocelowy))
            {
                var kol = _k.Rezerwacje.Kolizje(r.PokojId, r.Data, r.IloscDni, r.Id);
                // A room with LiczbaMiejsc 0 warns on any overlap. Otherwise the warning appears
                // only once overlaps reach capacity: 2 overlaps in a 3-place room give no warning,
                // 3 do.
                if (kol.Count > 0 && (pok.LiczbaMiejsc == 0 || kol.Count >= pok.LiczbaMiejsc))
                {
                    w.Ostrzezenia.Add("W tym okresie pokój ma już wpisy:\n" +
                        string.Join("\n", kol.Select(x => $" • {RodzajRezerwacji.Opis(x.Rezerwacja.Rodzaj)} {x.Rezerwacja.Data:yyyy-MM-dd} ({x.Rezerwacja.IloscDni} d.) – {x.Gosc}")));
                }
            }

            // A guest that is not found simply produces no warning.
            Gosc? goscObj = _k.Goscie.Pobierz(r.GoscId);
            if (goscObj?.Blokada == true)
                w.Ostrzezenia.Add($"Gość {goscObj.NazwaPelna} ma ustawioną blokadę.");

            return w;
        }

        /// <summary>Zapisuje rezerwację (nowa albo aktualizacja) i wpisuje ją do dziennika.</summary>
        public WynikOperacji Zapisz(Rezerwacja r, string rodzaj)
        {
            // A settled booking may be changed only by an employee with MozeModyfikowacRozliczone.
            // A missing employee counts as having no permission.
            if (r.Rozliczona && !(_k.Pracownik?.MozeModyfikowacRozliczone ?? false))
                return WynikOperacji.Blad("Nie można modyfikować pobytów rozliczonych. Skontaktuj się z przełożonym.");

            var wynik = Sprawdz(r, rodzaj);
            if (!wynik.Ok) return wynik;

            // The kind is set only after validation, so a failed save leaves r.Rodzaj as it was.
            // Sprawdz judged the target kind, not the stored one.
            r.Rodzaj = rodzaj;
            _k.Rezerwacje.Zapisz(r);
            // The journal payload is pipe-separated: date, days, room, guest, payer, hour, price,
            // validity date and hour, confirmation hour, kind.
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodZapisuRezerwacji,
                $"{r.Data:yyyy.MM.dd}|{r.IloscDni}|{r.PokojId}|{r.GoscId}|{r.PlatnikId}|{r.Godzina}|{r.Cena:0.00}|{r.WaznaDoDnia:yyyy.MM.dd}|{r.WaznaDoGodz}|{r.PotwierdzonaGodz}|{rodzaj}|net");
            return wynik;
        }

        /// <summary>Zameldowanie: zapis jako pokój zajęty + ważność gwarancji + dziennik + sygnał o usługach.</summary>
        public WynikOperacji Zamelduj(Rezerwacja r)
        {
            // The check-in date may not be later than today plus MozliwaRezDni.
            if (r.Data.Date > DateTime.Today.AddDays(MozliwaRezDni))
                return WynikOperacji.Blad("Nie można zająć pokoju z powodu błędnej daty. Popraw datę rezerwacji lub datę systemową.");

            // Validity is stamped with the current moment before Zapisz, because Zapisz persists
            // the whole object. The old pair is kept so a failed save can restore it on r.
            var wczesniejszy = (r.WaznaDoDnia, r.WaznaDoGodz);
            r.WaznaDoDnia = DateTime.Today;
            r.WaznaDoGodz = DateTime.Now.ToString("HHmm");

            // Hourly bookings become "M" and others "Z". Sprawdz checks capacity only for "Z".
            var wynik = Zapisz(r, r.JestGodzinowa ? "M" : "Z");
            if (!wynik.Ok)
            {
                (r.WaznaDoDnia, r.WaznaDoGodz) = wczesniejszy;
                return wynik;
            }

            // A successful check-in marks the room as not cleaned and writes a second journal
            // entry with its own code.
            _k.Pokoje.UstawPosprzatany(r.PokojId, false);
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodZameldowania, "zameldowanie|net");

            // The check-in is already saved here, so pending services on the room only add a
            // warning.
            int uslugi = _k.Rezerwacje.IloscUslugOczekujacych(r.PokojId);
            if (uslugi > 0)
                wynik.Ostrzezenia.Add($"Do tego pokoju są przypisane usługi ({uslugi}) – sprawdź, czy są przypisane prawidłowo.");
            return wynik;
        }

        /// <summary>Sprawdza, co zostanie usunięte przy usunięciu rezerwacji (przedpłaty, usługi) – do ostrzeżenia przed potwierdzeniem.</summary>
        public WynikOperacji PrzygotujUsuniecie(Rezerwacja r)
        {
            // Unlike Zapisz, there is no permission override: settled bookings are always refused
            // here.
            if (r.Rozliczona)
                return WynikOperacji.Blad("Nie można modyfikować pobytów rozliczonych. Skontaktuj się z przełożonym.");

            var w = WynikOperacji.Sukces();
            // A nonzero Rekasy is treated as an attached prepayment. Services are counted per
            // room, not per booking.
            if (r.Rekasy != 0) w.Ostrzezenia.Add("Do tej rezerwacji jest przypisana przedpłata.");
            int uslugi = _k.Rezerwacje.IloscUslugOczekujacych(r.PokojId);
            if (uslugi > 0) w.Ostrzezenia.Add($"Do tego pokoju są przypisane usługi ({uslugi}).");
            return w;
        }

        // ==================================================================
        //  PRZENOSZENIE / ZMIANA TERMINU
        // ==================================================================

        /// <summary>
        /// Ocena czy da się zmienić rezerwację i jaka to operacja (zwykła zmiana terminu,
        /// przeniesienie meldunku w zajętym/zapłaconym pokoju, itd.).
        /// </summary>
        public OcenaZmiany OcenZmiane(Rezerwacja r, long nowyPokojId, DateTime nowaData, int noweDni)
        {
            // The override permission defaults to false when no employee is set.
            Uzytkownik? u = _k.Pracownik;
            bool uprawnienia = u?.MozeModyfikowacRozliczone ?? false;

            bool zmianaPokoju = nowyPokojId != r.PokojId;
            bool zmianaDaty = nowaData.Date != r.Data.Date;
            bool zmianaDni = noweDni != r.IloscDni;

            // An unchanged booking returns BrakZmian before any permission check.
            if (!zmianaPokoju && !zmianaDaty && !zmianaDni)
                return new OcenaZmiany(RodzajZmiany.BrakZmian);

            // Here a missing employee defaults to being allowed to edit, unlike the override
            // above.
            if (!(u?.MozeEdytowac ?? true))
                return new OcenaZmiany(RodzajZmiany.Odmowa, "Brak uprawnień do zmiany rezerwacji.");

            if (noweDni < 1)
                return new OcenaZmiany(RodzajZmiany.Odmowa, "Liczba dób musi być większa od zera.");

            // blokada zakończonych/rozliczonych
            if (u?.BlokadaZakonczonychRozliczonych == true && r.Idem != 0)
            {
                // koniec is the departure day: Data on the 1st with 3 nights gives the 4th.
                // Refusal applies only when the employee flag is on, the booking has a document
                // (Idem nonzero) and that day is before today.
                DateTime koniec = r.Data.AddDays(r.IloscDni);
                if (koniec < DateTime.Today)
                    return new OcenaZmiany(RodzajZmiany.Odmowa, "Nie można modyfikować pobytów rozliczonych. Skontaktuj się z przełożonym.");
            }

            // zmiana daty meldunku w zajętym pokoju – niedozwolona
            if (!uprawnienia && r.PokojZajety && zmianaDaty)
                return new OcenaZmiany(RodzajZmiany.Odmowa, "Nie można zmienić daty zameldowania w pokoju, który był już zajęty. Pozostaw dotychczasową datę.");

            // pobyt zapłacony albo pokój zajęty
            if (!uprawnienia && (r.Idem > 0 || r.PokojZajety))
            {
                // przedłużenie/skrócenie pobytu w aktualnym pokoju (nie wstecz)
                if (r.Idem == 0 && !zmianaPokoju && !zmianaDaty && r.Data.AddDays(noweDni) >= DateTime.Today)
                    return new OcenaZmiany(RodzajZmiany.TylkoDlugosc);

                // przeniesienie całego meldunku do innego pokoju (bez zmiany dat) – pytanie, potem UI ma wybrać pokój
                if (zmianaPokoju && !zmianaDaty && !zmianaDni && r.Data.AddDays(r.IloscDni) >= DateTime.Today)
                    return new OcenaZmiany(RodzajZmiany.PrzeniesienieMeldunku,
                        r.Data > DateTime.Today
                            ? "Gość jest już zameldowany / pobyt jest opłacony. Przenieść go do innego pokoju?"
                            : "Nie można przenieść całego pobytu w pokoju zajętym/zapłaconym.\nCzy przenieść gościa do innego pokoju na pozostały okres (od dziś)?");

                return new OcenaZmiany(RodzajZmiany.Odmowa,
                    r.Idem > 0
                        ? "Nie można przenieść rezerwacji w pokoju zapłaconym."
                        : "Dla meldunku można zmienić tylko liczbę dób albo przenieść gościa do innego pokoju (bez zmiany dat).");
            }

            // Reached with the override, or when the booking is neither paid nor occupied.
            return new OcenaZmiany(RodzajZmiany.Zwykla);
        }

        /// <summary>
        /// Zapisuje zmianę terminu/pokoju zwykłej rezerwacji. Zwraca wynik walidacji i ewentualne
        /// ostrzeżenia (np. inny wpis w grafiku, gość z blokadą).
        /// </summary>
        public WynikOperacji ZmienTermin(Rezerwacja r, long nowyPokojId, DateTime nowaData, int noweDni)
        {
            // walidacja na kopii z nowymi danymi
            var probna = RezerwacjeRepo.Klon(r);
            // New values go on a clone so an invalid change leaves r untouched. The clone is
            // checked with r.Rodzaj, so a check-in also gets the capacity check.
            probna.PokojId = nowyPokojId;
            probna.Data = nowaData.Date;
            probna.IloscDni = noweDni;
            var wynik = Sprawdz(probna, r.Rodzaj);

            if (!wynik.Ok) return wynik;

            // r itself is not updated, so the room comparison below still sees the old room.
            _k.Rezerwacje.ZmienTermin(r.Id, nowyPokojId, probna.Data, noweDni, r.Godzina);

            if (r.JestMeldunkiem && nowyPokojId != r.PokojId)
                _k.Pokoje.UstawPosprzatany(nowyPokojId, false);

            // The journal entry carries the clone's new room, date and length.
            Loguj(r.Id, "zmiana z grafiku", probna);
            return wynik;
        }

        /// <summary>Tylko zmiana liczby dób meldunku.</summary>
        public void ZmienDlugosc(Rezerwacja r, int noweDni)
        {
            // No validation happens here. OcenZmiane's TylkoDlugosc decision is the check for this
            // case.
            _k.Rezerwacje.ZmienIloscDni(r.Id, noweDni);
            _k.Pokoje.UstawPosprzatany(r.PokojId, false);
            // The in-memory length is updated so Loguj records the new value.
            r.IloscDni = noweDni;
            Loguj(r.Id, "zmiana liczby dob z grafiku", r);
        }

        /// <summary>
        /// Przenosi meldunek do innego pokoju. Jeśli pobyt już się rozpoczął (data nie późniejsza niż dziś),
        /// dzieli go: oryginalny zostaje przycięty do dziś, a kopia idzie do nowego pokoju od dziś
        /// na pozostałe doby.
        /// </summary>
        public WynikOperacji PrzeniesMeldunek(Rezerwacja r, long nowyPokojId)
        {
            Pokoj? poj = _k.Pokoje.Pobierz(nowyPokojId);
            if (poj is null) return WynikOperacji.Blad("Pokój nie istnieje.");

            DateTime dzis = DateTime.Today;
            // The moved part starts on the later of the stay start and today.
            DateTime nowaData = r.Data > dzis ? r.Data : dzis;
            // Remaining nights run from nowaData to departure: Data on the 3rd with 5 nights and
            // today the 5th gives the 8th minus the 5th, so 3. A future stay keeps all of
            // IloscDni.
            int pozostaloDni = (int)(r.Data.AddDays(r.IloscDni) - nowaData).TotalDays;
            // Ended stays are refused. Capacity of the target room is then checked only for
            // occupied bookings, over the remaining nights and excluding r itself.
            if (pozostaloDni < 1) return WynikOperacji.Blad("Pobyt już się zakończył – nie ma czego przenosić.");

            // sprawdź miejsca w docelowym pokoju
            if (r.PokojZajety && poj.LiczbaMiejsc > 0 &&
                _k.Rezerwacje.IloscZameldowanych(nowyPokojId, nowaData, nowaData.AddDays(pozostaloDni - 1), r.Id) >= poj.LiczbaMiejsc)
                return WynikOperacji.Blad($"W pokoju {poj.Numer} w wybranym okresie nie można zameldować gościa z powodu braku miejsca.");

            // A stay that has not started is simply moved with its dates unchanged. Only a started
            // stay is split.
            if (r.Data > dzis)
            {
                // przyszły meldunek – po prostu zmiana pokoju bez zmiany dat
                _k.Rezerwacje.ZmienTermin(r.Id, nowyPokojId, r.Data, r.IloscDni, r.Godzina);
                _k.Pokoje.UstawPosprzatany(nowyPokojId, false);
            }
            else
            {
                // kopia w nowym pokoju, oryginał przycięty
                long nowyId = _k.Rezerwacje.Kopiuj(r.Id);
                // The copy takes the remaining nights in the new room from today.
                _k.Rezerwacje.ZmienTermin(nowyId, nowyPokojId, dzis, pozostaloDni, r.Godzina);

                // Nights already spent: from the 3rd to today the 5th gives 2, so the original
                // keeps the 3rd and 4th. A stay starting today gives 0, so the original is deleted
                // and the copy carries the whole stay.
                int dniStary = (int)(dzis - r.Data).TotalDays;
                if (dniStary <= 0)
                    _k.Rezerwacje.Usun(r.Id);
                else
                    _k.Rezerwacje.ZmienIloscDni(r.Id, dniStary);

                // Both rooms are marked not cleaned.
                _k.Pokoje.UstawPosprzatany(nowyPokojId, false);
                _k.Pokoje.UstawPosprzatany(r.PokojId, false);

                // The split is journaled on the copy's id. The Loguj call after it records r's
                // unchanged original values under the original id.
                _k.Dziennik.Zapisz(nowyId, nowyPokojId, _k.IdPracownika, KodZapisuRezerwacji,
                    $"przeniesienie z rez. {r.Id}|{dzis:yyyy.MM.dd}|{pozostaloDni}|net");
            }

            // log na właściwym (pierwotnym) id
            Loguj(r.Id, "przeniesienie meldunku", r);
            return WynikOperacji.Sukces();
        }

        /// <summary>
        /// Journal fields here are ordered differently from Zapisz: date, days, hour, room, guest,
        /// payer, kind, description.
        /// </summary>
        private void Loguj(long id, string opis, Rezerwacja r) =>
            _k.Dziennik.Zapisz(id, r.PokojId, _k.IdPracownika, KodZapisuRezerwacji,
                $"{r.Data:yyyy.MM.dd}|{r.IloscDni}|{r.Godzina}|{r.PokojId}|{r.GoscId}|{r.PlatnikId}|{r.Rodzaj}|{opis}|net");

        // ==================================================================
        //  GRUPOWE OPERACJE NA REZERWACJI (ten sam płatnik)
        // ==================================================================

        public List<Rezerwacja> RezerwacjeGrupowe(Rezerwacja r) =>
            _k.Rezerwacje.TegoSamegoPlatnika(r)
                .Where(x => x.Rodzaj is "R" or "G")
                .ToList();

        /// <summary>
        /// Deletes the same-payer "R"/"G" bookings that have no document and returns how many were
        /// deleted.
        /// </summary>
        public int OdwolajGrupowo(Rezerwacja r)
        {
            // Bookings with a document (Idem nonzero) are left out.
            var lista = RezerwacjeGrupowe(r).Where(x => x.Idem == 0).ToList();
            foreach (var x in lista)
            {
                // The journal entry reads x's values, which were loaded before the delete.
                _k.Rezerwacje.Usun(x.Id);
                _k.Dziennik.Zapisz(x.Id, x.PokojId, _k.IdPracownika, KodOdwolaniaGrupowego,
                    $"Odwołanie rezerwacji płatnika {x.PlatnikId} od dnia {x.Data:yyyy.MM.dd} {x.Godzina}|net");
            }
            return lista.Count;
        }

        /// <summary>
        /// Confirms every same-payer "R"/"G" booking, including ones with a document, and returns
        /// the count.
        /// </summary>
        public int PotwierdzGrupowo(Rezerwacja r)
        {
            var lista = RezerwacjeGrupowe(r);
            // One timestamp is taken so the whole group shares the same confirmation time.
            DateTime teraz = DateTime.Now;
            foreach (var x in lista)
            {
                _k.Rezerwacje.UstawPotwierdzenie(x.Id, teraz);
                _k.Dziennik.Zapisz(x.Id, x.PokojId, _k.IdPracownika, KodOperacjiGrupowej,
                    $"Potwierdzenie grupowe płatnika {x.PlatnikId} od dnia {x.Data:yyyy.MM.dd}|net");
            }
            return lista.Count;
        }

        /// <summary>Zajmuje (melduje) wszystkie rezerwacje grupowe – pomija nieudane.</summary>
        public (int ile, List<string> bledy) ZajmijGrupowo(Rezerwacja r)
        {
            // Each booking goes through Zamelduj, so each is validated on its own. Failures are
            // collected as messages while the rest are still checked in.
            var bledy = new List<string>();
            int ile = 0;
            foreach (var x in RezerwacjeGrupowe(r))
            {
                var w = Zamelduj(x);
                if (w.Ok)
                {
                    ile++;
                    // The occupied marker is written only when the database has the "zajety"
                    // column.
                    if (_k.Baza.MaKolumne("rezerwacje", "zajety"))
                        _k.Rezerwacje.UstawZajety(x.Id, "Z");
                }
                else bledy.Add($"rez. {x.Id}: {w.Komunikat}");
            }
            return (ile, bledy);
        }

        public WynikOperacji OdwolajZajecie(Rezerwacja r)
        {
            // The document check comes first, so a settled booking is refused even if it is not a
            // check-in.
            if (r.Idem != 0) return WynikOperacji.Blad("Pobyt jest rozliczony – nie można odwołać zajęcia.");
            if (!r.JestMeldunkiem) return WynikOperacji.Blad("To nie jest meldunek.");

            // Undoing a check-in restores the booking type that matches hourly or nightly
            // bookings and clears the occupied marker (set by a group check-in or a re-occupy).
            _k.Rezerwacje.UstawRodzaj(r.Id, r.JestGodzinowa ? "G" : "R", "");
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodZapisuRezerwacji, "odwolanie zajecia|net");
            return WynikOperacji.Sukces();
        }

        /// <summary>
        /// Toggles release: "N" marks the room as released and "Z" as occupied again. Returns true
        /// when the room was just released.
        /// </summary>
        public bool PrzelaczZwolnienie(Rezerwacja r)
        {
            bool zwalniam = !r.PokojZwolniony;
            _k.Rezerwacje.UstawZajety(r.Id, zwalniam ? "N" : "Z");
            // Only releasing marks the room as not cleaned.
            if (zwalniam) _k.Pokoje.UstawPosprzatany(r.PokojId, false);
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodZapisuRezerwacji,
                (zwalniam ? "zwolnienie pokoju" : "ponowne zajecie pokoju") + "|net");
            return zwalniam;
        }

        /// <summary>Powiela rezerwacje pokoju od danego dnia na wskazaną datę.</summary>
        public int Powiel(Rezerwacja r, DateTime nowaData)
        {
            // Every booking of the room from r.Data onward is copied to the single date nowaData,
            // keeping its length. Copies get kind "R" or "G", so they are bookings, not check-ins.
            // No Sprawdz validation is run.
            int ile = 0;
            foreach (var z in _k.Rezerwacje.PokojuOdDnia(r.PokojId, r.Data))
            {
                var nowa = new Rezerwacja
                {
                    PokojId = z.PokojId, GoscId = z.GoscId, PlatnikId = z.PlatnikId, Cena = z.Cena,
                    Data = nowaData.Date, Godzina = z.Godzina, IloscDni = z.IloscDni,
                    TypRezerwacji = z.TypRezerwacji, Sniadanie = z.Sniadanie,
                    Rodzaj = z.JestGodzinowa ? "G" : "R"
                };
                _k.Rezerwacje.Zapisz(nowa);
                // The journal uses nowa.Id as it stands after the save.
                _k.Dziennik.Zapisz(nowa.Id, nowa.PokojId, _k.IdPracownika, KodZapisuRezerwacji,
                    $"powielenie rez. {z.Id} na {nowaData:yyyy.MM.dd}|net");
                ile++;
            }
            return ile;
        }

        // ==================================================================
        //  REZERWACJA GRUPOWA
        // ==================================================================

        /// <summary>Liczba osób w pokoju z uwzględnieniem "liczby osób wg pokoju" gościa.</summary>
        public static int OsobWPokoju(Pokoj p, int osobWPokoju) =>
            osobWPokoju <= 0 ? Math.Max(1, p.LiczbaMiejsc) : osobWPokoju;

        /// <summary>
        /// Rezerwacja grupowa: dla każdego zaznaczonego pokoju – tyle rezerwacji, ile osób w pokoju.
        /// Identyfikator rezerwacji grupowej idGrupy jest stawiany na wszystkich (przy obsłudze grup).
        /// </summary>
        public (long idGrupy, int liczba) RezerwacjaGrupowa(ParametryRezerwacjiGrupowej p)
        {
            // Bad input is reported by exceptions here, not by WynikOperacji.
            if (p.PlatnikId == 0) throw new InvalidOperationException("Nie wybrano płatnika dla rezerwowanych pokoi.");
            if (p.Pokoje.Count == 0) throw new InvalidOperationException("Nie wybrano żadnych pokoi do zarezerwowania.");
            if (p.Doby < 1) throw new InvalidOperationException("Liczba dób musi być większa od zera.");

            long idGrupy = 0;
            // Without group support, idGrupy stays 0 and UstawGrupe is skipped below.
            if (_k.Rezerwacje.ObslugujeGrupy)
            {
                if (p.DolaczDoGrupy > 0)
                {
                    if (!_k.Rezerwacje.GrupaIstnieje(p.DolaczDoGrupy))
                        throw new InvalidOperationException($"Rezerwacja grupowa nr {p.DolaczDoGrupy} nie istnieje.");
                    idGrupy = p.DolaczDoGrupy;
                }
                else
                {
                    idGrupy = _k.Rezerwacje.NowaGrupa(p.PlatnikId, p.Opis, _k.IdPracownika);
                }
            }

            // sprawdź dostępność ponownie (pokoje mogły zostać zajęte w międzyczasie)
            var wolne = _k.Rezerwacje.PokojeWolneWOkresie(p.Od, p.Doby);
            // Selected rooms missing from the free list are reported by number, and nothing is
            // saved.
            var konflikt = p.Pokoje.Where(x => !wolne.Contains(x.Id)).Select(x => x.Numer).ToList();
            if (konflikt.Count > 0)
                throw new InvalidOperationException("Pokoje zostały w międzyczasie zajęte: " + string.Join(", ", konflikt) +
                    ". Odśwież listę pokoi.");

            int liczba = 0;
            foreach (var poj in p.Pokoje)
            {
                // When OsobWPokoju is 0 or less, the room's capacity is used, with a minimum of 1:
                // a 3-place room gets 3 bookings and a 0-place room gets 1.
                int osoby = OsobWPokoju(poj, p.OsobWPokoju);
                for (int i = 0; i < osoby; i++)
                {
                    // Each booking uses the payer as guest, hour "1600" and kind "R". A missing
                    // price becomes -1, and the validity hour becomes "0000" when there is no
                    // validity date.
                    var r = new Rezerwacja
                    {
                        PokojId = poj.Id, GoscId = p.PlatnikId, PlatnikId = p.PlatnikId,
                        Data = p.Od.Date, IloscDni = p.Doby, Godzina = "1600",
                        Cena = p.Cena ?? -1m, Rodzaj = "R",
                        WaznaDoDnia = p.WaznaDoDnia, WaznaDoGodz = p.WaznaDoDnia is null ? "0000" : p.WaznaDoGodz,
                        Sniadanie = p.Sniadanie
                    };
                    _k.Rezerwacje.Zapisz(r);
                    if (idGrupy > 0) _k.Rezerwacje.UstawGrupe(r.Id, idGrupy);

                    // The payload follows Zapisz's layout with fixed filler fields and the group
                    // id appended.
                    _k.Dziennik.Zapisz(r.Id, poj.Id, _k.IdPracownika, KodZapisuRezerwacji,
                        $"{p.Od:yyyy.MM.dd}|{p.Doby}|1|{poj.Id}|{p.PlatnikId}|{p.PlatnikId}|1600|{r.Cena:0.00}|{p.WaznaDoDnia:yyyy.MM.dd}|{r.WaznaDoGodz}| |9999|R|grupa {idGrupy}|net");
                    liczba++;
                }
            }
            return (idGrupy, liczba);
        }

        // ==================================================================
        //  GWARANCJA / DOKUMENTY DO REZERWACJI
        // ==================================================================

        public void PrzelaczGwarancje(Rezerwacja r)
        {
            // The text is chosen from r.Gwarantowana before the toggle: a guaranteed booking logs
            // removal of the guarantee.
            _k.Rezerwacje.PrzelaczGwarancje(r.Id);
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodOperacjiGrupowej,
                (r.Gwarantowana ? "zdjecie gwarancji" : "gwarancja rezerwacji") + "|net");
        }

        /// <summary>Przypisuje rezerwację do wskazanego dokumentu.</summary>
        public void PrzypiszDokument(Rezerwacja r, long idDokumentu)
        {
            // The journal keeps the previous document id from r.Idem.
            _k.Rezerwacje.PrzypiszDokument(r.Id, idDokumentu);
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodZapisuRezerwacji,
                $"przypisanie dokumentu {idDokumentu} (bylo {r.Idem})|net");
        }

        public void Usun(Rezerwacja r)
        {
            // Unlike PrzygotujUsuniecie, no settled check is made here.
            _k.Rezerwacje.Usun(r.Id);
            _k.Dziennik.Zapisz(r.Id, r.PokojId, _k.IdPracownika, KodUsunieciaRezerwacji,
                $"usuniecie|{r.Rodzaj}|{r.Data:yyyy.MM.dd}|{r.IloscDni}|net");
        }
    }
}
