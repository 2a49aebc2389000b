using beldaLor.Core.Logika;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Instalacja;
using beldaLor.Druk;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Aktualizacja programu z serwera producenta (adres w [NET] AdresAktualizacji). Ręcznie
/// z Pomoc → «Sprawdź aktualizacje», a przy starcie – w tle, z napisem w pasku stanu.</summary>
internal static class AktualizacjaProgramu
{
    public static string Zainstalowana => Application.ProductVersion.Split('+')[0];

    private static IniFile Ini => new IniFile(Program.SciezkaIni);
    private static string Adres => Ini.Czytaj("NET", "AdresAktualizacji", "").Trim() is { Length: > 0 } a
        ? a : "https://aktualizacje.example/beldalor/wersja.json";

    /// <summary>Ciche sprawdzenie przy starcie (bez okien komunikatów): o dostępnej aktualizacji pokazuje
    /// czerwony napis „Dostępna wersja x.y.z” w pasku stanu, który po kliknięciu otwiera dialog
    /// aktualizacji. Administratorowi dialog pokazuje się od razu, chyba że tę wersję pominięto
    /// ([NET] PominWersje). Brak internetu lub wyłączenie w [NET] Aktualizacje=0 → nic.</summary>
    public static void SprawdzWTle(Form glowna, Kontekst k, ToolStripStatusLabel napis)
    {
        if (Ini.Czytaj("NET", "Aktualizacje", "1").Trim().StartsWith('0')) return;
        string adres = Adres;
        _ = Task.Run(async () =>
        {
            WersjeNaSerwerze wersje;
            try { wersje = await Aktualizacje.Sprawdz(adres, TimeSpan.FromSeconds(8)); }
            catch { return; }
            var nowa = wersje.BeldaLor;
            if (nowa is null || !Aktualizacje.Nowsza(nowa.Wersja, Zainstalowana)) return;
            if (glowna.IsDisposed) return;
            glowna.BeginInvoke(() =>
            {
                napis.Text = $"   ⬆ Dostępna wersja {nowa.Wersja} – kliknij";
                napis.ForeColor = Color.Firebrick;
                napis.IsLink = true;
                napis.Click += (_, _) => Pokaz(Form.ActiveForm ?? glowna, nowa);
                // automatyczny dialog dla administratora, o ile ta wersja nie została pominięta
                bool pominieta = Ini.Czytaj("NET", "PominWersje", "").Trim() == nowa.Wersja;
                if ((k.Pracownik?.Administrator ?? false) && !pominieta)
                    Pokaz(Form.ActiveForm ?? glowna, nowa);
            });
        });
    }

    /// <summary>Ręczne sprawdzenie z Pomoc → «Sprawdź aktualizacje»: przy nowszej wersji pokazuje dialog
    /// aktualizacji.</summary>
    public static void SprawdzTeraz(IWin32Window w)
    {
        WersjeNaSerwerze? wersje = null;
        string? blad = null;
        using (var czekaj = new FormCzekaj("Sprawdzanie wersji na serwerze Oblavik…") { Text = "Aktualizacja programu" })
        {
            czekaj.Zadanie = Task.Run(async () =>
            {
                try { wersje = await Aktualizacje.Sprawdz(Adres, TimeSpan.FromSeconds(20)); }
                catch (Exception ex) { blad = ex.Message; }
            });
            czekaj.ShowDialog(w);
        }
        if (blad is not null) { Ui.Blad(w, "Nie udało się sprawdzić wersji (" + Adres + "):\n\n" + blad, "Aktualizacja programu"); return; }
        var nowa = wersje?.BeldaLor;
        if (nowa is null || !Aktualizacje.Nowsza(nowa.Wersja, Zainstalowana))
        { Ui.Info(w, $"Masz aktualną wersję programu ({Zainstalowana}).", "Aktualizacja programu"); return; }
        Pokaz(w, nowa);
    }

    private static void Pokaz(IWin32Window w, WydanieProgramu nowa)
    {
        using var dialog = new FormAktualizacjaProgramu(nowa);
        dialog.ShowDialog(w);
    }
}
