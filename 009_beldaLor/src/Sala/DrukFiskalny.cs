/*
 * Prints a sale document's receipt or invoice on the station's fiscal printer, opens the cash
 * drawer and reprints the station's last fiscal document, together with the dialogs these steps
 * use. Dokument checks the sale kind and printer settings and may ask whether to print. It then
 * runs the print on a background task while FormCzekaj blocks the screen, and results come back
 * through captured locals. Success or an already closed receipt marks the document with state 2. A
 * failure opens FormBladFiskalnej, which loops on retry or logs the unprinted document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using beldaLor.Core.Dane;
using beldaLor.Core.Fiskalne;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Core.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Wydruki fiskalne z poziomu stanowisk.</summary>
internal static class DrukFiskalny
{
    /// <summary>Drukuje paragon/fakturę dokumentu na drukarce fiskalnej.</summary>
    public static bool Dokument(IWin32Window w, Kontekst k, Pracownik prac, long idDokumentu,
                                RodzajSprzedazy rodzaj, bool ponowny = false)
    {
        // An invoice is printed whatever Fiskal holds; for receipts, a Fiskal of zero or less
        // means the sale kind has no fiscal print.
        bool faktura = rodzaj.FakturaFiskalna;
        if (!faktura && rodzaj.Fiskal <= 0) return false;
        var konf = k.KonfiguracjaFiskalna();
        // With a fiscal service configured, nothing is printed here: the document is only marked
        // with state 1 and counted as done.
        if (konf.SerwisFiskalny) { k.Rozliczenie.OznaczFiskalizacje(idDokumentu, 1, k.Ustawienia.Stanowisko); return true; }
        if (konf.Brak)
        { Ui.Uwaga(w, $"Stanowisko {k.Ustawienia.Stanowisko} nie ma ustawionej drukarki fiskalnej (startmag {500100 + k.Ustawienia.Stanowisko}).\n" +
                       "Dokument został zapisany bez paragonu.", "Drukarka fiskalna"); return false; }
        if (!konf.Obslugiwana)
        { Ui.Uwaga(w, $"Drukarka fiskalna typu {konf.Typ} (stare sterowniki Posnet/Elzab) jest obsługiwana tylko w wersji VFP.\n" +
                      "Dokument został zapisany – paragon wydrukuj w beldaLor (VFP) klawiszem „powtórz ostatni paragon”.", "Drukarka fiskalna"); return false; }
        // Fiskal 2 or more makes the receipt optional, so the cashier is asked; a reprint and an
        // invoice skip the question.
        if (!ponowny && !faktura && rodzaj.Fiskal >= 2)
        {
            // Fiskal == 2 makes "print" the default button, and higher values make "no receipt"
            // the default; any answer but Yes, including closing the window, leaves the document
            // without a receipt.
            using var q = new FormPytanieParagon(rodzaj.Fiskal == 2);
            if (q.ShowDialog(w) != DialogResult.Yes) return false;
        }
        // Each pass is one print attempt with a fresh channel, printer object and wait window;
        // only a Retry from the error dialog starts another pass.
        while (true)
        {
            // Written inside the task and read only after the wait window closes, which happens
            // once the task has ended.
            string? blad = null; bool zamkniety = false;
            DrukarkaPosnet? dr = null;
            // In simulation a new simulated channel is made for each attempt, and it is also the
            // signal later to show the printer log.
            var sym = konf.Symulacja ? new KanalSymulacja() : null;
            using (var czekaj = new FormCzekaj(faktura ? "Poczekaj na zakończenie wydruku faktury" : "Poczekaj na zakończenie wydruku paragonu"))
            {
                // Zadanie must be set before ShowDialog, because the form's Shown handler awaits
                // it; every exception is caught inside, so awaiting never throws.
                czekaj.Zadanie = Task.Run(() =>
                {
                    try
                    {
                        using var kanal = konf.Otworz(sym);
                        dr = new DrukarkaPosnet(kanal, konf);
                        if (faktura) dr.Faktura(k.Rozliczenie.DaneFaktury(idDokumentu));
                        else dr.Paragon(k.Rozliczenie.DaneParagonu(idDokumentu));
                    }
                    catch (FiskalnaException e) { blad = e.Message; zamkniety = e.ParagonZamkniety; }
                    catch (Exception e) { blad = e.Message; }
                });
                czekaj.ShowDialog(w);
            }
            // Runs before the outcome is checked so failed attempts are logged too; it does
            // nothing when the printer object was never made.
            ZapiszDziennik(k, dr, idDokumentu, blad);
            if (blad is null)
            {
                k.Rozliczenie.OznaczFiskalizacje(idDokumentu, 2, k.Ustawienia.Stanowisko);
                if (sym is not null && dr is not null) Pokaz(w, "Symulacja drukarki fiskalnej", dr.Dziennik);
                return true;
            }
            // A closed receipt counts as printed even though an error came after, so the document
            // is marked with state 2 and the error only shown.
            if (zamkniety)
            { // paragon został zamknięty – ponowny wydruk zapisałby sprzedaż drugi raz
                k.Rozliczenie.OznaczFiskalizacje(idDokumentu, 2, k.Ustawienia.Stanowisko);
                Ui.Uwaga(w, blad, "beldaLor"); return true;
            }
            // When the channel failed to open, dr is null and the dialog gets an empty log.
            using var f = new FormBladFiskalnej(blad, dr?.Dziennik ?? new List<string>());
            var wynik = f.ShowDialog(w);
            if (wynik == DialogResult.Retry) continue;        // ponów wydruk
            // The text has its line breaks turned into spaces and is cut to 100 characters, e.g.
            // "Dok. 1234 bez paragonu: " followed by the first part of the error.
            k.Dziennik.Zapisz(prac.Id, Kontekst.Zdarzenia.BladFiskalnej, idDokumentu,
                Utnij($"Dok. {idDokumentu} bez paragonu: {blad.Replace('\n', ' ')}", 100));
            return false;
        }
    }

    /// <summary>Otwarcie szuflady na pieniądze na drukarce fiskalnej (Posnet).</summary>
    public static void Szuflada(IWin32Window w, Kontekst k)
    {
        var konf = k.KonfiguracjaFiskalna();
        // Silently does nothing when there is no printer, the printer type is unsupported, or a
        // fiscal service handles printing.
        if (konf.Brak || !konf.Obslugiwana || konf.SerwisFiskalny) return;
        string? blad = null;
        DrukarkaPosnet? dr = null;
        using (var czekaj = new FormCzekaj("Otwieranie szuflady"))
        {
            czekaj.Zadanie = Task.Run(() =>
            {
                // Otworz gets null here, not a simulated channel.
                try { using var kanal = konf.Otworz(null); dr = new DrukarkaPosnet(kanal, konf); dr.Szuflada(); }
                catch (Exception e) { blad = e.Message; }
            });
            czekaj.ShowDialog(w);
        }
        // Logged with document id 0, since no document is involved.
        ZapiszDziennik(k, dr, 0, blad);
        if (blad is not null) Ui.Uwaga(w, blad, "Szuflada");
        else if (konf.Symulacja && dr is not null) Pokaz(w, "Symulacja drukarki fiskalnej", dr.Dziennik);
    }

    /// <summary>Ponowny wydruk ostatniego paragonu stanowiska.</summary>
    public static void PonowOstatni(IWin32Window w, Kontekst k, Pracownik prac)
    {
        // Returns the row of the station's last fiscal document, or null when there is none.
        var d = k.Rozliczenie.OstatniDokumentFiskalny(k.Ustawienia.Stanowisko);
        if (d is null) { Ui.Info(w, "Brak dokumentu do wydrukowania.", "beldaLor"); return; }
        var r = k.Rozliczenie.Rodzaj(d.Long("typ"));
        if (r is null) return;
        // The column is checked first, so a row without it is treated as not yet printed; state 2
        // is the value Dokument writes after printing.
        bool juzWydrukowany = d.Table.Columns.Contains("zafiskalizowany") && d.Int("zafiskalizowany") == 2;
        // The amount shown adds the deposit to the total, e.g. kwota 45.50 and kaucja 1.00 are
        // shown as 46.50 zł in N2 format.
        var opis = $"Ponowny wydruk dokumentu {d.Str("sdow").Trim()} z {d["data"]:yyyy-MM-dd HH:mm} " +
                   $"na kwotę {d.Dec("kwota") + d.Dec("kaucja"):N2} zł." +
                   (juzWydrukowany ? "\n\nTEN DOKUMENT ZOSTAŁ JUŻ WYDRUKOWANY NA DRUKARCE FISKALNEJ – " +
                         "ponowny wydruk drugi raz zapisze sprzedaż w pamięci fiskalnej." : "") +
                   "\n\nDrukować?";
        if (!Ui.Pytanie(w, opis, "Powtórz paragon", juzWydrukowany)) return;
        // The reprint is logged before printing, so it is recorded even if the print then fails or
        // is abandoned.
        k.Dziennik.Zapisz(prac.Id, Kontekst.Zdarzenia.PonownyParagon, d.Long("id"), "Ponowny wydruk " + d.Str("sdow").Trim());
        // ponowny: true skips the optional-receipt question, since the cashier has just confirmed.
        Dokument(w, k, prac, d.Long("id"), r, ponowny: true);
    }

    /// <summary>Dziennik komunikacji fiskalnej – tylko gdy włączony lub przy błędzie.</summary>
    private static void ZapiszDziennik(Kontekst k, DrukarkaPosnet? dr, long idDok, string? blad)
    {
        // Nothing is written without a printer log; otherwise an attempt is logged when logging is
        // on in the settings, or always when it failed.
        if (dr is null || (!k.Ustawienia.DziennikFiskalnej && blad is null)) return;
        try
        {
            // The log goes next to the INI files when that folder is set, otherwise into the
            // application folder.
            var plik = Path.Combine(k.Ustawienia.KatalogIni.Length > 0 ? k.Ustawienia.KatalogIni : AppContext.BaseDirectory, "fiskalna.log");
            var linie = new List<string> { $"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  stanowisko {k.Ustawienia.Stanowisko}  dokument {idDok}" };
            linie.AddRange(dr.Dziennik);
            if (blad is not null) linie.Add("BŁĄD: " + blad.Replace('\n', ' '));
            File.AppendAllLines(plik, linie);
        }
        catch { /* bez dziennika fiskalnej sprzedaż nie powinna padać */ }
    }

    /// <summary>Podgląd komunikacji drukarki.</summary>
    private static void Pokaz(IWin32Window w, string tytul, IEnumerable<string> linie)
    {
        using var f = new FormPodgladBonu(tytul, linie);
        f.ShowDialog(w);
    }

    /// <summary>Utnięcie do n znaków.</summary>
    private static string Utnij(string s, int n) => s.Length <= n ? s : s[..n];
}

