/*
 * Edits an order's header (description, kind, completion date and guest) and lists its items,
 * filtered by state and by course. Description and kind are held in _opis and _rodzaj, and the
 * date in the picker, until "Zakończ i zapisz" writes them together through Sala.UstawNaglowek. A
 * guest change is different: it is written at once and the order is reloaded. Pokaz refreshes the
 * header texts from _zam and those fields. Pozycje relabels the filter buttons and rebinds the
 * grid. Both first run on Load, and DialogResult becomes OK only after a successful save.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Formy;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Edycja nagłówka zamówienia (Sala.Prg/Zamowienie.Scx) - informacje o zamówieniu, modyfikacja opisu, rodzaju,
/// daty realizacji i klienta, oraz lista pozycji wg stanu.</summary>
public sealed class FormZamowienieNaglowek : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Replaced by a reloaded copy after a guest change; if reloading returns null, the old copy
    /// stays.
    /// </summary>
    private Zamowienie _zam;
    private string _opis;
    private string _rodzaj;
    private readonly List<string> _rodzaje;
    private readonly IReadOnlyList<string> _nazwyDan;
    /// <summary>
    /// Index into Stany, cycling through 0 to 5.
    /// </summary>
    private int _stan;
    /// <summary>
    /// 0 means all courses; a value n selects the n-th non-empty name in _nazwyDan and is passed to
    /// PozycjeWgStanu as it is.
    /// </summary>
    private int _danie;

    /// <summary>
    /// The first entry carries a null code and the others carry the state code strings handed to
    /// PozycjeWgStanu.
    /// </summary>
    private static readonly (string? wart, string nazwa)[] Stany =
    [
        (null, "Wszystkie"), ("0", "Wstrzymane"), ("4", "Zamówione"), ("5", "Przyjęte"), ("6", "Gotowe"), ("7", "Wydane")
    ];

    private readonly Button _bOpis;
    private readonly Button _bRodzaj;
    private readonly Button _bKlient;
    private readonly Button _bStan;
    private readonly Button _bDanie;
    private readonly Label _info = new() { Dock = DockStyle.Fill, Font = Dotyk.Srednia, Padding = new Padding(6) };
    private readonly DateTimePicker _dataReal = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Dock = DockStyle.Fill, Font = Dotyk.Srednia, ShowCheckBox = true };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = Color.White, Font = new Font("Segoe UI", 10.5f)
    };

    public FormZamowienieNaglowek(Kontekst k, Zamowienie zam, IReadOnlyList<string> nazwyDan)
    {
        _k = k; _zam = zam; _nazwyDan = nazwyDan;
        _opis = zam.Opis; _rodzaj = zam.Rodzaj; _rodzaje = k.Parametry.RodzajeZamowien();
        Dotyk.Ustaw(this, $"Edycja zamówienia nr {zam.Id}", new Size(1000, 680));
        FormBorderStyle = FormBorderStyle.FixedDialog;

        _bOpis = Dotyk.Przycisk("", (_, _) => ZmienOpis());
        _bRodzaj = Dotyk.Przycisk("", (_, _) => ZmienRodzaj());
        _bKlient = Dotyk.Przycisk("", (_, _) => ZmienKlienta());
        _bStan = Dotyk.Przycisk("", (_, _) => { _stan = (_stan + 1) % Stany.Length; Pozycje(); });
        // The modulus counts only non-empty names plus the "all" slot. For names ["Zupa", "",
        // "Drugie"] it is 3, so taps go 0 (all), 1 (Zupa), 2 (Drugie), 0. Pozycje filters the
        // names the same way, so the index always fits.
        _bDanie = Dotyk.Przycisk("", (_, _) => { _danie = (_danie + 1) % (_nazwyDan.Count(n => n.Length > 0) + 1); Pozycje(); });
        foreach (var kp in new[] { _bOpis, _bRodzaj, _bKlient, _bStan, _bDanie })
        {
            kp.Font = Dotyk.Srednia;
            kp.TextAlign = ContentAlignment.MiddleLeft;
        }
        // With no stored date, the picker shows the current time but stays unchecked. Zapisz then
        // sends null, so the order gets no date unless the box is ticked.
        if (zam.DataRealizacji.HasValue) _dataReal.Value = zam.DataRealizacji.Value;
        else { _dataReal.Value = DateTime.Now; _dataReal.Checked = false; }

        var gora = new TableLayoutPanel { Dock = DockStyle.Top, Height = 300, ColumnCount = 2, RowCount = 5, Padding = new Padding(4) };
        gora.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        gora.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 5; i++) gora.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        // Puts the caption in column 0 and the editor in column 1 of row r.
        void Wiersz(int r, string etykieta, Control c)
        {
            gora.Controls.Add(new Label { Text = etykieta, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Dotyk.Srednia }, 0, r);
            gora.Controls.Add(c, 1, r);
        }
        Wiersz(0, "Zamówienie:", _info);
        Wiersz(1, "Opis:", _bOpis);
        Wiersz(2, "Rodzaj zamówienia:", _bRodzaj);
        Wiersz(3, "Data realizacji:", _dataReal);
        Wiersz(4, "Klient:", _bKlient);

        // dolna część: stan i danie + lista pozycji
        var dolny = new TableLayoutPanel { Dock = DockStyle.Top, Height = 56, ColumnCount = 2, Padding = new Padding(4) };
        dolny.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        dolny.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        dolny.Controls.Add(_bStan, 0, 0);
        dolny.Controls.Add(_bDanie, 1, 0);
        // Each tuple holds the bound property, the header, the width and the format. A width of 0
        // makes the column fill the remaining space, and any non-empty format also right-aligns
        // the column.
        foreach (var (n, o, w2, f) in new (string n, string o, int w, string f)[]
        {
            ("ind_typ", "Typ", 80, ""), ("usluga", "Usługa", 0, ""), ("ilosc", "Ilość", 70, "0.###"),
            ("cena", "Cena", 80, "N2"), ("wartosc", "Wartość", 90, "N2"), ("magazyn", "Mag.", 50, ""), ("czeka", "Stan", 55, "")
        })
        {
            var c = new DataGridViewTextBoxColumn { DataPropertyName = n, HeaderText = o };
            if (w2 == 0) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            else c.Width = w2;
            if (f.Length > 0) { c.DefaultCellStyle.Format = f; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            _grid.Columns.Add(c);
        }

        var dol = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 74, ColumnCount = 2, Padding = new Padding(6) };
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        dol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        dol.Controls.Add(Dotyk.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }), 0, 0);
        dol.Controls.Add(Dotyk.Przycisk("Zakończ i zapisz", (_, _) => Zapisz(), Ui.Akcent), 1, 0);

        // Docking runs from the last-added control backwards: dol takes the bottom, gora the top,
        // dolny sits under gora, and the grid fills what is left.
        Controls.Add(_grid);
        Controls.Add(dolny);
        Controls.Add(gora);
        Controls.Add(dol);
        Load += (_, _) => { Pokaz(); Pozycje(); };
    }

    private void Pokaz()
    {
        _info.Text =
            $"{_zam.Id}/{_zam.Numer}   stolik {_zam.Stolik}   kelner {_zam.KelnerNazwa}\n" +
            $"założone {_zam.Data:yyyy-MM-dd HH:mm}   modyfikacja {_zam.DataOperacji:yyyy-MM-dd HH:mm}";
        _bOpis.Text = _opis.Length > 0 ? _opis : "(brak opisu – dotknij, aby wpisać)";
        // The kind is held as a short code (one character after ZmienRodzaj). The button shows the
        // first configured name that starts with it, ignoring case, or the raw code if none
        // matches. An empty code matches the first name.
        _bRodzaj.Text = _rodzaje.FirstOrDefault(r => r.StartsWith(_rodzaj, StringComparison.OrdinalIgnoreCase)) ?? _rodzaj;
        _bKlient.Text = $"{_zam.Gosc}     {_zam.Punkty} pkt.";
    }

    private void Pozycje()
    {
        var dania = _nazwyDan.Where(n => n.Length > 0).ToList();
        _bStan.Text = "Stan: " + Stany[_stan].nazwa;
        // dania is built with the same filter as the modulus in _bDanie, so _danie - 1 is always a
        // valid index.
        _bDanie.Text = "Danie: " + (_danie == 0 ? "wszystkie" : dania[_danie - 1]);
        // The grid is bound to whatever Ui.Bezpiecznie returns for the current state code and
        // course index.
        _grid.DataSource = Ui.Bezpiecznie(this, () => _k.Sala.PozycjeWgStanu(_zam.Id, Stany[_stan].wart, _danie), "Pozycje zamówienia");
    }

    /// <summary>W4037: pole Opis - wyświetla się po naciśnięciu na to pole, można zmienić.</summary>
    private void ZmienOpis()
    {
        // Opens with the current description and the configured dish descriptions. The result is
        // only held in _opis until Zapisz.
        using var f = new FormOpis(_k.Parametry.OpisyPotraw(), _opis, 250) { Text = "Opis zamówienia" };
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _opis = f.Opis;
        Pokaz();
    }

    private void ZmienRodzaj()
    {
        var w = FormWybor.Wybierz(this, "Rodzaj zamówienia", _rodzaje.Select(r => (r, r)), 260, 80);
        if (w is null) return;
        // Only the first character of the chosen name is kept. Pokaz maps it back to the full name
        // by prefix.
        _rodzaj = w[..1];
        Pokaz();
    }

    private void ZmienKlienta()
    {
        using var f = FormSlownik.Goscie(_k, wybor: true);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Reloads the chosen guest by id; if no record is found, the order is left unchanged.
        var r = _k.Slowniki.Pobierz(Core.Repozytoria.SlownikiRepo.Goscie, f.WybraneId);
        if (r is null) return;
        // The guest is stored immediately through UstawGoscia, so it stays changed even if the
        // dialog is later cancelled. The header is then redrawn from the reloaded order.
        Ui.Bezpiecznie(this, () => { _k.Sala.UstawGoscia(_zam.Id, r.Long("kod")); _zam = _k.Sala.Pobierz(_zam.Id) ?? _zam; Pokaz(); }, "Zmiana klienta");
    }

    private void Zapisz()
    {
        // Only a true result sets OK and closes. Otherwise the form stays open with the edits
        // kept.
        if (Ui.Bezpiecznie(this, () => _k.Sala.UstawNaglowek(_zam.Id, _opis, _rodzaj, _dataReal.Checked ? _dataReal.Value : null), "Zapis zamówienia"))
        { DialogResult = DialogResult.OK; Close(); }
    }
}
