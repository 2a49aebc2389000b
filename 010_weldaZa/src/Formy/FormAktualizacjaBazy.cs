/*
 * Compares the connected database's structure with what the program expects and applies the
 * additions it reports. Pending changes appear in a list, and progress goes to a timestamped log.
 * PrzyStarcie runs the check before the main program starts and opens this window only for
 * significant differences. Long operations go through Praca, which runs them off the UI thread and
 * feeds their messages back through Dopisz. After an update the form re-runs the check, so the
 * list, header and update button show what is still missing.
 */
using weldaZa.Core.Dane;
using weldaZa.Core.Konfiguracja;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Porównanie struktury bazy z programem i aktualizacja (brakujące tabele, kolumny, indeksy, ALTER-y).
/// Zmiany tylko DODAJĄ brakujące elementy – nic nie usuwa ani nie zmienia istniejących.
/// </summary>
public sealed partial class FormAktualizacjaBazy : Form
{
    private readonly Baza _baza;
    private readonly ListBox _lista = new()
    {
        Dock = DockStyle.Fill,
        HorizontalScrollbar = true,
        Font = new Font("Cascadia Mono", 9.5f),
    };
    private readonly TextBox _log = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        ReadOnly = true,
        Font = new Font("Cascadia Mono", 9.5f),
    };
    private readonly Label _naglowek = new() { Dock = DockStyle.Top, Height = 60, Padding = new Padding(0, 4, 0, 0) };
    private readonly Button _aktualizuj;
    private readonly Button _kopia;
    private readonly Button _zamknij;
    /// <summary>
    /// Last change list shown. Its count decides whether the update button is enabled after a
    /// backup, and the update confirmation quotes it.
    /// </summary>
    private List<ZmianaStruktury> _zmiany = [];
    /// <summary>
    /// Set only while Praca is running a background task.
    /// </summary>
    private bool _praca;

    /// <summary>Czy po tym oknie program ma działać dalej.</summary>
    public bool Kontynuuj { get; private set; }

    /// <summary>
    /// Wywoływane przy pierwszym uruchomieniu nowej wersji programu: przy istotnych różnicach struktury
    /// pokazuje okno od razu. Zwraca false, gdy program ma nie działać dalej.
    /// </summary>
    public static bool PrzyStarcie(Baza baza, IniFile ini)
    {
        // A value that starts with 0 after trimming, e.g. " 0", turns the startup check off. A
        // missing key reads as "1", so the check is on by default.
        if (ini.Czytaj("NET", "SprawdzStrukture", "1").Trim().StartsWith('0'))
            return true;
        List<ZmianaStruktury> zmiany;
        try
        {
            zmiany = new AktualizacjaBazy(baza).Sprawdz();
        }
        catch
        {
            return true;    // nie udało się sprawdzić – nie blokuj startu
        }
        // Only differences that Istotne treats as significant open the window. Anything else lets
        // startup continue without a prompt.
        if (!zmiany.Istotne())
            return true;
        using var okno = new FormAktualizacjaBazy(baza, true, zmiany);
        okno.ShowDialog();
        // The caller's decision is whatever Kontynuuj was set to while the dialog was open.
        return okno.Kontynuuj;
    }

    private void Sprawdz()
    {
        // Ui.Bezpiecznie yields null when the check fails, and then the list and header keep their
        // previous contents.
        var zmiany = Ui.Bezpiecznie(this, () => new AktualizacjaBazy(_baza).Sprawdz(), "Kontrola struktury bazy");
        if (zmiany != null)
            Pokaz(zmiany);
    }

    private void Pokaz(List<ZmianaStruktury> zmiany)
    {
        _zmiany = zmiany;
        _lista.BeginUpdate();
        _lista.Items.Clear();
        foreach (var z in zmiany)
            _lista.Items.Add(z);
        _lista.EndUpdate();
        var tabel = zmiany.Count(z => z.Rodzaj == RodzajZmianyBazy.Tabela);
        var kolumn = zmiany.Count(z => z.Rodzaj == RodzajZmianyBazy.Kolumna);
        var indeksow = zmiany.Count(z => z.Rodzaj == RodzajZmianyBazy.Indeks);
        // Fixes and data changes share the "other" count. For example, 2 tables, 5 columns and 1
        // fix give "tabel 2, kolumn 5, indeksów 0, innych 1".
        var inne = zmiany.Count(z => z.Rodzaj is RodzajZmianyBazy.Poprawka or RodzajZmianyBazy.Dane);
        _naglowek.ForeColor = zmiany.Count == 0 ? Color.DarkGreen : Color.Firebrick;
        _naglowek.Text = zmiany.Count == 0
            ? "Struktura bazy " + _baza.Ustawienia.Baza + " jest zgodna z programem."
            : $"Baza {_baza.Ustawienia.Baza} wymaga aktualizacji: tabel {tabel}, kolumn {kolumn}, indeksów {indeksow}, innych {inne}.\n" +
              "Zmiany tylko dodają brakujące elementy (nic nie jest usuwane). Zalecana kopia bazy; inne stanowiska najlepiej zamknąć.";
        // The update button follows the list and is disabled when nothing is missing.
        _aktualizuj.Enabled = zmiany.Count > 0;
    }

    private void Dopisz(string tekst)
    {
        // Background work calls this from a pool thread. The call is re-posted to the UI thread
        // without waiting, so the worker is never blocked on the form.
        if (InvokeRequired)
        {
            BeginInvoke(() => Dopisz(tekst));
            return;
        }
        _log.AppendText($"{DateTime.Now:HH:mm:ss}  {tekst}\r\n");
    }

    /// <summary>
    /// Disables all three buttons and runs the task on the thread pool with Dopisz as its logger.
    /// Any exception is logged instead of escaping. The finally block re-enables only backup and
    /// close, and each caller then sets the update button from the current change list.
    /// </summary>
    private async Task Praca(Action<Action<string>> zadanie)
    {
        _praca = true;
        foreach (var b in new[] { _aktualizuj, _kopia, _zamknij })
            b.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await Task.Run(() => zadanie(Dopisz));
        }
        catch (Exception e)
        {
            Dopisz("BŁĄD: " + e.Message);
        }
        finally
        {
            UseWaitCursor = false;
            _praca = false;
            _kopia.Enabled = _zamknij.Enabled = true;
        }
    }

    private async void Kopia()
    {
        // The name in the question is built from today's date. The name actually created is the
        // one KopiaBazy returns, and that is the one logged.
        if (!Ui.Pytanie(this, $"Wykonać kopię bazy {_baza.Ustawienia.Baza} do nowej bazy weldaza{DateTime.Today:yyyyMMdd} na tym samym serwerze?", "Kopia bazy"))
            return;
        await Praca(log =>
        {
            var nazwa = AktualizacjaBazy.KopiaBazy(_baza, log);
            log("Kopia bazy wykonana: " + nazwa);
        });
        _aktualizuj.Enabled = _zmiany.Count > 0;
    }

    private async void Aktualizuj()
    {
        if (!Ui.Pytanie(this, $"Wykonać {_zmiany.Count} zmian w strukturze bazy {_baza.Ustawienia.Baza}?\n\n" +
                              "Przy dużych tabelach dodanie kolumny może potrwać kilka minut.", "Aktualizacja bazy"))
            return;
        // Assigned inside the background task. It stays null when Wykonaj throws, and in that case
        // Praca has already logged the error.
        WynikAktualizacji? wynik = null;
        await Praca(log =>
        {
            wynik = new AktualizacjaBazy(_baza).Wykonaj(log);
        });
        if (wynik != null)
        {
            foreach (var b in wynik.Bledy)
                Dopisz("BŁĄD: " + b);
            Dopisz(wynik.Ok
                ? $"Aktualizacja zakończona – wykonano {wynik.Wykonane.Count} zmian."
                : $"Aktualizacja zakończona z błędami ({wynik.Bledy.Count}) – wykonano {wynik.Wykonane.Count} zmian.");
        }
        // Clears the structure stored on the database object before checking again. Sprawdz then
        // redraws the list and sets the update button from what remains.
        _baza.WyczyscStrukture();
        Sprawdz();
        // The warning appears only when the update returned a result with errors, not when it
        // threw.
        if (wynik is { Ok: false })
            Ui.Uwaga(this, "Części zmian nie udało się wykonać – szczegóły w dzienniku (np. brak uprawnienia ALTER dla użytkownika bazy albo stara wersja serwera MySQL).", "weldaZa");
    }
}
