using beldaLor.Core.Konfiguracja;

namespace beldaLor.Api;

/// <summary>Ustawienia serwera (plik ini [Serwer] nadpisuje domyślne).</summary>
public sealed class OpcjeSerwera
{
    public string Adres { get; set; } = "http://0.0.0.0:5080";   // adres:port nasłuchiwania
    public string Klucz { get; set; } = "";                      // klucz API
    public int StanowiskoBonow { get; set; } = 1;                // stanowisko dla logowania sesji/bonów
    public TimeSpan CzasSesji { get; set; } = TimeSpan.FromHours(12);

    /// <summary>Buduje opcje z pliku ini (sekcja [Serwer]).
    /// Port=&lt;lokalny port&gt; zastępuje domyślny adres, Adres= ma pierwszeństwo; Klucz= to klucz API.</summary>
    public static OpcjeSerwera ZPlikuIni(IniFile ini, UstawieniaProgramu u)
    {
        // bez komentarzy "; ..." za wartością
        string Cz(string klucz) => ini.Czytaj("Serwer", klucz, "").Split(';')[0].Trim();

        // The bon workstation defaults to the program's workstation unless StanowiskoBonow= holds
        // a positive number.
        var o = new OpcjeSerwera { StanowiskoBonow = u.Stanowisko };
        if (int.TryParse(Cz("Port"), out var p) && p > 0) o.Adres = $"http://0.0.0.0:{p}";
        if (Cz("Adres").Length > 0) o.Adres = Cz("Adres");
        // Klucz is always overwritten, so a missing entry leaves it empty.
        o.Klucz = Cz("Klucz");
        if (int.TryParse(Cz("StanowiskoBonow"), out var stan) && stan > 0) o.StanowiskoBonow = stan;
        // Only positive whole hours count; otherwise the 12-hour default stays.
        if (int.TryParse(Cz("CzasSesjiGodz"), out var godz) && godz > 0) o.CzasSesji = TimeSpan.FromHours(godz);
        return o;
    }
}
