using beldaLor.Core.Dane;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Okno aktualizacji struktury bazy: lista brakujących zmian, dziennik i przyciski.</summary>
public sealed partial class FormAktualizacjaBazy
{
    /// <summary>Aktualizacja z menu (procedura 9888): zmiany sprawdzane po otwarciu okna.</summary>
    public FormAktualizacjaBazy(Baza baza) : this(baza, false, null) { }

    /// <summary>
    /// <paramref name="przyStarcie"/> – okno przy starcie programu: zamiast „Zamknij” są „Uruchom program”
    /// i „Zakończ program” (<see cref="Kontynuuj"/> = false). <paramref name="zmiany"/> – zmiany już wykryte;
    /// null = sprawdzenie po otwarciu okna.
    /// </summary>
    public FormAktualizacjaBazy(Baza baza, bool przyStarcie, List<ZmianaStruktury>? zmiany)
    {
        _baza = baza;
        Ui.UstawFormularz(this, $"Aktualizacja struktury bazy {baza.Ustawienia.Baza}", new Size(760, 540), true);
        if (przyStarcie)
        {
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
        }

        _naglowek = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10, 8, 10, 0), Font = Ui.CzcionkaPogrubiona };
        _lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        _log = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Font = new Font("Consolas", 9f), BackColor = SystemColors.Window
        };
        _aktualizuj = Ui.PrzyciskGlowny("Aktualizuj bazę", (_, _) => Aktualizuj(), 130);
        _aktualizuj.Enabled = false;
        _kopia = Ui.Przycisk("Kopia bazy…", (_, _) => Kopia(), 110);
        _zamknij = Ui.Przycisk(przyStarcie ? "Uruchom program" : "Zamknij", (_, _) => Close(), 130);

        var pasek = przyStarcie
            ? Ui.PasekPrzyciskow(_zamknij, Ui.Przycisk("Zakończ program", (_, _) => { Kontynuuj = false; Close(); }, 130), _aktualizuj, _kopia)
            : Ui.PasekPrzyciskow(_zamknij, _aktualizuj, _kopia);

        // Kolejność dokowania: lista (Fill) dodana pierwsza zajmuje miejsce między nagłówkiem a dziennikiem.
        Controls.Add(_lista);
        Controls.Add(_log);
        Controls.Add(_naglowek);
        Controls.Add(pasek);

        // W trakcie pracy okna nie można zamknąć (także „Zakończ program” i krzyżykiem).
        FormClosing += (_, e) =>
        {
            if (!_praca) return;
            e.Cancel = true;
            Kontynuuj = true;
        };
        Shown += (_, _) =>
        {
            if (zmiany is not null) Pokaz(zmiany);
            else Sprawdz();
        };
    }
}
