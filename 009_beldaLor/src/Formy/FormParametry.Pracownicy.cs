/*
 * Handlers for the Employees tab. Each one takes the current row of the _prac grid, asks for input
 * in a dialog and writes through _k.Pracownicy or _k.Parametry inside Ui.Bezpiecznie, passing the
 * logged-in employee id and the journal. It reloads the grid once that call reports success.
 * Ui.Bezpiecznie returns either the read result or a success flag, and the code treats null or
 * false as failure.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Zakładka Pracownicy – lista, karta, hasło, uprawnienia, ekrany i dostęp do menu.</summary>
public sealed partial class FormParametry
{
    private void OdswiezPracownikow()
    {
        DataTable? dt = Ui.Bezpiecznie(this, _k.Pracownicy.ListaEdycji, "Odczyt danych");
        if (dt is not null) Gridy.Zasil(_prac, dt);
    }

    /// <summary>
    /// Example: id 7, surname "Nowak " and an empty first name give "7 Nowak " and then "7 Nowak"
    /// after the final Trim.
    /// </summary>
    private string NazwaPracownika(DataRow r) => $"{r.Long("id")} {r.Str("nazwisko").Trim()} {r.Str("imie").Trim()}".Trim();

    /// <summary>Id 0 – nowy pracownik (prawa 0, bez hasła), potem jego karta.</summary>
    private void EdytujPracownika(long id)
    {
        // An existing employee is edited from the grid's current row, and with no current row
        // nothing happens; id 0 starts from empty defaults.
        DataRow? r = id > 0 ? Gridy.WierszBiezacy(_prac) : null;
        if (id > 0 && r is null) return;
        if (Pola(id == 0 ? "Nowy pracownik" : "Pracownik " + NazwaPracownika(r!),
                ("Nazwisko", r?.Str("nazwisko").Trim() ?? "", 30), ("Imię", r?.Str("imie").Trim() ?? "", 30),
                ("Prawa (0 kelner, 1, 2, 9 admin.)", r?.Str("prawa").Trim() ?? "0", 1), ("Grupa", r?.Int("grupa").ToString() ?? "0", 3),
                ("Filia", r?.Str("filia1").Trim() ?? "0", 1), ("Czasomierz (s)", r?.Int("czasomierz").ToString() ?? "0", 5))
            is not { } p) return;
        // The six answers come back in dialog order: surname, first name, rights, group, branch,
        // timer. An empty surname stops before any write.
        if (p[0].Length == 0) { Ui.Uwaga(this, "Podaj nazwisko pracownika."); return; }
        long kto = _k.IdPracownika;
        // On failure the list is still reloaded, so it shows whatever was written before the
        // error, and the method ends.
        if (!Ui.Bezpiecznie(this, () =>
        {
            // A new employee is first created with the two names only; then the same Zapisz call
            // used for an edit writes every field. A non-numeric group or timer is saved as 0, and
            // an empty branch as "0".
            long nr = id > 0 ? id : _k.Pracownicy.Dodaj(p[0], p[1], kto, _k.Dziennik);
            _k.Pracownicy.Zapisz(nr, new Dictionary<string, object?>
            {
                ["nazwisko"] = p[0], ["imie"] = p[1], ["prawa"] = p[2],
                ["grupa"] = int.TryParse(p[3], out int g) ? g : 0, ["filia1"] = p[4].Length > 0 ? p[4] : "0",
                ["czasomierz"] = int.TryParse(p[5], out int c) ? c : 0,
            }, kto, _k.Dziennik);
            // Keeps the saved id so the reload below hands the new or edited employee to Zasil.
            id = nr;
        }, "Zapis pracownika")) { OdswiezPracownikow(); return; }
        if (Ui.Bezpiecznie(this, _k.Pracownicy.ListaEdycji, "Odczyt danych") is { } dt) Gridy.Zasil(_prac, dt, id);
    }

    private void HasloPracownika()
    {
        if (Gridy.WierszBiezacy(_prac) is not { } r) return;
        using var f = new FormHasloPracownika(NazwaPracownika(r));
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Saves only when the dialog closes with OK; the new password is sent with the acting
        // employee's id and the journal.
        if (Ui.Bezpiecznie(this, () => { _k.Pracownicy.UstawHaslo(r.Long("id"), f.Haslo, _k.IdPracownika, _k.Dziennik); }, "Zmiana hasła"))
            OdswiezPracownikow();
    }

    private void UprawnieniaPracownika()
    {
        if (Gridy.WierszBiezacy(_prac) is not { } r) return;
        // The stored perm_prac text goes into the dialog, and its Wynik is written back as the
        // only changed column.
        using var f = new FormUprawnieniaPracownika(NazwaPracownika(r), r.Str("perm_prac"));
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (Ui.Bezpiecznie(this, () => { _k.Pracownicy.Zapisz(r.Long("id"), new Dictionary<string, object?> { ["perm_prac"] = f.Wynik }, _k.IdPracownika, _k.Dziennik); }, "Zapis uprawnień"))
            OdswiezPracownikow();
    }

    private void EkranyPracownika()
    {
        if (Gridy.WierszBiezacy(_prac) is not { } r) return;
        // Ekrany stolików – sale z klawiszy stolików; ekrany potraw – poziomy z klawiszami potraw/funkcji.
        var stoliki = Ui.Bezpiecznie(this, () => _k.Rezerwacje.Stoliki()
            .GroupBy(s => s.Sala).Select(g => (Nr: (int)ParametryRepo.Val(g.Key), Opis: g.Key + " – " + g.First().NazwaSali))
            .Where(e => e.Nr > 0).OrderBy(e => e.Nr).ToList(), "Odczyt danych");
        // Screen levels come from the distinct poziomz values of keys of types P, K and M, in the
        // query's order. In both lists a number that Val turns into 0 or less is dropped. Table
        // screens are one entry per hall, described by the first table's hall name. If either read
        // fails, no dialog is shown.
        var potrawy = Ui.Bezpiecznie(this, () => _k.Baza.Zapytanie("SELECT DISTINCT poziomz FROM klawisze WHERE typ IN ('P','K','M') ORDER BY poziomz")
            .Rows.Cast<DataRow>().Select(x => (Nr: (int)ParametryRepo.Val(x.Str("poziomz")), Opis: "Ekran " + x.Str("poziomz").Trim()))
            .Where(e => e.Nr > 0).ToList(), "Odczyt danych");
        if (stoliki is null || potrawy is null) return;
        using var f = new FormEkranyPracownika(NazwaPracownika(r), stoliki, r.Str("perm_stoliki"), potrawy, r.Str("perm_potrawy"));
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (Ui.Bezpiecznie(this, () => { _k.Pracownicy.Zapisz(r.Long("id"), new Dictionary<string, object?> { ["perm_stoliki"] = f.Stoliki, ["perm_potrawy"] = f.Potrawy }, _k.IdPracownika, _k.Dziennik); }, "Zapis ekranów"))
            OdswiezPracownikow();
    }

    /// <summary>Dostęp pracownika do opcji menu (znak nr id pracownika w kolumnie jaka).</summary>
    private void MenuPracownika()
    {
        if (Gridy.WierszBiezacy(_prac) is not { } r) return;
        long idPrac = r.Long("id");
        // Only items numbered 1100 or more are offered; a failed read yields an empty table and so
        // an empty list.
        var opcje = (Ui.Bezpiecznie(this, _k.Parametry.MenuEdycja, "Odczyt danych") ?? new DataTable())
            .Rows.Cast<DataRow>().Where(x => x.Int("pomeg") >= 1100).ToList();
        using var f = new Form();
        Ui.UstawFormularz(f, "Menu – " + NazwaPracownika(r), new Size(460, 520), true);
        var lista = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        foreach (var o in opcje)
        {
            // Example: with jaka "101", employee 2 finds '0' and starts unchecked, while employee
            // 5 lies past the end and starts checked. An id below 1 is never checked.
            string jaka = o.Str("jaka");
            // Jak OpcjaMenu.Dostepna: brak znaku na pozycji pracownika = dostęp.
            lista.Items.Add($"{o.Int("pomeg")}  {o.Str("tresc").Trim()}", idPrac >= 1 && (idPrac > jaka.Length || jaka[(int)idPrac - 1] == '1'));
        }
        var ok = Ui.PrzyciskGlowny("Zapisz", (_, _) => f.DialogResult = DialogResult.OK);
        f.Controls.Add(lista);
        f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close()), ok));
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Checkbox positions match opcje because items were added in that order, so each option id
        // maps to its final checked state.
        var wybor = opcje.Select((o, i) => (Id: o.Long("id"), Ma: lista.GetItemChecked(i))).ToDictionary(x => x.Id, x => x.Ma);
        // The menu grid is reloaded rather than the employee list, since the change lives in the
        // items' jaka column.
        if (Ui.Bezpiecznie(this, () => { _k.Parametry.UstawDostepDoMenu(idPrac, wybor); }, "Zapis dostępu do menu")) OdswiezMenu();
    }
}
