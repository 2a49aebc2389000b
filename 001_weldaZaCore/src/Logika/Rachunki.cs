using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;

namespace weldaZa.Core.Logika;

/// <summary>Usługa wystawiania dokumentów: pozycje za pokoje (meldunki i rezerwacje), usługi pokoi i gości, zaliczki,
/// opłata klimatyczna, proforma, łączenie pozycji, sprawdzenie i zapis dokumentu.</summary>
public sealed class Rachunki(Kontekst kontekst)
{
    /// <summary>Warstwa dostępu do danych dokumentów.</summary>
    public RachunkiRepo Repo { get; } = new RachunkiRepo(kontekst.Baza);

    /// <summary>Zwraca znak parametru 500000 o podanym numerze; gdy parametr jest krótszy – "0".</summary>
    private string Par(int nr)
    {
        string par = kontekst.Parametry.Tresc(500000, "");
        // The index is 1-based. A parameter that is too short reads as "0", so any flag beyond its
        // end counts as switched off.
        return par.Length < nr ? "0" : par.Substring(nr - 1, 1);
    }

    /// <summary>Czy pozycje za pokój liczone są za osobodzień – znak 1 parametru 500000</summary>
    public bool ZaOsobodzien => Par(1) == "1";

    /// <summary>Czy upust kontrahenta obowiązuje także na usługach – znak 2 parametru 500000</summary>
    public bool UpustKontrahentaNaUslugi => Par(2) == "1";

    /// <summary>Czy doliczać opłatę klimatyczną – znak 14 parametru 500000</summary>
    public bool OplataKlimatyczna => Par(14) == "1";

    /// <summary>Czy przy rozliczeniu szukać także rezerwacji – parametr 408104</summary>
    public bool SzukajRezerwacji => kontekst.Parametry.Tresc(408104, "1").Trim() != "0";

    /// <summary>Czy naliczać doby za rezerwacje – parametr 408105</summary>
    public bool NaliczajRezerwacje => kontekst.Parametry.Tresc(408105, "0").Trim() == "1";

    /// <summary>Niezapłacone meldunki płatnika (z rezerwacjami, gdy SzukajRezerwacji).</summary>
    public List<MeldunekDoRozliczenia> Meldunki(long platnikId) =>
        Repo.NiezaplaconeMeldunki(platnikId, SzukajRezerwacji);

