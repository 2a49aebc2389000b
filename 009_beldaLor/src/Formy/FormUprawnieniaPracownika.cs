/*
 * Edits one employee's permission string, where each position holds one character. Binary
 * positions get a checkbox, which is checked when the character is '1'. Positions 36 and 37 get a
 * drop-down whose selected index is the digit stored there. Zapisz copies the old string, pads it
 * with '0' and overwrites only the positions in the table, so other positions such as 26 and 27
 * and anything past 41 keep their old characters. The result goes into Wynik.
 */
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>Uprawnienia jednego pracownika
/// — znak „1”/„0” na pozycję; pozycje wielowartościowe (36/37) jako listy rozwijane.</summary>
public sealed class FormUprawnieniaPracownika : Form
{
    // nr pozycji, opis, listy opisów stanów (null = checkbox)
    private static readonly (int Nr, string Opis, string[]? Stany)[] Pozycje =
    {
        (1, "Blokada drukowania bonów kelnerskich", null),
        (2, "Edycja wystawionego dokumentu", null),
        (3, "Możliwość wpisywania ceny „z ręki” przy sprzedaży", null),
        (4, "Wymiana ceny sprzedaży na cenę 2 podczas wystawiania rachunku", null),
        (5, "Możliwość zmiany ceny gastronomicznej w słowniku surowców", null),
        (6, "Możliwość zmiany ceny gastronomicznej w słowniku potraw", null),
        (7, "Dostęp do wszystkich zamówień (grupy)", null),
        (8, "Możliwość wprowadzania zmian w słowniku potraw", null),
        (9, "Możliwość zmiany numeru dokumentu przy wystawianiu", null),
        (10, "Wybór dowolnego dokumentu", null),
        (11, "Wybór faktury", null),
        (12, "Wybór paragonu", null),
        (13, "Wybór RW", null),
        (14, "Możliwość udzielania upustu", null),
        (15, "Wybór Faktura z paragonem", null),
        (16, "Automatyczne przejście do sprzedaży (od razu ekran stolików)", null),
        (17, "Wybór faktura – korekta", null),
        (18, "Korekta paragonu", null),
        (19, "Powrót do ilości = 1 po wybraniu potrawy", null),
        (20, "Zmiana paragonu na fakturę", null),
        (21, "Zadaj dodatkowe pytanie o kontynuację dokumentu", null),
        (22, "Zezwolenie na paragon niefiskalny", null),
        (23, "Automatyczny wybór 2 ceny przy sprzedaży", null),
        (24, "Możliwość zmiany dokumentu na inny", null),
        (25, "Zezwolenie na zmianę daty dokumentu na datę sprzedaży", null),
        (28, "Zezwolenie na napiwki", null),
        (29, "Zezwolenie na niegotówkową formę płatności", null),
        (30, "Zezwolenie na STORNO", null),
        (31, "Zezwolenie na kasowanie dokumentu", null),
        (32, "Zezwolenie na rachunek próbny", null),
        (33, "Zezwolenie na otwarcie szuflady", null),
        (34, "Zezwolenie na łączenie zamówień", null),
        (35, "Dzielenie zamówień / narzędzia do edycji stron (ekranów)", null),
        (36, "Zamknięcie zamówienia / rezerwacja stolika (VFP)", new[] { "0 – brak / nie", "1 – tak / tylko dla siebie", "2 – dla wszystkich" }),
        (37, "Edycja dokumentów sprzedaży / raport kelnera", new[] { "0 – nie", "1 – tak", "2 – podgląd" }),
        (38, "Zezwolenie na edycję dokumentów zakupu", null),
        (39, "Powrót do stolików po wystawieniu paragonu", null),
        (40, "Wybór filii", null),
        (41, "Rezerwacje stolików – zakładanie i zmiana (beldaLor .NET)", null),
    };

    /// <summary>
    /// Kept so that Zapisz can keep every character that has no control.
    /// </summary>
    private readonly string _stary;
    /// <summary>
    /// Keyed by Nr; it holds either a CheckBox or a ComboBox, and the save step tells them apart by
    /// type.
    /// </summary>
    private readonly Dictionary<int, Control> _kontrolki = new();

    public string Wynik { get; private set; } = "";

    public FormUprawnieniaPracownika(string pracownik, string? permPrac)
    {
        _stary = permPrac ?? "";
        // Positions past the end of the string read as '0'. For example, with "101", Z(5) is '0'.
        char Z(int p) => _stary.Length >= p ? _stary[p - 1] : '0';

        Ui.UstawFormularz(this, $"Uprawnienia – {pracownik}", new Size(560, 640), true);

        // Each entry adds exactly two controls, a number label and its control, so the two-column
        // grid keeps each pair on one row.
        var sp = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(10) };
        sp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        sp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        foreach (var (nr, opis, stany) in Pozycje)
        {
            sp.Controls.Add(new Label { Text = nr.ToString(), AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(0, 4, 0, 0) });
            if (stany == null)
            {
                var cb = new CheckBox { Text = opis, AutoSize = true, Checked = Z(nr) == '1' };
                _kontrolki[nr] = cb;
                sp.Controls.Add(cb);
            }
            else
            {
                var fl = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
                cmb.Items.AddRange(stany);
                // A non-digit reads as 0, and digits too large for the list are clamped. For
                // example, '2' selects index 2, '7' becomes 2 with three states, and 'x' becomes
                // 0.
                cmb.SelectedIndex = Math.Clamp(char.IsDigit(Z(nr)) ? Z(nr) - '0' : 0, 0, stany.Length - 1);
                _kontrolki[nr] = cmb;
                fl.Controls.Add(cmb);
                fl.Controls.Add(new Label { Text = opis, AutoSize = true, Padding = new Padding(4, 6, 0, 0) });
                sp.Controls.Add(fl);
            }
        }

        var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) =>
        {
            // The old string is trimmed, then padded with '0' to the highest Nr (41), so every
            // control's index exists. For example, "1 " becomes "1" plus forty '0' characters. A
            // longer string keeps its extra characters.
            var chars = _stary.TrimEnd().PadRight(Pozycje.Max(p => p.Nr), '0').ToCharArray();
            foreach (var (nr, kontrolka) in _kontrolki)
                chars[nr - 1] = kontrolka is CheckBox cb ? (cb.Checked ? '1' : '0') : (char)('0' + ((ComboBox)kontrolka).SelectedIndex);
            Wynik = new string(chars);
            DialogResult = DialogResult.OK;
        }, 110);

        Controls.Add(sp);
        // Cancel closes without setting Wynik, which stays "".
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close(), 100), zapisz));
    }
}
