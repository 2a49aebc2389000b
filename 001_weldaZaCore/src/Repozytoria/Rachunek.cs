namespace weldaZa.Core.Repozytoria;

/// <summary>Pozycja wystawianego rachunku (wiersz obroty).</summary>
public sealed class PozycjaRachunku
{
    /// <summary>Symbol usługi (slusl.ind_typ), np. „POKÓJ”, „OPLKLM”.</summary>
    public string IndTyp { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public decimal Ilosc { get; set; }
    /// <summary>Cena jednostkowa brutto przed upustem.</summary>
    public decimal Cena { get; set; }
    /// <summary>Upust w procentach.</summary>
    public decimal Upust { get; set; }
    /// <summary>Litera stawki VAT (A..F, 0, Z).</summary>
    public string Vat { get; set; } = "";
    public string Jm { get; set; } = "";
    public string Pkwiu { get; set; } = "";
    public string Grupa { get; set; } = "";
    public string Dopisek { get; set; } = "";
    public bool Gastro { get; set; }
    /// <summary>Id usługi ze słownika slusl (obroty.idt).</summary>
    public long UslugaId { get; set; }
    /// <summary>Id wpisów uslczeka rozliczanych tą pozycją.</summary>
    public List<long> Oczekujace { get; set; } = [];
    /// <summary>Pozycja za pokój (z meldunku).</summary>
    public bool ZaPokoj { get; set; }
    /// <summary>Id dokumentu zaliczki rozliczanej tą pozycją.</summary>
    public long IdZaliczki { get; set; }
    /// <summary>0 – zwykła, 1 – pozycja odwracająca pierwotną, 2 – pozycja dokumentu korygowanego.</summary>
    public int Korekta { get; set; }

    /// <summary>Wartość: ilość × cena po upuście zaokrąglona do groszy (jak w UslugaOczekujaca).</summary>
    public decimal Wartosc => Math.Round(Ilosc * Math.Round(Cena * (100m - Upust) / 100m, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
}

/// <summary>Wpłata do wystawianego rachunku.</summary>
public sealed class Platnosc
{
    /// <summary>Kod formy płatności (litera, „G” = gotówka).</summary>
    public string Forma { get; set; } = "G";
    public decimal Kwota { get; set; }
    /// <summary>Numer podany przy formie płatności.</summary>
    public string Numer { get; set; } = "";
}

/// <summary>Nierozliczony meldunek (rezerwacje) płatnika do rachunku za pokój.</summary>
public sealed class MeldunekDoRozliczenia
{
    /// <summary>rezerwacje.id</summary>
    public long Id { get; set; }
    public long PokojId { get; set; }
    /// <summary>Numer pokoju.</summary>
    public string Pokoj { get; set; } = "";
    /// <summary>Z – meldunek, M – godzinowy, R – rezerwacja.</summary>
    public string Rodzaj { get; set; } = "";
    public DateTime Data { get; set; }
    public int IloscDni { get; set; }
    /// <summary>Godzina przyjazdu „hhmm”.</summary>
    public string Godzina { get; set; } = "";
    /// <summary>Cena; ujemna oznacza rodzaj ceny pokoju.</summary>
    public decimal Cena { get; set; }
    public long GoscId { get; set; }
    public string Gosc { get; set; } = "";
    /// <summary>Id przedpłaty w raporcie kasowym.</summary>
    public long Rekasy { get; set; }
    public bool Zaznaczony { get; set; }
}

/// <summary>Rodzaj dokumentu (wiersz dokseth).</summary>
public sealed class RodzajDokumentu
{
    public long Id { get; set; }
    public string Nazwa { get; set; } = "";
    public string Symbol { get; set; } = "";
    /// <summary>Ostatni nadany numer.</summary>
    public long Numer { get; set; }
    public bool Korekta { get; set; }
    public bool WymagaNip { get; set; }
    /// <summary>dokseth.fiskal: „1”, „2”, „3” – paragon fiskalny, inaczej bez.</summary>
    public string Fiskal { get; set; } = "";
    /// <summary>Wzór numeru (#N, #D, #M, #r, #R).</summary>
    public string Wzor { get; set; } = "";
    /// <summary>Rodzaj, z którym dzielony jest licznik numerów (0 = własny).</summary>
    public long WspolneId { get; set; }

    public override string ToString() => $"{Symbol} – {Nazwa}";
}

/// <summary>Wystawiany rachunek.</summary>
public sealed class Rachunek
{
    public long PlatnikId { get; set; }
    public RodzajDokumentu Rodzaj { get; set; } = new();
    public List<PozycjaRachunku> Pozycje { get; set; } = [];
    public DateTime DataSprzedazy { get; set; } = DateTime.Today;
    public DateTime Termin { get; set; } = DateTime.Today;
    /// <summary>Forma płatności dokumentu (dokument.spzaplaty).</summary>
    public string FormaPlatnosci { get; set; } = "G";
    public List<Platnosc> Platnosci { get; set; } = [];
    /// <summary>Przedpłaty meldunków zaliczone na rachunek.</summary>
    public decimal Przedplata { get; set; }
    public string NrOryginalu { get; set; } = "";
    public DateTime? DataOryginalu { get; set; }
    public string Dopisy1 { get; set; } = "";
    public string Dopisy2 { get; set; } = "";
    /// <summary>Numer wpisany ręcznie (null = kolejny z numeracji).</summary>
    public long? NumerReczny { get; set; }
    /// <summary>Numer ręczny zapisywany jako bieżący stan numeracji.</summary>
    public bool ZapamietajNumer { get; set; }
    /// <summary>Meldunki rozliczane rachunkiem.</summary>
    public List<MeldunekDoRozliczenia> Meldunki { get; set; } = [];

    public decimal Kwota => Pozycje.Sum(p => p.Wartosc);
    public decimal Zaplacono => Platnosci.Sum(p => p.Kwota);
}
