/*
 * Builds an editing form for one entry of a dictionary from the field definitions that
 * `k.Slowniki.PolaDostepne(d)` returns, with one input control per field chosen by the field's
 * kind. The controls are kept in `_pola`, keyed by field definition. `Wypelnij` copies the row's
 * column values into them. `Zapisz` reads them back into a column-keyed dictionary. It then checks
 * required fields, the KSeF identifier rule for the `slowodb` table and natural-key uniqueness, in
 * that order, before saving and setting `Id`. When `edycja` is false the controls are disabled and
 * no save button is added.
 */
using System.Linq;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Dane;
using beldaLor.Core.Ksef;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Edycyjny formularz pozycji dowolnego słownika.</summary>
public sealed class FormEdycjaSlownika : System.Windows.Forms.Form
{
    private readonly Kontekst _k;
    private readonly DefinicjaSlownika _d;
    private readonly System.Data.DataRow? _wiersz;
    /// <summary>
    /// Zero for a new entry; `Zapisz` replaces it with the id returned by the save, and it is
    /// passed to the duplicate check so the entry being edited is not counted against itself.
    /// </summary>
    public long Id { get; private set; }
    /// <summary>
    /// `Wypelnij` and `Zapisz` both walk this map, so the field list built in the constructor
    /// decides everything that is loaded and saved.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<PoleSlownika, System.Windows.Forms.Control> _pola = new();

    public FormEdycjaSlownika(Kontekst k, DefinicjaSlownika d, System.Data.DataRow? wiersz, bool edycja)
    {
        _k = k; _d = d; _wiersz = wiersz;
        Id = wiersz != null ? wiersz.Long("id") : 0;
        var lista = k.Slowniki.PolaDostepne(d).ToList();
        // Two label/control pairs share a row, so the count rounds up: 5 fields give (5+1)/2 = 3
        // rows and a height of 140 + 3*34 = 242, capped at 720.
        int wiersze = (lista.Count + 1) / 2;
        Ui.UstawFormularz(this, (wiersz == null ? "Nowa pozycja – " : "Edycja – ") + d.Tytul.ToLowerInvariant(),
            new System.Drawing.Size(760, System.Math.Min(140 + wiersze * 34, 720)), dialog: false);

        var f = new FormularzPol(kolumnyPar: 2);
        foreach (var p in lista)
        {
            // `Kwota` always gets two decimals while `Liczba` uses the field's `Miejsca`; a plain
            // list gets a blank choice only when the field is not required, an index list never
            // does.
            System.Windows.Forms.Control ctrl = p.Rodzaj switch
            {
                RodzajPola.Liczba or RodzajPola.Kwota => FormularzPol.Liczba(-99999999, 99999999, p.Rodzaj == RodzajPola.Kwota ? 2 : p.Miejsca),
                RodzajPola.Calkowita => FormularzPol.Liczba(-999999999, 999999999, 0),
                RodzajPola.Data => FormularzPol.Data(),
                RodzajPola.TakNie => new System.Windows.Forms.CheckBox { AutoSize = true },
                RodzajPola.ListaIndeks => FormularzPol.Lista(pusta: false),
                RodzajPola.Lista => FormularzPol.Lista(pusta: !p.Wymagane),
                _ => FormularzPol.Tekst(p.Dlugosc)
            };
            if (ctrl is System.Windows.Forms.ComboBox cbx && p.Lista != null)
                cbx.Items.AddRange(p.Lista.Cast<object?>().ToArray());
            // A read-only view shows the same controls, only disabled.
            ctrl.Enabled = edycja;
            _pola[p] = ctrl;
            f.Dodaj(p.Etykieta + (p.Wymagane ? " *" : "") + ":", ctrl);
        }
        f.Zakoncz();
        // Runs after the loop so every control is already in `_pola`.
        Wypelnij();

        var anuluj = Ui.Przycisk(edycja ? "Anuluj" : "Zamknij", (_, _) => Close(), 100);
        CancelButton = anuluj;
        var dol = Ui.PasekPrzyciskow(anuluj);
        if (edycja)
        {
            var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
            dol.Controls.Add(zapisz); AcceptButton = zapisz;
        }
        Controls.Add(f.Panel);
        Controls.Add(dol);
    }

