/*
 * Tests for the back-office repositories: dictionaries, parameters, employees, menu, reservations,
 * purchase receipts, tools, event plans, stocktaking and period closing. Each test creates its own
 * uniquely named test database with `using` and wraps it in a Kontekst, so no state carries over
 * between tests. The static helper class enters setup data the way the program's windows do. It
 * fills every dictionary field, creates raw materials and recipe norms, and posts a complete goods
 * receipt. The tests then call the repositories and check results in returned tables, printout
 * lines and direct SQL queries.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using Xunit;

namespace beldaLor.Core.Testy;

/// <summary>Dane zaplecza wprowadzane tak, jak robią to okna programu (słowniki, zakup PZ).</summary>
internal static class Zaplecze
{
    /// <summary>Wartości wszystkich pól okienka słownika, jak FormEdycjaSlownika.Zapisz: pole niewpisane – pusta wartość swojego rodzaju.</summary>
    public static Dictionary<string, object?> Pola(Kontekst k, DefinicjaSlownika d, params (string kol, object v)[] wpisane)
    {
        // The case-insensitive comparer makes lookups by column name ignore case. The match
        // against entered pairs below still uses exact `==`, so entered names must match
        // `p.Kolumna` exactly.
        var w = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Only fields listed by PolaDostepne end up in the result, so an entered pair for any
        // other column is silently dropped. When a column was not entered, FirstOrDefault returns
        // a default tuple whose `v` is null, and `??` falls through to the empty value for that
        // field kind.
        foreach (var p in k.Slowniki.PolaDostepne(d))
            w[p.Kolumna] = wpisane.FirstOrDefault(x => x.kol == p.Kolumna).v ?? p.Rodzaj switch
            {
                RodzajPola.Liczba or RodzajPola.Kwota => 0m,
                RodzajPola.Calkowita or RodzajPola.ListaIndeks => 0L,
                RodzajPola.TakNie => p.TakNie?.nie ?? "N",
                RodzajPola.Data => Baza.PustaData,
                _ => (object)"",
            };
        // Every available field is present in the result, so a later save overwrites columns the
        // caller left out. The zestaw check after the second dish save relies on this: it goes
        // back to the field's "no" value.
        return w;
    }

    /// <summary>
    /// Saving with id 0 creates a new record, and its id is returned. The unit is always kg, and
    /// the gastronomic price defaults to 0 when it is not given.
    /// </summary>
    public static long Surowiec(Kontekst k, string ind, string nazwa, string vat, decimal cenazak, decimal cenagas = 0) =>
        k.Slowniki.Zapisz(SlownikiRepo.Surowce, 0, Pola(k, SlownikiRepo.Surowce,
            ("ind_mat", ind), ("nazwasur", nazwa), ("vat", vat), ("jm", "kg"), ("cenazak", cenazak), ("cenagas", cenagas)));

    /// <summary>Norma zużycia surowca w potrawie (zesurow).</summary>
    public static void Kalkulacja(Baza b, string potrawa, string surowiec, decimal zuzycie) =>
        b.Wstaw("zesurow", new Dictionary<string, object?> { ["ind_typ"] = potrawa, ["ind_mat"] = surowiec, ["zuzycie"] = zuzycie });

    /// <summary>Przyjęcie PZ jak w FormZakupy: zamówienie, pozycje, plan (jeden dokument), wystawienie.</summary>
    public static long PrzyjeciePZ(Kontekst k, DateTime data, params (string ind, decimal ilosc, decimal cena, string mag)[] pozycje)
    {
        // Follows the same order as the purchase window: create a draft order, add the positions,
        // build the plan, then issue.
        long idz = k.Zakupy.NoweZamowienie(1);
        foreach (var (ind, ilosc, cena, mag) in pozycje)
            k.Zakupy.ZapiszPozycje(idz, new PozycjaPZ { Indeks = ind, Ilosc = ilosc, Cena = cena, Magazyn = mag });
        // Picks the first document kind with symbol PZ from the kinds listed for "0". First throws
        // if there is none.
        long rodzaj = k.Zakupy.RodzajeDokumentow("0").Rows.Cast<DataRow>().First(r => r.Str("symbol") == "PZ").Long("id");
        // With `false` the plan is not split by magazine. Single() therefore asserts that exactly
        // one document was issued, and returns its id. The supplier code is fixed at 1.
        return k.Zakupy.Wystaw(new DanePZ { IdZamowienia = idz, IdRodzaju = rodzaj, KodKontrahenta = 1, DataPrzyjecia = data, Pracownik = 1 },
            k.Zakupy.Plan(idz, false)).Single();
    }

    /// <summary>
    /// Uses default program settings, so the workstation stays at its default. The parameters test
    /// builds its own Kontekst for station 2.
    /// </summary>
    public static Kontekst Kontekst(BazaTestowa b) => new(b.Baza, new UstawieniaProgramu());
}

/// <summary>Zaplecze (§2.4): słowniki, parametry, pracownicy, menu, rezerwacje, zakup PZ, narzędzia, plany imprez, inwentaryzacja, zamknięcie okresu.</summary>
public class ZapleczeTesty
{
    [Fact]
    public void Slowniki_DodajPoprawSzukajUsun_PotrawaNaDokumencieNieDoUsuniecia()
    {
        using var b = BazaTestowa.Nowa("slo");
        var k = Zaplecze.Kontekst(b);
        var s = k.Slowniki;
        var d = SlownikiRepo.Potrawy;

        // potrawa: pola wszystkich rodzajów, klucz niepowtarzalny, szukanie, poprawa, usunięcie
        Assert.True(s.KluczZajety(d, "000001", 0));
        long id = s.Zapisz(d, 0, Zaplecze.Pola(k, d, ("ind_typ", "000010"), ("nazw_mat", "Żurek śląski"), ("vat", "B"),
            ("cena", 14.5m), ("wydaj", 1.5m), ("plu", 77L), ("zestaw", "T")));
        // Passing the record's own id excludes it from the check, so its key does not count as a
        // duplicate of itself.
        Assert.False(s.KluczZajety(d, "000010", id));
        // The search matches part of the name, and Single asserts that exactly one row is found.
        var r = Assert.Single(s.Lista(d, "śląs").Rows.Cast<DataRow>());
        Assert.Equal((id, "Żurek śląski", 14.5m, "T"), (r.Long("id"), r.Str("nazw_mat"), r.Dec("cena"), r.Str("zestaw")));
        // This second save omits plu, wydaj and zestaw. Pola refills them with empty values, so
        // zestaw is reset as well, which the next assertion checks.
        s.Zapisz(d, id, Zaplecze.Pola(k, d, ("ind_typ", "000010"), ("nazw_mat", "Żurek"), ("vat", "B"), ("cena", 15m)));
        Assert.Equal(("Żurek", 15m, "N"), (s.Pobierz(d, id)!.Str("nazw_mat"), s.Pobierz(d, id)!.Dec("cena"), s.Pobierz(d, id)!.Str("zestaw")));
        Assert.Null(s.DlaczegoNieMoznaUsunac(d, s.Pobierz(d, id)!));
        s.Usun(d, s.Pobierz(d, id)!);
        Assert.Null(s.Pobierz(d, id));

        // potrawa sprzedana: usunięcie odmówione z komunikatem (jest też na ekranie sprzedaży)
        Sprzedaz.Wystaw(k, "PA", 1, null, ("000001", 1));
        // Record id 1 is dish 000001, the one just sold.
        var zupa = s.Pobierz(d, 1)!;
        Assert.Equal("Potrawa była sprzedana.", s.DlaczegoNieMoznaUsunac(d, zupa));
        Assert.True(s.PotrawaNaEkranach(zupa.Str("ind_typ")));

        // gość: kolejny kod, pola KSeF z listy (indeks pozycji)
        var g = SlownikiRepo.Goscie;
        // On the fresh database the next free guest code is 2.
        Assert.Equal(2, s.NastepnyKodGoscia());
        // TypIdWew takes a list index (ListaIndeks field), so a long is entered rather than text.
        long idg = s.Zapisz(g, 0, Zaplecze.Pola(k, g, ("kod", 2L), ("kto", "Łukasz Wąs"), ("TypIdWew", 2L), ("upust", 5m)));
        var gosc = s.Pobierz(g, idg)!;
        Assert.Equal((2L, 2L, 5m), (gosc.Long("kod"), gosc.Long("TypIdWew"), gosc.Dec("upust")));
        // A lowercase search term finds the surname stored with a capital letter.
        Assert.Equal([idg], s.Lista(g, "wąs").Rows.Cast<DataRow>().Select(x => x.Long("id")));

        // surowiec w kalkulacji: odmowa
        var su = SlownikiRepo.Surowce;
        long ids = Zaplecze.Surowiec(k, "S001", "Mąka", "B", 2.5m);
        // Adding the raw material to a recipe norm is what blocks its deletion.
        Zaplecze.Kalkulacja(b.Baza, "000001", "S001", 0.1m);
        Assert.Equal("Surowiec jest w kalkulacji.", s.DlaczegoNieMoznaUsunac(su, s.Pobierz(su, ids)!));
    }

    [Fact]
    public void Parametry_StanowiskoFiskalnaBonyStawkiVat_NazwyGrupFaktur()
    {
        using var b = BazaTestowa.Nowa("par");
        // Workstation 2 is set here, so per-station values are written and read for station 2.
        var k = new Kontekst(b.Baza, new UstawieniaProgramu { Stanowisko = 2 });
        var par = k.Parametry;

        // jak FormParametry.Zapisz dla stanowiska 2
        par.ZapiszTresc(500002, "111100000000000001");
        par.ZapiszTresc(500102, "4320");
        // The surrounding spaces are stripped on save, as the readback shows.
        par.ZapiszAdresDrukarkiFiskalnej(2, " 192.168.1.50:6667 ");
        // The readback shows normalised values. The magazine letters "k b k" become "KB",
        // uppercased with spaces and the repeat dropped, and the port "com2" becomes "COM2".
        par.ZapiszDrukarkiBonow(2, [new DrukarkaBonowDane(1, "EKRAN", "k b k", 1, 0, ""), new DrukarkaBonowDane(3, "Bar", "B", 0, 1, "com2")]);
        // Rates are given in letter order, so A=23, B=8 and C=5, as read back below.
        par.ZapiszStawkiVat([23m, 8m, 5m, 0m, 0m, 0m]);
        // The lowercase target 'a' is stored uppercase, as the readback for A shows.
        par.ZapiszStawkiDrukarki(new Dictionary<char, char> { ['A'] = 'a', ['B'] = 'B', ['Z'] = 'E' });

        // jak FormParametry.Wczytaj
        par.Odswiez();
        Assert.Equal(("111100000000000001", "4320", "192.168.1.50:6667"),
            (par.ParametryStanowiska(2), par.DrukarkaFiskalnaStanowiska(2), par.AdresDrukarkiFiskalnej(2)));
        var kf = k.KonfiguracjaFiskalna();
        Assert.Equal("POSNET przez sieć 192.168.1.50:6667", kf.Opis);
        Assert.Equal([('A', 'A'), ('B', 'B'), ('Z', 'E')], kf.StawkiDrukarki.OrderBy(x => x.Key).Select(x => (x.Key, x.Value)));
        Assert.Equal([(1, "EKRAN", "KB", 1, 0, ""), (3, "Bar", "B", 0, 1, "COM2")],
            par.DrukarkiBonow(2).Select(x => (x.Numer, x.Nazwa, x.Magazyny, x.Tryb2, x.Tryb3, x.Port)));
        // Station 1 lists only the printer named EKRAN.
        Assert.Equal(["EKRAN"], par.DrukarkiBonow(1).Select(x => x.Nazwa));
        var vat = par.StawkiVat();
        Assert.Equal((23m, 8m, 5m), (vat.Stawka("A"), vat.Stawka("B"), vat.Stawka("C")));

        // nazwy grup faktur (509)
        par.ZapiszNazwyGrupFaktur(new Dictionary<int, string> { [2] = " Obiady ", [12] = "Alkohole" });
        var grupy = par.NazwyGrupFaktur();
        // The full group list always has 38 entries, including the unnamed ones.
        Assert.Equal(38, grupy.Count);
        // Groups 1 and 3 keep their existing names, group 2 is renamed, and group 12 is shown with
        // the symbol "A".
        Assert.Equal([(1, "1", "Zupy"), (2, "2", "Obiady"), (3, "3", "Napoje"), (12, "A", "Alkohole")], grupy.Where(x => x.Nazwa.Length > 0));
    }

    [Fact]
    public void Pracownicy_DodajPoprawHasloUprawnieniaEkrany()
    {
        using var b = BazaTestowa.Nowa("pra");
        var k = Zaplecze.Kontekst(b);
        var p = k.Pracownicy;

        // jak FormParametry.EdytujPracownika(0): nowy, potem jego karta
        long id = p.Dodaj("Nowak", "Anna", 1, k.Dziennik);
        // The first save writes the full card. Later saves pass only some columns, and the name,
        // rights and group stay intact, as checked below.
        p.Zapisz(id, new Dictionary<string, object?> { ["nazwisko"] = "Nowak", ["imie"] = "Anna", ["prawa"] = "1", ["grupa"] = 2, ["filia1"] = "0", ["czasomierz"] = 30 }, 1, k.Dziennik);
        // The rights value "5" is rejected with an exception.
        Assert.Throws<InvalidOperationException>(() => p.Zapisz(id, new Dictionary<string, object?> { ["prawa"] = "5" }, 1, k.Dziennik));

        // hasło niepowtarzalne – logowanie samym hasłem
        Assert.Contains("inny pracownik", Assert.Throws<InvalidOperationException>(() => p.UstawHaslo(id, "1234", 1, k.Dziennik)).Message);
        p.UstawHaslo(id, "ania7", 1, k.Dziennik);
        Assert.Equal(id, p.Zaloguj("ania7", out _)?.Id);

        // uprawnienia (FormUprawnieniaPracownika) i ekrany (FormEkranyPracownika)
        p.Zapisz(id, new Dictionary<string, object?> { ["perm_prac"] = "001" + new string('0', 47) }, 1, k.Dziennik);
        // The tables string "01" denies table screen 1 and allows screen 2. The dishes string "1"
        // allows dish screen 1.
        p.Zapisz(id, new Dictionary<string, object?> { ["perm_stoliki"] = "01", ["perm_potrawy"] = "1" }, 1, k.Dziennik);
        var pr = p.Pobierz(id)!;
        Assert.Equal(("Nowak Anna", "1", 2, 30), (pr.NazwaPelna, pr.Prawa, pr.Grupa, pr.Czasomierz));
        Assert.Equal((true, false, false, true, true), (pr.MozeZmieniacCene, pr.BezBonow, pr.MaEkran(true, 1), pr.MaEkran(true, 2), pr.MaEkran(false, 1)));
        Assert.Equal(1, p.ListaEdycji().Rows.Cast<DataRow>().Single(r => r.Long("id") == id).Long("ma_haslo"));
        // The expected 5 equals the number of successful calls here (add, three saves, password).
        // The two rejected calls add no log rows.
        Assert.Equal(5, b.Baza.SkalarLong("SELECT COUNT(*) FROM syslog WHERE idx=@id AND co IN (637,638)", new { id }));
    }

    [Fact]
    public void Menu_EdycjaOpcjiIDostepu_MenuGlowneZbudowaneOdNowa()
    {
        using var b = BazaTestowa.Nowa("men");
        var par = Zaplecze.Kontekst(b).Parametry;
        // Looks up the current row id of an option by its pomeg code. It is called again at each
        // use because moving options changes which row holds a code.
        long Id(int pomeg) => par.MenuEdycja().Rows.Cast<DataRow>().Single(r => r.Int("pomeg") == pomeg).Long("id");

        // Menus are numbered 1000 plus their position: 1001, 1002.
        Assert.Equal((1001, 1002), (par.DodajMenu("Sprzedaż"), par.DodajMenu("Magazyn")));
        // Option codes are 1000 + menu × 100 + position, for example menu 2, first option → 1201.
        Assert.Equal((1101, 1102, 1201), (par.DodajOpcjeMenu(1, "Stoliki", "910"), par.DodajOpcjeMenu(1, "Raporty", "301"), par.DodajOpcjeMenu(2, "Zakupy", "210")));
        // The access text "1x0" is stored as "10", so characters other than 0 and 1 are dropped.
        par.ZapiszPozycjeMenu(Id(1201), "Przyjęcie PZ", "210", "1x0");
        Assert.Equal("10", par.MenuEdycja().Rows.Cast<DataRow>().Single(r => r.Int("pomeg") == 1201).Str("jaka"));
        // A non-numeric procedure "21a" is rejected.
        Assert.Throws<InvalidOperationException>(() => par.ZapiszPozycjeMenu(Id(1201), "Zakupy", "21a", ""));
        // Moving 1102 up swaps codes: after this, 1101 is "Raporty" and 1102 is "Stoliki".
        Assert.True(par.PrzesunOpcjeMenu(Id(1102), -1));
        // 1201 is already first in its menu, so it cannot move up.
        Assert.False(par.PrzesunOpcjeMenu(Id(1201), -1));
        // Because of the swap, Id(1101) now names "Raporty". That is why Raporty, not Stoliki,
        // ends up unavailable for 2.
        par.UstawDostepDoMenu(2, new Dictionary<long, bool> { [Id(1101)] = false });
        // A menu that still has options cannot be deleted. Its option is removed first on the next
        // line.
        Assert.Equal("Najpierw usuń opcje tego menu.", Assert.Throws<InvalidOperationException>(() => par.UsunPozycjeMenu(Id(1002))).Message);
        par.UsunPozycjeMenu(Id(1201));
        par.UsunPozycjeMenu(Id(1002));

        // menu programu budowane od nowa z edytowanych pozycji
        var m = Assert.Single(par.Menu());
        Assert.Equal("Sprzedaż", m.Tekst);
        Assert.Equal([("Raporty", 301, false), ("Stoliki", 910, true)], m.Opcje.Select(o => (o.Tekst, o.Procedura, o.Dostepna(2))));
        Assert.True(m.Opcje[0].Dostepna(1));
    }

    [Fact]
    public void Rezerwacje_UprawnienieDziennikZmianILista()
    {
        using var b = BazaTestowa.Nowa("rez");
        var k = Zaplecze.Kontekst(b);
        var p = k.Pracownicy;
        long id = p.Dodaj("Kowal", "Jan", 1, k.Dziennik);

        // jak FormUprawnieniaRezerwacji
        Assert.False(p.ListaZUprawnieniem(Pracownik.UprawnienieRezerwacji).Rows.Cast<DataRow>().Single(r => r.Long("id") == id)["ma"] is true);
        p.UstawUprawnienie(id, Pracownik.UprawnienieRezerwacji, true, 1, k.Dziennik);
        Assert.True(p.ListaZUprawnieniem(Pracownik.UprawnienieRezerwacji).Rows.Cast<DataRow>().Single(r => r.Long("id") == id)["ma"] is true);
        Assert.True(p.Pobierz(id)!.MozeRezerwowac);

        // rezerwacja, zmiana, odwołanie → dziennik zmian (9104) i lista (9105)
        var r = new Rezerwacja { Stolik = "2", Od = DateTime.Today.AddHours(18), Do = DateTime.Today.AddHours(20), Osob = 4, Nazwisko = "Zięba", Telefon = "600100200" };
        // Saving returns the new reservation's id. The second save of the same object is logged as
        // a change rather than a new entry, and the list still holds a single reservation.
        long idr = k.Rezerwacje.Zapisz(r, id, "test");
        r.Osob = 6;
        k.Rezerwacje.Zapisz(r, id, "test");
        // State "O" appears later as "odwołana" (cancelled), and it is logged as a separate cancel
        // entry.
        k.Rezerwacje.ZmienStan(idr, "O", id, "test");
        // The journal lists entries newest first. The upper bound is a minute ahead so that
        // entries just written fall inside the range.
        var dz = k.Rezerwacje.DziennikTabela(DateTime.Today, DateTime.Now.AddMinutes(1)).Rows.Cast<DataRow>().ToList();
        Assert.Equal(["odwołanie", "zmiana", "dodanie"], dz.Select(x => x.Str("akcja")));
        Assert.Equal("osób 4 -> 6", dz[1].Str("opis"));
        Assert.All(dz, x => Assert.Equal(("Kowal Jan", "2", "Zięba"), (x.Str("pracownik"), x.Str("stolik"), x.Str("nazwisko"))));
        // A cancelled reservation still appears in the list, with its state name.
        var li = Assert.Single(k.Rezerwacje.ListaTabela(DateTime.Today, DateTime.Today.AddDays(8)).Rows.Cast<DataRow>());
        Assert.Equal(("odwołana", "Kowal Jan", 6), (li.Str("stan_nazwa"), li.Str("pracownik"), li.Int("osob")));
    }

    [Fact]
    public void ZakupPZ_PozycjeOpakowaniaKorektaBrutto_WystawStornoUsun()
    {
        using var b = BazaTestowa.Nowa("pz");
        var k = Zaplecze.Kontekst(b);
        var z = k.Zakupy;
        // Supplier with code 5, used as the order's contractor below.
        Sprzedaz.Kontrahent(b.Baza, 5, "Hurtownia Łąka", "");
        // Butter has rate A, purchase price 30 and gastronomic price 35. Its purchase price is
        // replaced after the receipt is issued.
        long mas = Zaplecze.Surowiec(k, "S002", "Masło", "A", 30m, 35m);
        Zaplecze.Surowiec(k, "S001", "Mąka", "B", 2m);

        // szkic zamówienia z pozycjami (FormZakupy, FormPozycjaPZ)
        long idz = z.NoweZamowienie(1);
        z.UstawKontrahenta(idz, 5);
        // opakowania: 4 kostki po 2,5 kg za 12,30 brutto (23%) → 10 kg po 4,00 netto
        var (ilosc, cena) = ZakupyRepo.ZOpakowan(4, 2.5m, 0, 12.30m, k.Parametry.StawkiVat().Stawka("A"));
        z.ZapiszPozycje(idz, new PozycjaPZ { IdSurowca = mas, Indeks = "S002", Nazwa = "Masło", Ilosc = ilosc, Cena = cena, Magazyn = "K" });
        // A throwaway position, deleted two lines down to check that deletion leaves only real
        // rows.
        long usun = z.ZapiszPozycje(idz, new PozycjaPZ { Indeks = "S001", Ilosc = 1, Cena = 1, Magazyn = "B" });
        z.ZapiszPozycje(idz, new PozycjaPZ { Indeks = "S001", Nazwa = "Mąka", Ilosc = 5, Cena = 2.5m, Magazyn = "B" });
        z.UsunPozycje(usun);
        // A zero quantity is rejected.
        Assert.Throws<InvalidOperationException>(() => z.ZapiszPozycje(idz, new PozycjaPZ { Indeks = "S001", Ilosc = 0, Cena = 1 }));
        var zam = Assert.Single(z.Zamowienia().Rows.Cast<DataRow>());
        // Two positions remain. Net total is 10 × 4.00 + 5 × 2.50 = 40.00 + 12.50 = 52.50.
        Assert.Equal(("Hurtownia Łąka", 2L, 52.50m), (zam.Str("kontrahent"), zam.Long("pozycji"), zam.Dec("netto")));

        // osobne dokumenty magazynowe; korekta brutto pierwszego (FormKorektaBrutto)
        var plan = z.Plan(idz, osobneMagazyny: true);
        // One document per magazine. K: 40.00 × 1.23 = 49.20 gross. B: 12.50 × 1.08 = 13.50 gross.
        Assert.Equal([("K", 49.20m), ("B", 13.50m)], plan.Select(c => (c.Magazyn, c.Sumy.Kwota)));
        // A manual gross correction by 0.01. The issued document keeps 49.21 while its net stays
        // 40.
        plan[0].Sumy.Kwota = 49.21m;
        long rodzaj = z.RodzajeDokumentow("0").Rows.Cast<DataRow>().First(r => r.Str("symbol") == "PZ").Long("id");
        var ids = z.Wystaw(new DanePZ { IdZamowienia = idz, IdRodzaju = rodzaj, KodKontrahenta = 5, NrFaktury = "FV 7/26", Zaplata = 10, Pracownik = 1 }, plan);
        // The payment of 10 lands only on the first document. Its gastronomic value 350 = 10 kg ×
        // 35.
        Assert.Equal([("PZ1", 49.21m, 40m, 10m, 350m), ("PZ2", 13.50m, 12.50m, 0m, 0m)],
            z.Dokumenty("0", DateTime.Today, DateTime.Today).Rows.Cast<DataRow>().Select(d => (d.Str("sdow"), d.Dec("kwota"), d.Dec("netto"), d.Dec("zaplata"), d.Dec("wargas"))));
        // Issuing consumes the order, so no draft remains.
        Assert.Empty(z.Zamowienia().Rows);
        // The butter purchase price is updated from 30 to the received net price per kg, 4.
        Assert.Equal(4m, b.Baza.Zapytanie("SELECT cenazak FROM slsurow WHERE id=@mas", new { mas }).Rows[0].Dec("cenazak"));
        Assert.Contains(z.Wydruk(ids[0], ["Firma"], duplikat: true), l => l.Contains("nr PZ1") && l.Contains("DUPLIKAT"));

        // przegląd PZ: storno, usunięcie
        long st = z.Storno(ids[0], 1);
        Assert.True(z.Stornowany(ids[0]));
        // The reversal negates the amount, −49.21, and its quantities, −10.
        Assert.Equal((-49.21m, "STORNO"), (z.Dokument(st)!.Dec("kwota"), z.Dokument(st)!.Str("dokument")));
        Assert.Equal([-10m], z.PozycjeDokumentu(st).Rows.Cast<DataRow>().Select(r => r.Dec("ilosc")));
        // A reversal document itself cannot be reversed.
        Assert.Throws<InvalidOperationException>(() => z.Storno(st, 1));
        // Deleting a document also deletes its positions, as the last assertion checks.
        z.UsunDokument(ids[1], 1);
        Assert.Equal([ids[0], st], z.Dokumenty("0", DateTime.Today, DateTime.Today).Rows.Cast<DataRow>().Select(d => d.Long("id")));
        Assert.Empty(z.PozycjeDokumentu(ids[1]).Rows);
    }

    [Fact]
    public void Kalkulacja_WydrukNaWydajnoscINaPorcje()
    {
        using var b = BazaTestowa.Nowa("kal");
        var k = Zaplecze.Kontekst(b);
        Zaplecze.Surowiec(k, "S001", "Schab", "A", 20m, 30m);
        // potrawa: wydajność 4 porcje, gramatura 2 (norma = zużycie × gramatura / wydajność)
        b.Baza.Wykonaj("UPDATE slpotraw SET wydaj=4, gram=2 WHERE ind_typ='000002'");
        // 0.5 kg of pork at purchase price 20 and gastronomic price 30 gives 10.00 and 15.00 per
        // yield, and 5.00 and 7.50 per portion.
        Zaplecze.Kalkulacja(b.Baza, "000002", "S001", 0.5m);

        Assert.Equal(1, k.Narzedzia.PotrawyZKalkulacja().Rows.Cast<DataRow>().Single(r => r.Str("ind_typ") == "000002").Long("skladnikow"));
        var w = k.Narzedzia.WydrukKalkulacji(["000002", "000001"], ["Firma"]);
        Assert.Contains(w, l => l.StartsWith("000002  Kotlet schabowy"));
        // Split on spaces and skip the three label words, leaving the purchase and gastronomic
        // amounts, printed with decimal commas.
        var naWyd = w.Single(l => l.StartsWith("Razem na wydajność:")).Split([' '], StringSplitOptions.RemoveEmptyEntries);
        var naPorcje = w.Single(l => l.StartsWith("Razem na porcję:")).Split([' '], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["10,00", "15,00"], naWyd.Skip(3));
        Assert.Equal(["5,00", "7,50"], naPorcje.Skip(3));
    }

    [Fact]
    public void RozmieszczenieKlawiszy_WgGrupZapisane()
    {
        using var b = BazaTestowa.Nowa("kla");
        var k = Zaplecze.Kontekst(b);
        // The dish marked inactive must be left out by pominNieaktywne.
        b.Baza.Wykonaj("UPDATE slpotraw SET nieakt='T' WHERE ind_typ='000004'");

        var plan = k.Narzedzia.Rozmiesc(RozmieszczenieKlawiszy.WgGrup, pominNieaktywne: true);
        Assert.DoesNotContain(plan, x => x.Indeks == "000004");
        // Only keys for 0000-prefixed dishes are checked: each sits at column 5, row 1, on the
        // level given in the tuple.
        Assert.Equal([("000001", 1, 5, 1), ("000002", 2, 5, 1), ("000003", 3, 5, 1)], plan.Where(x => x.Indeks.StartsWith("0000")).Select(x => (x.Indeks, x.Poziom, x.X, x.Y)));
        // The save returns the number of keys written, which equals the plan size.
        Assert.Equal(plan.Count, k.Narzedzia.ZapiszRozmieszczenie(plan, usunWszystkieKlawiszePotraw: false));
        // Levels and positions are stored as two-digit text, for example "05".
        var kl = b.Baza.Zapytanie("SELECT ind_typ, poziomz, poziomx FROM klawisze WHERE typ='P' ORDER BY ind_typ").Rows.Cast<DataRow>();
        // poziom 01 przestawiony, klawisz piwa z poziomu 01 usunięty
        Assert.Equal([("000001", "01", "05"), ("000002", "02", "05"), ("000003", "03", "05")], kl.Where(r => r.Str("ind_typ").StartsWith("0000")).Select(r => (r.Str("ind_typ"), r.Str("poziomz"), r.Str("poziomx"))));
    }

    [Fact]
    public void OdtwarzanieAwaryjne_LogBledowIPoprawki()
    {
        using var b = BazaTestowa.Nowa("odt");
        var k = Zaplecze.Kontekst(b);
        Zaplecze.Surowiec(k, "S001", "Mąka", "B", 2m, 3m);
        // 10 kg at gastronomic price 3, so the correct gastronomic value of this receipt is 30.
        long pz = Zaplecze.PrzyjeciePZ(k, DateTime.Now, ("S001", 10, 2m, "K"));
        // Two portions of dish 000001. The correct document amount, asserted after repair, is 24.
        var pa = Sprzedaz.Wystaw(k, "PA", 1, null, ("000001", 2));
        // uszkodzenia: pozycja PZ bez nagłówka, surowiec spoza słownika, zła wartość gastr. PZ, zła kwota paragonu
        b.Baza.Wstaw("obrpz", new Dictionary<string, object?> { ["idd"] = 9999, ["ind_typ"] = "X9", ["usluga"] = "Nieznany", ["ilosc"] = 1m, ["cena"] = 1m });
        // The zeroed gastronomic value is recomputed by NaprawWartosciPz back to 10 × 3 = 30.
        b.Baza.Wykonaj("UPDATE dokupz SET wargas=0 WHERE id=@pz", new { pz });
        // The wrong amount 1 is detected and, with ZapiszPoprawkiSprzedazy, written back as 24.
        b.Baza.Wykonaj("UPDATE dokument SET kwota=1 WHERE id=@id", new { id = pa.IdDokumentu });

        // The range ends a minute ahead so that the documents just created fall inside it.
        var log = k.Narzedzia.Odtworz(OpcjeOdtwarzania.PozycjePzBezNaglowkow | OpcjeOdtwarzania.PozycjePzBezSurowcow | OpcjeOdtwarzania.NaprawWartosciPz
            | OpcjeOdtwarzania.SprawdzDokumentySprzedazy | OpcjeOdtwarzania.ZapiszPoprawkiSprzedazy, DateTime.Today, DateTime.Now.AddMinutes(1));
        Assert.Contains("Pozycje dokumentów zakupu bez nagłówków: 1", log);
        Assert.Contains("   brak nagłówka id 9999 – pozycji 1", log);
        Assert.Contains("Pozycje dokumentów zakupu bez surowców w słowniku: 1", log);
        Assert.Contains(log, l => l.StartsWith("Błędnie podsumowany dokument: " + pa.IdDokumentu + " #"));
        Assert.Contains("Dokumenty sprzedaży z błędnym podsumowaniem: 1, poprawione: 1", log);
        Assert.Equal(30m, b.Baza.Zapytanie("SELECT wargas FROM dokupz WHERE id=@pz", new { pz }).Rows[0].Dec("wargas"));
        Assert.Equal(24m, b.Baza.Zapytanie("SELECT kwota FROM dokument WHERE id=@id", new { id = pa.IdDokumentu }).Rows[0].Dec("kwota"));
    }

    [Fact]
    public void ZerowanieBazy_NajpierwKopia_ZleHasloOdrzucone()
    {
        using var b = BazaTestowa.Nowa("zer");
        var k = Zaplecze.Kontekst(b);
        Zaplecze.Surowiec(k, "S001", "Mąka", "B", 2m);
        Zaplecze.PrzyjeciePZ(k, DateTime.Now, ("S001", 10, 2m, "K"));

        // Returns the name of a copy database whose name starts with "wrest" and today's date as
        // yyyyMMdd.
        string kopia = k.Inwentaryzacja.KopiaBazy();
        // The copy is a separate database that disposing `b` does not remove, so `finally` drops
        // it even when an assertion fails.
        try
        {
            Assert.StartsWith("wrest" + DateTime.Today.ToString("yyyyMMdd"), kopia);
            Assert.Equal(1, b.Baza.SkalarLong($"SELECT COUNT(*) FROM `{kopia}`.dokupz"));

            // A wrong password throws before anything is cleared. The next line confirms the
            // receipt is still there.
            Assert.Equal("Złe hasło.", Assert.Throws<InvalidOperationException>(() => k.Narzedzia.Zeruj(ZakresZerowania.Zakup, "korb")).Message);
            Assert.Equal(1, b.Baza.SkalarLong("SELECT COUNT(*) FROM dokupz"));

            var log = k.Narzedzia.Zeruj(ZakresZerowania.Zakup | ZakresZerowania.Hasla | ZakresZerowania.Odbiorcy | ZakresZerowania.Rezerwacje, "korba");
            Assert.Contains("dokupz – wyzerowana", log);
            // Both receipt headers and receipt positions are cleared.
            Assert.Equal((0L, 0L), (b.Baza.SkalarLong("SELECT COUNT(*) FROM dokupz"), b.Baza.SkalarLong("SELECT COUNT(*) FROM obrpz")));
            // The raw material dictionary is not part of the Zakup scope and survives.
            Assert.Equal(1L, b.Baza.SkalarLong("SELECT COUNT(*) FROM slsurow"));
            // After the password reset the administrator account can log in again with the reset
            // password.
            Assert.Equal("Administrator programu", k.Pracownicy.Zaloguj("1234567890", out _)?.Nazwisko);
            // After clearing recipients, exactly one row with code 1 is left.
            Assert.Equal(1L, b.Baza.SkalarLong("SELECT kod FROM slowodb"));
        }
        finally { BazaTestowa.Usun(b.Ustawienia, kopia); }
    }

    [Fact]
    public void PlanImprezy_PozycjeKontrahentZuzycieWydrukWystaw()
    {
        using var b = BazaTestowa.Nowa("pla");
        var k = Zaplecze.Kontekst(b);
        // Guest code 7. Issuing from the plan must carry this code onto the document.
        long idGoscia = Sprzedaz.Kontrahent(b.Baza, 7, "Wesele Kos", "1234563218");
        Zaplecze.Surowiec(k, "S001", "Ziemniaki", "B", 2m, 3m);
        // 0.25 kg of potatoes per portion of dish 000002. Forty portions consume 10 kg.
        Zaplecze.Kalkulacja(b.Baza, "000002", "S001", 0.25m);
        var pl = k.Plan;

        long id = pl.NowyPlan(1);
        pl.UstawOpis(id, "Wesele");
        pl.UstawTermin(id, DateTime.Today.AddDays(7).AddHours(18));
        pl.UstawKontrahenta(id, idGoscia);
        // A throwaway position, deleted after the others are added.
        long usun = pl.ZapiszPozycje(id, new PozycjaPlanu { Indeks = "000001", Ilosc = 1, Cena = 1 });
        pl.ZapiszPozycje(id, new PozycjaPlanu { Indeks = "000002", Ilosc = 40, Cena = 30m });
        pl.ZapiszPozycje(id, new PozycjaPlanu { Indeks = "000003", Ilosc = 40, Cena = 8m });
        pl.UsunPozycje(usun);

        var r = Assert.Single(pl.Plany().Rows.Cast<DataRow>());
        // 40 × 30 + 40 × 8 = 1200 + 320 = 1520 over the two remaining positions.
        Assert.Equal(("Wesele", "Wesele Kos", 2L, 1520m), (r.Str("opis"), r.Str("kontrahent"), r.Long("pozycji"), r.Dec("wartosc")));
        // The date and the time of the term are kept apart: the plan returns the day and "18:00".
        Assert.Equal((DateTime.Today.AddDays(7), "18:00"), (pl.Plan(id)!.Termin, pl.Plan(id)!.CzasTerminu));
        var zu = Assert.Single(pl.Zuzycie(id).Rows.Cast<DataRow>());
        // 10 kg consumed × purchase price 2 = 20.
        Assert.Equal(("S001", 10m, 20m), (zu.Str("ind_mat"), zu.Dec("rozch"), zu.Dec("wartosc_zak")));
        Assert.Contains(pl.WydrukZapotrzebowania(id, ["Firma"]), l => l.StartsWith("S001   Ziemniaki"));
        var proforma = pl.WydrukPlanu(id, ["Firma"], proforma: true);
        Assert.Contains("Zamawiający: Wesele Kos", proforma);
        // Only the start and end of the amount are checked, so any thousands separator in 1520,00
        // is allowed.
        Assert.Contains(proforma, l => l.StartsWith("Razem do zapłaty: 1") && l.EndsWith("520,00 zł"));

        // wystawienie dokumentu z planu: gość = kontrahent planu, plan znika
        var rodzaj = k.Rozliczenie.RodzajeDokumentow("0").Single(x => x.Symbol == "FP");
        var w = pl.Wystaw(id, new DaneRachunku { Rodzaj = rodzaj, FormaPlatnosci = "P", Zaplata = 0, Pracownik = 1, Stanowisko = 1, DokumentKasowy = false });
        var dok = b.Baza.Zapytanie("SELECT kod, kwota FROM dokument WHERE id=@id", new { id = w.IdDokumentu }).Rows[0];
        // The document takes code 7 from the plan's contractor and the plan total 1520.
        Assert.Equal((7L, 1520m), (dok.Long("kod"), dok.Dec("kwota")));
        Assert.Empty(pl.Plany().Rows);
        // Issuing removes the plan's positions together with the plan.
        Assert.Equal(0, b.Baza.SkalarLong("SELECT COUNT(*) FROM planobr"));
    }

    [Fact]
    public void Inwentaryzacja_SpisZerujWyliczZapiszPrzywrocRoznice()
    {
        using var b = BazaTestowa.Nowa("inw");
        var k = Zaplecze.Kontekst(b);
        var inw = k.Inwentaryzacja;
        Zaplecze.Surowiec(k, "S001", "Schab", "A", 4m, 5m);
        long idSol = Zaplecze.Surowiec(k, "S002", "Sól", "F", 2m);
        Zaplecze.Kalkulacja(b.Baza, "000002", "S001", 0.25m);
        // The receipt is dated an hour back, so it falls before the calculation moment
        // `DateTime.Now`.
        Zaplecze.PrzyjeciePZ(k, DateTime.Now.AddHours(-1), ("S001", 10, 4m, "K"));

        // arkusze spisowe: surowce i potrawy
        long idS001 = inw.SpisSurowcow().Rows.Cast<DataRow>().Single(r => r.Str("ind_mat") == "S001").Long("id");
        inw.UstawSpisSurowca(idS001, 7.5m);
        inw.UstawSpisSurowca(idSol, 1m);
        // Dish record 2 is 000002. 4 portions × 0.25 kg = 1 kg of S001 counted inside dishes.
        inw.UstawSpisPotrawy(2, 4m);
        Assert.Contains(inw.ArkuszSpisowy(["Firma"], potrawy: false, zIlosciami: true), l => l.Contains("S001") && l.Contains("7,500"));
        Assert.Contains(inw.ArkuszSpisowy(["Firma"], potrawy: true, zIlosciami: true), l => l.Contains("000002") && l.Contains("4,000"));

        // wyliczenie: natura 7,5 + 1 w potrawach, kartoteka 10 → różnica −1,5 × 4,00; sól (stawka F) +1 × 2,00
        var w = inw.Wylicz(DateTime.Now, "K", "0", czesciowa: false);
        var p = w.Wszystkie.Single(x => x.Indeks == "S001");
        // 7.5 counted + 1 in dishes − 10 on record = −1.5.
        Assert.Equal((7.5m, 1m, 10m, -1.5m), (p.SpisSurowca, p.SpisWPotrawach, p.StanKartotekowy, p.Roznica));
        // S002 has no receipt, so a count of 1 gives a difference of +1. Both raw materials have
        // differences.
        Assert.Equal(["S001", "S002"], w.Roznice.Select(x => x.Indeks));
        // Purchase: −1.5 × 4 + 1 × 2 = −4. Gastronomic: −1.5 × 5 + 1 × 0 (salt has no gastronomic
        // price) = −7.5.
        Assert.Equal((-4m, -7.5m), (w.Razem, w.RazemGas));
        long idd = inw.Zapisz(w, 1);
        var dok = b.Baza.Zapytanie("SELECT sdow, typ, kwota, bra, brf FROM dokupz WHERE id=@idd", new { idd }).Rows[0];
        // Stored as type 9 and named INW-K. The totals split by VAT rate: A gets −1.5 × 4 = −6 and
        // F gets 1 × 2 = 2.
        Assert.Equal(("INW-K", 9L, -4m, -6m, 2m), (dok.Str("sdow"), dok.Long("typ"), dok.Dec("kwota"), dok.Dec("bra"), dok.Dec("brf")));

        // zerowanie spisu i przywrócenie z zapisanej inwentaryzacji
        inw.ZerujSpisSurowcow();
        inw.ZerujSpisPotraw();
        Assert.All(inw.SpisSurowcow().Rows.Cast<DataRow>().Concat(inw.SpisPotraw().Rows.Cast<DataRow>()), r => Assert.Equal(0m, r.Dec("stani")));
        Assert.Equal(idd, inw.Inwentaryzacje().Rows[0].Long("id"));
        inw.Przywroc(idd);
        // After restoring, S001's count is 8.5: the 7.5 counted plus the 1 in dishes.
        Assert.Equal(8.5m, inw.SpisSurowcow().Rows.Cast<DataRow>().Single(r => r.Str("ind_mat") == "S001").Dec("stani"));

        // raport różnic (także z przeglądu PZ)
        var roz = inw.RaportRoznic(idd).Rows.Cast<DataRow>().First();
        // The first row is S001: −1.5 kg worth −6 at purchase price.
        Assert.Equal(("S001", -1.5m, -6m), (roz.Str("ind_mat"), roz.Dec("roznica"), roz.Dec("wartosc_zak")));
        Assert.Contains(inw.WydrukRoznic(idd, ["Firma"]), l => l.StartsWith("Razem") && l.Contains("-4,00"));
    }

    [Fact]
    public void ZamkniecieOkresu_PodgladStanow_BilansOtwarciaIKopie()
    {
        using var b = BazaTestowa.Nowa("zam");
        var k = Zaplecze.Kontekst(b);
        var inw = k.Inwentaryzacja;
        Zaplecze.Surowiec(k, "S001", "Schab", "A", 4m, 5m);
        Zaplecze.Surowiec(k, "S002", "Sól", "F", 2m);
        // A receipt dated yesterday with two magazines: 10 kg of S001 in K and 3 kg of S002 in B.
        Zaplecze.PrzyjeciePZ(k, DateTime.Today.AddDays(-1).AddHours(10), ("S001", 10, 4m, "K"), ("S002", 3, 2m, "B"));
        var dzien = DateTime.Today;

        // podgląd stanów jak FormZamkniecieOkresu
        var stany = inw.StanyNaZamkniecie(dzien.AddSeconds(-1));
        Assert.Equal([("S001", "K", 10m, 4m), ("S002", "B", 3m, 2m)], stany.Select(s => (s.Indeks, s.Magazyn, s.Stan, s.CenaZak)));

        var wz = inw.ZamknijOkres(dzien, 1, ustawBilansOtwarcia: true);
        // Two stock positions are carried over. One document with two positions is removed.
        Assert.Equal((2, 1, 2), (wz.Pozycji, wz.UsunieteDokumenty, wz.UsunietePozycje));
        // Copies are named after the table plus the closing date as yyyyMMdd, receipt headers
        // first.
        Assert.Equal(["dokupz" + dzien.ToString("yyyyMMdd"), "obrpz" + dzien.ToString("yyyyMMdd")], wz.Kopie);
        Assert.Equal(2, b.Baza.SkalarLong($"SELECT COUNT(*) FROM `{wz.Kopie[1]}`"));
        var bo = b.Baza.Zapytanie("SELECT sdow, dokument, kwota, bra, brf FROM dokupz").Rows.Cast<DataRow>().Single();
        // The opening balance is 10 × 4 + 3 × 2 = 46. It splits 40 under rate A and 6 under rate
        // F.
        Assert.Equal(("INW-Zamknięcie", "B.O.", 46m, 40m, 6m), (bo.Str("sdow"), bo.Str("dokument"), bo.Dec("kwota"), bo.Dec("bra"), bo.Dec("brf")));
        // Reloads the parameters so that the new opening-balance date is read from the database.
        k.Parametry.Odswiez();
        Assert.Equal(dzien, k.Parametry.DataBilansuOtwarcia());
        // After closing, current stocks match the pre-closing preview, so the opening balance
        // reproduces them.
        Assert.Equal(stany, inw.StanyNaZamkniecie(DateTime.Now));
    }
}
