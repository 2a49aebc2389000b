/*
 * Context menus for a chart day and a room row, plus the handlers behind the entry menu items.
 * Most handlers follow one pattern: read fresh data where needed, ask the user, run the reception
 * or repository call inside Ui.Bezpiecznie, then reload rooms and entries with PoOperacji or a
 * forced Odswiez. Errors from the calls are handled by Ui.Bezpiecznie, so a failed step falls
 * through to the reload instead of throwing. The drag handler at the end lets the reception logic
 * classify the change before any dialog opens.
 */
using System.Drawing;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Kontrolki;
using weldaZa.Wspolne;


namespace weldaZa.Formy;

/// <summary>Menu podręczne i akcje grafiku rezerwacji.</summary>
public sealed partial class FormGrafik
{
    /// <summary>
    /// Day menu: a disabled header, report shortcuts for the day, group reservation, and plan
    /// removal when a plan is active.
    /// </summary>
    private void MenuDnia(DateTime dzien)
    {
        var m = new ContextMenuStrip();
        m.Items.Add($"Dzień {dzien:yyyy-MM-dd, dddd}").Enabled = false;
        m.Items.Add(new ToolStripSeparator());
        // Reports open non-modally with the clicked day as both ends of their range, so the chart
        // stays usable.
        m.Items.Add("Przyjazdy…", null, (_, _) => FormRaport.Przyjazdy(_k).UstawDate(dzien, dzien).Show(this));
        m.Items.Add("Wyjazdy…", null, (_, _) => FormRaport.Wyjazdy(_k).UstawDate(dzien, dzien).Show(this));
        m.Items.Add("Goście w hotelu…", null, (_, _) => FormRaport.WHotelu(_k).UstawDate(dzien).Show(this));
        m.Items.Add("Pokoje wolne…", null, (_, _) => FormRaport.PokojeWolne(_k).UstawDate(dzien).Show(this));
        m.Items.Add(new ToolStripSeparator());
        var zakres = _grafik.ZaznaczonyZakres;
        // With a ruler selection the item shows its first and end dates, where the end is Od +
        // Doby. Example: Od 03.05 with 3 nights reads "03.05–06.05". The selection still takes
        // priority inside RezerwacjaGrupowa even though the day is passed.
        m.Items.Add(zakres == null ? $"Rezerwacja grupowa od {dzien:yyyy-MM-dd}…" : $"Rezerwacja grupowa {zakres.Value.Od:dd.MM}–{zakres.Value.Od.AddDays(zakres.Value.Doby):dd.MM}…",
            null, (_, _) => RezerwacjaGrupowa(dzien)).Enabled = _k.Pracownik?.MozeEdytowac ?? true;
        if (_grafik.PlanAktywny)
        {
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Usuń plan rezerwacji (Esc)", null, (_, _) => _grafik.UsunPlan());
        }
        m.Show(Cursor.Position);
    }

    /// <summary>Menu pustego wiersza pokoju: nowa rezerwacja od dnia kliknięcia oraz akcje
    /// dotyczące pokoju.</summary>
    private void MenuPokoju(Pokoj pokoj, DateTime? dzien)
    {
        var m = new ContextMenuStrip();
        // When no day is known, the new-reservation item is left out and only the room actions
        // appear.
        if (dzien != null)
            m.Items.Add($"Nowa rezerwacja od {dzien:yyyy-MM-dd}…", null, (_, _) => Nowa(pokoj.Id, dzien.Value, 1)).Font = Ui.CzcionkaPogrubiona;
        DodajOpcjePokoju(m, pokoj);
        m.Show(Cursor.Position);
    }

