using weldaZa.Core.Dane;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Budowa okna aktualizacji bazy: lista zmian, dziennik wykonania i przyciski.</summary>
public sealed partial class FormAktualizacjaBazy
{
    /// <param name="przyStarcie">Okno pokazane przy starcie programu – zamknięcie oznacza dalszą pracę,
    /// a osobny przycisk kończy program.</param>
    /// <param name="zmiany">Wynik już wykonanego sprawdzenia; null – sprawdzenie po otwarciu okna.</param>
    public FormAktualizacjaBazy(Baza baza, bool przyStarcie, List<ZmianaStruktury>? zmiany)
    {
        _baza = baza;
        Ui.UstawFormularz(this, "Aktualizacja struktury bazy danych", new Size(860, 560));
        _aktualizuj = Ui.PrzyciskGlowny("Aktualizuj", (_, _) => Aktualizuj(), 120);
        _aktualizuj.Enabled = false;
        _kopia = Ui.Przycisk("Kopia bazy…", (_, _) => Kopia(), 120);
        _zamknij = Ui.Przycisk(przyStarcie ? "Kontynuuj" : "Zamknij", (_, _) => Close(), 110);
        Kontynuuj = true;

        var podzial = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };
        podzial.Panel1.Controls.Add(_lista);
        podzial.Panel2.Controls.Add(_log);
        _naglowek.Padding = new Padding(8, 4, 8, 0);
        var pasek = Ui.PasekPrzyciskow(_zamknij, _kopia, _aktualizuj);
        if (przyStarcie)
        {
            var zakoncz = Ui.Przycisk("Zakończ program", (_, _) => { Kontynuuj = false; Close(); }, 130);
            zakoncz.Margin = new Padding(4, 4, 60, 4);
            pasek.Controls.Add(zakoncz);
        }
        Controls.Add(podzial);
        Controls.Add(_naglowek);
        Controls.Add(pasek);

        Load += (_, _) =>
        {
            if (zmiany != null) Pokaz(zmiany);
            else Sprawdz();
        };
        // W trakcie kopii lub aktualizacji okna nie można zamknąć.
        FormClosing += (_, e) => { if (_praca) e.Cancel = true; };
    }
}
