namespace weldaZa.Core.Fiskalne;

/// <summary>Paragon do wydrukowania na drukarce fiskalnej.</summary>
public sealed class ParagonFiskalny
{
    /// <summary>Numer dokumentu, do którego drukowany jest paragon.</summary>
    public string Numer { get; set; } = "";
    /// <summary>NIP nabywcy (pusty = bez NIP).</summary>
    public string Nip { get; set; } = "";
    public List<PozycjaParagonu> Pozycje { get; } = [];
    public List<PlatnoscParagonu> Platnosci { get; } = [];
    public decimal Suma => Pozycje.Sum(p => p.Wartosc);
}

/// <summary>Pozycja paragonu (rozkaz trline).</summary>
public sealed class PozycjaParagonu
{
    public string Nazwa { get; set; } = "";
    /// <summary>Litera stawki VAT programu.</summary>
    public string Vat { get; set; } = "";
    public decimal Ilosc { get; set; }
    public decimal Cena { get; set; }
    public decimal Wartosc { get; set; }
}

/// <summary>Płatność paragonu (rozkaz trpayment).</summary>
public sealed class PlatnoscParagonu
{
    /// <summary>Typ płatności POSNET (0 gotówka, 2 karta, …).</summary>
    public int Typ { get; set; }
    public decimal Kwota { get; set; }
    public string Nazwa { get; set; } = "";
}

/// <summary>Stawka VAT ustawiona w drukarce (z odpowiedzi vatget): indeks vt i procent (100 = zw., 101 = nieustawiona).</summary>
public readonly record struct StawkaDrukarki(int Indeks, decimal Procent)
{
    public char Litera => (char)('A' + Indeks);
}
