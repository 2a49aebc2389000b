using System.Globalization;

namespace beldaLor.Core.Fiskalne;

public sealed class KonfiguracjaFiskalna
{
    public char Typ { get; init; } = '0';

    public string Port { get; init; } = "";

    public int Predkosc { get; init; } = 9600;

    public int Parzystosc { get; init; } = 1;

    public string Host { get; init; } = "";

    public int PortTcp { get; init; } = KanalTcp.PortDomyslny;

    public bool Symulacja { get; init; }

    public bool OnLine { get; init; } = true;

    public bool SerwisFiskalny { get; init; }

    public IReadOnlyDictionary<char, char> StawkiDrukarki { get; init; } =
        new Dictionary<char, char> { ['A'] = 'A', ['B'] = 'B' };

    public bool Brak => !Symulacja
        && Typ is ' ' or '0'
        && Host.Length == 0;

    /// <summary>Drukarka obsługiwana przez program: symulacja, drukarka sieciowa albo typ 4 lub 5.</summary>
    public bool Obslugiwana => Symulacja || Host.Length > 0 || Typ is '4' or '5';

    /// <summary>Drukarka za siecią POSNET (adres IP) – ramki są tokenowane, dla każdego rozkazu wolno popytać o wynik.</summary>
    public bool Siec => !Symulacja && Host.Length > 0;

    /// <summary>Ramki z tokenami – tylko dla drukarki sieciowej.</summary>
    public bool Tokeny => Siec;

    public string Opis => Symulacja                       ? "symulacja (PODGLAD)"
                        : Host.Length > 0                    ? $"POSNET przez sieć {Host}:{PortTcp}"
                        : $"typ {Typ}, {Port} {Predkosc}";

    /// <summary>Kopia konfiguracji z drukarką sieciową pod podanym adresem.</summary>
    public KonfiguracjaFiskalna ZAdresem(string host, int port) =>
        Kopia(this, typ: Typ is '4' or '5' ? Typ : '4', host: host, portTcp: port, symulacja: false);

    /// <summary>Stawka VAT pozycji wg dokumentu → stawka po stronie drukarki (0=A … 7=H).</summary>
    public string StawkaVt(string vat)
    {
        var klucz = (vat ?? "").Trim().ToUpperInvariant();
        // Only the first character of the document rate is the key, so "23" looks up '2'.
        if (klucz.Length == 0 || !StawkiDrukarki.TryGetValue(klucz[0], out var stawka) || stawka == ' ')
        {
            throw new FiskalnaException($"Stawka VAT „{vat}” nie ma przypisanej stawki drukarki fiskalnej (parametr startmag 111112).");
        }
        // Maps printer letter to digit: 'A'→"0", 'C'→"2".
        return ((char)(stawka - 'A' + '0')).ToString();
    }

    public IKanalFiskalny Otworz(KanalSymulacja? symulacja = null) =>
        Symulacja ? symulacja ?? new KanalSymulacja()
        : Host.Length > 0 ? new KanalTcp(Host, PortTcp)
        : new KanalCom(Port, Predkosc, Parzystosc);

