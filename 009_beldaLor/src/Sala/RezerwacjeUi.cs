using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>
/// Rezerwacje stolików po stronie stanowiska: ostrzeżenia na ekranie sali, źródło wpisu w dzienniku,
/// kolory stanów i zapis z pytaniem przy kolizji (serwer telefonów robi to samo w NajblizszeRezerwacje/ZapiszRezerwacje).
/// </summary>
public static class RezerwacjeUi
{
    /// <summary>Najbliższe rezerwacje na stolikach (klucz = stolik); błąd odczytu nie blokuje ekranu sali.</summary>
    public static Dictionary<string, Rezerwacja> Najblizsze(Kontekst k)
    {
        try
        {
            return k.Rezerwacje.Najblizsze(DateTime.Now, k.Ustawienia.Rezerwacje.OstrzezenieMinut, k.Ustawienia.FiliaStanowiska);
        }
        catch
        {
            return new Dictionary<string, Rezerwacja>();
        }
    }

    /// <summary>Skąd zmiana (kolumna rezstollog.skad): numer stanowiska.</summary>
    public static string Skad(Kontekst k) => "stanowisko " + k.Ustawienia.Stanowisko;

    /// <summary>Kolor stanu: R zarezerwowana, P przyszli, N nie przyszli, O odwołana.</summary>
    public static Color KolorStanu(string stan) => stan switch
    {
        "R" => Color.FromArgb(128, 52, 160),   // jak pasek rezerwacji na klawiszu stolika
        "P" => Color.SeaGreen,
        "N" => Color.Firebrick,
        "O" => Color.Gray,
        _ => Color.Black
    };

    /// <summary>
    /// Zapis rezerwacji; przy rezerwacji innego gościa na ten stolik pyta i zapisuje mimo kolizji.
    /// false = nie zapisano (komunikat już pokazany albo operator zrezygnował).
    /// </summary>
    public static bool Zapisz(IWin32Window w, Kontekst k, Rezerwacja r, long kto)
    {
        try
        {
            try
            {
                k.Rezerwacje.Zapisz(r, kto, Skad(k));
            }
            catch (KolizjaRezerwacjiException ex)
            {
                var lista = string.Join("\n", ex.Kolizje.Select(x => "• " + x.Opis));
                if (!Ui.Pytanie(w, "Stolik ma w tym czasie inną rezerwację:\n\n" + lista + "\n\nZapisać mimo to?", "Rezerwacja stolika")) return false;
                k.Rezerwacje.Zapisz(r, kto, Skad(k), mimoKolizji: true);
            }
            return true;
        }
        catch (InvalidOperationException ex)
        {
            Ui.Uwaga(w, ex.Message, "Rezerwacja stolika");
            return false;
        }
        catch (Exception ex)
        {
            Ui.Blad(w, "Zapis rezerwacji nie powiódł się:\n\n" + ex.Message, "beldaLor – błąd");
            return false;
        }
    }
}
