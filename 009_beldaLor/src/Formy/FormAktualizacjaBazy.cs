/*
 * Checks the database structure against what the program expects and adds whatever is missing.
 * PrzyStarcie runs the check at startup and opens the dialog only when significant changes are
 * missing. Inside the dialog, Sprawdz fills the list and header through Pokaz. Kopia and
 * Aktualizuj run their work through Praca on a background thread and log through Dopisz. After an
 * update the check runs again, so the list shows what is still missing.
 */
using beldaLor.Core.Dane;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Wykrywanie i wykonywanie brakujących zmian w strukturze bazy.</summary>
public sealed partial class FormAktualizacjaBazy : Form
{
    private readonly Baza _baza;
    private readonly ListBox _lista;
    private readonly TextBox _log;
    private readonly Label _naglowek;
    private readonly Button _aktualizuj;
    private readonly Button _kopia;
    private readonly Button _zamknij;
    /// <summary>
    /// Holds the result of the last check, set by Pokaz; Kopia and Aktualizuj dereference it and
    /// expect a check to have run already.
    /// </summary>
    private List<ZmianaStruktury>? _zmiany;
    private bool _praca;

    /// <summary>Wynik dialogu przy starcie: nadal otworzyć program.</summary>
    public bool Kontynuuj { get; private set; } = true;

    /// <summary>Kontrola po starcie programu: pokazuje dialog tylko gdy istotne brakuje; zwraca false,
    /// gdy użytkownik zdecyduje o zamknięciu programu.</summary>
    public static bool PrzyStarcie(Baza baza)
    {
        // The dialog is skipped, and the program starts, when the check is turned off in settings,
        // when the check throws, or when none of the changes is significant.
        if (!baza.Ustawienia.SprawdzStrukture) return true;
        List<ZmianaStruktury> z;
        try { z = new AktualizacjaBazy(baza).Sprawdz(); }
        catch { return true; }   // nie blokuj startu
        if (!z.Istotne()) return true;
        using var dialog = new FormAktualizacjaBazy(baza, przyStarcie: true, z);
        dialog.ShowDialog();
        // Kontynuuj starts as true, so the program opens unless the dialog changes it.
        return dialog.Kontynuuj;
    }

    private void Sprawdz()
    {
        // If the check fails, z is null and the list and header keep their previous content.
        var z = Ui.Bezpiecznie(this, () => new AktualizacjaBazy(_baza).Sprawdz(), "Kontrola struktury bazy");
        if (z is not null) Pokaz(z);
    }

    private void Pokaz(List<ZmianaStruktury> zmiany)
    {
        _zmiany = zmiany;
        _lista.BeginUpdate();
        _lista.Items.Clear();
        foreach (var z in zmiany) _lista.Items.Add(z);
        _lista.EndUpdate();
        int tabel = zmiany.Count(z => z.Rodzaj == RodzajZmiany.Tabela);
        int kolumn = zmiany.Count(z => z.Rodzaj == RodzajZmiany.Kolumna);
        int indeksow = zmiany.Count(z => z.Rodzaj == RodzajZmiany.Indeks);
        // Poprawka and Dane are counted together as "innych". For example, 2 missing tables and 3
        // columns give "tabel 2, kolumn 3, indeksów 0, innych 0".
        int inne = zmiany.Count(z => z.Rodzaj is RodzajZmiany.Poprawka or RodzajZmiany.Dane);
        _naglowek.ForeColor = zmiany.Count == 0 ? Color.DarkGreen : Color.Firebrick;
        _naglowek.Text = zmiany.Count == 0
            ? $"Struktura bazy {_baza.Ustawienia.Baza} jest zgodna z programem."
            : $"Baza {_baza.Ustawienia.Baza} wymaga aktualizacji: tabel {tabel}, kolumn {kolumn}, indeksów {indeksow}, innych {inne}.\n" +
              "Zmiany tylko dodają brakujące elementy (nic nie jest usuwane). Zalecana kopia bazy; inne stanowiska najlepiej zamknąć.";
        _aktualizuj.Enabled = zmiany.Count > 0;
    }

    private void Dopisz(string tekst)
    {
        // Praca calls this from a pool thread, so the append is posted back to the UI thread.
        if (InvokeRequired) { BeginInvoke(() => Dopisz(tekst)); return; }
        _log.AppendText($"{DateTime.Now:HH:mm:ss}  {tekst}\r\n");
    }

    private async Task Praca(Action<Action<string>> zadanie)
    {
        _praca = true;
        // All three buttons are locked while the job runs. The finally block restores only Kopia
        // and Zamknij, so each caller decides about Aktualizuj itself.
        foreach (var b in new[] { _aktualizuj, _kopia, _zamknij }) b.Enabled = false;
        UseWaitCursor = true;
        // An exception from the job becomes a log line instead of propagating to the async void
        // caller.
        try { await Task.Run(() => zadanie(Dopisz)); }
        catch (Exception ex) { Dopisz("BŁĄD: " + ex.Message); }
        finally
        {
            UseWaitCursor = false;
            _praca = false;
            _kopia.Enabled = _zamknij.Enabled = true;
        }
    }

    private async void Kopia()
    {
        if (!Ui.Pytanie(this, $"Wykonać kopię bazy {_baza.Ustawienia.Baza} do nowej bazy wrest{DateTime.Today:yyyyMMdd} na tym samym serwerze?", "Kopia bazy", false)) return;
        await Praca(log => { var nowa = AktualizacjaBazy.KopiaBazy(_baza, log); log("Kopia bazy wykonana: " + nowa); });
        // Re-enables the update button that Praca left disabled, but only if the last check found
        // changes.
        _aktualizuj.Enabled = _zmiany!.Count > 0;
    }

    private async void Aktualizuj()
    {
        if (!Ui.Pytanie(this, $"Wykonać {_zmiany!.Count} zmian w strukturze bazy {_baza.Ustawienia.Baza}?\n\n" +
                              "Przy dużych tabelach dodanie kolumny może potrwać kilka minut.", "Aktualizacja bazy", false)) return;
        WynikAktualizacji? wynik = null;
        // The background job sets wynik, and it is read only after the await. It stays null if
        // Wykonaj throws, and in that case Praca has already logged the error.
        await Praca(log => wynik = new AktualizacjaBazy(_baza).Wykonaj(log));
        if (wynik is not null)
        {
            foreach (var b in wynik.Bledy) Dopisz("BŁĄD: " + b);
            Dopisz(wynik.Ok ? $"Aktualizacja zakończona – wykonano {wynik.Wykonane.Count} zmian."
                            : $"Aktualizacja zakończona z błędami ({wynik.Bledy.Count}) – wykonano {wynik.Wykonane.Count} zmian.");
        }
        // The fresh check refreshes the list and header and leaves Aktualizuj enabled only while
        // changes remain.
        Sprawdz();
        if (wynik is not null && !wynik.Ok)
            Ui.Uwaga(this, "Części zmian nie udało się wykonać – szczegóły w dzienniku (np. brak uprawnienia ALTER dla użytkownika bazy albo stara wersja serwera MySQL).", "beldaLor");
    }
}
