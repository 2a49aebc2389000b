/*
 * Edits a single room reservation or check-in in a WinForms dialog. It either starts a new one for
 * a given room and start day or changes an existing Rezerwacja passed in by the caller. On Load,
 * Wczytaj reads rooms, reservation types, guest and payer through the shared Kontekst, fills the
 * controls and only then clears _ladowanie; until then change handlers neither mark the form dirty
 * nor recompute the price. Later edits go through Zbierz, which maps the controls onto a scratch
 * Rezerwacja for the live price preview, or onto the edited instance itself when Wykonaj books,
 * saves or checks in through Recepcja. A failed or cancelled save restores that instance from a
 * reflection-made copy, and a successful one closes with DialogResult.OK.
 */
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Okno rezerwacji i meldunku pokoju - rezerwacja dobowa lub godzinowa,
/// meldunek, zapis zmian i usuwanie.
/// </summary>
public sealed class FormRezerwacja : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// The caller's own reservation object: Wykonaj writes the form's values straight into it, so
    /// after a successful save the caller sees the updated instance, and Przywroc puts the old
    /// values back into the same object on failure.
    /// </summary>
    private readonly Rezerwacja _r;
    /// <summary>
    /// Kept in the same order as the items of _pokoj, so a combo index doubles as an index into
    /// this list (see WybranyPokoj); both are filled together in Wczytaj.
    /// </summary>
    private List<Pokoj> _pokoje = [];
    private Gosc? _gosc;
    private Gosc? _platnik;
    /// <summary>
    /// Unsaved-changes flag set by Zmieniono and checked in FormClosing; it is cleared at the end
    /// of Wczytaj and after a successful save or delete.
    /// </summary>
    private bool _zmiana;
    /// <summary>
    /// Starts true so that the value changes Wczytaj makes while filling the controls are not
    /// counted as edits and do not trigger price recalculation; SynchronizujWyjazd also raises it
    /// briefly to silence the departure-date handler.
    /// </summary>
    private bool _ladowanie = true;

    private readonly Label _tytul = new() { Font = Ui.CzcionkaNaglowka, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(10, 9, 0, 0), Font = Ui.CzcionkaPogrubiona };
    private readonly ComboBox _pokoj = FormularzPol.Lista();
    private readonly RadioButton _dobowa = new() { Text = "dobowa", AutoSize = true, Checked = true };
    private readonly RadioButton _godzinowa = new() { Text = "godzinowa", AutoSize = true };
    private readonly DateTimePicker _od = FormularzPol.Data();
    /// <summary>
    /// The 1..3650 range matches the clamp applied when loading IloscDni in daily mode.
    /// </summary>
    private readonly NumericUpDown _doby = FormularzPol.Liczba(1, 3650);
    private readonly DateTimePicker _wyjazd = FormularzPol.Data();
    private readonly DateTimePicker _odGodz = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
    /// <summary>
    /// The 1..72 range matches the clamp applied when loading IloscDni in hourly mode.
    /// </summary>
    private readonly NumericUpDown _godziny = FormularzPol.Liczba(1, 72);
    private readonly Label _goscOpis = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _platnikOpis = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ComboBox _rodzajCeny = FormularzPol.Lista();
    /// <summary>
    /// Only editable when the last price kind (index 4, "Cena podana niżej") is chosen; for the
    /// other kinds the price comes from the room or the price list.
    /// </summary>
    private readonly NumericUpDown _cena = FormularzPol.Liczba(0, 999999, 2);
    private readonly Label _wartosc = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.CzcionkaPogrubiona };
    private readonly Label _lblWazna = new() { Text = "Rezerwacja ważna do:", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Created with an empty state, so its Checked flag tells whether a validity date is set at
    /// all; Zbierz stores null when it is unchecked.
    /// </summary>
    private readonly DateTimePicker _waznaDo = FormularzPol.Data(zPustym: true);
    private readonly DateTimePicker _waznaGodz = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
    private readonly CheckBox _potwierdzona = new() { Text = "potwierdzona", AutoSize = true };
    private readonly DateTimePicker _potwData = FormularzPol.Data();
    private readonly DateTimePicker _potwGodz = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
    private readonly ComboBox _typ = FormularzPol.Lista(edytowalna: true);
    private readonly CheckBox _sniadanie = new() { Text = "ze śniadaniem", AutoSize = true };
    private readonly TextBox _info = FormularzPol.Wielowierszowy(64);

    private readonly Button _btnRezerwuj;
    private readonly Button _btnZamelduj;
    private readonly Button _btnZapisz;
    private readonly Button _btnUsun;

    /// <summary>Nowa rezerwacja na konkretny pokój i termin.</summary>
    public FormRezerwacja(Kontekst k, long pokojId, DateTime dzien, int doby)
        : this(k, new Rezerwacja
        {
            PokojId = pokojId,
            Data = dzien.Date,
            IloscDni = Math.Max(1, doby),
        })
    {
    }

    /// <summary>Edycja istniejącej rezerwacji lub meldunku.</summary>
    public FormRezerwacja(Kontekst k, Rezerwacja r)
    {
        _k = k;
        _r = r;
        Ui.UstawFormularz(this, "Rezerwacje / meldunki pokoju", new Size(760, 640), true);

        var pasekTytulu = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(12, 6, 12, 0),
        };
        pasekTytulu.Controls.Add(_tytul);
        pasekTytulu.Controls.Add(_status);

        var p = new FormularzPol(2);
        p.Naglowek("Pokój i termin");
        p.Dodaj<ComboBox>("Pokój:", _pokoj);

        var rodzaj = new FlowLayoutPanel { AutoSize = true, Height = 26, WrapContents = false };
        rodzaj.Controls.AddRange([_dobowa, _godzinowa]);
        p.Dodaj<FlowLayoutPanel>("Rezerwacja:", rodzaj);

        p.Dodaj<DateTimePicker>("Od dnia:", _od);
        p.Dodaj<NumericUpDown>("Liczba dób:", _doby);
        p.Dodaj<DateTimePicker>("Wyjazd:", _wyjazd);
        p.NowyWiersz();
        p.Dodaj<DateTimePicker>("Od godziny:", _odGodz);
        p.Dodaj<NumericUpDown>("Liczba godzin:", _godziny);

        p.Naglowek("Gość i płatnik");
        p.Dodaj<Label>("Gość:", _goscOpis);
        p.Dodaj<Control>("", PrzyciskiGoscia(true));
        p.Dodaj<Label>("Płatnik:", _platnikOpis);
        p.Dodaj<Control>("", PrzyciskiGoscia(false));

        p.Naglowek("Cena");
        p.Dodaj<ComboBox>("Rodzaj ceny:", _rodzajCeny);
        p.Dodaj<NumericUpDown>("Cena za dobę:", _cena);
        p.Dodaj<Label>("Wartość pobytu:", _wartosc, 2);

        p.Naglowek("Status");
        var ustawienieWaznosci = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _waznaDo.Width = 200;
        _waznaGodz.Width = 70;
        ustawienieWaznosci.Controls.AddRange([_waznaDo, _waznaGodz]);
        // The validity row is added by hand rather than through Dodaj so that its label is the
        // _lblWazna field, whose text UstawStatus switches between reservation validity and the
        // check-in wording.
        p.Panel.RowCount++;
        p.Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        p.Panel.Controls.Add(_lblWazna, 0, p.Panel.RowCount - 1);
        p.Panel.Controls.Add(ustawienieWaznosci, 1, p.Panel.RowCount - 1);
        p.Panel.SetColumnSpan(ustawienieWaznosci, 3);

        var ustawieniePotwierdzenia = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _potwData.Width = 200;
        _potwGodz.Width = 70;
        ustawieniePotwierdzenia.Controls.AddRange([_potwierdzona, _potwData, _potwGodz]);
        p.Dodaj<FlowLayoutPanel>("Potwierdzenie:", ustawieniePotwierdzenia, 2);

        p.Dodaj<ComboBox>("Typ rezerwacji:", _typ);
        p.Dodaj<CheckBox>("Śniadanie:", _sniadanie);
        p.Dodaj<TextBox>("Informacje:", _info, 2);
        p.Zakoncz();

        _btnRezerwuj = Ui.Przycisk("Rezerwuj", delegate { Wykonaj(Akcja.Rezerwuj); }, 100);
        _btnZamelduj = Ui.PrzyciskGlowny("Zamelduj", delegate { Wykonaj(Akcja.Zamelduj); }, 110);
        _btnZapisz = Ui.Przycisk("Zapisz", delegate { Wykonaj(Akcja.Zapisz); }, 100);
        _btnUsun = Ui.Przycisk("Usuń", delegate { Usun(); }, 100);
        var zamknij = Ui.Przycisk("Zamknij", delegate { Close(); }, 100);

        Controls.Add(p.Panel);
        Controls.Add(pasekTytulu);
        Controls.Add(Ui.PasekPrzyciskow(zamknij, _btnZapisz, _btnZamelduj, _btnRezerwuj, _btnUsun));

        // Radio buttons in one container uncheck each other, so this handler also fires when the
        // hourly option is picked and covers both modes.
        _dobowa.CheckedChanged += delegate
        {
            UstawTryb();
            Zmieniono();
        };
        _od.ValueChanged += delegate { SynchronizujWyjazd(); Zmieniono(); };
        _doby.ValueChanged += delegate { SynchronizujWyjazd(); Zmieniono(); };
        // Recomputes the night count when the departure date is picked directly, e.g. start on the
        // 10th and departure on the 13th gives 3 nights.
        _wyjazd.ValueChanged += delegate
        {
            // Ignored during loading and while SynchronizujWyjazd sets the date itself, otherwise
            // setting _doby below would call SynchronizujWyjazd again and bounce between the two
            // handlers.
            if (_ladowanie)
            {
                return;
            }

            int liczbaDob = (_wyjazd.Value.Date - _od.Value.Date).Days;
            // A departure on or before the start day gives fewer than one night and is left
            // unapplied; longer stays are capped at the _doby maximum of 3650.
            if (liczbaDob >= 1 && liczbaDob != _doby.Value)
            {
                _doby.Value = Math.Min(liczbaDob, (int)_doby.Maximum);
            }
        };
        _pokoj.SelectedIndexChanged += delegate { OdswiezCeny(); Zmieniono(); };
        _rodzajCeny.SelectedIndexChanged += delegate
        {
            // Index 4 is the manual price entry added last in OdswiezCeny.
            _cena.Enabled = _rodzajCeny.SelectedIndex == 4;
            PrzeliczWartosc();
            Zmieniono();
        };
        _cena.ValueChanged += delegate { PrzeliczWartosc(); Zmieniono(); };
        _potwierdzona.CheckedChanged += delegate
        {
            _potwData.Enabled = _potwGodz.Enabled = _potwierdzona.Checked;
            Zmieniono();
        };
        // A DateTimePicker raises TextChanged when its value changes; a CheckBox does not on
        // ticking, which is why _sniadanie also gets a CheckedChanged handler below.
        foreach (var kontrolka in new Control[] { _odGodz, _godziny, _waznaDo, _waznaGodz, _potwData, _potwGodz, _typ, _sniadanie, _info })
        {
            kontrolka.TextChanged += delegate { Zmieniono(); };
        }

        _sniadanie.CheckedChanged += delegate { Zmieniono(); };
        FormClosing += delegate (object? _, FormClosingEventArgs e)
        {
            // The prompt appears only for unsaved edits that did not end in a successful save
            // (DialogResult.OK) and only for staff allowed to edit; with no Pracownik set the null
            // comparison counts as allowed.
            if (_zmiana && DialogResult != DialogResult.OK &&
                _k.Pracownik?.MozeEdytowac != false &&
                !Ui.Pytanie(this, "W oknie pozostały niezapisane zmiany. Czy na pewno zamknąć okno?", "weldaZa", domyslnieNie: false))
            {
                e.Cancel = true;
            }
        };
        // Data is read on Load rather than in the constructor, so the form's handle and controls
        // exist when Wczytaj sets their values.
        Load += delegate { Wczytaj(); };
    }

    /// <summary>
    /// Builds the choose/new buttons for the guest row (gosc true) or the payer row; the payer row
    /// gets an extra button copying the current guest, which does nothing while no guest is chosen.
    /// </summary>
    private Control PrzyciskiGoscia(bool gosc)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        panel.Controls.Add(new Button { Text = "Wybierz…", Width = 80, Height = 26 });
        panel.Controls[0].Click += delegate { WybierzGoscia(gosc); };
        panel.Controls.Add(new Button { Text = "Nowy…", Width = 70, Height = 26 });
        panel.Controls[1].Click += delegate { NowyGosc(gosc); };
        if (!gosc)
        {
            panel.Controls.Add(new Button { Text = "= gość", Width = 64, Height = 26 });
            panel.Controls[2].Click += delegate { if (_gosc is not null) UstawPlatnika(_gosc); };
        }

        return panel;
    }

    /// <summary>
    /// Runs once on Load; the database reads are wrapped in Bezpiecznie, and if they fail the lists
    /// stay empty and the controls below are filled from the reservation alone.
    /// </summary>
    private void Wczytaj()
    {
        Ui.Bezpiecznie(this, () =>
        {
            _pokoje = _k.Pokoje.Lista();
            foreach (var p in _pokoje)
            {
                _pokoj.Items.Add($"{p.Numer}   ({p.LiczbaMiejsc} os., gr. {p.Grupa})");
            }

            _typ.Items.AddRange(_k.Rezerwacje.TypyRezerwacji().ToArray());
            if (_r.GoscId > 0)
            {
                _gosc = _k.Goscie.Pobierz(_r.GoscId);
            }

            if (_r.PlatnikId > 0)
            {
                _platnik = _k.Goscie.Pobierz(_r.PlatnikId);
            }
        }, "Odczyt danych rezerwacji");

        // FindIndex returns -1 when the room is not in the list, which leaves the combo with no
        // selection and WybranyPokoj null.
        _pokoj.SelectedIndex = _pokoje.FindIndex(p => p.Id == _r.PokojId);
        _godzinowa.Checked = _r.JestGodzinowa;
        _dobowa.Checked = !_r.JestGodzinowa;
        _od.Value = _r.Data;
        if (_r.JestGodzinowa)
        {
            // IloscDni holds hours for an hourly booking and nights for a daily one, hence the two
            // different ranges.
            _godziny.Value = Math.Clamp(_r.IloscDni, 1, 72);
        }
        else
        {
            _doby.Value = Math.Clamp(_r.IloscDni, 1, 3650);
        }

        // A missing or malformed start hour falls back to 16:00, the same hour Zbierz stores for
        // daily bookings.
        _odGodz.Value = DateTime.Today.Add(Godzina(_r.Godzina, 16));
        SynchronizujWyjazd();

        UstawGoscia(_gosc);
        UstawPlatnika(_platnik);
        OdswiezCeny();
        // RodzajCeny is mapped one-based onto the combo, e.g. value 1 selects "Cena wg CENNIKA" at
        // index 0 and value 5 the manual price at index 4.
        _rodzajCeny.SelectedIndex = (int)_r.RodzajCeny - 1;
        // Zbierz stores a negative Cena to encode a non-manual price kind, so only a value of zero
        // or more is a real amount to show in _cena.
        if (_r.Cena >= 0)
        {
            _cena.Value = Math.Clamp(_r.Cena, 0, _cena.Maximum);
        }

        // The value is set before Checked so an empty validity date still shows the start day once
        // the user ticks the box.
        _waznaDo.Value = _r.WaznaDoDnia ?? _r.Data;
        _waznaDo.Checked = _r.WaznaDoDnia.HasValue;
        _waznaGodz.Value = DateTime.Today.Add(Godzina(_r.WaznaDoGodz, 18));
        _potwierdzona.Checked = _r.Potwierdzona;
        _potwData.Value = _r.PotwierdzonaDnia ?? DateTime.Today;
        // For an unconfirmed reservation the time defaults to now, so ticking "potwierdzona"
        // pre-fills the current moment; the stored "9999" would fall back to 12:00 anyway.
        _potwGodz.Value = _r.Potwierdzona ? DateTime.Today.Add(Godzina(_r.PotwierdzonaGodz, 12)) : DateTime.Now;
        _potwData.Enabled = _potwGodz.Enabled = _potwierdzona.Checked;
        _typ.Text = _r.TypRezerwacji;
        _sniadanie.Checked = _r.Sniadanie;
        _info.Text = _r.Info;

        // UstawTryb runs while _ladowanie is still true, so its recalculation is skipped; the
        // flags are cleared only after every control is set and the value is computed once at the
        // end.
        UstawTryb();
        UstawStatus();
        _ladowanie = false;
        _zmiana = false;
        PrzeliczWartosc();
    }

    /// <summary>
    /// Zamienia godzinę zapisaną jako hhmm (z dwukropkiem lub bez) na czas dnia;
    /// przy niepoprawnej wartości zwraca pełną godzinę domyślną.
    /// </summary>
    private static TimeSpan Godzina(string? hhmm, int domyslna)
    {
        // Accepts both "14:30" and "1430": the colon is removed and exactly four digits are
        // required, e.g. "930" or "2530" give the default, while "9999" fails the hour check and
        // also gives the default.
        string liczby = (hhmm ?? string.Empty).Replace(":", "").Trim();
        if (liczby.Length == 4 &&
            int.TryParse(liczby[..2], out int g) &&
            int.TryParse(liczby[2..], out int m) &&
            g < 24 &&
            m < 60)
        {
            return new TimeSpan(g, m, 0);
        }

        return TimeSpan.FromHours(domyslna);
    }

    private void UstawTryb()
    {
        // Hourly mode disables the night count and departure date and enables the start hour;
        // daily mode does the reverse.
        bool dobowa = _dobowa.Checked;
        // Once paid, the stay's length cannot be changed in either mode.
        bool zaplacona = _r.Idem > 0;
        _doby.Enabled = _wyjazd.Enabled = dobowa && !zaplacona;
        _odGodz.Enabled = !dobowa;
        _godziny.Enabled = !dobowa && !zaplacona;
        PrzeliczWartosc();
    }

    private void SynchronizujWyjazd()
    {
        // The previous flag value is restored rather than cleared, so a call made during loading
        // leaves _ladowanie true, e.g. start on 10 March with 3 nights sets departure to 13 March
        // without triggering the departure handler.
        bool ladowanie = _ladowanie;
        _ladowanie = true;
        _wyjazd.Value = _od.Value.Date.AddDays((int)_doby.Value);
        _ladowanie = ladowanie;
        PrzeliczWartosc();
    }

    /// <summary>
    /// Called once from Wczytaj; builds the title, the status line and the enabled state of buttons
    /// and fields from the stored reservation, not from unsaved edits.
    /// </summary>
    private void UstawStatus()
    {
        var pokoj = _pokoje.FirstOrDefault(p => p.Id == _r.PokojId);
        // A new reservation (Id 0) is never treated as a check-in, even if its kind says so.
        bool meldunek = _r.Id > 0 && _r.JestMeldunkiem;
        _tytul.Text = (meldunek ? "Meldunek w pokoju nr " : "Rezerwacja pokoju nr ") + (pokoj?.Numer ?? "?");
        var czesci = new List<string>();
        if (_r.Id == 0)
        {
            czesci.Add("nowa");
        }
        else if (meldunek)
        {
            czesci.Add("Zajęty");
        }
        else
        {
            if (_r.Idemp > 0)
            {
                czesci.Add("Faktura zaliczkowa");
            }
            else
            {
                czesci.Add(_r.Potwierdzona ? "Rezerwacja potwierdzona" : "Rezerwacja");
            }
        }

        // The payment part is appended to the first part, e.g. a confirmed reservation with Rekasy
        // set shows "Rezerwacja potwierdzona  •  Przedpłata".
        if (_r.Idem != 0)
        {
            czesci.Add("Zapłacony");
        }
        else if (_r.Rekasy != 0)
        {
            czesci.Add("Przedpłata");
        }

        _status.Text = string.Join("  •  ", czesci);
        _status.ForeColor = meldunek ? Color.Firebrick : _r.Potwierdzona ? Color.DarkOrange : Ui.Akcent;
        _lblWazna.Text = meldunek ? "Pokój zajęty dnia:" : "Rezerwacja ważna do:";

        bool edycja = _k.Pracownik?.MozeEdytowac != false;
        // A settled reservation is locked unless the employee may modify settled ones; with no
        // Pracownik it is locked.
        bool zablokowana = _r.Rozliczona && !(_k.Pracownik?.MozeModyfikowacRozliczone ?? false);
        _btnRezerwuj.Enabled = edycja && _r.Id == 0;
        _btnZamelduj.Enabled = edycja && !meldunek && !zablokowana;
        _btnZapisz.Enabled = edycja && _r.Id > 0 && !zablokowana;
        // Deleting a settled reservation is refused regardless of the right to modify settled
        // records.
        _btnUsun.Enabled = edycja && _r.Id > 0 && !_r.Rozliczona;
        _potwierdzona.Enabled = !meldunek;
        _od.Enabled = !meldunek;
        _dobowa.Enabled = _godzinowa.Enabled = !meldunek;
        _pokoj.Enabled = !meldunek && !zablokowana;

        // Enter books a new reservation and saves an existing one.
        AcceptButton = _r.Id == 0 ? _btnRezerwuj : _btnZapisz;
    }

    private void WybierzGoscia(bool gosc)
    {
        var wybrany = FormGoscie.Wybierz(this, _k);
        if (wybrany is null)
        {
            return;
        }

        // A chosen guest also becomes the payer while no payer is set; choosing a payer never
        // changes the guest.
        if (gosc)
        {
            UstawGoscia(wybrany);
            if (_platnik is null)
            {
                UstawPlatnika(wybrany);
            }
        }
        else
        {
            UstawPlatnika(wybrany);
        }

        Zmieniono();
    }

    private void NowyGosc(bool gosc)
    {
        // The empty Gosc is filled by FormGosc and used only when that dialog returns OK;
        // cancelling leaves guest and payer unchanged.
        var nowy = new Gosc();
        using var f = new FormGosc(_k, nowy);
        if (f.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (gosc)
        {
            UstawGoscia(nowy);
            if (_platnik is null)
            {
                UstawPlatnika(nowy);
            }
        }
        else
        {
            UstawPlatnika(nowy);
        }

        Zmieniono();
    }

    private void UstawGoscia(Gosc? g)
    {
        _gosc = g;
        _goscOpis.Text = g is null ? "— nie wybrano —" : $"{g.NazwaPelna}  (nr {g.Id})  {g.Adres}";
        // A blocked guest is shown in red as a warning; the choice is still allowed.
        _goscOpis.ForeColor = g?.Blokada == true ? Color.Firebrick : SystemColors.ControlText;
        PrzeliczWartosc();
    }

    private void UstawPlatnika(Gosc? g)
    {
        _platnik = g;
        _platnikOpis.Text = g is null ? "— nie wybrano —" : $"{g.NazwaPelna}  (nr {g.Id})  {g.Adres}";
        PrzeliczWartosc();
    }

    /// <summary>
    /// Relies on _pokoje and the combo items having the same order; no selection gives null.
    /// </summary>
    private Pokoj? WybranyPokoj => _pokoj.SelectedIndex < 0 ? null : _pokoje[_pokoj.SelectedIndex];

    /// <summary>
    /// Nazwy cen z parametrów i aktualne wartości cen w pokoju.
    /// </summary>
    private void OdswiezCeny()
    {
        // If reading the names fails, Bezpiecznie yields null and the three built-in names are
        // used instead.
        string[] nazwy = Ui.Bezpiecznie(this, () => _k.Parametry.NazwyCen(), "Odczyt danych") ??
                         ["podstawowa", "specjalna 1", "specjalna 2"];
        var pokoj = WybranyPokoj;
        // The list is rebuilt because its labels show the selected room's prices; the previous
        // index is kept so changing the room does not change the price kind, and a first fill
        // selects the price list.
        int indeks = _rodzajCeny.SelectedIndex;
        _rodzajCeny.Items.Clear();
        _rodzajCeny.Items.Add("Cena wg CENNIKA");
        _rodzajCeny.Items.Add($"Cena {nazwy[0]}  ({Ui.Kwota(pokoj?.Cena ?? 0m)})");
        _rodzajCeny.Items.Add($"Cena {nazwy[1]}  ({Ui.Kwota(pokoj?.Cena1 ?? 0m)})");
        _rodzajCeny.Items.Add($"Cena {nazwy[2]}  ({Ui.Kwota(pokoj?.Cena2 ?? 0m)})");
        _rodzajCeny.Items.Add("Cena podana niżej");
        _rodzajCeny.SelectedIndex = indeks >= 0 ? indeks : 0;
        PrzeliczWartosc();
    }

    /// <summary>Wylicza wartość pobytu dla danych wpisanych w oknie.</summary>
    private void PrzeliczWartosc()
    {
        // Skipped during loading; Wczytaj calls it once itself after clearing the flag.
        if (_ladowanie)
        {
            return;
        }

        var pokoj = WybranyPokoj;
        if (pokoj is null || _rodzajCeny.SelectedIndex < 0)
        {
            _wartosc.Text = "";
            return;
        }

        // Zbierz fills a throwaway reservation here, so the preview never touches the edited
        // instance.
        var podgladowa = Zbierz(new Rezerwacja());
        try
        {
            // The payer's discount is used; with no payer it is 0.
            int upust = _platnik?.Upust ?? 0;
            var ceny = _k.Ceny.NaDzien(pokoj, podgladowa, podgladowa.Data, upust);
            decimal wartosc = _k.Ceny.WartoscPobytu(pokoj, podgladowa, upust);
            _wartosc.Text = podgladowa.JestGodzinowa
                ? Ui.Kwota(wartosc) + " zł"
                : $"{Ui.Kwota(wartosc)} zł   (pierwsza doba: {Ui.Kwota(ceny.Kwota)} zł{(ceny.UpustProcent != 0 ? $", upust {ceny.UpustProcent:0.##}%" : "")})";
            _wartosc.ForeColor = SystemColors.ControlText;
        }
        catch (Exception e)
        {
            // Pricing errors are shown in red in place of the value instead of interrupting
            // editing.
            _wartosc.Text = e.Message;
            _wartosc.ForeColor = Color.Firebrick;
        }
    }

    private Rezerwacja Zbierz(Rezerwacja r)
    {
        bool dobowa = _dobowa.Checked;
        r.PokojId = WybranyPokoj?.Id ?? 0;
        r.Data = _od.Value.Date;
        r.IloscDni = dobowa ? (int)_doby.Value : (int)_godziny.Value;
        // Daily bookings always store 16:00 as the start hour; only hourly ones take it from the
        // picker.
        r.Godzina = dobowa ? "1600" : _odGodz.Value.ToString("HHmm");
        // The kind code follows the mode and whether the reservation is already a check-in: daily
        // check-in Z, daily reservation R, hourly check-in M, hourly reservation G.
        r.Rodzaj = dobowa ? (_r.JestMeldunkiem ? "Z" : "R") : (_r.JestMeldunkiem ? "M" : "G");
        r.GoscId = _gosc?.Id ?? 0;
        r.PlatnikId = _platnik?.Id ?? 0;
        // The manual price is stored as is; any other kind is stored as minus its one-based
        // position, e.g. the second room price at index 2 becomes -3, which Wczytaj reads back
        // through RodzajCeny.
        r.Cena = _rodzajCeny.SelectedIndex == 4 ? _cena.Value : -(_rodzajCeny.SelectedIndex + 1);
        r.WaznaDoDnia = _waznaDo.Checked ? _waznaDo.Value.Date : null;
        // "0000" and "9999" mark an unset time; Godzina turns "9999" back into its default when
        // the form is reopened.
        r.WaznaDoGodz = _waznaDo.Checked ? _waznaGodz.Value.ToString("HHmm") : "0000";
        r.PotwierdzonaDnia = _potwierdzona.Checked ? _potwData.Value.Date : null;
        r.PotwierdzonaGodz = _potwierdzona.Checked ? _potwGodz.Value.ToString("HHmm") : "9999";
        r.TypRezerwacji = _typ.Text.Trim();
        r.Sniadanie = _sniadanie.Checked;
        r.Info = _info.Text;
        return r;
    }

    private void Wykonaj(Akcja a)
    {
        // Przy nieudanym zapisie przywracamy kopię, aby formularz nie zgubił stanu rezerwacji.
        var przed = Kopia(_r);
        Zbierz(_r);
        // The kind computed by Zbierz is undone: an existing record keeps its stored kind, a new
        // one gets R or G, and the kind for the check-in is passed separately below.
        _r.Rodzaj = przed.Rodzaj;
        if (_r.Id == 0)
        {
            _r.Rodzaj = _dobowa.Checked ? "R" : "G";
        }
        WynikOperacji wynik = null!;
        if (!Ui.Bezpiecznie(this, () =>
        {
            // Checking in always uses Z or M; other actions keep a check-in as a check-in and a
            // reservation as a reservation.
            string rodzaj = a == Akcja.Zamelduj
                ? (_dobowa.Checked ? "Z" : "M")
                : _r.JestMeldunkiem
                    ? (_dobowa.Checked ? "Z" : "M")
                    : (_dobowa.Checked ? "R" : "G");

            var sprawdzenie = _k.Recepcja.Sprawdz(_r, rodzaj);
            if (!Ui.PotwierdzOstrzezenia(this, sprawdzenie, "Czy mimo to kontynuować?"))
            {
                // An empty error message marks a cancellation, so the failure branch restores the
                // reservation without showing a warning.
                wynik = WynikOperacji.Blad("");
                return;
            }
            if (a == Akcja.Zamelduj &&
                !Ui.Pytanie(this, $"Zameldować gościa {_gosc?.NazwaPelna} w pokoju {WybranyPokoj?.Numer}?", "weldaZa"))
            {
                wynik = WynikOperacji.Blad("");
                return;
            }

            wynik = a == Akcja.Zamelduj
                ? _k.Recepcja.Zamelduj(_r)
                : _k.Recepcja.Zapisz(_r, rodzaj);
        }, "Zapis rezerwacji") || wynik is null || !wynik.Ok)
        {
            Przywroc(przed);
            if (wynik is { Ok: false } && !string.IsNullOrEmpty(wynik.Komunikat))
            {
                Ui.Uwaga(this, wynik.Komunikat, "weldaZa");
            }

            return;
        }

        // Of the successful result's warnings, only those starting with "Do tego pokoju" are shown
        // after saving.
        var powiazane = wynik.Ostrzezenia.Where(o => o.StartsWith("Do tego pokoju")).ToList();
        if (powiazane.Count > 0)
        {
            Ui.Info(this, string.Join("\n", powiazane), "weldaZa");
        }

        _zmiana = false;
        // Setting OK before Close makes FormClosing skip the unsaved-changes prompt.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Usun()
    {
        // A refusal from the preparation step ends the deletion with its message; its warnings are
        // put above the confirmation question.
        var przygotowanie = _k.Recepcja.PrzygotujUsuniecie(_r);
        if (!przygotowanie.Ok)
        {
            Ui.Uwaga(this, przygotowanie.Komunikat, "weldaZa");
            return;
        }

        string pytanie = "Czy na pewno usunąć " + (_r.JestMeldunkiem ? "ten meldunek" : "tę rezerwację") + "?";
        if (przygotowanie.Ostrzezenia.Count > 0)
        {
            pytanie = string.Join("\n", przygotowanie.Ostrzezenia) + "\n\n" + pytanie;
        }

        if (!Ui.Pytanie(this, pytanie, "weldaZa", domyslnieNie: false))
        {
            return;
        }
        if (Ui.Bezpiecznie(this, () => _k.Recepcja.Usun(_r), "Usuwanie rezerwacji"))
        {
            _zmiana = false;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void Zmieniono()
    {
        if (_ladowanie)
        {
            return;
        }

        _zmiana = true;
        // The blue Save text marks pending changes only when saving is currently allowed.
        if (_btnZapisz.Enabled)
        {
            _btnZapisz.ForeColor = Color.Blue;
        }
    }

    /// <summary>
    /// MemberwiseClone is protected, so it is called through reflection to get a shallow copy of
    /// the reservation.
    /// </summary>
    private static Rezerwacja Kopia(Rezerwacja r) =>
        (Rezerwacja)typeof(Rezerwacja).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(r, null)!;

    /// <summary>
    /// Copies every writable public property from the snapshot back onto the caller's instance, so
    /// it reverts in place.
    /// </summary>
    private void Przywroc(Rezerwacja z)
    {
        foreach (var w in typeof(Rezerwacja).GetProperties().Where(p => p.CanWrite))
        {
            w.SetValue(_r, w.GetValue(z));
        }
    }

    /// <summary>
    /// Deletion is not an Akcja; Usun handles it with its own confirmation flow.
    /// </summary>
    private enum Akcja { Rezerwuj, Zamelduj, Zapisz }
}