    /// <summary>Akcje dotyczące pokoju, wspólne dla wiersza rezerwacji i pustego wiersza:
    /// informacja o pokoju, usługi, rachunek za usługi i stan sprzątania.</summary>
    private void DodajOpcjePokoju(ContextMenuStrip m, Pokoj pokoj)
    {
        m.Items.Add($"Informacja o pokoju {pokoj.Numer}…", null, (_, _) =>
        {
            var p = Ui.Bezpiecznie(this, () => _k.Pokoje.Pobierz(pokoj.Id));
            if (p == null) return;
            using var form = new FormPokoj(_k, p);
            // After the room form is saved, rooms are reloaded, since number, group or equipment
            // may have changed. The refresh is not forced, so entries are read again only if the
            // range requires it.
            if (form.ShowDialog(this) == DialogResult.OK) { WczytajPokoje(); Odswiez(); }
        });
        m.Items.Add($"Usługi pokoju {pokoj.Numer}…", null, (_, _) => UslugiPokoju(pokoj.Id, 0));
        // Bill for the room's services alone: payer id 0 and the room id.
        m.Items.Add($"Rachunek za usługi z pokoju {pokoj.Numer}…", null, (_, _) => Rachunek(TrybRachunku.ZUslugPokoju, 0, pokoj.Id));
        m.Items.Add(pokoj.Posprzatany ? "Oznacz: do sprzątania" : "Oznacz: posprzątany", null, (_, _) =>
        {
            // The local room object is flipped only after the database update succeeds. The
            // refilter then shows the new state without reloading rooms from the database.
            if (Ui.Bezpiecznie(this, () => _k.Pokoje.UstawPosprzatany(pokoj.Id, !pokoj.Posprzatany), "Operacja na bazie danych"))
            {
                pokoj.Posprzatany = !pokoj.Posprzatany;
                Odswiez(tylkoPokoje: true);
            }
        });
    }

    /// <summary>Rachunek za meldunki płatnika i/lub usługi pokoju.</summary>
    private void Rachunek(TrybRachunku tryb, long platnikId, long pokojId = 0)
    {
        // Used for both payer bills (pokojId 0) and room-service bills (platnikId 0). The chart is
        // reloaded only when the bill form returns OK.
        using var form = new FormRachunek(_k, tryb, platnikId, pokojId);
        if (form.ShowDialog(this) == DialogResult.OK) Odswiez(wymus: true);
    }

    /// <summary>Usługi dopisywane do pokoju; nazwisko gościa brane z wczytanej pozycji grafiku.</summary>
    private void UslugiPokoju(long pokojId, long rezId)
    {
        // Takes the guest name from the loaded entry with this id. When called from the room menu
        // with id 0, or when no entry matches, the name is empty.
        var gosc = _pozycje.FirstOrDefault(p => p.Rezerwacja.Id == rezId)?.Gosc ?? "";
        using var form = new FormUslugiPokoju(_k, pokojId, 0, gosc);
        form.ShowDialog(this);
        // Reloads when the form reports a change, whatever the dialog result.
        if (form.Zmieniono) Odswiez(wymus: true);
    }

    /// <summary>Faktura pro-forma: wycena pobytu płatnika i wydruk bez zapisu dokumentu.</summary>
    private void ProForma(Rezerwacja r)
    {
        // Yes includes all unsettled entries of the payer; No limits pricing to entries with the
        // same arrival day and hour.
        var calosc = Ui.Pytanie(this, "Uwzględnić wszystkie nierozliczone rezerwacje i meldunki płatnika?\n\n" +
            "Nie – tylko wpisy z tym samym dniem i godziną przyjazdu.", "Faktura pro-forma", true);
        // The list is filled with warnings by the pricing call and shown once pricing succeeds.
        List<string> ostrz = [];
        var wynik = Ui.Bezpiecznie(this, () => _k.Rachunki.ProForma(r.Id, ostrz, calosc), "Faktura pro-forma");
        // A null first element of the result ends the method; nothing is shown beyond what
        // Ui.Bezpiecznie reported.
        if (wynik.Item1 == null) return;
        if (ostrz.Count > 0) Ui.Uwaga(this, string.Join("\n", ostrz));
        if (wynik.Item2.Count == 0) { Ui.Uwaga(this, "Brak pozycji do wyceny."); return; }
        // One text per distinct stay, e.g. "pok. 12 od 2024-01-10 (3 d.)", joined with commas and
        // cut to 250 characters before printing.
        var opis = "Pobyt: " + string.Join(", ", wynik.Item4.Select(m => $"pok. {m.Pokoj} od {m.Data:yyyy-MM-dd} ({m.IloscDni} d.)").Distinct());
        Ui.Bezpiecznie(this, () => weldaZa.Wspolne.WydrukiDokumentow.DrukujProForma(
            this, _k, wynik.Item1!, wynik.Item2, wynik.Item3, opis.Length > 250 ? opis[..250] : opis),
            "Wydruk faktury pro-forma");
    }

