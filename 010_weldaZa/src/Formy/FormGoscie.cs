/*
 * Lists hotel guests in a dictionary grid built on FormSlownik and edits a single guest in the
 * FormGosc dialog. The grid rows come from K.Goscie.Lista, which is given the filter text and the
 * state of the "Pokojówki" checkbox. Adding and editing open FormGosc modally. FormGosc fills its
 * fields on Load, copies them back into the same Gosc instance on save, checks for duplicate NIP
 * and ID-card numbers, saves, and closes with OK. Wybierz opens the grid in selection mode and
 * reloads the chosen guest by id.
 */
using System.Data;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Słownik gości hotelu (tabela goscie) z przełącznikiem "Pokojówki";
/// goście zablokowani są wyróżnieni kolorem. Może też służyć do wyboru gościa.
/// </summary>
public sealed class FormGoscie : FormSlownik
{
    /// <summary>
    /// Toggling the checkbox reruns Odswiez, and Pobierz passes its Checked state to the list
    /// query, so it switches which guests are listed.
    /// </summary>
    private readonly CheckBox _pokojowki = new() { Text = "Pokojówki", AutoSize = true, Padding = new Padding(12, 6, 0, 0) };

    public FormGoscie(Kontekst k, bool trybWyboru = false) : base(k, trybWyboru ? "Wybierz gościa" : "Słownik gości",
        "grdGoscie", trybWyboru,
        new Kol("id", "Nr", 60, "", true),
        new Kol("kto", "Nazwisko / nazwa", 200, "", true),
        new Kol("kto1", "Imię", 120, "", true),
        new Kol("miasto", "Miasto", 130, "", true),
        new Kol("ulica", "Ulica", 160, "", true),
        new Kol("kodpocz", "Kod", 60, "", true),
        new Kol("panstwo", "Państwo", 90, "", true),
        new Kol("nip", "NIP", 110, "", true),
        new Kol("telefon", "Telefon", 110, "", true),
        new Kol("dowod", "Dowód", 100, "", false),
        new Kol("mail", "E-mail", 160, "", false),
        new Kol("grupa", "Grupa", 60, "", true),
        new Kol("typgoscia", "Typ gościa", 100, "", false),
        new Kol("blokada", "Blokada", 60, "", true))
    {
        PasekGorny.Controls.Add(_pokojowki);
        _pokojowki.CheckedChanged += (_, _) => Odswiez();
        // This handler runs once per cell, so every cell in a blocked row gets the red text, not
        // just the Blokada column.
        Grid.CellFormatting += (_, e) =>
        {
            // Header cells have RowIndex -1 and are not bound to any row.
            if (e.RowIndex < 0)
            {
                return;
            }
            // The check reads the blokada column of the bound table rather than the grid's
            // columns, so colouring depends on the query returning that column; without it, no row
            // is coloured.
            if (Grid.Rows[e.RowIndex].DataBoundItem is not DataRowView drv || !drv.Row.Table.Columns.Contains("blokada"))
            {
                return;
            }
            // A value of "T " trims to "T" and is coloured; DBNull gives an empty string and is
            // not.
            if (drv["blokada"]?.ToString()?.Trim() == "T")
            {
                e.CellStyle!.ForeColor = Color.Firebrick;
            }
        };
    }

    protected override DataTable Pobierz(string filtr) => K.Goscie.Lista(filtr, _pokojowki.Checked, false);

    /// <summary>
    /// Returns the Id read from the Gosc instance that FormGosc edited and saved, or 0 when the
    /// dialog is cancelled.
    /// </summary>
    protected override long Dodaj()
    {
        using var f = new FormGosc(K, new Gosc());
        return f.ShowDialog(this) == DialogResult.OK ? f.Gosc.Id : 0;
    }

    protected override bool Popraw(long id)
    {
        // The guest is reloaded from the database; if the row no longer exists, the method returns
        // false without opening the dialog.
        var g = K.Goscie.Pobierz(id);
        if (g is null)
        {
            return false;
        }
        using var f = new FormGosc(K, g);
        return f.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Usun(long id)
    {
        // A non-null reason blocks the deletion before the user is even asked to confirm.
        string? blad = K.Goscie.DlaczegoNieMoznaUsunac(id);
        if (blad is not null)
        {
            Ui.Uwaga(this, "Nie można usunąć gościa.\n" + blad);
            return false;
        }
        if (!Ui.Pytanie(this, "Czy na pewno usunąć wybranego gościa?"))
        {
            return false;
        }
        K.Goscie.Usun(id);
        return true;
    }

    public static Gosc? Wybierz(IWin32Window? wlasciciel, Kontekst k)
    {
        using var f = new FormGoscie(k, trybWyboru: true);
        // A cancelled dialog gives null; otherwise the guest is loaded by the id chosen in the
        // grid.
        return f.ShowDialog(wlasciciel) == DialogResult.OK ? k.Goscie.Pobierz(f.WybraneId) : null;
    }
}

/// <summary>Karta danych gościa (goscie).</summary>
public sealed class FormGosc : Form
{
    /// <summary>
    /// The combo items are added in this order, so _plec.SelectedIndex indexes this array to get
    /// the code stored in Gosc.Plec.
    /// </summary>
    private static readonly (string Kod, string Nazwa)[] Plcie = { ("M", "Mężczyzna"), ("K", "Kobieta"), ("F", "Firma"), ("P", "Pokojówka") };
    private readonly Kontekst _k;
    public Gosc Gosc { get; }