// ---------- okna fiskalne ----------

/// <summary>Komunikat „poczekaj na zakończenie wydruku” – blokuje ekran, dopóki zadanie nie skończy się.</summary>
internal sealed class FormCzekaj : Form
{
    public Task? Zadanie { get; set; }
    public FormCzekaj(string tekst)
    {
        Dotyk.Ustaw(this, "Drukarka fiskalna", new Size(560, 180));
        // Without a control box, the wait window cannot be closed while the printer is working.
        ControlBox = false;
        Controls.Add(new Label { Text = tekst, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Dotyk.Duza });
        Shown += async (_, _) =>
        {
            UseWaitCursor = true;
            // The form ends itself when the task ends; a null task ends it right after showing.
            // DialogResult ends the modal form on both hosts (Mono: Close() here, with the task
            // already done, is often lost under a window manager and the form stays open).
            if (Zadanie is not null) await Zadanie;
            DialogResult = DialogResult.OK;
        };
    }
}

/// <summary>Zapytanie „bez paragonu?” – gdy rodzaj paragonu jest opcjonalny.</summary>
internal sealed class FormPytanieParagon : Form
{
    public FormPytanieParagon(bool domyslnieDrukuj)
    {
        Dotyk.Ustaw(this, "Wydruk paragonu", new Size(620, 220));
        var siatka = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        siatka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        siatka.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The dialog result is set before Close, so ShowDialog returns Yes or No; closing the
        // window any other way gives Cancel.
        var tak = Dotyk.Przycisk("Drukuj paragon", (_, _) => { DialogResult = DialogResult.Yes; Close(); }, Ui.Akcent);
        var nie = Dotyk.Przycisk("Bez paragonu", (_, _) => { DialogResult = DialogResult.No; Close(); });
        siatka.Controls.Add(tak, 0, 0);
        siatka.Controls.Add(nie, 1, 0);
        Controls.Add(siatka);
        // Focus and the Enter key both go to the default choice picked by the caller.
        Shown += (_, _) => (domyslnieDrukuj ? (Control)tak : nie).Focus();
        AcceptButton = domyslnieDrukuj ? tak : nie;
    }
}

