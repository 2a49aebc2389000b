/*
 * Edits one Usluga in a modal dialog. The constructor fills the unit list with fixed entries and
 * the VAT list from K.Uslugi.StawkiVat, lays out the fields and loads the service's values. Zapisz
 * validates the input, copies it back and saves. A duplicate symbol only asks for confirmation and
 * can still be saved. DialogResult becomes OK only after K.Uslugi.Zapisz returns.
 */
namespace weldaZa.Formy;

using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

/// <summary>Edycja hotelowej usługi dodatkowej (cennik).</summary>
public sealed class FormUsluga : Form
{
    public Usluga Usluga { get; }
    private readonly Kontekst _k;

    private readonly TextBox _symbol = FormularzPol.Tekst(6), _nazwa = FormularzPol.Tekst(30);
    /// <summary>
    /// The lower bound is negative, so a price below zero is accepted.
    /// </summary>
    private readonly NumericUpDown _cena = FormularzPol.Liczba(-999999, 9999999, 2);
    private readonly ComboBox _vat = FormularzPol.Lista(true), _jm = FormularzPol.Lista(true);
    private readonly TextBox _pkwiu = FormularzPol.Tekst(15), _grupa = FormularzPol.Tekst(6),
                             _pasek = FormularzPol.Tekst(30), _opis = FormularzPol.Wielowierszowy(60);
    private readonly CheckBox _gastro = new() { Text = "usługa gastronomiczna", AutoSize = true };
    private readonly CheckBox _blokada = new() { Text = "blokada sprzedaży", AutoSize = true };

    public FormUsluga(Kontekst k, Usluga u)
    {
        _k = k;
        Usluga = u;
        Ui.UstawFormularz(this, u.Id == 0 ? "Nowa usługa" : "Edycja usługi", new Size(520, 420));
        _jm.Items.AddRange(new object[] { "szt", "usł", "doba", "os", "kpl", "godz", "kg", "l" });
        Ui.Bezpiecznie(this, () =>
        {
            _vat.Items.AddRange([.. k.Uslugi.StawkiVat()]);
        }, "Operacja na bazie danych");

        var f = new FormularzPol();
        f.Dodaj("Symbol (typ):", _symbol);
        f.Dodaj("Nazwa usługi:", _nazwa);
        f.Dodaj("Cena brutto:", _cena);
        f.Dodaj("Stawka VAT:", _vat);
        f.Dodaj("Jednostka miary:", _jm);
        f.Dodaj("PKWiU:", _pkwiu);
        f.Dodaj("Grupa towarowa:", _grupa);
        f.Dodaj("Kod paskowy:", _pasek);
        f.Dodaj("Opis:", _opis);
        f.Dodaj("", _gastro);
        f.Dodaj("", _blokada);
        f.Zakoncz();

        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close());
        CancelButton = anuluj;
        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz())));

        // Clamping against the control's own Minimum and Maximum keeps the bounds in one place, so
        // a stored 12000000 shows as 9999999.
        _symbol.Text = u.Symbol; _nazwa.Text = u.Nazwa; _cena.Value = Math.Clamp(u.Cena, _cena.Minimum, _cena.Maximum);
        _vat.Text = u.Vat; _jm.Text = u.Jm; _pkwiu.Text = u.Pkwiu; _grupa.Text = u.Grupa;
        _pasek.Text = u.KodPaskowy; _opis.Text = u.Opis; _gastro.Checked = u.Gastronomiczna; _blokada.Checked = u.Blokada;
    }

    private void Zapisz()
    {
        // Symbol, name and VAT rate are required and are checked in that order before Usluga is
        // changed. Whitespace counts as empty.
        if (_symbol.Text.Trim().Length == 0 || _nazwa.Text.Trim().Length == 0)
        {
            Ui.Uwaga(this, "Podaj symbol i nazwę usługi.");
            return;
        }
        if (_vat.Text.Trim().Length == 0)
        {
            Ui.Uwaga(this, "Wybierz stawkę VAT.");
            return;
        }
        var u = Usluga;
        u.Symbol = _symbol.Text.Trim(); u.Nazwa = _nazwa.Text.Trim(); u.Cena = _cena.Value;
        u.Vat = _vat.Text.Trim(); u.Jm = _jm.Text.Trim(); u.Pkwiu = _pkwiu.Text.Trim();
        // Opis is the only text stored untrimmed.
        u.Grupa = _grupa.Text.Trim(); u.KodPaskowy = _pasek.Text.Trim(); u.Opis = _opis.Text;
        u.Gastronomiczna = _gastro.Checked; u.Blokada = _blokada.Checked;
        Ui.Bezpiecznie(this, () =>
        {
            // SymbolZajety receives the service's own Id together with the symbol. Answering no
            // leaves the dialog open, though Usluga already holds the edited values.
            if (_k.Uslugi.SymbolZajety(u.Symbol, u.Id) && !Ui.Pytanie(this, $"Usługa o symbolu {u.Symbol} już istnieje. Zapisać mimo to?"))
                return;
            _k.Uslugi.Zapisz(u);
            DialogResult = DialogResult.OK;
            Close();
        }, "Zapis usługi");
    }
}
