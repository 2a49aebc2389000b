/*
 * Shows and edits a reservation group identified by _idr. Wczytaj loads the group description and
 * header line, and lists the group's reservations in a checked list whose positions match the ids
 * in _ids. The user can remove checked reservations from the group, which reloads everything, or
 * save the description. _zmiana tracks unsaved description edits, so closing without OK offers to
 * save them.
 */
using System.Data;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Informacja o rezerwacji grupowej: edycja opisu grupy, lista wszystkich rezerwacji grupy
/// oraz usuwanie wybranych rezerwacji z grupy (one same pozostają na grafiku).
/// </summary>
public sealed class FormGrupaRezerwacji : Form
{
    private readonly Kontekst _k;
    private readonly long _idr;
    private readonly TextBox _opis = FormularzPol.Wielowierszowy(120);
    private readonly CheckedListBox _lista = new()
    { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly Label _naglowek = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 8, 12, 0), ForeColor = Color.DimGray };
    private readonly Button _usun;
    /// <summary>
    /// Rebuilt together with _lista in Wczytaj, because list index i maps to _ids[i].
    /// </summary>
    private List<long> _ids = new();
    /// <summary>
    /// Assigning _opis.Text in Wczytaj also sets this flag, which is why Wczytaj clears it at the
    /// end.
    /// </summary>
    private bool _zmiana;

    public FormGrupaRezerwacji(Kontekst k, long idr)
    {
        _k = k;
        _idr = idr;
        Ui.UstawFormularz(this, $"Informacja o rezerwacji grupowej nr {idr}", new Size(620, 520), true);

        var uklad = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4), RowCount = 4 };
        uklad.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        uklad.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
        uklad.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        uklad.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        uklad.Controls.Add(new Label { Text = "Informacja o grupie:", AutoSize = true, Font = Ui.CzcionkaPogrubiona }, 0, 0);
        _opis.Dock = DockStyle.Fill;
        uklad.Controls.Add(_opis, 0, 1);
        uklad.Controls.Add(new Label { Text = "Rezerwacje w grupie (zaznacz, aby usunąć z grupy):", AutoSize = true,
            Font = Ui.CzcionkaPogrubiona, Padding = new Padding(0, 8, 0, 0) }, 0, 2);
        uklad.Controls.Add(_lista, 0, 3);

        _usun = Ui.Przycisk("Usuń zaznaczone z grupy", (_, _) => UsunZaznaczone(), 180);
        var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110);
        var zamknij = Ui.Przycisk("Zamknij", (_, _) => Close(), 100);
        CancelButton = zamknij;

        Controls.Add(uklad);
        Controls.Add(_naglowek);
        Controls.Add(Ui.PasekPrzyciskow(zamknij, zapisz, _usun));

        _opis.TextChanged += (_, _) => _zmiana = true;
        // Zapisz sets DialogResult to OK before closing, which skips this prompt; Zapisz(false)
        // avoids calling Close again from inside the closing handler.
        FormClosing += (_, e) =>
        {
            if (_zmiana && DialogResult != DialogResult.OK && Ui.Pytanie(this, "Zapisać zmiany?", "weldaZa", false))
            {
                Zapisz(false);
            }
        };
        Load += (_, _) => Wczytaj();
    }

    private void Wczytaj()
    {
        Ui.Bezpiecznie(this, () =>
        {
            var (op, data, prac, pl) = _k.Rezerwacje.Grupa(_idr);
            _opis.Text = op;
            // The "założona" segment is left out when the group has no creation date.
            _naglowek.Text = $"Płatnik: {pl}" + (data == null ? "" : $"   •   założona {data:yyyy-MM-dd HH:mm}") + $"   •   prac. {prac}";

            var tab = _k.Rezerwacje.RezerwacjeGrupy(_idr);
            _lista.Items.Clear();
            _ids = new List<long>();
            var saRozliczone = false;
            foreach (DataRow r in tab.Rows)
            {
                _ids.Add(Convert.ToInt64(r["id"]));
                // Any row with a non-zero idem marks the group as containing settled reservations.
                if (Convert.ToInt64(r["idem"]) != 0)
                {
                    saRozliczone = true;
                }
                var d = r["data"];
                var dataStr = d is DateTime dt ? dt.ToString("yyyy-MM-dd") : "";
                _lista.Items.Add($"Pokój {r["pokoj"]}   rez. #{r["id"]}   {dataStr} ({r["ilosc_dni"]} d.)   {r["gosc"]}");
            }
            // Removal is disabled only when the group has settled rows and the employee has
            // neither permission flag; a null Pracownik counts as having neither.
            if (saRozliczone && !(_k.Pracownik?.BlokadaZakonczonychRozliczonych ?? false) && !(_k.Pracownik?.MozeModyfikowacRozliczone ?? false))
            {
                _usun.Enabled = false;
                _usun.Text = "Grupa rozliczona";
            }
            _zmiana = false;
        }, "Odczyt rezerwacji grupowej");
    }

    private void UsunZaznaczone()
    {
        // The checked positions are translated to reservation ids through _ids.
        List<long> ids = _lista.CheckedIndices.Cast<int>().Select(i => _ids[i]).ToList();
        if (ids.Count == 0)
        {
            Ui.Uwaga(this, "Zaznacz rezerwacje do usunięcia z grupy.");
            return;
        }
        if (!Ui.Pytanie(this, $"Usunąć z grupy zaznaczone rezerwacje ({ids.Count})? Same rezerwacje pozostaną na grafiku."))
        {
            return;
        }
        // Reloads only when removal succeeded, which rebuilds both the list and _ids.
        if (Ui.Bezpiecznie(this, () => _k.Rezerwacje.UsunZGrupy(ids), "Zmiana grupy"))
        {
            Wczytaj();
        }
    }

    private void Zapisz(bool zamknij = true)
    {
        if (!Ui.Bezpiecznie(this, () =>
        {
            _k.Rezerwacje.ZapiszOpisGrupy(_idr, _opis.Text);
            // Take(1) writes a journal entry for the first reservation of the group only, and none
            // when the group is empty.
            foreach (long id in _ids.Take(1))
            {
                _k.Dziennik.Zapisz(id, 0, _k.IdPracownika, Recepcja.KodZapisuRezerwacji, "#grup#" + _opis.Text.Trim() + "|net");
            }
        }, "Zapis informacji o grupie"))
        {
            return;
        }
        // The flag is cleared only after a successful save; a failure returns early and keeps the
        // edits marked as unsaved.
        _zmiana = false;
        if (!zamknij)
        {
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
