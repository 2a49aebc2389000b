using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;

namespace beldaLor.Sala;

/// <summary>Obrazki klawiszy (jpg) – wyszukiwanie w katalogach programu (<see cref="Obrazki"/>) i odczyt.</summary>
public static class ObrazkiKlawiszy
{
    /// <summary>Plik obrazka klawisza albo null, gdy nie ma go w żadnym katalogu.</summary>
    public static string? Znajdz(Kontekst k, string bitmapa) => Obrazki.Znajdz(k.Ustawienia, bitmapa);

    /// <summary>
    /// Obrazek wczytany do pamięci (plik nie zostaje zablokowany); każde wywołanie daje nową kopię, którą
    /// wołający może zwolnić. Uszkodzony plik = null.
    /// </summary>
    public static Image? Wczytaj(string plik)
    {
        try
        {
            using var strumien = new MemoryStream(File.ReadAllBytes(plik));
            using var obraz = Image.FromStream(strumien);
            return new Bitmap(obraz);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Katalogi, w których szukane są obrazki (każdy także z podkatalogiem jpg).</summary>
    public static IEnumerable<string> Katalogi(Kontekst k) => Obrazki.Bazy(k.Ustawienia);

    /// <summary>Katalog, do którego kopiowane są wybrane obrazki: [NET] KatalogObrazkow, inaczej podkatalog jpg programu.</summary>
    public static string KatalogDocelowy(Kontekst k)
    {
        var u = k.Ustawienia;
        if (u.KatalogObrazkow.Trim().Trim('"').Length > 0) return u.KatalogObrazkow.Trim().Trim('"');
        return Path.Combine(Obrazki.Bazy(u).FirstOrDefault() ?? AppContext.BaseDirectory, "jpg");
    }
}