    /// <summary>Przygotowuje pozycje rachunku za pokoje z zaznaczonych meldunków. Meldunki godzinowe – osobna pozycja każdy;
    ///  doby meldunków (i rezerwacji, gdy NaliczajRezerwacje lub wliczRezerwacje) łączone w ciągi dni o tej samej cenie i upuście –
    ///  za osobodzień z liczbą dni, inaczej z udziałem w pokoju dzielonym z innymi meldunkami. Do tego usługi, zaliczki i opłata klimatyczna.</summary>
    public List<PozycjaRachunku> PozycjeZaPokoje(IList<MeldunekDoRozliczenia> zaznaczone, Gosc platnik,
        List<string> ostrzezenia, bool wliczRezerwacje = false)
    {
        List<PozycjaRachunku> wynik = [];
        if (zaznaczone.Count == 0)
            return wynik;

        DataRow usl = Repo.Usluga("POKÓJ") ?? throw new InvalidOperationException(
            "W słowniku usług nie ma usługi o symbolu POKÓJ – dopisz ją w słowniku usług.");

        // pozycja za pokój na podstawie usługi POKÓJ z podaną nazwą, ilością, ceną i upustem
        PozycjaRachunku Pokojowa(string nazwa, decimal ilosc, decimal cena, decimal upust)
        {
            PozycjaRachunku poz = RachunkiRepo.PozycjaZeSlownika(usl, ilosc);
            poz.Nazwa = nazwa;
            poz.Cena = cena;
            poz.Upust = upust;
            poz.ZaPokoj = true;
            return poz;
        }

        // meldunki godzinowe – osobna pozycja za każdy; ujemna cena oznacza rodzaj ceny pokoju
        foreach (MeldunekDoRozliczenia m in zaznaczone.Where(m => m.Rodzaj == "M"))
        {
            Pokoj? pokoj = kontekst.Pokoje.Pobierz(m.PokojId);
            // A negative price is a code for the room's price kind, clamped to 1..4. For example,
            // -2 uses kind 2 and -9 uses kind 4. When the room does not exist the price is 0.
            decimal cena = m.Cena >= 0 ? m.Cena : pokoj?.CenaWgRodzaju((RodzajCeny)Math.Clamp((int)(-m.Cena), 1, 4)) ?? 0;
            // The time is padded to four digits so the slices below never go out of range. For
            // example, "14" becomes "1400" and prints as 14.00.
            string godzina = m.Godzina.PadRight(4, '0');
            wynik.Add(Pokojowa(
                $"Pokój nr: {m.Pokoj}  data: {m.Data:yyyy.MM.dd} od {godzina[..2]}.{godzina.Substring(2, 2)} - {m.IloscDni} godzin",
                m.IloscDni, cena, (decimal)platnik.Upust));
        }

        // Hourly check-ins are grouped here too, but the filter below skips them. Their only
        // effect in this loop is a warning when their room does not exist.
        foreach (IGrouping<long, MeldunekDoRozliczenia> grupa in zaznaczone.GroupBy(m => m.PokojId))
        {
            Pokoj? pokoj = kontekst.Pokoje.Pobierz(grupa.Key);
            if (pokoj is null)
            {
                ostrzezenia.Add($"Pokój id {grupa.Key} nie istnieje – pominięto.");
                continue;
            }
            string numer = grupa.First().Pokoj;

            // kolejne doby meldunków pokoju oraz rezerwacji (gdy NaliczajRezerwacje lub wliczRezerwacje)
            List<(DateTime dzien, decimal cena, decimal upust)> doby = [];
            // Both check-ins (Z) and reservations (R) look up their reservation by the entry id.
            // An entry without a reservation adds no days.
            foreach (MeldunekDoRozliczenia m in grupa.Where(m => m.Rodzaj == "Z" || ((NaliczajRezerwacje || wliczRezerwacje) && m.Rodzaj == "R")))
            {
                Rezerwacja? rezerwacja = kontekst.Rezerwacje.Pobierz(m.Id);
                if (rezerwacja is null)
                    continue;
                for (int dzien = 0; dzien < m.IloscDni; dzien++)
                {
                    // The price is worked out per day, so a run that crosses a price change splits
                    // into separate lines.
                    Cena cena = kontekst.Ceny.NaDzien(pokoj, rezerwacja, m.Data.AddDays(dzien), platnik.Upust);
                    doby.Add((m.Data.AddDays(dzien), cena.Kwota, cena.UpustProcent));
                }
            }
            if (doby.Count == 0)
                continue;

            List<(DateTime, PozycjaRachunku)> zUpustem = [];

            // Grouping by day, price and discount gives the number of people per day. The sort
            // puts equal price, discount and headcount next to each other in date order, which
            // Ciagi needs. For example, 2 people for 3 days at one price become one line with
            // quantity 6.
            if (ZaOsobodzien)
                // za osobodzień – ciągi kolejnych dni o tej samej cenie, upuście i liczbie osób jako jedna pozycja
                foreach (List<(DateTime dzien, decimal cena, decimal upust, int ilosc)> dobaUslugi in Ciagi(doby
                    .GroupBy(d => (d.dzien, d.cena, d.upust)).Select(g => (g.Key.dzien, g.Key.cena, g.Key.upust, ilosc: g.Count()))
                    .OrderBy(x => x.cena).ThenBy(x => x.upust).ThenBy(x => x.ilosc).ThenBy(x => x.dzien).ToList(),
                    (a, b) => a.cena == b.cena && a.upust == b.upust && a.ilosc == b.ilosc && b.dzien == a.dzien.AddDays(1)))
                {
                    (DateTime dzien, decimal cena, decimal upust, int ilosc) = dobaUslugi[0];
                    zUpustem.Add((dzien, Pokojowa($"Pokój nr: {numer}  od: {dzien:yyyy.MM.dd} - {dobaUslugi.Count} dni",
                        dobaUslugi.Count * ilosc, cena, upust)));
                }
            else
            {
                // inaczej – udział w pokoju: doby własne wobec wszystkich dób pokoju, w tym innych meldunków (rodzaj Z)
                HashSet<long> idSwoich = grupa.Select(m => m.Id).ToHashSet();
                // Counts, per day, the other check-ins (Z) in this room that are not among the
                // selected ones. These are the people the room is shared with that day.
                Dictionary<DateTime, int> inni = [];
                foreach (DataRow mp in Repo.MeldunkiPokoju(pokoj.Id).Rows)
                {
                    if (idSwoich.Contains(mp.Long("id")) || mp.Str("rodzaj").Trim() != "Z")
                        continue;
                    // A missing arrival date counts from DateTime.MinValue, and a stay of 0 or
                    // fewer days still counts as one day.
                    DateTime przyjazd = mp.Data("data") ?? DateTime.MinValue;
                    for (int dzien = 0; dzien < Math.Max(1, mp.Int("ilosc_dni")); dzien++)
                        inni[przyjazd.AddDays(dzien)] = inni.GetValueOrDefault(przyjazd.AddDays(dzien)) + 1;
                }
                // The number of selected entries per day. Together with inni it gives everyone
                // staying in the room that day.
                Dictionary<DateTime, int> swoje = doby.GroupBy(d => d.dzien).ToDictionary(g => g.Key, g => g.Count());
                foreach (List<(DateTime dzien, decimal cena, decimal upust, int ilosc, int osobWPokoju)> dobaUslugi in Ciagi(
                    doby.GroupBy(d => (d.dzien, d.cena, d.upust))
                        .Select(g => (g.Key.dzien, g.Key.cena, g.Key.upust, ilosc: g.Count(),
                            osobWPokoju: swoje[g.Key.dzien] + inni.GetValueOrDefault(g.Key.dzien)))
                        .OrderBy(x => x.cena).ThenBy(x => x.upust).ThenBy(x => x.ilosc)
                        .ThenBy(x => x.osobWPokoju).ThenBy(x => x.dzien).ToList(),
                    (a, b) => a.cena == b.cena && a.upust == b.upust && a.osobWPokoju == b.osobWPokoju && a.ilosc == b.ilosc && b.dzien == a.dzien.AddDays(1)))
                {
                    (DateTime dzien, decimal cena, decimal upust, int ilosc, int osobWPokoju) = dobaUslugi[0];
                    // This is the share of the room. For example, 1 own guest out of 3 gives
                    // 0.3333 × 100 = 33.33%. The ratio is rounded to 4 places before scaling.
                    decimal proc = Math.Round((decimal)ilosc / osobWPokoju, 4) * 100;
                    // The daily price is split by the same share. For example, a price of 100 at
                    // 1/3 gives 33.33, rounded away from zero. The line quantity is the number of
                    // days in the run.
                    decimal kwota = Math.Round(cena * ilosc / osobWPokoju, 2, MidpointRounding.AwayFromZero);
                    zUpustem.Add((dzien, Pokojowa($"Pokój nr: {numer}  od: {dzien:yyyy.MM.dd} - {proc:0.##}%",
                        dobaUslugi.Count, kwota, upust)));
                }
            }

            // Runs were built in price order, so lines are put back in date order by each run's
            // first day.
            wynik.AddRange(zUpustem.OrderBy(x => x.Item1).Select(x => x.Item2));
        }

        // usługi pokoi oraz indywidualne gości, bez powtórzeń
        foreach (long pokojId in zaznaczone.Select(m => m.PokojId).Distinct())
            DodajBezPowtorzen(wynik, Repo.UslugiPokoju(pokojId));
        // Guest services come after room services. An entry already taken by a room line is not
        // added twice.
        DodajBezPowtorzen(wynik, Repo.UslugiGosci(zaznaczone.Select(m => m.GoscId)));

        // Discounts are set before deposits are added, so only the service and room lines present
        // here can receive the payer's discount.
        PoprawUpusty(wynik, platnik);
        DodajZaliczki(wynik, platnik.Id, ostrzezenia);
        // Runs last, so it sums the room quantities built above. In shared-room mode that sum is
        // days, not person-days.
        DodajOplateKlimatyczna(wynik);
        return wynik;
    }