    private void Wypelnij()
    {
        foreach (var (p, ctrl) in _pola)
        {
            // A null row, a column missing from the row, or `DBNull` all become null, so each
            // control falls back to its default below.
            object? v = _wiersz != null && _wiersz.Table.Columns.Contains(p.Kolumna) ? _wiersz[p.Kolumna] : null;
            if (v is System.DBNull) v = null;
            switch (ctrl)
            {
                case System.Windows.Forms.NumericUpDown n:
                    {
                        decimal d = 0;
                        // A value that cannot be converted leaves 0; the result is rounded to the
                        // control's decimals and clamped to its range, so stored 123.456 shows as
                        // 123.46 in a two-decimal field.
                        try { if (v != null) d = System.Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture); } catch { }
                        n.Value = System.Math.Clamp(System.Math.Round(d, n.DecimalPlaces), n.Minimum, n.Maximum);
                        break;
                    }
                case System.Windows.Forms.CheckBox c:
                    // Checked only when the text equals the field's yes marker (default "T"),
                    // ignoring case; any other value leaves it unchecked.
                    c.Checked = string.Equals(v?.ToString()?.Trim(), p.TakNie?.tak ?? "T", System.StringComparison.OrdinalIgnoreCase);
                    break;
                case System.Windows.Forms.DateTimePicker d:
                    // Dates in 1900 or earlier are treated as empty, and `Zapisz` writes
                    // `Baza.PustaData` back for an unchecked picker.
                    if (v is System.DateTime dt && dt.Year > 1900) { d.Value = dt; d.Checked = true; }
                    else d.Checked = false;
                    break;
                case System.Windows.Forms.ComboBox cb:
                    if (p.Rodzaj == RodzajPola.ListaIndeks)
                    {
                        int i = 0;
                        try { if (v != null) i = System.Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); } catch { }
                        // The stored number is the item index; an out-of-range value such as 7
                        // with 3 items selects item 0, or nothing when the list is empty.
                        cb.SelectedIndex = i >= 0 && i < cb.Items.Count ? i : (cb.Items.Count > 0 ? 0 : -1);
                    }
                    else
                    {
                        string s = v?.ToString()?.Trim() ?? "";
                        // A new entry with no value preselects the first item; a drop-down-only
                        // list selects the item whose text matches, else nothing; an editable
                        // combo takes the text as typed.
                        if (s.Length == 0 && _wiersz == null && cb.Items.Count > 0) cb.SelectedIndex = 0;
                        else if (cb.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDownList)
                            cb.SelectedItem = cb.Items.Cast<object>().FirstOrDefault(i => i.ToString() == s);
                        else cb.Text = s;
                    }
                    break;
                case System.Windows.Forms.TextBox t:
                    t.Text = v?.ToString()?.TrimEnd() ?? "";
                    break;
            }
        }
        // A new entry in `slowodb` gets its `kod` prefilled from `NastepnyKodGoscia`, capped at
        // the control's maximum.
        if (_wiersz == null && _d.Tabela == "slowodb")
        {
            var kod = _pola.FirstOrDefault(x => x.Key.Kolumna == "kod").Value as System.Windows.Forms.NumericUpDown;
            if (kod != null) Ui.Bezpiecznie(this, () => kod.Value = System.Math.Min(kod.Maximum, _k.Slowniki.NastepnyKodGoscia()), "Operacja na bazie danych");
        }
    }

    private void Zapisz()
    {
        // Case-insensitive keys let `SprawdzKsef` and the natural-key lookup find columns
        // regardless of their case.
        var w = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (p, ctrl) in _pola)
        {
            object? v = ctrl switch
            {
                System.Windows.Forms.NumericUpDown n => p.Rodzaj == RodzajPola.Calkowita ? (object)(long)n.Value : n.Value,
                System.Windows.Forms.CheckBox c => c.Checked ? (p.TakNie?.tak ?? "T") : (p.TakNie?.nie ?? "N"),
                System.Windows.Forms.DateTimePicker d => d.Checked ? d.Value.Date : Baza.PustaData,
                System.Windows.Forms.ComboBox cb => p.Rodzaj == RodzajPola.ListaIndeks ? (object)(long)System.Math.Max(0, cb.SelectedIndex)
                    : (cb.SelectedItem?.ToString() ?? cb.Text).Trim(),
                System.Windows.Forms.TextBox t => (p.Kolumna is "ind_typ" or "ind_mat" ? t.Text.Trim().ToUpperInvariant() : t.Text.Trim()),
                _ => null
            };
            // Only empty strings and `long` zero count as missing, so a required index list on its
            // first item or a required `Calkowita` of 0 is rejected, while decimals and dates are
            // never rejected; the first such field gets focus.
            if (p.Wymagane && ((v is string s && s.Length == 0) || (v is long l && l == 0)))
            { Ui.Uwaga(this, "Pole „" + p.Etykieta + "” musi być wypełnione."); ctrl.Focus(); return; }
            w[p.Kolumna] = v;
        }
        if (_d.Tabela == "slowodb" && !SprawdzKsef(w)) return;
        if (_d.KluczNaturalny != null && w.TryGetValue(_d.KluczNaturalny, out var klucz))
        {
            bool zajety = false;
            // A false result from `Ui.Bezpiecznie` stops the save without a further message here.
            if (!Ui.Bezpiecznie(this, () => { zajety = _k.Slowniki.KluczZajety(_d, klucz, Id); }, "Kontrola duplikatów")) return;
            if (zajety) { Ui.Uwaga(this, $"Wartość „{klucz}” jest już użyta w innej pozycji słownika."); return; }
        }
        if (!Ui.Bezpiecznie(this, () => { Id = _k.Slowniki.Zapisz(_d, Id, w); }, "Zapis")) return;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    /// <summary>Reguła KSeF: kontrola NIP i numeru identyfikatora.</summary>
    private bool SprawdzKsef(System.Collections.Generic.Dictionary<string, object?> w)
    {
        // The rule applies only when `TypIdWew` holds a `long`, as integer and index-list fields
        // produce; otherwise the entry passes.
        object? ti = w.TryGetValue("TypIdWew", out var t) && t is long l ? l : (object?)null;
        if (ti == null) return true;
        string nip = w.TryGetValue("nip", out var n) ? n?.ToString() ?? "" : "";
        string idw = w.TryGetValue("idWew", out var i) ? i?.ToString() ?? "" : "";
        // For type 1, a NIP failing `KsefRepo.NipPoprawny` asks the user, defaulting to No, and
        // the answer decides whether saving continues.
        if ((long)ti == 1 && !KsefRepo.NipPoprawny(nip))
            return Ui.Pytanie(this, $"NIP „{nip}”: błędna suma kontrolna. Zapisać mimo to? (faktura nie zostanie przyjęta przez KSeF)", "KSeF", domyslnieNie: true);
        // Type 2 or higher needs an `idWew` value; the name lookup clamps the index to 4, so
        // higher types show the fourth name.
        if ((long)ti >= 2 && idw.Trim().Length == 0)
        { Ui.Uwaga(this, $"Wybrano identyfikator „{KsefRepo.TypyIdentyfikatora[System.Math.Min((long)ti, 4)]}” – wpisz numer identyfikatora KSeF."); return false; }
        return true;
    }
}
