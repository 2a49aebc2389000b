using beldaLor.Core.Model;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Sala;

/// <summary>Wynik wydruku bonów: ile bonów wydrukowano, ile czeka (brak drukarki albo wydruk pominięty) i błędy.</summary>
public sealed class WynikBonow
{
    public int Wydrukowane { get; set; }
    public int Oczekujace { get; set; }
    public List<string> Bledy { get; } = new();
    /// <summary>Fałsz, gdy wydruk któregoś bonu skończył się błędem (bony oczekujące się nie liczą).</summary>
    public bool Ok => Bledy.Count == 0;
}

/// <summary>Bony kuchenne: nowe pozycje zamówienia i korekty drukowane na drukarkach bonów stanowiska, osobno dla każdego magazynu.</summary>
public sealed class BonyRepo
{
    readonly SalaRepo _sala;
    readonly ParametryRepo _parametry;

    public BonyRepo(SalaRepo sala, ParametryRepo parametry)
    {
        _sala = sala;
        _parametry = parametry;
    }

    /// <summary>Drukuje bony zamówienia. <paramref name="druk"/> wysyła linie na drukarkę i zwraca fałsz, gdy wydruk pominięto –
    /// pozycje zostają wtedy do wydruku. Wyjątek z <paramref name="druk"/> trafia do <see cref="WynikBonow.Bledy"/>.</summary>
    public WynikBonow Drukuj(Zamowienie z, Pracownik prac, int stanowisko, IReadOnlyList<string> nazwyDan, bool waskieBony, bool bezPolskich,
        Func<DrukarkaBonowDane, IReadOnlyList<string>, string, bool> druk)
    {
        var wynik = new WynikBonow();
        var drukarki = _parametry.DrukarkiBonow(stanowisko);
        foreach (var grupa in _sala.DoWydruku(z.Id).GroupBy(p => p.Magazyn))
        {
            var poz = grupa.ToList();
            var dlaMagazynu = drukarki.Where(d => d.ObslugujeMagazyn(grupa.Key)).ToList();
            if (dlaMagazynu.Count == 0)
            {
                wynik.Oczekujace++;
                continue;
            }
            string magazyn = _parametry.PelnaNazwaMagazynu(grupa.Key);
            int kol = poz[0].Kolejnosc;
            string danie = kol > 0 && kol <= nazwyDan.Count ? nazwyDan[kol - 1] : "";
            try
            {
                long nr = _sala.NastepnyNumerBonu(magazyn);
                var linie = TrescBonu.Buduj(magazyn, z.Id, prac.Id, prac.NazwaPelna, z.Stolik, danie, nr, poz,
                    waskieBony, bezPolskich, nazwyDan.Count > 0, nazwyDan, DateTime.Now);
                string tytul = $"Bon {nr} – {magazyn}, stolik {z.Stolik}";
                bool wydrukowano = false;
                foreach (var d in dlaMagazynu)
                    wydrukowano |= druk(d, linie, tytul);
                if (!wydrukowano)
                {
                    wynik.Oczekujace++;
                    continue;
                }
                _sala.PoWydruku(z.Id, prac.Id, poz);
                _sala.ZapiszTrescBonu(prac.Id, linie);
                wynik.Wydrukowane++;
            }
            catch (Exception ex)
            {
                wynik.Bledy.Add($"Bon {magazyn}: {ex.Message}");
            }
        }
        return wynik;
    }
}