    private readonly TextBox _nazwisko = FormularzPol.Tekst(40), _imie = FormularzPol.Tekst(40), _imie2 = FormularzPol.Tekst(40),
        _miejsceUr = FormularzPol.Tekst(30), _ulica = FormularzPol.Tekst(30), _kod = FormularzPol.Tekst(6), _miasto = FormularzPol.Tekst(30),
        _dowod = FormularzPol.Tekst(14), _nip = FormularzPol.Tekst(20), _telefon = FormularzPol.Tekst(30), _fax = FormularzPol.Tekst(30),
        _mail = FormularzPol.Tekst(100), _grupa = FormularzPol.Tekst(4);
    private readonly DateTimePicker _dataUr = FormularzPol.Data(true);
    private readonly ComboBox _panstwo = FormularzPol.Lista(true), _plec = FormularzPol.Lista(false), _typ = FormularzPol.Lista(true);
    private readonly NumericUpDown _upust = FormularzPol.Liczba(0, 100, 0);
    private readonly CheckBox _blokada = new() { Text = "zablokowany", AutoSize = true };
    private readonly TextBox _opis = FormularzPol.Wielowierszowy(80);
    /// <summary>
    /// Country rows are loaded in Wypelnij and later used by Zapisz to turn the typed country name
    /// into PanstwoId; this stays null if that load did not complete.
    /// </summary>
    private DataTable? _panstwa;

    public FormGosc(Kontekst k, Gosc g)
    {
        _k = k;
        Gosc = g;
        // An Id of 0 marks a guest that has not been saved yet.
        Ui.UstawFormularz(this, g.Id == 0 ? "Nowy gość" : $"Edycja danych gościa nr {g.Id}", new Size(760, 560), true);

        _plec.Items.AddRange(Plcie.Select(p => p.Nazwa).ToArray());
        _plec.SelectedIndexChanged += (_, _) =>
        {   // dla firmy pola imion są nieaktywne
            // Math.Max maps "no selection" (-1) to the first entry, so the name fields stay
            // enabled until "F" is chosen.
            _imie.Enabled = _imie2.Enabled = Plcie[Math.Max(0, _plec.SelectedIndex)].Kod != "F";
        };

        var f = new FormularzPol(2);
        f.Naglowek("Dane osobowe");
        f.Dodaj("Rodzaj:", _plec, 1);
        f.Dodaj("Grupa hotelowa:", _grupa, 1);
        f.Dodaj("Nazwisko / firma:", _nazwisko, 2);
        f.Dodaj("Imię:", _imie, 1);
        f.Dodaj("Imię II:", _imie2, 1);
        f.Dodaj("Data urodzenia:", _dataUr, 1);
        f.Dodaj("Miejsce urodzenia:", _miejsceUr, 1);
        f.Dodaj("Dowód:", _dowod, 1);
        f.Dodaj("NIP:", _nip, 1);
        f.Naglowek("Adres i kontakt");
        f.Dodaj("Ulica:", _ulica, 2);
        f.Dodaj("Kod pocztowy:", _kod, 1);
        f.Dodaj("Miasto:", _miasto, 1);
        f.Dodaj("Państwo:", _panstwo, 1);
        f.Dodaj("Telefon:", _telefon, 1);
        f.Dodaj("E-mail:", _mail, 1);
        f.Dodaj("Fax:", _fax, 1);
        f.Naglowek("Rozliczenia");
        f.Dodaj("Stały upust (%):", _upust, 1);
        f.Dodaj("Typ gościa:", _typ, 1);
        f.Dodaj("Blokada:", _blokada, 1);
        f.NowyWiersz();
        f.Dodaj("Informacje dodatkowe:", _opis, 2);

        f.Zakoncz();
        var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        anuluj.DialogResult = DialogResult.Cancel;
        CancelButton = anuluj;

        Controls.Add(f.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, zapisz));

        // Filling is deferred to Load, so the database reads happen when the dialog is shown, not
        // when it is constructed.
        Load += (_, _) => Wypelnij();
    }