    /// <summary>Adres sieciowy odczytany z tekstu parametru startmag: „192.168.0.235",
    /// „192.168.0.235:3333" albo „TCP:192.168.0.235:3333". Nie taki adres (wartość pusta,
    /// port do niczego, śmieci) – <c>null</c>, czyli należy przyjąć drukarkę połączoną kablem.</summary>
    public static (string Host, int Port)? AdresSieciowy(string? tekst)
    {
        var adres = (tekst ?? "").Split(';')[0].Trim();
        if (adres.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
        {
            adres = adres[4..];
        }
        if (adres.Length == 0)
        {
            return null;
        }
        var pola = adres.Split(':');
        var host = pola[0].Trim();
        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
        {
            return null;
        }
        var port = KanalTcp.PortDomyslny;
        if (pola.Length > 1 && (!int.TryParse(pola[1].Trim(), out port) || port is < 1 or > 65535))
        {
            return null;
        }
        return (host, port);
    }

    /// <summary>Pomeg z adresem drukarki sieciowej – odrębny dla każdego stanowiska.</summary>
    public static int PomegAdresu(int stanowisko) => 500300 + stanowisko;

    public static KonfiguracjaFiskalna Z(Repozytoria.ParametryRepo p, Konfiguracja.UstawieniaProgramu u)
    {
        var port = p.Tresc(500100 + u.Stanowisko, "");
        var typ = port.Length > 0 ? port[0] : '0';
        // Layout of the stored port parameter: char 0 is the type, char 1 the COM digit, char 2
        // equal to '2' selects 2400 baud, char 3 the parity digit. Example: "4320" gives type '4',
        // COM3, 2400, parity 0.
        var com = port.Length > 1 && char.IsDigit(port[1]) ? "COM" + port[1] : "COM1";
        var predkosc = port.Length > 2 && port[2] == '2' ? 2400 : 9600;
        var parzystosc = port.Length > 3 && char.IsDigit(port[3]) ? port[3] - '0' : 1;

        var stawki = new Dictionary<char, char> { ['A'] = 'A', ['B'] = 'B' };
        var vat = p.Tresc(111112, "");
        if (vat.Length > 0)
        {
            // Once 111112 is set, the default A→A, B→B mapping is dropped entirely, not merged.
            stawki.Clear();
            // Parameter 111112 holds pairs per document rate in the order A B C D E F 0 Z. The
            // printer rate sits at the odd position 1, 3, 5, … of the pair. A space or a short
            // string leaves that document rate unmapped, and StawkaVt then throws for it.
            foreach (var (stawkaDokumentu, indeks) in "ABCDEF0Z".Select((s, i) => (s, i)))
            {
                if (vat.Length > indeks * 2 + 1 && vat[indeks * 2 + 1] != ' ')
                {
                    stawki[stawkaDokumentu] = char.ToUpperInvariant(vat[indeks * 2 + 1]);
                }
            }
        }

        var konfiguracja = new KonfiguracjaFiskalna
        {
            Typ = typ,
            Port = com,
            Predkosc = predkosc,
            Parzystosc = parzystosc,
            StawkiDrukarki = stawki,
            SerwisFiskalny = u.SerwisFiskalny,
            OnLine = u.DrukarkaOnLine,
        };

        // Drukarka za siecią: adres jest w parametrze PomegAdresu (500300+stanowisko),
        // przed ewentualnym średnikiem; bez adresu drukarka jest połączona kablem
        if (AdresSieciowy(p.Tresc(PomegAdresu(u.Stanowisko), "")) is (var host, var portT))
        {
            // Going networked forces type '4' unless the type is already 4 or 5, so Obslugiwana
            // holds for any network printer.
            konfiguracja = Kopia(konfiguracja, typ: konfiguracja.Typ is '4' or '5' ? konfiguracja.Typ : '4', host: host, portTcp: portT);
        }

        // Pole „Drukarka fiskalna": „brak"/„nie" wyłącza drukarkę, „podgląd"/„symulacja" to symulacja,
        // „COMn[:prędkość]" to port szeregowy, a adres – drukarka sieciowa
        var nazwa = u.DrukarkaFiskalna.Split(';')[0].Trim();
        if (nazwa.Length == 0)
        {
            return konfiguracja;
        }

        var klucz = nazwa.ToUpperInvariant();
        if (klucz is "BRAK" or "NIE")
        {
            // Type '0' with an empty host makes Brak true unless simulation was already on.
            return Kopia(konfiguracja, typ: '0', host: "");
        }
        if (klucz is "PODGLAD" or "PODGLĄD" or "SYMULACJA")
        {
            return Kopia(konfiguracja, symulacja: true);
        }
        if (klucz.StartsWith("COM"))
        {
            // The split is done on the original text so the speed after ':' keeps its digits. A
            // speed that does not parse keeps the speed derived from the port parameter.
            var p2 = nazwa.Split(':');
            return Kopia(konfiguracja,
                typ: konfiguracja.Typ is '4' or '5' ? konfiguracja.Typ : '4',
                port: p2[0].ToUpperInvariant(),
                predkosc: p2.Length > 1 && int.TryParse(p2[1], out var v) ? v : konfiguracja.Predkosc,
                host: "");
        }

        // Text that is not a valid address leaves the configuration untouched rather than failing.
        return AdresSieciowy(nazwa) is (var host2, var port2)
            ? Kopia(konfiguracja, typ: konfiguracja.Typ is '4' or '5' ? konfiguracja.Typ : '4', host: host2, portTcp: port2)
            : konfiguracja;
    }

    private static KonfiguracjaFiskalna Kopia(KonfiguracjaFiskalna k, char? typ = null, string? port = null, int? predkosc = null,
        string? host = null, int? portTcp = null, bool? symulacja = null) => new()
    {
        Typ = typ ?? k.Typ,
        Port = port ?? k.Port,
        Predkosc = predkosc ?? k.Predkosc,
        Parzystosc = k.Parzystosc,
        Host = host ?? k.Host,
        PortTcp = portTcp ?? k.PortTcp,
        Symulacja = symulacja ?? k.Symulacja,
        SerwisFiskalny = k.SerwisFiskalny,
        OnLine = k.OnLine,
        StawkiDrukarki = k.StawkiDrukarki,
    };
}

/// <summary>
/// Drukarka fiskalna w protokole POSNET: paragony, faktury, raport dobowy, szuflada i stan drukarki.
/// </summary>
public sealed class DrukarkaPosnet(IKanalFiskalny kanal, KonfiguracjaFiskalna konf)
{
    public static readonly TimeSpan CzasKrotki = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan CzasWydruku = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan CzasRaportu = TimeSpan.FromSeconds(60);

