/*
 * Builds one shared context over a single database handle: each repository is created on it, along
 * with the room price calculator, and the reception and bills logic receive the context itself.
 * Fiscalisation is created lazily on first read of Fiskalna, from the INI settings when Ini is set
 * or from defaults otherwise, and is cached until OdswiezFiskalna clears it. The logged-in
 * employee is also kept here.
 */
using weldaZa.Core.Dane;
using weldaZa.Core.Fiskalne;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;

namespace weldaZa.Core.Logika;

/// <summary>Kontekst logiki hotelowej – łączy repozytoria z wyliczaniem cen pokoi.</summary>
public sealed class Kontekst
{
    /// <summary>
    /// Cache behind Fiskalna; null means the next read builds a new instance.
    /// </summary>
    private Fiskalizacja? _fiskalna;

    public Kontekst(Baza baza)
    {
        Baza = baza;
        Pokoje = new PokojeRepo(baza);
        Goscie = new GoscieRepo(baza);
        Uslugi = new UslugiRepo(baza);
        Cennik = new CennikRepo(baza);
        Rezerwacje = new RezerwacjeRepo(baza);
        Raporty = new RaportyRepo(baza);
        Dokumenty = new DokumentyRepo(baza);
        Uzytkownicy = new UzytkownicyRepo(baza);
        Parametry = new ParametryRepo(baza);
        Dziennik = new DziennikRepo(baza);
        // Ceny is built from the Cennik property, so Cennik must already be assigned above this
        // line.
        Ceny = new CenyPokoi(Cennik);
        // Recepcja and Rachunki receive this context while it is still being built, so properties
        // assigned after this line (Kasa onward) are still null inside their constructors.
        Recepcja = new Recepcja(this);
        Rachunki = new Rachunki(this);
        Kasa = new KasaRepo(baza);
        UslugiOczekujace = new UslugiOczekujaceRepo(baza);
        Zestawienia = new ZestawieniaRepo(baza);
        Pokojowe = new PokojoweRepo(baza);
        Administracja = new AdministracjaRepo(baza);
        Korekty = new KorektyRepo(baza);
    }

    public Baza Baza { get; }
    public PokojeRepo Pokoje { get; }
    public GoscieRepo Goscie { get; }
    public UslugiRepo Uslugi { get; }
    public CennikRepo Cennik { get; }
    public RezerwacjeRepo Rezerwacje { get; }
    public RaportyRepo Raporty { get; }
    public DokumentyRepo Dokumenty { get; }
    public UzytkownicyRepo Uzytkownicy { get; }
    public ParametryRepo Parametry { get; }
    public DziennikRepo Dziennik { get; }
    public CenyPokoi Ceny { get; }
    public Recepcja Recepcja { get; }
    public Rachunki Rachunki { get; }
    public KasaRepo Kasa { get; }
    public UslugiOczekujaceRepo UslugiOczekujace { get; }
    public ZestawieniaRepo Zestawienia { get; }
    public PokojoweRepo Pokojowe { get; }
    public AdministracjaRepo Administracja { get; }
    public KorektyRepo Korekty { get; }
    /// <summary>Plik konfiguracyjny.</summary>
    public IniFile? Ini { get; set; }
    /// <summary>Fiskalizacja – tworzona na żądanie z ustawieniami z pliku konfiguracyjnego (lub domyślnymi, gdy go brak).</summary>
    public Fiskalizacja Fiskalna =>
        _fiskalna ??= new Fiskalizacja(Baza, Ini is not null ? UstawieniaFiskalne.ZPlikuIni(Ini) : new UstawieniaFiskalne());

    /// <summary>
    /// Call after changing Ini so the next Fiskalna read uses the new settings; instances callers
    /// already hold are not replaced.
    /// </summary>
    public void OdswiezFiskalna() => _fiskalna = null;

    /// <summary>Zalogowany pracownik (null do czasu poprawnego uwierzytelnienia).</summary>
    public Uzytkownik? Pracownik { get; set; }
    /// <summary>
    /// Gives 0 while no employee is logged in.
    /// </summary>
    public long IdPracownika => Pracownik?.Id ?? 0;
}