/// <summary>Błąd drukarki fiskalnej – ponów wydruk lub zostaw dokument bez paragonu.</summary>
internal sealed class FormBladFiskalnej : Form
{
    public FormBladFiskalnej(string blad, IReadOnlyList<string> dziennik)
    {
        Dotyk.Ustaw(this, "Błąd drukarki fiskalnej", new Size(760, 520));
        var tresc = new Label
        {
            Text = blad + "\n\nSprawdź drukarkę (papier, pokrywa, zasilanie, kabel) i ponów wydruk. " +
                   "„Bez paragonu” zostawia dokument zapisany – paragon można wydrukować później " +
                   "klawiszem „powtórz ostatni paragon”.",
            Dock = DockStyle.Top, Height = 190, Font = Dotyk.Srednia, ForeColor = Color.Firebrick, Padding = new Padding(10)
        };
        // Shows the printer communication log line by line without wrapping, for diagnosing the
        // error.
        var podglad = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                                    Dock = DockStyle.Fill, Font = new Font("Consolas", 9),
                                    Text = string.Join(Environment.NewLine, dziennik) };
        var przyciski = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 80, ColumnCount = 2, Padding = new Padding(6) };
        przyciski.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        przyciski.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Abort and Retry are the only results set here; the caller retries only on Retry and
        // treats every other result as leaving the document without a receipt.
        przyciski.Controls.Add(Dotyk.Przycisk("Bez paragonu", (_, _) => { DialogResult = DialogResult.Abort; Close(); }), 0, 0);
        przyciski.Controls.Add(Dotyk.Przycisk("Ponów wydruk", (_, _) => { DialogResult = DialogResult.Retry; Close(); }, Ui.Akcent), 1, 0);
        // The fill control is added first, because WinForms docks controls added later first; the
        // text box then takes the space left between the top label and bottom buttons.
        Controls.Add(podglad);
        Controls.Add(tresc);
        Controls.Add(przyciski);
    }
}
