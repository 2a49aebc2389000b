/*
 * A dialog that edits one screen key, working on the object returned by kl.Kopia() rather than on
 * kl itself. The constructor builds a field set that depends on the key type (table, dish, or
 * other), fills it from the key, and hooks changes to Podglad, which calls Przepisz to copy the
 * fields into _kl and redraws the preview. Zapisz validates and stores _kl through
 * _k.Sala.ZapiszKlawisz, and Usun deletes it by Id. Both close the dialog with DialogResult.OK,
 * and Usunieto tells the two apart. Powiel is static, so the duplication step can run with or
 * without this form.
 */
using System.IO;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Sala;
using beldaLor.Druk;
using beldaLor.Formy;
using beldaLor.Kontrakt;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>
/// Parametry klawisza (pola: kolory, wielkość czcionek, obrazek,
/// procedura, ekran docelowy, położenie na ekranie).
/// </summary>
public sealed class FormEdycjaKlawisza : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Working copy that every action reads and writes. Colour buttons and WybierzPotrawe set some
    /// members directly, and Przepisz never overwrites them. Between Przepisz calls, _kl lags
    /// behind any field that does not trigger Podglad.
    /// </summary>
    private readonly Klawisz _kl;
    private readonly KlawiszControl _podglad;

    private readonly TextBox _nazwa, _indeks;
    private readonly Label _potrawa;
    private readonly ComboBox _procedura;
    private readonly NumericUpDown _cel, _ekran;
    private readonly NumericUpDown _x, _y, _f1, _f2;
    private readonly ComboBox _obrazek;
    private readonly string _katalogJpg;
    private readonly int _rozmiar;

    public bool Usunieto { get; private set; }

    public FormEdycjaKlawisza(Kontekst k, Klawisz kl, int rozmiar)
    {
        // The preview is at least 90 pixels square, so a requested size of 60 becomes 90.
        _k = k; _kl = kl.Kopia(); _rozmiar = Math.Max(rozmiar, 90);
        // An unknown type code is shown in the title as the raw code.
        string typNazwa = kl.Typ switch
        {
            "S" => "stolik", "T" => "klawisz ekranu stolików", "P" => "potrawa",
            "K" => "klawisz funkcyjny", "M" => "magazyn", _ => kl.Typ
        };
        Ui.UstawFormularz(this, (kl.Id == 0 ? "Nowy klawisz – " : "Klawisz – ") + typNazwa,
            new Size(760, 600), true);
        // The image list is built from this folder, and WybierzObrazek copies outside files into
        // it.
        _katalogJpg = ObrazkiKlawiszy.KatalogDocelowy(k);

        _nazwa = new TextBox { MaxLength = 20 };
        _indeks = new TextBox { MaxLength = 6 };
        _potrawa = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _procedura = FormularzPol.Lista();
        _cel = FormularzPol.Liczba(0, 99);
        _ekran = FormularzPol.Liczba(1, 99);
        // The column allows -1, while the row starts at 1.
        _x = FormularzPol.Liczba(-1, 99);
        _y = FormularzPol.Liczba(1, 99);
        _f1 = FormularzPol.Liczba(6, 40);
        _f2 = FormularzPol.Liczba(6, 40);
        _obrazek = FormularzPol.Lista(true);

        var fp = new FormularzPol();
        fp.Dodaj("Nazwa:", _nazwa);
        if (kl.JestStolikiem)
            fp.Dodaj("Numer stolika:", _indeks);
        if (kl.JestPotrawa)
        {
            var wybierz = Ui.Przycisk("Wybierz potrawę…", (_, _) => WybierzPotrawe(), 150);
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            _potrawa.Size = new Size(250, 30);
            panel.Controls.Add(_potrawa); panel.Controls.Add(wybierz);
            fp.Dodaj("Potrawa:", panel);
        }
        // Procedure and target screen exist only for keys that are neither tables nor dishes.
        // Przepisz writes them back only under the same condition.
        if (!kl.JestStolikiem && !kl.JestPotrawa)
        {
            _procedura.Items.Add("(brak – przejście na ekran docelowy)");
            foreach (var (id, nazwa) in SalaRepo.Procedury)
                _procedura.Items.Add(id + " – " + nazwa);
            fp.Dodaj("Procedura:", _procedura);
            fp.Dodaj("Ekran docelowy:", _cel);
        }
        fp.Dodaj("Na ekranie nr:", _ekran);
        var poz = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _x.Width = _y.Width = 70;
        poz.Controls.AddRange(new Control[] { Ui.Etykieta("kolumna"), _x, Ui.Etykieta("wiersz"), _y });
        fp.Dodaj("Położenie:", poz);

        var kol = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        kol.Controls.Add(Ui.Przycisk("Tło", (_, _) => Kolor(v => _kl.Tlo = v, _kl.Tlo), 70));
        kol.Controls.Add(Ui.Przycisk(kl.JestPotrawa ? "Kolor ceny" : "Kolor opisu",
            (_, _) => Kolor(v => _kl.Kolor1 = v, _kl.Kolor1), 100));
        kol.Controls.Add(Ui.Przycisk("Kolor nazwy", (_, _) => Kolor(v => _kl.Kolor2 = v, _kl.Kolor2), 100));
        fp.Dodaj("Kolory:", kol);

        var czc = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _f1.Width = _f2.Width = 60;
        czc.Controls.AddRange(new Control[] { Ui.Etykieta(kl.JestPotrawa ? "ceny" : "opisu"), _f1,
            Ui.Etykieta("nazwy"), _f2 });
        fp.Dodaj("Czcionka:", czc);

        var obr = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _obrazek.Width = 200;
        obr.Controls.Add(_obrazek);
        obr.Controls.Add(Ui.Przycisk("Plik…", (_, _) => WybierzObrazek(), 60));
        obr.Controls.Add(Ui.Przycisk("Bez", (_, _) => _obrazek.Text = "", 50));
        fp.Dodaj("Obrazek (jpg):", obr);
        fp.Zakoncz();

        _podglad = new KlawiszControl(_kl, 1f) { Size = new Size(_rozmiar, _rozmiar), Location = new Point(20, 30) };
        var panelPodgladu = new Panel { Dock = DockStyle.Right, Width = _rozmiar + 40, BackColor = Dotyk.Tlo };
        panelPodgladu.Controls.Add(_podglad);
        panelPodgladu.Controls.Add(new Label { Text = "Podgląd", ForeColor = Color.White, Location = new Point(20, 8), AutoSize = true });

        var btnAnuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        CancelButton = btnAnuluj;
        var btnZapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
        var pasek = Ui.PasekPrzyciskow(btnAnuluj, btnZapisz);
        // Deleting and duplicating are offered only for a key that already has an Id.
        if (kl.Id != 0)
        {
            var usun = Ui.Przycisk("Usuń klawisz", (_, _) => Usun(), 110);
            usun.ForeColor = Color.Firebrick;
            // Duplication uses _kl as of the last Przepisz, not a fresh read of the fields.
            var powiel = Ui.Przycisk("Powiel na ekrany…", (_, _) => Powiel(this, _k, _kl), 140);
            pasek.Controls.Add(powiel); pasek.Controls.Add(usun);
            usun.Margin = new Padding(4, 4, 40, 4);
        }
        Controls.Add(fp.Panel); Controls.Add(panelPodgladu); Controls.Add(pasek);

        // dane początkowe
        _nazwa.Text = kl.Nazwa;
        _indeks.Text = kl.Indeks;
        _potrawa.Text = kl.JestPotrawa ? kl.Indeks + "  " + kl.NazwaPotrawy : "";
        if (_procedura.Items.Count > 0)
            _procedura.SelectedIndex = Math.Max(0, Array.FindIndex(SalaRepo.Procedury, p => p.Item1 == kl.Procedura) + 1);
        // Stored values are clamped to the same ranges given to FormularzPol.Liczba above, so an
        // out-of-range value from the key is pulled to the nearest limit.
        _cel.Value = Math.Clamp((int)kl.PoziomDocelowy.Val(), 0, 99);
        _ekran.Value = Math.Clamp((int)kl.Poziom.Val(), 1, 99);
        _x.Value = Math.Clamp(kl.X, -1, 99);
        _y.Value = Math.Clamp(kl.Y, 1, 99);
        _f1.Value = Math.Clamp(kl.Czcionka1, 6, 40);
        _f2.Value = Math.Clamp(kl.Czcionka2, 6, 40);
        // Any error while listing the folder is swallowed, and the list then stays empty or
        // partial. Extensions are compared in lower case, so ".JPG" also qualifies.
        try
        {
            if (Directory.Exists(_katalogJpg))
                _obrazek.Items.AddRange(Directory.GetFiles(_katalogJpg)
                    .Where(x => new[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif" }.Contains(Path.GetExtension(x).ToLowerInvariant()))
                    .Select(x => Path.GetFileName(x)).OrderBy(x => x).ToArray());
        }
        catch { }
        // The stored name is set as text after the list is filled, so it shows even when the file
        // is not in the folder.
        _obrazek.Text = kl.Bitmapa;

        // zmiana pól odświeża podgląd
        foreach (Control c in new Control[] { _nazwa, _indeks, _obrazek, _procedura })
            c.TextChanged += (_, _) => Podglad();
        _procedura.SelectedIndexChanged += (_, _) => Podglad();
        foreach (NumericUpDown f in new[] { _f1, _f2 })
            f.ValueChanged += (_, _) => Podglad();
        Shown += (_, _) => { Podglad(); _nazwa.Focus(); };
    }

    /// <summary>Przepisuje pola formularza do obiektu klawisza.</summary>
    private void Przepisz()
    {
        _kl.Nazwa = _nazwa.Text.Trim();
        if (_kl.JestStolikiem)
            _kl.Indeks = _indeks.Text.Trim();
        if (!_kl.JestStolikiem && !_kl.JestPotrawa)
        {
            // A SelectedIndex of 0 or -1 (nothing selected) both give an empty procedure.
            _kl.Procedura = _procedura.SelectedIndex <= 0 ? "" : SalaRepo.Procedury[_procedura.SelectedIndex - 1].Item1;
            _kl.PoziomDocelowy = UprawnieniaEkranow.Poziom((int)_cel.Value);
        }
        _kl.Poziom = UprawnieniaEkranow.Poziom((int)_ekran.Value);
        _kl.X = (int)_x.Value; _kl.Y = (int)_y.Value;
        _kl.Czcionka1 = (int)_f1.Value; _kl.Czcionka2 = (int)_f2.Value;
        _kl.Bitmapa = _obrazek.Text.Trim();
    }

    private void Podglad()
    {
        // Przepisz runs first, so the preview always reflects the current field values.
        Przepisz();
        _podglad.Dol = _kl.Nazwa;
        // An empty name still draws a placeholder caption, so the preview is never blank.
        _podglad.Napis = _kl.Nazwa.Length > 0 ? _kl.Nazwa : "Klawisz bez opisu";
        _podglad.Opis = _kl.JestStolikiem ? "Stolik:" : _kl.JestPotrawa ? "Cena" : "";
        _podglad.Wartosc = _kl.JestStolikiem ? _kl.Indeks : "";
        // The previous preview image is disposed before it is replaced, because a new one is
        // loaded on every change.
        _podglad.Obrazek?.Dispose();
        _podglad.Obrazek = null;
        // When Znajdz returns null, the preview has no image.
        string? plik = ObrazkiKlawiszy.Znajdz(_k, _kl.Bitmapa);
        if (plik != null)
            _podglad.Obrazek = ObrazkiKlawiszy.Wczytaj(plik);
        _podglad.Invalidate();
    }

    private void Kolor(Action<int> ustaw, int biezacy)
    {
        using var dlg = new ColorDialog { FullOpen = true, Color = KlawiszControl.KolorVfp(biezacy, Color.Blue) };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        ustaw(dlg.Color.R + dlg.Color.G * 256 + dlg.Color.B * 65536);
        Podglad();
    }

    private void WybierzPotrawe()
    {
        using var dlg = FormSlownik.Potrawy(_k, true);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        var r = _k.Sala.PotrawaPoId(dlg.WybraneId);
        if (r == null)
            return;
        // The chosen dish fills Indeks, Idt, the dish name and Cena in _kl. For dish keys,
        // Przepisz leaves Indeks alone, so the choice survives later previews.
        _kl.Indeks = r.Str("ind_typ").Trim();
        _kl.Idt = r.Long("id");
        _kl.NazwaPotrawy = r.Str("nazw_mat").Trim();
        _kl.Cena = r.Dec("cena");
        _potrawa.Text = _kl.Indeks + "  " + _kl.NazwaPotrawy;
        // The key name is filled only when it is empty or still "Nowy klawisz", and it is cut to
        // 20 characters to match the MaxLength of _nazwa.
        if (_nazwa.Text.Trim().Length == 0 || _nazwa.Text == "Nowy klawisz")
            _nazwa.Text = _kl.NazwaPotrawy.Length > 20 ? _kl.NazwaPotrawy[..20] : _kl.NazwaPotrawy;
        Podglad();
    }

    private void WybierzObrazek()
    {
        using var okno = new OpenFileDialog { Filter = "Obrazki|*.jpg;*.jpeg;*.bmp;*.png;*.gif",
            InitialDirectory = Directory.Exists(_katalogJpg) ? _katalogJpg : "" };
        if (okno.ShowDialog(this) != DialogResult.OK)
            return;
        string nazwa = Path.GetFileName(okno.FileName);
        string cel = Path.Combine(_katalogJpg, nazwa);
        // Full paths are compared case-insensitively. A file already in the key image folder is
        // used by name without copying.
        if (!string.Equals(Path.GetFullPath(okno.FileName), Path.GetFullPath(cel), StringComparison.OrdinalIgnoreCase))
        {
            // obrazek spoza katalogu obrazków klawiszy
            if (!Ui.Pytanie(this, "Skopiować plik do katalogu obrazków klawiszy?\n" + _katalogJpg))
                return;
            // File.Copy does not overwrite, so an existing file with the same name makes the copy
            // fail. If Ui.Bezpiecznie reports failure, the name is not set.
            if (!Ui.Bezpiecznie(this, () => { Directory.CreateDirectory(_katalogJpg); File.Copy(okno.FileName, cel, false); }, "Kopiowanie obrazka"))
                return;
        }
        _obrazek.Text = nazwa;
    }

    private void Zapisz()
    {
        Przepisz();
        if (_kl.JestStolikiem)
        {
            if (_kl.Indeks.Length == 0)
            {
                Ui.Uwaga(this, "Podaj numer stolika.");
                _indeks.Focus();
                return;
            }
            // StolikIstnieje receives this key's Id along with the table number. A true result
            // only asks for confirmation, so two keys may open one table.
            bool zajety = false;
            if (!Ui.Bezpiecznie(this, () => { zajety = _k.Sala.StolikIstnieje(_kl.Indeks, _kl.Id); }, "Operacja na bazie danych"))
                return;
            if (zajety && !Ui.Pytanie(this, "Stolik nr " + _kl.Indeks + " jest już na którymś ekranie. " +
                "Zapisać mimo to (oba klawisze otworzą ten sam stolik)?", "beldaLor", true))
                return;
        }
        // A dish key cannot be saved until a dish has been picked, because its Indeks comes only
        // from WybierzPotrawe.
        if (_kl.JestPotrawa && _kl.Indeks.Length == 0)
        {
            Ui.Uwaga(this, "Wybierz potrawę.");
            return;
        }
        if (!Ui.Bezpiecznie(this, () => { _k.Sala.ZapiszKlawisz(_kl); }, "Zapis klawisza"))
            return;
        // OK is set only after a successful save, so the caller can reload the screen.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Usun()
    {
        if (!Ui.Pytanie(this, $"Usunąć klawisz „{_kl.Nazwa}” z ekranu {_kl.Poziom}?", "beldaLor", true))
            return;
        if (!Ui.Bezpiecznie(this, () => _k.Sala.UsunKlawisz(_kl.Id), "Usuwanie klawisza"))
            return;
        // Delete also returns OK, so callers check Usunieto to know the key no longer exists.
        Usunieto = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Powiela klawisz na wszystkie ekrany z zakresu.</summary>
    public static bool Powiel(IWin32Window w, Kontekst k, Klawisz kl)
    {
        // Two prompts ask for the start and end screen, and the start value is passed to the
        // second prompt. Cancelling either prompt returns false without changes.
        decimal? od = FormLiczby.Pobierz(w, 'E', null, "Powielanie – od ekranu");
        if (od == null) return false;
        decimal? doEkranu = FormLiczby.Pobierz(w, 'E', od, "Powielanie – do ekranu");
        if (doEkranu == null) return false;
        int a = (int)od.Value, b = (int)doEkranu.Value;
        // The range must satisfy 1 ≤ a ≤ b ≤ 99. For example, 5 to 3 is rejected, while 7 to 7
        // duplicates onto a single screen.
        if (a < 1 || b > 99 || b < a)
        {
            Ui.Uwaga(w, "Podaj zakres ekranów 1–99.");
            return false;
        }
        int ile = 0;
        // The count reported afterwards is whatever PowielKlawisz returns, which can differ from b
        // - a + 1.
        if (!Ui.Bezpiecznie(w, () => { ile = k.Sala.PowielKlawisz(kl, a, b); }, "Powielanie klawisza"))
            return false;
        Ui.Info(w, $"Klawisz „{kl.Nazwa}” powielono na {ile} ekranów ({a:00}–{b:00}).");
        return true;
    }
}