    public List<string> Dziennik { get; } = [];

    /// <summary>
    /// Random starting token, then cycles 1..9999: after 9999 comes 9999 % 9999 + 1 = 1. The value
    /// 0 marks "no token".
    /// </summary>
    private int _token = System.Random.Shared.Next(1, 9000);
    private bool Tokeny => konf.Tokeny;

    /// <summary>
    /// Jeden rozkaz z odpowiedzią. Nie przyszła odpowiedź – <c>null</c>.
    /// </summary>
    public PosnetOdpowiedz? Rozkaz(string tresc, TimeSpan czas, bool wymagany = true)
    {
        var token = Tokeny ? _token = (_token % 9999) + 1 : 0;
        var t = Tokeny ? PosnetRamka.ZTokenem(tresc, token) : tresc;
        PosnetOdpowiedz? odp;
        try
        {
            Dziennik.Add("→ " + Widoczne(tresc) + (Tokeny ? $"  @{token:0000}" : ""));
            kanal.Wyslij(PosnetRamka.Buduj(t));
            odp = Czekaj(token, czas);
        }
        catch (FiskalnaException e) when (Tokeny)
        {
            Dziennik.Add("← " + e.Message);
            odp = null;
        }
        if (odp is null && Tokeny)
        {
            odp = Odzyskaj(tresc, token, czas);
        }
        if (odp is null)
        {
            Dziennik.Add("← (brak odpowiedzi)");
            if (wymagany)
            {
                throw new FiskalnaException($"Drukarka fiskalna ({kanal.Opis}) nie odpowiada na rozkaz {Nazwa(tresc)}.");
            }
            // A missing optional reply is reported as an empty answer with the error flag set, so
            // callers test Blad instead of null.
            return new PosnetOdpowiedz("", new Dictionary<string, string>(), "", true);
        }
        if (odp.Blad && wymagany)
        {
            var opis = odp.OpisBledu;
            throw new FiskalnaException($"Drukarka fiskalna zgłosiła błąd {odp.KodBledu}{(opis.Length > 0 ? " – " + opis : "")} przy rozkazie {Nazwa(tresc)}.\n{Widoczne(odp.Tekst)}");
        }
        return odp;
    }

    /// <summary>
    /// Odpowiedź na ten rozkaz – odpowiedzi z innym tokenem (na wcześniejsze rozkazy) są pomijane.
    /// </summary>
    private PosnetOdpowiedz? Czekaj(int token, TimeSpan czas)
    {
        var termin = DateTime.UtcNow + czas;
        while (true)
        {
            var zostalo = termin - DateTime.UtcNow;
            if (zostalo <= TimeSpan.Zero)
            {
                return null;
            }
            var ramka = kanal.Odbierz(zostalo);
            if (ramka is null)
            {
                return null;
            }
            var odp = PosnetRamka.Parsuj(ramka);
            // A reply without a token is accepted as the answer, as is anything on an untokened
            // link. Only replies with a different token are skipped, and each skip still counts
            // against the same deadline.
            if (!Tokeny || odp.Token is null || odp.Token == token.ToString("0000", CultureInfo.InvariantCulture))
            {
                Dziennik.Add("← " + Widoczne(odp.Tekst) + (odp.CrcOk ? "" : "  (błędne CRC)"));
                return odp;
            }
            Dziennik.Add("← (odpowiedź @" + odp.Token + " na wcześniejszy rozkaz – pominięta) " + Widoczne(odp.Tekst));
        }
    }

