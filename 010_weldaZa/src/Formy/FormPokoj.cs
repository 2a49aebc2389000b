/*
 * Edits one Pokoj in a modal dialog. The constructor reads price and equipment labels from the
 * parameters, lays out the fields in two columns and copies the room into the controls. Zapisz
 * copies the control values back and stores the room. The caller reads the same object back
 * through Pokoj, and DialogResult becomes OK only after the repository save.
 */
namespace weldaZa.Formy;

using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

/// <summary>Edycja pokoju: numer, typ, ceny za dobę, wyposażenie.</summary>
public sealed class FormPokoj : Form
{
    public Pokoj Pokoj { get; }
    private readonly Kontekst _k;

    private readonly TextBox _numer = FormularzPol.Tekst(6), _grupa = FormularzPol.Tekst(1),
                             _pietro = FormularzPol.Tekst(10), _budynek = FormularzPol.Tekst(10),
                             _opis = FormularzPol.Wielowierszowy(70);
    private readonly NumericUpDown _miejsc = FormularzPol.Liczba(0, 50, 0),
                                   _cena = FormularzPol.Liczba(0, 999999, 2),
                                   _cena1 = FormularzPol.Liczba(0, 999999, 2),
                                   _cena2 = FormularzPol.Liczba(0, 999999, 2);
    private readonly CheckBox[] _wyposazenie = new CheckBox[Pokoj.IloscWyposazenia];

    public FormPokoj(Kontekst k, Pokoj p)
    {
        _k = k;
        Pokoj = p;
        Ui.UstawFormularz(this, p.Id == 0 ? "Nowy pokój" : "Informacja o pokoju nr " + p.Numer, new Size(640, 560));

        // When the read yields null, the fixed labels are used. Either way the list must hold at
        // least three names, because entries 0 to 2 are read below.
        var nazwyCen = Ui.Bezpiecznie(this, () => k.Parametry.NazwyCen(), "Odczyt danych") ?? ["podstawowa", "specjalna 1", "specjalna 2"];
        // The fallback numbers its labels from 1, so index 0 shows Wyposażenie 1. A list taken
        // from the parameters must have at least IloscWyposazenia entries.
        var nazwyWyp = Ui.Bezpiecznie(this, () => k.Parametry.NazwyWyposazenia(), "Odczyt danych")
            ?? [.. Enumerable.Range(1, Pokoj.IloscWyposazenia).Select(i => "Wyposażenie " + i)];

        var f = new FormularzPol(2);
        f.Naglowek("Pokój");
        f.Dodaj("Numer pokoju:", _numer);
        f.Dodaj("Grupa pokoi:", _grupa);
        f.Dodaj("Liczba miejsc:", _miejsc);
        f.Dodaj("Piętro:", _pietro);
        f.Dodaj("Budynek:", _budynek);

        f.Naglowek("Ceny za dobę");
        f.Dodaj($"Cena {nazwyCen[0]}:", _cena);
        f.Dodaj($"Cena {nazwyCen[1]}:", _cena1);
        f.Dodaj($"Cena {nazwyCen[2]}:", _cena2);

        f.Naglowek("Wyposażenie i stan");
        for (var i = 0; i < Pokoj.IloscWyposazenia; i++)
        {
            // The checkboxes are index-aligned with Pokoj.Wyposazenie, and Zapisz writes them back
            // by the same index.
            _wyposazenie[i] = new CheckBox { Text = nazwyWyp[i], AutoSize = true, Checked = p.Wyposazenie[i] };
            if (i == 9) _wyposazenie[i].ForeColor = System.Drawing.Color.Firebrick;  // wyłączony z eksploatacji
            f.Dodaj("", _wyposazenie[i]);
        }
        f.NowyWiersz();
        f.Dodaj("Opis:", _opis, 2);
        f.Zakoncz();

        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close());
        CancelButton = anuluj;
        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz())));

        // Values are clamped to the bounds given to FormularzPol.Liczba, because NumericUpDown
        // throws when Value is outside Minimum and Maximum. A stored 60 places shows as 50.
        _numer.Text = p.Numer; _grupa.Text = p.Grupa; _miejsc.Value = Math.Clamp(p.LiczbaMiejsc, 0, 50);
        _pietro.Text = p.Pietro; _budynek.Text = p.Budynek; _opis.Text = p.Opis;
        _cena.Value = Math.Clamp(p.Cena, 0, 999999); _cena1.Value = Math.Clamp(p.Cena1, 0, 999999);
        _cena2.Value = Math.Clamp(p.Cena2, 0, 999999);
        // With no Pracownik in the context, the number stays editable.
        _numer.Enabled = k.Pracownik?.MozeEdytowac ?? true;                     // numer tylko z uprawnieniem
    }

    private void Zapisz()
    {
        // A blank or whitespace-only number stops the save before any field of Pokoj is changed.
        if (_numer.Text.Trim().Length == 0) { Ui.Uwaga(this, "Podaj numer pokoju."); return; }
        var p = Pokoj;
        // The places count is written into Typ as whole-number text, so 4 becomes "4".
        p.Numer = _numer.Text.Trim(); p.Grupa = _grupa.Text.Trim(); p.Typ = ((int)_miejsc.Value).ToString();
        p.Pietro = _pietro.Text.Trim(); p.Budynek = _budynek.Text.Trim(); p.Opis = _opis.Text;
        p.Cena = _cena.Value; p.Cena1 = _cena1.Value; p.Cena2 = _cena2.Value;
        for (var i = 0; i < Pokoj.IloscWyposazenia; i++) p.Wyposazenie[i] = _wyposazenie[i].Checked;
        // The edits are already in Pokoj when the number check runs. If the number is taken, the
        // passed object holds the new values while the form stays open.
        Ui.Bezpiecznie(this, () =>
        {
            if (_k.Pokoje.CzyNumerZajety(p.Numer, p.Id))
            {
                Ui.Uwaga(this, "Pokój o numerze " + p.Numer + " już istnieje.");
                return;
            }
            _k.Pokoje.Zapisz(p);
            DialogResult = DialogResult.OK;
            Close();
        }, "Zapis pokoju");
    }
}
