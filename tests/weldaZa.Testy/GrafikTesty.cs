using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using weldaZa.Core.Model;
using weldaZa.Kontrolki;
using Xunit;

namespace weldaZa.Testy;

/// <summary>
/// GrafikControl: mysz i klawiatura zgłaszają zdarzenia, z których korzysta FormGrafik.
/// Zdarzenia myszy i klawiatury podawane są przez chronione metody kontrolki (OnMouseDown…),
/// tak jak robi to Windows Forms. Geometria: kolumna pokoi 120 px, linijka dat 40 px,
/// dzień 34 px, wiersz 22 px – pokój 101 w wierszu y 40–61, pokój 102 w wierszu y 62–83.
/// </summary>
public sealed class GrafikTesty
{
    private static readonly DateTime Start = new(2026, 3, 2);
    private readonly Pokoj _p101 = new() { Id = 1, Numer = "101", Typ = "2" };
    private readonly Pokoj _p102 = new() { Id = 2, Numer = "102", Typ = "2" };
    private readonly PozycjaGrafiku _pozycja;
    private readonly GrafikControl _g = new() { Size = new Size(900, 300) };

    public GrafikTesty()
    {
        // pobyt w pokoju 101 od Start+2 na 3 doby: pasek od x=205 do x=306, y 42–59
        _pozycja = new PozycjaGrafiku
        {
            Rezerwacja = new Rezerwacja { Id = 7, PokojId = 1, Data = Start.AddDays(2), IloscDni = 3, Rodzaj = "R" },
            NrPokoju = "101", Gosc = "Kowalski Jan", Miasto = "Kraków",
        };
        _g.Start = Start;
        _g.UstawDane([_p101, _p102], [_pozycja]);
    }

    /// <summary>Środek dnia o indeksie i (od Start).</summary>
    private static int X(int dzien) => 120 + dzien * 34 + 17;

    private void Wyslij(string metoda, EventArgs e) =>
        typeof(Control).GetMethod(metoda, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_g, [e]);

    private void Przeciagnij(int x0, int y0, int x1, int y1, MouseButtons przycisk = MouseButtons.Left)
    {
        Wyslij("OnMouseDown", new MouseEventArgs(przycisk, 1, x0, y0, 0));
        Wyslij("OnMouseMove", new MouseEventArgs(przycisk, 0, x1, y1, 0));
        Wyslij("OnMouseUp", new MouseEventArgs(przycisk, 1, x1, y1, 0));
    }