    /// <summary>Przygotowuje dane proformy dla rezerwacji – płatnika, pozycje za niezapłacone meldunki tej rezerwacji
    ///  (lub całego płatnika), łączną wartość przedpłat oraz wybrane meldunki</summary>
    public (Gosc platnik, List<PozycjaRachunku> pozycje, decimal wplacone, List<MeldunekDoRozliczenia> zaznaczone)
        ProForma(long rezerwacjaId, List<string> ostrzezenia, bool calyPlatnik = false)
    {
        Rezerwacja rezerwacja = kontekst.Rezerwacje.Pobierz(rezerwacjaId) ?? throw new InvalidOperationException("Rezerwacja nie istnieje.");
        Gosc platnik = kontekst.Goscie.Pobierz(rezerwacja.PlatnikId) ?? throw new InvalidOperationException("Płatnik rezerwacji nie istnieje.");
        // Picks entries of this reservation either by id or by the same date and trimmed time.
        // With calyPlatnik it picks every unpaid entry of the payer.
        List<MeldunekDoRozliczenia> zaznaczone = Repo.NiezaplaconeMeldunki(platnik.Id, true)
            .Where(m => calyPlatnik || m.Id == rezerwacja.Id || (m.Data == rezerwacja.Data && m.Godzina == rezerwacja.Godzina.Trim()))
            .ToList();
        if (zaznaczone.Count == 0)
            throw new InvalidOperationException("Rezerwacja jest już rozliczona.");

        // Reservation days are always included here, whatever NaliczajRezerwacje says.
        return (platnik, PozycjeZaPokoje(zaznaczone, platnik, ostrzezenia, wliczRezerwacje: true),
            Repo.Przedplaty(zaznaczone.Select(m => m.Rekasy)), zaznaczone);
    }