    /// <summary>Połączenie zerwane (ConnectionReset) – rozłącz się, połącz od nowa, <c>rpt @nr</c> i ponów rozkaz.</summary>
    private PosnetOdpowiedz? Odzyskaj(string tresc, int token, TimeSpan czas)
    {
        if (!kanal.Odnow())
        {
            Dziennik.Add($"← (nie udało się ponownie połączyć)");
            return null;
        }
        Dziennik.Add($"→ rpt @{token:0000}  (ponowne połączenie – odczyt odpowiedzi na {Nazwa(tresc)})");
        try
        {
            // "rpt" with the same token asks the printer to repeat its answer to that token.
            // Resending the original command first could execute it twice.
            kanal.Wyslij(PosnetRamka.Buduj(PosnetRamka.ZTokenem("rpt\t", token)));
            // The short timeout is used for "rpt" itself, while a resend below gets the caller's
            // full timeout.
            var odp = Czekaj(token, CzasKrotki);
            if (odp is null)
            {
                return null;
            }
            // „ERR 13" na „rpt" – drukarka nie otrzymała rozkazu, więc wysyła się go ponownie z tym samym tokenem
            if (!odp.Rozkaz.Equals("ERR", StringComparison.OrdinalIgnoreCase) || odp.KodBledu != "13")
            {
                return odp;
            }
            Dziennik.Add($"→ {Widoczne(tresc)}  @{token:0000}  (ponownie – drukarka nie otrzymała rozkazu)");
            kanal.Wyslij(PosnetRamka.Buduj(PosnetRamka.ZTokenem(tresc, token)));
            return Czekaj(token, czas);
        }
        catch (FiskalnaException e)
        {
            Dziennik.Add("← " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The null-forgiving operator relies on wymagany defaulting to true, so Rozkaz either throws
    /// or returns a reply.
    /// </summary>
    private PosnetOdpowiedz Rozkaz(string rozkaz, params (string, string)[] pola) => Rozkaz(PosnetRamka.Tresc(rozkaz, pola), CzasKrotki)!;

    /// <summary>
    /// Paragon: „trpackinit", gdy wszystkie pozycje nieujemne są opakowaniami, w przeciwnym razie „trinit";
    /// towary idą rozkazem „trline", opakowania i kaucje rozkazem „trpack", a na koniec „trpayment" i „trend".
    /// </summary>
    public void Paragon(DaneParagonu p)
    {
        Przygotuj();

        // licznik paragonów sprzed wydruku – po błędzie pokazuje, czy paragon jednak został zamknięty
        int licznikWejsciowy = LicznikParagonow();
        // kaucja to osobna pozycja opakowania dopisana na koniec paragonu
        var pozycje = p.Pozycje.ToList();
        // All() over an empty set is true, so a receipt with only negative lines (or none) also
        // opens with "trpackinit".
        var sameOpakowania = p.Pozycje.Where(x => x.Ilosc >= 0).All(x => x.Opak != 0);
        // A deposit becomes an extra packaging line of type 4 priced at the deposit, appended
        // after all items. Lines that are already packaging keep their deposit in Kaucja.
        pozycje.AddRange(p.Pozycje.Where(x => x.Kaucja != 0 && x.Opak == 0)
            .Select(x => x with { Nazwa = "kaucja", Cena = x.Kaucja, Kaucja = 0, Opak = 4 }));

        try
        {
            Rozkaz(sameOpakowania ? "trpackinit" : "trinit");

            decimal opakSprzedaz = 0, opakZwrot = 0, sprzedaz = 0;

            foreach (var poz in pozycje)
            {
                // Negative lines are left out, except packaging of type 2.
                if (poz.Ilosc < 0 && poz.Opak != 2)
                {
                    continue;
                }
                if (poz.Opak is >= 1 and <= 4)
                {
                    var cena = poz.Cena;
                    decimal ilosc;
                    // Types 1 and 4, or a positive deposit, count as packaging issued at the line
                    // price and quantity.
                    if (poz.Opak == 1 || poz.Opak == 4 || poz.Kaucja > 0)
                    {
                        opakSprzedaz += poz.Ilosc * cena;
                        ilosc = poz.Ilosc;
                    }
                    else if (poz.Kaucja < 0)
                    {
                        // A negative deposit is a return valued at the deposit amount. The
                        // quantity stays as given.
                        cena = -poz.Kaucja;
                        opakZwrot += poz.Ilosc * cena;
                        ilosc = poz.Ilosc;
                    }
                    else
                    {
                        // Other returns (types 2 and 3) flip the sign, so a quantity of -2 is sent
                        // as 2 and added to returns.
                        opakZwrot += -poz.Ilosc * cena;
                        ilosc = -poz.Ilosc;
                    }
                    var wz = new List<(string Klucz, string Wartosc)> { ("na", "1"), ("pr", PosnetRamka.Grosze(cena)), ("il", PosnetRamka.Ilosc(ilosc)) };
                    // "ne" is sent for every packaging line except types 1 and 4.
                    if (poz.Opak != 1 && poz.Opak != 4)
                    {
                        wz.Add(("ne", "1"));
                    }
                    wz.Add(("wa", PosnetRamka.Grosze(ilosc * cena)));
                    wz.Add(("de", Utnij(poz.Nazwa.Trim(), 40)));
                    Rozkaz("trpack", wz.ToArray());
                    continue;
                }

                // Quantity is rounded to 2 places before both the sum and the frame, so "to" is
                // built from the same quantity the printer receives.
                var ilBrutto = Math.Round(poz.Ilosc, 2);
                sprzedaz += Math.Round(poz.Cena * ilBrutto, 2);
                Rozkaz("trline",
                    ("na", Nazwa40(poz.Nazwa)),
                    ("vt", konf.StawkaVt(poz.Vat)),
                    ("pr", PosnetRamka.Grosze(poz.Cena)),
                    ("il", PosnetRamka.Ilosc(ilBrutto)));
            }

            if (p.Nip.Trim().Length > 0)
            {
                // rozkaz opcjonalny; pominięcie go nie psuje paragonu
                Rozkaz(PosnetRamka.Tresc("trnipset", ("ni", p.Nip.Trim()), ("dw", "1")), CzasKrotki, wymagany: false);
            }

            // Example: items 30.00, packaging issued 2.00, packaging returned 1.00 gives 31.00.
            var naleznosc = opakSprzedaz - opakZwrot + sprzedaz;
            // For type '5' the payment amount is sent as 0, and "op" below carries the gross
            // issued packaging instead of the net.
            Rozkaz("trpayment", Platnosc(p.FormaPlatnosci, p.NazwaFormy, konf.Typ == '5' ? 0 : naleznosc, reszta: true));
            // to – sprzedaż, op – opakowania wydane, om – opakowania przyjęte
            Rozkaz(PosnetRamka.Tresc("trend",
                    ("to", PosnetRamka.Grosze(sprzedaz)),
                    ("op", PosnetRamka.Grosze(konf.Typ == '5' ? opakSprzedaz : opakSprzedaz - opakZwrot)),
                    ("om", PosnetRamka.Grosze(opakZwrot)),
                    ("fp", PosnetRamka.Grosze(naleznosc)),
                    ("fe", "0")),
                CzasWydruku);
        }
        catch (FiskalnaException e)
        {
            int licznik = LicznikParagonow();
            // A counter of -1 (unreadable) never counts as closed, so the receipt is cancelled.
            if (licznikWejsciowy >= 0 && licznik > licznikWejsciowy)
            {
                Dziennik.Add($"(licznik paragonów {licznikWejsciowy} → {licznik}: paragon został zamknięty w drukarce)");
                // Flagged as executed so the caller does not print the receipt again.
                throw new FiskalnaException($"Paragon został wydrukowany i zapisany w drukarce, ale wystąpił błąd: {e.Message}", wykonany: true, e);
            }
            // Cancelling happens only when the receipt is known not to be closed.
            Anuluj();
            throw;
        }
        // numer dokumentu w stopce paragonu (rozkazy opcjonalne; pominięcie nie psuje paragonu)
        Rozkaz(PosnetRamka.Tresc("trftrln", ("id", "39"), ("na", Utnij(p.NumerDokumentu.Trim(), 40))), CzasKrotki, wymagany: false);
        Rozkaz(PosnetRamka.Tresc("trftrend"), CzasWydruku, wymagany: false);
        // wysunięcie szuflady na koniec paragonu (rozkaz opcjonalny)
        Rozkaz(PosnetRamka.Tresc("opendrwr"), CzasKrotki, wymagany: false);
    }

    /// <summary>Faktura fiskalna: trfvinit → trfvbuyer → trfvnumber → trline… → trpayment → trend.</summary>
    public void Faktura(DaneFakturyFiskalnej f)
    {
        // Checked before any command, so nothing is opened on the printer without a NIP.
        if (f.Nip.Trim().Length == 0)
        {
            throw new FiskalnaException("Brak NIP nabywcy – faktury nie można wydrukować na drukarce fiskalnej.");
        }
        Przygotuj();
        try
        {
            Rozkaz(PosnetRamka.Tresc("trfvinit"), CzasWydruku);
            // nazwa i adres nabywcy – po dwie linie rozdzielone \n, każda ucięta do 55 znaków
            var nabywca = Utnij(f.Nazwa.Trim(), 55) + (f.Nazwa2.Trim().Length > 0 ? "\n" + Utnij(f.Nazwa2.Trim(), 55) : "");
            var adres = Utnij(f.KodMiasto.Trim(), 55) + "\n" + Utnij(f.Ulica.Trim(), 55);
            Rozkaz(PosnetRamka.Tresc("trfvbuyer", ("na", nabywca), ("ad", adres), ("ni", f.Nip.Trim()), ("sc", "0")));
            Rozkaz(PosnetRamka.Tresc("trfvnumber", ("nb", Utnij(f.Numer.Trim(), 40)), ("sc", "0")));

            decimal suma = 0;
            foreach (var poz in f.Pozycje)
            {
                if (poz.Ilosc < 0 || poz.Opak > 0)
                {
                    // na fakturze ujemne ilości i opakowania nie wchodzą
                    continue;
                }
                var ilosc = Math.Round(poz.Ilosc, 2);
                suma += Math.Round(poz.Cena * ilosc, 2);
                Rozkaz("trline",
                    ("na", Utnij($"{poz.Indeks.Trim()}-{poz.Nazwa.Trim()}", 39)),
                    ("vt", konf.StawkaVt(poz.Vat)),
                    ("pr", PosnetRamka.Grosze(poz.Cena)),
                    ("il", PosnetRamka.Ilosc(ilosc)));
            }
            Rozkaz("trpayment", Platnosc(f.FormaPlatnosci, f.NazwaFormy, suma, reszta: false));
            Rozkaz(PosnetRamka.Tresc("trend", ("to", PosnetRamka.Grosze(suma))), CzasWydruku);
        }
        catch (FiskalnaException)
        {
            Anuluj();
            throw;
        }
        // wysunięcie szuflady na koniec wydruku faktury (rozkaz opcjonalny)
        Rozkaz(PosnetRamka.Tresc("opendrwr"), CzasKrotki, wymagany: false);
    }

    /// <summary>Otwiera szufladę na pieniądze („opendrwr”).</summary>
    public void Szuflada() => Rozkaz(PosnetRamka.Tresc("opendrwr"), CzasKrotki);

    /// <summary>Data i godzina z zegara drukarki (pole „da” rozkazu „rtcget”).</summary>
    public string DataGodzina() => Rozkaz(PosnetRamka.Tresc("rtcget"), CzasKrotki).Pola.GetValueOrDefault("da", "");

    /// <summary>
    /// Stan drukarki po „scomm", uzupełniony „sdev", „sprn" i „scnt".
    /// Rozkazy uzupełniające są opcjonalne – przy błędzie zostaje –1.
    /// </summary>
    public StatusDrukarki Status()
    {
        var ogolny = Rozkaz(PosnetRamka.Tresc("scomm"), CzasKrotki);
        var dev = Rozkaz(PosnetRamka.Tresc("sdev"), CzasKrotki, wymagany: false);
        var prn = Rozkaz(PosnetRamka.Tresc("sprn"), CzasKrotki, wymagany: false);
        var liczniki = Rozkaz(PosnetRamka.Tresc("scnt"), CzasKrotki, wymagany: false);
        return new StatusDrukarki(
            ogolny.Flaga("fs"),
            ogolny.Liczba("ts"),
            ogolny.Flaga("hr"),
            ogolny.Pola.GetValueOrDefault("nu", ""),
            dev.Blad ? -1 : dev.Liczba("ds"),
            dev.Flaga("qe"),
            dev.Flaga("pe"),
            prn.Blad ? -1 : prn.Liczba("pr"),
            liczniki.Blad ? -1 : liczniki.Liczba("bn"),
            liczniki.Blad ? -1 : liczniki.Liczba("bt"));
    }

    /// <summary>
    /// Raport dobowy („dailyrep”) za podaną datę; wcześniej „prncancel” anuluje ewentualny niezamknięty wydruk.
    /// </summary>
    public void RaportDobowy(DateTime data)
    {
        // Optional so a printer with nothing to cancel, or an error reply, still lets the report
        // run.
        Rozkaz(PosnetRamka.Tresc("prncancel"), CzasKrotki, wymagany: false);
        Rozkaz(PosnetRamka.Tresc("dailyrep", ("da", data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))), CzasRaportu);
    }

    /// <summary>
    /// Przed wydrukiem: „prncancel" anuluje ewentualny niezamknięty wydruk, a „rtcget" sprawdza, czy drukarka odpowiada.
    /// </summary>
    private void Przygotuj()
    {
        Rozkaz(PosnetRamka.Tresc("prncancel"), CzasKrotki, wymagany: false);
        // Required: an unanswering printer fails here before a document is opened.
        Rozkaz(PosnetRamka.Tresc("rtcget"), CzasKrotki);
    }

    /// <summary>Licznik paragonów drukarki („bn” z rozkazu scnt); –1, gdy nie da się go odczytać.</summary>
    private int LicznikParagonow()
    {
        try
        {
            var odp = Rozkaz(PosnetRamka.Tresc("scnt"), CzasKrotki, wymagany: false);
            return odp.Blad ? -1 : odp.Liczba("bn");
        }
        catch (FiskalnaException)
        {
            return -1;
        }
    }

    /// <summary>„prncancel”: anuluje przerwany wydruk.</summary>
    private void Anuluj()
    {
        try
        {
            // The catch also swallows non-fiskalna errors so the original exception rethrown by
            // the caller is what surfaces.
            Rozkaz(PosnetRamka.Tresc("prncancel"), CzasKrotki, wymagany: false);
        }
        catch
        {
            // błąd anulowania nie przesłania pierwotnego błędu
        }
    }

    // Typ płatności („ty”) rozkazu trpayment wg symbolu formy płatności
    public static string TypPlatnosci(string forma) => (forma ?? "").Trim().ToUpperInvariant() switch
    {
        "G" => "0",
        "K" => "2",
        "P" or "" => "8",
        _ => "6",
    };

    private static (string, string)[] Platnosc(string forma, string nazwa, decimal kwota, bool reszta)
    {
        var ty = TypPlatnosci(forma);
        var wz = new List<(string, string)> { ("ty", ty), ("wa", PosnetRamka.Grosze(kwota)) };
        // nazwa formy płatności („na”) – poza gotówką
        if (ty != "0" && nazwa.Trim().Length > 0)
        {
            wz.Add(("na", Utnij(nazwa.Trim(), 25)));
        }
        if (reszta)
        {
            wz.Add(("re", "0"));
        }
        return [.. wz];
    }

    private static string Nazwa40(string s) => Utnij(s.Trim(), 40);

    /// <summary>
    /// Truncates at n characters with no marker, e.g. n = 3 turns "abcdef" into "abc".
    /// </summary>
    private static string Utnij(string s, int n) => s.Length <= n ? s : s[..n];

    private static string Nazwa(string tresc) => tresc.Split('\t')[0];

    private static string Widoczne(string s) => s.Replace("\t", " | ").Replace("\n", "⏎");
}