    /// <summary>
    /// Opens the cash form in prepayment mode for the entry's guest with no preset amount. Reloads
    /// on OK.
    /// </summary>
    private void Przedplata(Rezerwacja r)
    {
        using var form = new FormDokumentKasowy(_k, TrybKasy.Przedplata, r.GoscId, 0, r.Id);
        if (form.ShowDialog(this) == DialogResult.OK) Odswiez(wymus: true);
    }

    /// <summary>
    /// Refund of the linked prepayment. The document is read by Rekasy so its amount can fill the
    /// payout form.
    /// </summary>
    private void ZwrotPrzedplaty(Rezerwacja r)
    {
        var kp = Ui.Bezpiecznie(this, () => _k.Kasa.Pobierz(r.Rekasy));
        if (kp == null) { Ui.Uwaga(this, "Nie znaleziono dokumentu przedpłaty."); return; }
        using var form = new FormDokumentKasowy(_k, TrybKasy.ZwrotPrzedplaty, r.GoscId, kp.Kwota, r.Id);
        if (form.ShowDialog(this) == DialogResult.OK) Odswiez(wymus: true);
    }

    /// <summary>Powielenie wpisów pokoju od dnia rezerwacji na okres od wybranej daty,
    /// z ostrzeżeniem o wpisach już istniejących w nowym okresie.</summary>
    private void Powiel(Rezerwacja r)
    {
        // Reads the room's entries from this entry's arrival day onward. With none, or on a failed
        // read, nothing happens.
        var wpisy = Ui.Bezpiecznie(this, () => _k.Rezerwacje.PokojuOdDnia(r.PokojId, r.Data));
        if (wpisy == null || wpisy.Count == 0) return;
        var numer = _wszystkiePokoje.FirstOrDefault(x => x.Id == r.PokojId)?.Numer;
        // The suggested new start is the day after the stay ends. Example: Data the 10th with 3
        // days suggests the 13th.
        using var form = new FormWybierzDate("Powiel na następny okres",
            $"Pokój {numer}: {wpisy.Count} {(wpisy.Count == 1 ? "wpis" : "wpisy")} od {r.Data:yyyy-MM-dd} ({r.IloscDni} d.).\nNowe rezerwacje od dnia:",
            r.Data.AddDays(r.IloscDni));
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // Collisions are checked for the same room over a stay of the original length from the
        // chosen date. Declining the warning returns without a reload.
        var kolizje = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Kolizje(r.PokojId, form.Data, r.IloscDni, 0));
        if (kolizje != null && kolizje.Count > 0
            && !Ui.Pytanie(this, $"W tym okresie pokój ma już {kolizje.Count} wpis(y). Powielić mimo to?", "weldaZa", true)) return;
        var utworzono = 0;
        // The count comes from the copy call and is reported only if the call succeeded. The
        // reload follows either way.
        if (Ui.Bezpiecznie(this, () => { utworzono = _k.Recepcja.Powiel(r, form.Data); }, "Powielanie rezerwacji"))
            Ui.Info(this, $"Utworzono rezerwacji: {utworzono} (od {form.Data:yyyy-MM-dd}).");
        PoOperacji();
    }

    /// <summary>Potwierdzanie rezerwacji płatnika z tym samym dniem przyjazdu.</summary>
    private void PotwierdzGrupowo(Rezerwacja r)
    {
        // The set of entries sharing payer and arrival is read first, so its size appears in the
        // question. An empty or failed read stops here.
        var zestaw = Ui.Bezpiecznie(this, () => _k.Recepcja.RezerwacjeGrupowe(r));
        if (zestaw == null || zestaw.Count == 0) return;
        if (!Ui.Pytanie(this, $"Czy na pewno potwierdzić rezerwacje płatnika z dnia {r.Data:yyyy-MM-dd} ({zestaw.Count} szt.)?", "weldaZa", false)) return;
        Ui.Bezpiecznie(this, () => _k.Recepcja.PotwierdzGrupowo(r), "Potwierdzenie rezerwacji");
        PoOperacji();
    }

    /// <summary>Włączenie lub zdjęcie gwarancji rezerwacji.</summary>
    private void Gwarancja(Rezerwacja r)
    {
        // The question depends on the current state: removing an existing guarantee or adding one.
        // PrzelaczGwarancje toggles it.
        if (!Ui.Pytanie(this, r.Gwarantowana
            ? "Zdjąć gwarancję z tej rezerwacji?"
            : "Czy na pewno chcesz zagwarantować rezerwację?", "weldaZa", false)) return;
        Ui.Bezpiecznie(this, () => _k.Recepcja.PrzelaczGwarancje(r), "Gwarancja rezerwacji");
        PoOperacji();
    }

    /// <summary>Zajęcie grupowe – meldunek wszystkich rezerwacji płatnika;
    /// nieudane zajęcia są wypisywane w komunikacie.</summary>
    private void ZajmijGrupowo(Rezerwacja r)
    {
        // Refuses any arrival after today, before anything is read.
        if (r.Data > DateTime.Today)
        { Ui.Uwaga(this, "Nie można zająć pokoju z powodu błędnej daty. Popraw datę rezerwacji lub datę systemową."); return; }
        var zestaw = Ui.Bezpiecznie(this, () => _k.Recepcja.RezerwacjeGrupowe(r));
        if (zestaw == null || zestaw.Count == 0) return;
        if (!Ui.Pytanie(this, $"Czy na pewno wykonać zajęcie grupowe ({zestaw.Count} rezerwacji płatnika z dnia {r.Data:yyyy-MM-dd})?", "weldaZa", true)) return;
        (int Ok, List<string> Bledy) wynik = default;
        // The result holds the number of check-ins and one message per failed entry. It is shown
        // only when the call did not throw.
        if (Ui.Bezpiecznie(this, () => { wynik = _k.Recepcja.ZajmijGrupowo(r); }, "Zajęcie grupowe"))
            Ui.Info(this, $"Zameldowano: {wynik.Ok}." + (wynik.Bledy.Count > 0 ? "\n\nNie udało się:\n" + string.Join("\n", wynik.Bledy) : ""));
        PoOperacji();
    }

    /// <summary>Odwołanie rezerwacji płatnika grupowo; rozliczone są pomijane.</summary>
    private void OdwolajGrupowo(Rezerwacja r)
    {
        var zestaw = Ui.Bezpiecznie(this, () => _k.Recepcja.RezerwacjeGrupowe(r));
        if (zestaw == null || zestaw.Count == 0) return;
        // Settled entries (Idem not 0) are counted and left out of the room list in the question,
        // so the user sees what will be skipped.
        var rozliczone = zestaw.Count(x => x.Idem != 0);
        // Room numbers come from the cached list. The room id is shown when the room is not in it.
        var pokoje = string.Join(", ", zestaw.Where(x => x.Idem == 0)
            .Select(x => _wszystkiePokoje.FirstOrDefault(p => p.Id == x.PokojId)?.Numer ?? x.PokojId.ToString()));
        if (!Ui.Pytanie(this, $"Odwołać (usunąć) rezerwacje płatnika z dnia {r.Data:yyyy-MM-dd}?\nPokoje: {pokoje}"
            + (rozliczone > 0 ? $"\n\nRozliczone ({rozliczone}) zostaną pominięte." : ""), "weldaZa", true)) return;
        // A second confirmation appears only when some entry in the set has a linked prepayment
        // document.
        if (zestaw.Any(x => x.Rekasy != 0) && !Ui.Pytanie(this, "Do części rezerwacji są przypisane przedpłaty. Kontynuować?", "weldaZa", true)) return;
        var usunieto = 0;
        if (Ui.Bezpiecznie(this, () => { usunieto = _k.Recepcja.OdwolajGrupowo(r); }, "Odwołanie rezerwacji"))
            Ui.Info(this, $"Odwołano rezerwacji: {usunieto}.");
        PoOperacji();
    }

    /// <summary>Odwołanie zajęcia pokoju – meldunek wraca do stanu rezerwacji.</summary>
    private void OdwolajZajecie(Rezerwacja r)
    {
        if (!Ui.Pytanie(this, "Odwołać zajęcie pokoju? Meldunek wróci do stanu rezerwacji.", "weldaZa", true)) return;
        var wynik = Ui.Bezpiecznie(this, () => _k.Recepcja.OdwolajZajecie(r), "Odwołanie zajęcia");
        // Shown only for a returned result with Ok false. When the call fails the result is null
        // and Ui.Bezpiecznie has already reported the error.
        if (wynik is { Ok: false }) Ui.Uwaga(this, wynik.Komunikat);
        PoOperacji();
    }

    /// <summary>Przełączenie zwolnienia pokoju (zwolnienie wymaga potwierdzenia).</summary>
    private void Zwolnij(Rezerwacja r)
    {
        // Only releasing asks for confirmation. Re-occupying a released room runs straight away.
        if (!r.PokojZwolniony && !Ui.Pytanie(this, "Zwolnić pokój? Pokój zostanie oznaczony do sprzątania.", "weldaZa", false)) return;
        Ui.Bezpiecznie(this, () => _k.Recepcja.PrzelaczZwolnienie(r), "Zwolnienie pokoju");
        PoOperacji();
    }

    /// <summary>Informacja o rezerwacji grupowej – najpierw zapewniany jest identyfikator grupy.</summary>
    private void InfoGrupy(Rezerwacja r)
    {
        long idr = 0;
        // Makes sure the entry has a group and returns its id. If this fails the group form does
        // not open and nothing is reloaded.
        if (!Ui.Bezpiecznie(this, () => { idr = _k.Rezerwacje.ZapewnijGrupe(r, _k.IdPracownika); }, "Rezerwacja grupowa")) return;
        using var form = new FormGrupaRezerwacji(_k, idr);
        form.ShowDialog(this);
        PoOperacji();
    }

    /// <summary>
    /// Opens the documents list limited to this entry's sales and prepayment ids, skipping zeros
    /// and duplicates.
    /// </summary>
    private void DokumentyRezerwacji(Rezerwacja r)
    {
        var dok = new[] { r.Idem, r.Idemp }.Where(x => x != 0).Distinct().ToArray();
        new FormDokumenty(_k, false, false, dok).Show(this);
    }

    /// <summary>Przypisanie dokumentu sprzedaży do rezerwacji; zmiana już przypisanego
    /// dokumentu wymaga potwierdzenia.</summary>
    private void PrzypiszDokument(Rezerwacja r)
    {
        // Changing an already assigned sales document needs confirmation. A first assignment does
        // not.
        if (r.Idem != 0 && !Ui.Pytanie(this, "Jesteś pewien, że chcesz zmienić dokument sprzedaży tej rezerwacji?", "weldaZa", true)) return;
        using var form = new FormDokumenty(_k, true, false);
        // Cancelling, or closing with no selection (WybraneId 0), leaves the entry unchanged and
        // skips the reload.
        if (form.ShowDialog(this) != DialogResult.OK || form.WybraneId == 0) return;
        Ui.Bezpiecznie(this, () => _k.Recepcja.PrzypiszDokument(r, form.WybraneId), "Przypisanie dokumentu");
        PoOperacji();
    }

    /// <summary>Zmiana terminu, długości pobytu lub pokoju po przeciągnięciu pozycji na grafiku.</summary>
    private void ZmienTermin(ZmianaTerminuEventArgs e)
    {
        // Reads the dragged entry again. If it is gone, the chart is reloaded, so the dragged
        // shape snaps back to the stored state.
        var r = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Pobierz(e.Pozycja.Rezerwacja.Id));
        if (r == null) { Odswiez(wymus: true); return; }
        // The reception logic compares the entry with the dragged room, date and length and gives
        // the kind of change with an optional message.
        var ocena = _k.Recepcja.OcenZmiane(r, e.NowyPokoj.Id, e.NowaData, e.NoweDni);
        // The recepcja logic decides which kind of change the drag is. BrakZmian returns before the
        // reload at the end.
        switch (ocena.Rodzaj)
        {
            case RodzajZmiany.BrakZmian:
                return;
            case RodzajZmiany.Odmowa:
                Ui.Uwaga(this, ocena.Komunikat);
                break;
            case RodzajZmiany.TylkoDlugosc:
                Ui.Bezpiecznie(this, () => _k.Recepcja.ZmienDlugosc(r, e.NoweDni), "Zmiana liczby dób");
                break;
            case RodzajZmiany.PrzeniesienieMeldunku:
                // A moved check-in runs only after confirmation. The question appends the old and
                // new room numbers, e.g. "Pokój 12 → 14".
                if (Ui.Pytanie(this, ocena.Komunikat + "\n\nPokój " + e.Pozycja.NrPokoju + " → " + e.NowyPokoj.Numer, "weldaZa", false))
                {
                    var wynik = Ui.Bezpiecznie(this, () => _k.Recepcja.PrzeniesMeldunek(r, e.NowyPokoj.Id), "Przeniesienie gościa");
                    if (wynik is { Ok: false })
                        Ui.Uwaga(this, wynik.Komunikat);
                }
                break;
            case RodzajZmiany.Zwykla:
                using (var form = new FormZmianaTerminu(_wszystkiePokoje, e.Pozycja, r, e.NowyPokoj, e.NowaData, e.NoweDni))
                {
                    // The dialog can change the target room, so form.Pokoj, not e.NowyPokoj, is
                    // used from here on. A null room is treated like cancel.
                    if (form.ShowDialog(this) != DialogResult.OK || form.Pokoj == null) break;
                    // Carries only the new values. ZeZmianami puts them on a clone of the full entry so
                    // the check sees all its other fields.
                    var nowa = new Rezerwacja
                    {
                        Id = r.Id, PokojId = form.Pokoj.Id, Data = e.NowaData, IloscDni = e.NoweDni, Rodzaj = r.Rodzaj,
                    };
                    // Checks use the entry's own kind. Declined warnings or a failed check stop
                    // the change and fall through to the reload.
                    var oc = Ui.Bezpiecznie(this, () => _k.Recepcja.Sprawdz(ZeZmianami(r, nowa), r.Rodzaj));
                    if (oc == null || !Ui.PotwierdzOstrzezenia(this, oc, "Czy mimo to kontynuować?")) break;
                    // The date and length come from the drag, and the room from the dialog.
                    var wynik = Ui.Bezpiecznie(this, () => _k.Recepcja.ZmienTermin(r, form.Pokoj.Id, e.NowaData, e.NoweDni), "Zmiana terminu");
                    if (wynik is { Ok: false })
                        Ui.Uwaga(this, wynik.Komunikat);
                }
                break;
        }
        // Each path except BrakZmian reloads, so the chart returns to the stored state even after a
        // refusal.
        WczytajPokoje();
        Odswiez(wymus: true);
    }

    /// <summary>
    /// Copies the stored entry with RezerwacjeRepo.Klon and overwrites only room, date and length.
    /// Id and kind on zmiany are not read, since the copy already has them.
    /// </summary>
    private static Rezerwacja ZeZmianami(Rezerwacja r, Rezerwacja zmiany)
    {
        var kopia = RezerwacjeRepo.Klon(r);
        kopia.PokojId = zmiany.PokojId;
        kopia.Data = zmiany.Data;
        kopia.IloscDni = zmiany.IloscDni;
        return kopia;
    }
}