    /// <summary>Przygotowuje pozycje rachunku za usługi – pokoju, płatnika oraz indywidualne płatnika, bez powtórzeń</summary>
    public List<PozycjaRachunku> PozycjeZaUslugi(Gosc platnik, bool zPokoiPlatnika, long pokojId = 0)
    {
        List<PozycjaRachunku> wynik = [];
        if (pokojId > 0)
            DodajBezPowtorzen(wynik, Repo.UslugiPokoju(pokojId));
        if (zPokoiPlatnika)
            DodajBezPowtorzen(wynik, Repo.UslugiPlatnika(platnik.Id));
        DodajBezPowtorzen(wynik, Repo.UslugiGosci([platnik.Id]));
        PoprawUpusty(wynik, platnik);
        return wynik;
    }

    /// <summary>Dopisuje pozycje do listy, pomijając te, których wpisy oczekujące już występują</summary>
    private static void DodajBezPowtorzen(List<PozycjaRachunku> lista, IEnumerable<PozycjaRachunku> nowe)
    {
        // Entries are deduplicated by pending-entry id. A line with no pending entries always
        // passes, because Any on an empty list is false.
        HashSet<long> uzyte = lista.SelectMany(p => p.Oczekujace).ToHashSet();
        foreach (PozycjaRachunku poz in nowe)
            if (!poz.Oczekujace.Any(uzyte.Contains))
            {
                lista.Add(poz);
                uzyte.UnionWith(poz.Oczekujace);
            }
    }

    /// <summary>Upust kontrahenta na usługach – gdy parametr włączony, pozycje z wpisami oczekującymi
    /// (Oczekujace nie jest puste) dostają upust płatnika</summary>
    private void PoprawUpusty(List<PozycjaRachunku> lista, Gosc platnik)
    {
        if (!UpustKontrahentaNaUslugi)
            return;
        // Only lines with pending entries get the discount, so hand-added lines keep their own
        // discount.
        foreach (PozycjaRachunku poz in lista.Where(p => p.Oczekujace.Count > 0))
            poz.Upust = (decimal)platnik.Upust;
    }

