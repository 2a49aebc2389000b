using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Sala;

/// <summary>Rachunek próbny dla klienta – bez rozliczenia z kasą (ten sam tekst co na ekranie stolików).</summary>
public static class RachunekProbny
{
    /// <summary>Linie rachunku: nagłówek, nazwa rachunku, stolik, pozycje (<see cref="SalaRepo.Pozycje"/>) z upustem,
    /// razem po upuście (upust pozycji albo upust gościa, plus kaucje) i kelner.</summary>
    public static List<string> Linie(IReadOnlyList<string> naglowek, string nazwa, Zamowienie zam, DataTable pozycje, Pracownik prac)
    {
        var linie = new List<string>();
        linie.AddRange(naglowek);
        linie.Add("");
        linie.Add(nazwa);
        linie.Add($"Stolik: {zam.Stolik}   zam. {zam.Id}   {DateTime.Now:yyyy-MM-dd HH:mm}");
        linie.Add(new string('-', 40));
        decimal razem = 0, poUpuscie = 0, kaucja = 0;
        foreach (DataRow r in pozycje.Rows)
        {
            linie.Add(TrescBonu.Utnij(r.Str("usluga").Trim(), 40).TrimEnd());
            var ileW = r.Dec("ilosc") * r.Dec("cena") * (100 - r.Dec("upust")) / 100;
            linie.Add($"{r.Dec("ilosc"),8:0.###} x {r.Dec("cena"),9:N2}" +
                      $"{(r.Dec("upust") != 0 ? $" -{r.Dec("upust"):0}%" : ""),6}" + $" {ileW,12:N2}");
            razem += r.Dec("cena") * r.Dec("ilosc");
            poUpuscie += ileW;
            kaucja += r.Dec("kaucja");
        }
        // upust którejkolwiek pozycji zastępuje upust gościa na całym zamówieniu
        bool upustPozycji = pozycje.Rows.Cast<DataRow>().Any(r => r.Dec("upust") != 0);
        decimal kwota = (upustPozycji ? poUpuscie : razem * (100 - zam.UpustGoscia) / 100) + kaucja;
        linie.Add(new string('-', 40));
        linie.Add($"RAZEM:{kwota.ToString("N2"),34}");
        linie.Add($"Kelner: {prac.Id} {prac.NazwaPelna}");
        return linie;
    }
}
