/*
 * Holds the single shared set of repositories and settings built over one `Baza`, plus the
 * currently logged-in worker. The constructor wires repositories in dependency order, so that
 * `Parametry`, `Dziennik`, `Sala`, `Raporty` and `Rozliczenie` exist before the repositories that
 * take them. `KlientKsef` and `KonfiguracjaFiskalna` build fresh objects from the current settings
 * on each call. Worker changes go through `UstawPracownika`, which notifies `ZmienionoPracownika`
 * subscribers.
 */
using System;
using beldaLor.Core.Dane;
using beldaLor.Core.Sala;
using beldaLor.Core.Model;
using beldaLor.Core.Ksef;
using beldaLor.Core.Fiskalne;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Logika;

public sealed class Kontekst
{
    public Baza Baza { get; }
    public UstawieniaProgramu Ustawienia { get; }
    public ParametryRepo Parametry { get; }
    public PracownicyRepo Pracownicy { get; }
    public DziennikRepo Dziennik { get; }
    public DokumentyRepo Dokumenty { get; }
    public KsefRepo Ksef { get; }
    public NarzedziaRepo Narzedzia { get; }
    public RaportyRepo Raporty { get; }
    public SlownikiRepo Slowniki { get; }
    public SalaRepo Sala { get; }
    public PlanRepo Plan { get; }
    public RozliczenieRepo Rozliczenie { get; }
    public ZmianaRepo Zmiana { get; }
    public BonyRepo Bony { get; }
    public RezerwacjeRepo Rezerwacje { get; }
    public InwentaryzacjaRepo Inwentaryzacja { get; }
    public ZakupyRepo Zakupy { get; }
    public FakturyRepo Faktury { get; }

    /// <summary>
    /// Order matters because each repository receives the property values as they stand at that
    /// moment. Moving, for example, `Bony` above `Sala`, or `Plan` above `Raporty`, would hand it a
    /// null dependency. `Zakupy` also copies `ZmianaCenyZakupuPrzyDopisaniu` from the settings
    /// once, at construction.
    /// </summary>
    public Kontekst(Baza baza, UstawieniaProgramu ustawienia)
    {
        Baza = baza;
        Ustawienia = ustawienia;
        Parametry = new ParametryRepo(baza);
        Pracownicy = new PracownicyRepo(baza);
        Dziennik = new DziennikRepo(baza);
        Dokumenty = new DokumentyRepo(baza);
        Raporty = new RaportyRepo(baza, Parametry);
        Slowniki = new SlownikiRepo(baza);
        Sala = new SalaRepo(baza, Parametry);
        Rozliczenie = new RozliczenieRepo(baza, Parametry);
        Zmiana = new ZmianaRepo(baza);
        Bony = new BonyRepo(Sala, Parametry);
        Rezerwacje = new RezerwacjeRepo(baza, Dziennik);
        Inwentaryzacja = new InwentaryzacjaRepo(baza, Parametry, Raporty);
        Faktury = new FakturyRepo(baza, Parametry, Rozliczenie);
        Narzedzia = new NarzedziaRepo(baza, Parametry);
        Plan = new PlanRepo(baza, Parametry, Raporty, Rozliczenie);
        Ksef = new KsefRepo(baza);
        Zakupy = new ZakupyRepo(baza, Parametry, Dziennik)
        {
            ZmianaCenyPrzyDopisaniu = ustawienia.ZmianaCenyZakupuPrzyDopisaniu
        };
    }

    /// <summary>
    /// A new client is created on every call from `Ustawienia.Ksef`, so callers do not share
    /// connection state through this context.
    /// </summary>
    public KlientInKsef KlientKsef() => new(Ustawienia.Ksef);

    /// <summary>
    /// The fiscal configuration is rebuilt from `Parametry` and `Ustawienia` on each call rather
    /// than cached.
    /// </summary>
    public KonfiguracjaFiskalna KonfiguracjaFiskalna() => Fiskalne.KonfiguracjaFiskalna.Z(Parametry, Ustawienia);

    public event EventHandler? ZmienionoPracownika;
    public Model.Pracownik? Pracownik { get; set; }

    // Zdarzenie (zamiast wołania piętrowego), żeby ekran logowania i czytnik kart nie zależały od ekranu sali.
    public void UstawPracownika(Model.Pracownik p)
    {
        // The property is assigned before the event fires, so handlers already read the new
        // worker. Setting `Pracownik` directly raises no event.
        Pracownik = p;
        ZmienionoPracownika?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Yields 0 when no worker is set, which callers can treat as "nobody logged in".
    /// </summary>
    public long IdPracownika => Pracownik?.Id ?? 0;

    public static class Zdarzenia
    {
        public const int Start = 1;
        public const int Korekta = 611;
        public const int UsuniecieZamowienia = 612;
        public const int PodzialZamowienia = 613;
        public const int ZlaczenieZamowien = 614;
        public const int PonownyParagon = 615;
        public const int BladFiskalnej = 616;
        public const int RezerwacjaDodanie = 630;
        public const int PrzejecieZamowienia = 712;
        public const int Szuflada = 688;
        public const int RachunekProbny = 49000;
    }
}