    /// <summary>Do pozycji dodaje wpłaty zaliczkowe płatnika: dla każdego koszyka A, B, C – dodatnia wartość wpłaty (bra, brb, brc); brak
    ///  usługi ZALIC{X} w słowniku = ostrzeżenie, wpłata pominięta</summary>
    private void DodajZaliczki(List<PozycjaRachunku> lista, long platnikId, List<string> ostrzezenia)
    {
        foreach (DataRow w in Repo.Zaliczki(platnikId).Rows)
            foreach ((string kolumna, string koszyk) in new[] { ("bra", "A"), ("brb", "B"), ("brc", "C") })
            {
                decimal kwota = w.Dec(kolumna);
                if (kwota <= 0)
                    continue;
                DataRow? usluga = Repo.Usluga("ZALIC" + koszyk);
                if (usluga is null)
                {
                    ostrzezenia.Add($"Brak usługi „ZALIC{koszyk} – zwrot zaliczki” – zaliczka {w.Str("sdow").Trim()} nie została rozliczona.");
                    continue;
                }
                // Quantity -1 with a positive price makes the line subtract the deposit from the
                // total.
                PozycjaRachunku poz = RachunkiRepo.PozycjaZeSlownika(usluga, -1);
                poz.Nazwa = $"Zaliczka {w.Str("sdow").Trim()} z dnia {w.Data("data"):yyyy.MM.dd}";
                poz.Cena = kwota;
                poz.Vat = koszyk;
                // The dictionary id is cleared, so the line is tied to the deposit through
                // IdZaliczki instead.
                poz.UslugaId = 0;
                poz.IdZaliczki = w.Long("id");
                lista.Add(poz);
            }
    }

    /// <summary>Do pozycji dodaje opłatę klimatyczną – usługę OPLKLM w ilości równej sumie ilości pozycji POKÓJ,
    ///  gdy parametr włączony, suma większa od zera i brak już pozycji OPLKLM</summary>
    public void DodajOplateKlimatyczna(List<PozycjaRachunku> lista)
    {
        // An existing OPLKLM line blocks a second one. When the service is missing from the
        // dictionary, nothing is added and no warning is given.
        if (!OplataKlimatyczna || lista.Any(p => p.IndTyp == "OPLKLM"))
            return;
        decimal ile = lista.Where(p => p.IndTyp == "POKÓJ").Sum(p => p.Ilosc);
        if (ile <= 0)
            return;
        DataRow? usluga = Repo.Usluga("OPLKLM");
        if (usluga is not null)
            lista.Add(RachunkiRepo.PozycjaZeSlownika(usluga, ile));
    }

    /// <summary>Łączenie pozycji: pozycje o tym samym typie, nazwie, cenie, upuście, VAT, zaliczce, zależności od pokoju
    ///  i korekcie są sumowane ilościowo, a ich wpisy oczekujące scalane</summary>
    public static List<PozycjaRachunku> Zsumuj(IEnumerable<PozycjaRachunku> pozycje) =>
        pozycje.GroupBy(p => (p.IndTyp, p.Nazwa, p.Cena, p.Upust, p.Vat, p.IdZaliczki, p.ZaPokoj, p.Korekta))
            .Select(g =>
            {
                // Fields outside the grouping key, such as Jm, Pkwiu, Grupa, UslugaId, Gastro and
                // Dopisek, come from the first line of each group.
                PozycjaRachunku poz = g.First();
                return new PozycjaRachunku
                {
                    IndTyp = poz.IndTyp,
                    Nazwa = poz.Nazwa,
                    Ilosc = g.Sum(x => x.Ilosc),
                    Cena = poz.Cena,
                    Upust = poz.Upust,
                    Vat = poz.Vat,
                    Jm = poz.Jm,
                    Pkwiu = poz.Pkwiu,
                    Grupa = poz.Grupa,
                    UslugaId = poz.UslugaId,
                    Oczekujace = g.SelectMany(x => x.Oczekujace).ToList(),
                    ZaPokoj = poz.ZaPokoj,
                    IdZaliczki = poz.IdZaliczki,
                    Korekta = poz.Korekta,
                    Gastro = poz.Gastro,
                    Dopisek = poz.Dopisek
                };
            }).ToList();