    private void Wypelnij()
    {
        Ui.Bezpiecznie(this, () =>
        {
            _panstwa = _k.Goscie.Panstwa();
            foreach (DataRow r in _panstwa.Rows)
            {
                _panstwo.Items.Add(r["nazwa"].ToString()!.Trim());
            }
            _typ.Items.AddRange(_k.Goscie.TypyGosci().ToArray());
        }, "Operacja na bazie danych");

        Gosc g = Gosc;
        // A Plec code not in Plcie gives FindIndex -1, which becomes index 0 ("M").
        _plec.SelectedIndex = Math.Max(0, Array.FindIndex(Plcie, p => p.Kod == g.Plec));
        _nazwisko.Text = g.Nazwisko;
        _imie.Text = g.Imie;
        _imie2.Text = g.Imie2;
        // An unchecked picker stands for "no birth date", matching a null DataUrodzenia.
        if (g.DataUrodzenia is { } du)
        {
            _dataUr.Value = du;
            _dataUr.Checked = true;
        }
        else
        {
            _dataUr.Checked = false;
        }
        _miejsceUr.Text = g.MiejsceUrodzenia;
        _ulica.Text = g.Ulica;
        _kod.Text = g.KodPocztowy;
        _miasto.Text = g.Miasto;
        _panstwo.Text = g.Panstwo;
        _dowod.Text = g.Dowod;
        _nip.Text = g.Nip;
        _telefon.Text = g.Telefon;
        _fax.Text = g.Fax;
        _mail.Text = g.Email;
        _grupa.Text = g.GrupaHotelowa;
        // Clamping keeps the assigned value within 0..100; for example, a stored 150 becomes 100.
        _upust.Value = Math.Clamp(g.Upust, 0, 100);
        _blokada.Checked = g.Blokada;
        _typ.Text = g.TypGoscia;
        _opis.Text = g.Opis;
        _nazwisko.Select();
    }

    private void Zapisz()
    {
        if (string.IsNullOrWhiteSpace(_nazwisko.Text))
        {
            Ui.Uwaga(this, "Podaj nazwisko lub nazwę firmy.");
            _nazwisko.Focus();
            return;
        }
        // The only e-mail rule is that a non-blank value contains '@', so "a@" passes.
        if (_mail.Text.Trim().Length > 0 && !_mail.Text.Contains('@'))
        {
            Ui.Uwaga(this, "Adres e-mail jest nieprawidłowy.");
            _mail.Focus();
            return;
        }

        // Fields are copied into the caller's Gosc before the duplicate prompts, so the object
        // keeps the edited values even when the user then declines to save.
        Gosc g = Gosc;
        g.Plec = Plcie[Math.Max(0, _plec.SelectedIndex)].Kod;
        g.Nazwisko = _nazwisko.Text.Trim();
        g.Imie = _imie.Text.Trim();
        g.Imie2 = _imie2.Text.Trim();
        // .Date drops the time part of the picker value.
        g.DataUrodzenia = _dataUr.Checked ? _dataUr.Value.Date : null;
        g.MiejsceUrodzenia = _miejsceUr.Text.Trim();
        g.Ulica = _ulica.Text.Trim();
        g.KodPocztowy = _kod.Text.Trim();
        g.Miasto = _miasto.Text.Trim();
        g.Panstwo = _panstwo.Text.Trim();
        g.Dowod = _dowod.Text.Trim();
        g.Nip = _nip.Text.Trim();
        g.Telefon = _telefon.Text.Trim();
        g.Fax = _fax.Text.Trim();
        g.Email = _mail.Text.Trim();
        g.GrupaHotelowa = _grupa.Text.Trim();
        g.Upust = (int)_upust.Value;
        g.Blokada = _blokada.Checked;
        g.TypGoscia = _typ.Text.Trim();
        g.Opis = _opis.Text;

        // The country name is matched trimmed and case-insensitively, so "polska" finds "Polska".
        // With no match, PanstwoId keeps its previous value.
        if (_panstwa is not null)
        {
            DataRow? r = _panstwa.Rows.Cast<DataRow>()
                .FirstOrDefault(r => r["nazwa"].ToString()!.Trim().Equals(g.Panstwo, StringComparison.CurrentCultureIgnoreCase));
            if (r is not null)
            {
                g.PanstwoId = Convert.ToInt64(r["id"]);
            }
        }

        Ui.Bezpiecznie(this, () =>
        {   // ostrzeżenie o duplikacie NIP lub dowodu z pytaniem o zapis
            // A non-null result describes the existing guest and is shown in the question;
            // answering No stops before anything is saved.
            string? dunip = _k.Goscie.GoscZTymNip(g.Nip, g.Id);
            if (dunip is not null && !Ui.Pytanie(this, "Gość o tym numerze NIP jest już w bazie:\n" + dunip + "\n\nCzy mimo to zapisać?"))
            {
                return;
            }
            string? dudow = _k.Goscie.GoscZTymDowodem(g.Dowod, g.Id);
            if (dudow is not null && !Ui.Pytanie(this, "Gość o tym numerze dowodu jest już w bazie:\n" + dudow + "\n\nCzy mimo to zapisać?"))
            {
                return;
            }
            _k.Goscie.Zapisz(g);
            // DialogResult becomes OK only after a successful save, which is what Dodaj and Popraw
            // test.
            DialogResult = DialogResult.OK;
            Close();
        }, "Zapis danych gościa");
    }
}