    [Fact]
    public void LewyPrzycisk_NowaRezerwacja_Otwarcie_ZmianaTerminu()
    {
        var nowe = new List<ZaznaczenieEventArgs>();
        var otwarte = new List<PozycjaEventArgs>();
        var zmiany = new List<ZmianaTerminuEventArgs>();
        _g.NowaRezerwacja += (_, e) => nowe.Add(e);
        _g.OtworzPozycje += (_, e) => otwarte.Add(e);
        _g.ZmianaTerminu += (_, e) => zmiany.Add(e);

        // przeciągnięcie w pustym wierszu 102 od dnia 1 do dnia 4 (wstecz też) = przyjazd Start+1, 3 doby
        Przeciagnij(X(1), 70, X(4), 70);
        Przeciagnij(X(4), 70, X(1), 70);
        // kliknięcie bez ruchu nie zakłada rezerwacji
        Przeciagnij(X(8), 70, X(8), 70);
        Assert.Equal(2, nowe.Count);
        Assert.All(nowe, e => Assert.Equal((_p102, Start.AddDays(1), 3), (e.Pokoj, e.Od, e.Doby)));

        // dwuklik na pasku otwiera pozycję, na pustym polu – nic
        Wyslij("OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 250, 50, 0));
        Wyslij("OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, X(10), 50, 0));
        Assert.Same(_pozycja, Assert.Single(otwarte).Pozycja);

        // przesunięcie paska o dzień w prawo i wiersz niżej: pokój 102 od Start+3, te same 3 doby
        Przeciagnij(250, 50, 250 + 34, 72);
        // chwyt za koniec paska i dwa dni w prawo: ten sam pokój i dzień przyjazdu, 5 dób
        Przeciagnij(304, 50, 304 + 68, 50);
        // upuszczenie w tym samym miejscu nie zgłasza zmiany
        Przeciagnij(250, 50, 255, 50);
        Assert.Equal(2, zmiany.Count);
        Assert.Equal((_p102, Start.AddDays(3), 3), (zmiany[0].NowyPokoj, zmiany[0].NowaData, zmiany[0].NoweDni));
        Assert.Equal((_p101, Start.AddDays(2), 5), (zmiany[1].NowyPokoj, zmiany[1].NowaData, zmiany[1].NoweDni));
        Assert.All(zmiany, e => Assert.Same(_pozycja, e.Pozycja));
    }

    [Fact]
    public void PrawyPrzycisk_MenuPozycjiPokojuIDnia()
    {
        var menu = new List<object>();
        _g.MenuPozycji += (_, e) => menu.Add(e.Pozycja);
        _g.MenuPokoju += (_, e) => menu.Add((e.Pokoj, e.Dzien));
        _g.MenuDnia += (_, e) => menu.Add(e.Dzien);
        void Prawy(int x, int y) => Wyslij("OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, x, y, 0));

        Prawy(250, 50);     // pasek
        Prawy(X(8), 70);    // pusty wiersz 102, dzień 8
        Prawy(40, 70);      // numer pokoju 102
        Prawy(X(5), 20);    // linijka dat, dzień 5
        Prawy(X(5), 290);   // pod ostatnim pokojem – nic

        Assert.Equal(new object[] { _pozycja, (_p102, (DateTime?)Start.AddDays(8)), (_p102, (DateTime?)null), Start.AddDays(5) }, menu);
    }

    [Fact]
    public void LinijkaDatIKlawiatura_Plan_Fraza_Esc()
    {
        var plany = new List<PlanEventArgs>();
        var nowe = new List<ZaznaczenieEventArgs>();
        var filtr = 0;
        _g.PlanRezerwacji += (_, e) => plany.Add(e);
        _g.NowaRezerwacja += (_, e) => nowe.Add(e);
        _g.FiltrZmieniony += (_, _) => filtr++;
        void Klawisz(Keys k) => Wyslij("OnKeyDown", new KeyEventArgs(k));

        // przeciągnięcie po linijce dat od dnia 1 do 4: wolny w całym okresie jest tylko pokój 102
        Przeciagnij(X(1), 20, X(4), 20);
        var plan = Assert.Single(plany);
        Assert.Equal((Start.AddDays(1), 3, 1), (plan.Od, plan.Doby, plan.WolnePokoje));
        Assert.True(_g.PlanAktywny);
        Assert.Equal((Start.AddDays(1), 3), _g.ZaznaczonyZakres);
        // kliknięcie zielonego terminu w wierszu 102 zakłada rezerwację na okres planu
        Przeciagnij(X(2), 70, X(2), 70);
        Assert.Equal((_p102, Start.AddDays(1), 3), (Assert.Single(nowe).Pokoj, nowe[0].Od, nowe[0].Doby));

        // pisanie zawęża pozycje; Backspace cofa znak
        foreach (var z in "krakx") Wyslij("OnKeyPress", new KeyPressEventArgs(z));
        Assert.Equal(("krakx", 0), (_g.Fraza, _g.IloscPasujacych));
        Klawisz(Keys.Back);
        Assert.Equal(("krak", 1), (_g.Fraza, _g.IloscPasujacych));
        Assert.Equal(6, filtr);

        // Esc czyści najpierw frazę, potem plan
        Klawisz(Keys.Escape);
        Assert.Equal("", _g.Fraza);
        Assert.True(_g.PlanAktywny);
        Klawisz(Keys.Escape);
        Assert.False(_g.PlanAktywny);
        Assert.Equal("", plany.Last().Podsumowanie);

        // strzałki i PgDn przesuwają początek grafiku
        Klawisz(Keys.Right);
        Klawisz(Keys.PageDown);
        Assert.Equal(Start.AddDays(8), _g.Start);
    }
}