    /// <summary>Sprawdzenie przed wystawieniem: niepusty dokument, nazwy pozycji, NIP gdy wymagany, numer i istnienie dokumentu korygowanego;
    ///  ostrzeżenia przy pozycjach z ilością zerową lub ujemną, pozycjach bez stawki VAT i zajętym numerze ręcznym</summary>
    public WynikOperacji Sprawdz(Rachunek r, Gosc platnik)
    {
        if (r.Pozycje.Count == 0)
            return new WynikOperacji { Ok = false, Komunikat = "Dokument nie ma żadnej pozycji." };
        if (r.Pozycje.Any(p => string.IsNullOrWhiteSpace(p.Nazwa)))
            return new WynikOperacji { Ok = false, Komunikat = "Uzupełnij nazwę usługi we wszystkich pozycjach." };
        // Fewer than 8 characters after trimming counts as no tax number. A null NIP is treated as
        // empty.
        if (r.Rodzaj.WymagaNip && (platnik.Nip ?? "").Trim().Length < 8)
            return new WynikOperacji { Ok = false, Komunikat = "Nie można wystawić dokumentu – płatnik nie ma numeru NIP." };
        if (r.Rodzaj.Korekta && string.IsNullOrWhiteSpace(r.NrOryginalu))
            return new WynikOperacji { Ok = false, Komunikat = "Podaj numer dokumentu korygowanego." };
        // An id of 0 means no document has the original number.
        if (r.Rodzaj.Korekta && Repo.IdDokumentu(r.NrOryginalu) == 0)
            return new WynikOperacji { Ok = false, Komunikat = "Błędny numer dokumentu pierwotnego." };

        WynikOperacji wynik = new() { Ok = true };
        // Receipts (PA) are exempt. Deposit lines are expected to be negative, so they never
        // trigger this warning.
        if (r.Rodzaj.Symbol != "PA" && r.Pozycje.Any(p => p.Ilosc <= 0 && p.IdZaliczki == 0))
            wynik.Ostrzezenia.Add("Dokument zawiera pozycje z zerową lub ujemną ilością.");
        if (r.Pozycje.Any(p => string.IsNullOrWhiteSpace(p.Vat)))
            wynik.Ostrzezenia.Add("Niektóre pozycje nie mają stawki VAT.");
        // The number is formatted with today's date, so it is checked against the current
        // numbering period.
        if (r.NumerReczny is long nr && Repo.NumerZajety(RachunkiRepo.FormatujNumer("", nr, r.Rodzaj.Symbol, DateTime.Today)))
            wynik.Ostrzezenia.Add($"Dokument o numerze {nr}/{r.Rodzaj.Symbol} już istnieje.");
        return wynik;
    }

    /// <summary>Zapisuje dokument (korekta wiązana z dokumentem pierwotnym) i wpisuje zdarzenie do dziennika</summary>
    public (long id, string numer) Wystaw(Rachunek r)
    {
        // Only a correction links to its original document; any other document passes 0.
        long poczatek = r.Rodzaj.Korekta ? Repo.IdDokumentu(r.NrOryginalu) : 0;
        (long id, string numer) = Repo.Zapisz(r, kontekst.IdPracownika, poczatek);
        // dziennik: wystawienie dokumentu (przy pierwszym meldunku i jego pokoju)
        kontekst.Dziennik.Zapisz(r.Meldunki.FirstOrDefault()?.Id ?? 0, r.Meldunki.FirstOrDefault()?.PokojId ?? 0, kontekst.IdPracownika, 0,
            $"Wystawiono {numer} na kwotę {r.Kwota:0.00}|net");
        return (id, numer);
    }

    /// <summary>Dzieli listę na kolejne ciągi elementów, w których każdy sąsiedni element łączy się z poprzednim</summary>
    private static IEnumerable<List<T>> Ciagi<T>(IList<T> lista, Func<T, T, bool> laczy)
    {
        List<T> biezacy = [];
        foreach (T x in lista)
        {
            // Merging only compares each item with the last item of the current run, so the input
            // must already be sorted. An empty list yields no runs.
            if (biezacy.Count > 0 && !laczy(biezacy[^1], x))
            {
                yield return biezacy;
                biezacy = [];
            }
            biezacy.Add(x);
        }
        if (biezacy.Count > 0)
            yield return biezacy;
    }

}
