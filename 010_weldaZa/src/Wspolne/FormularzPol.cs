/*
 * Lays out a WinForms form as a TableLayoutPanel in which each field is a label column followed by
 * a control column, repeated for a chosen number of column pairs. Dodaj fills the pairs from left
 * to right and opens a new row when the next field does not fit. _kolumna carries the current
 * position between calls, and Naglowek and NowyWiersz reset it. Zakoncz is meant to follow the
 * last field, and the static factories build preconfigured controls to pass into Dodaj.
 */
namespace weldaZa.Wspolne;

/// <summary>
/// Siatka pól formularza (etykieta + kontrolka). Jedna lub więcej kolumn pól.
/// </summary>
public sealed class FormularzPol
{
    public TableLayoutPanel Panel { get; }
    /// <summary>
    /// Index of the next free column pair in the current row; 0 means the next field opens a new
    /// row.
    /// </summary>
    private int _kolumna;

    public FormularzPol(int kolumnyPar = 1)
    {
        Panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = kolumnyPar * 2,
            Padding = new Padding(12),
            AutoScroll = true,
        };
        // Each pair gets a fixed 130 px label column and an equal percentage of the remaining
        // width, so 2 pairs give columns of 130, 50%, 130 and 50%.
        for (int i = 0; i < kolumnyPar; i++)
        {
            Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / kolumnyPar));
        }
    }

    /// <summary>Dodaje pole; <paramref name="rozpietosc"/> = liczba par kolumn zajmowanych przez pole.</summary>
    public T Dodaj<T>(string etykieta, T kontrolka, int rozpietosc = 1) where T : Control
    {
        int pary = Panel.ColumnCount / 2;
        // A field that would run past the last pair wraps: with 2 pairs and _kolumna at 1, a field
        // spanning 2 gives 3 > 2 and moves to a new row.
        if (_kolumna + rozpietosc > pary) NowyWiersz();
        if (_kolumna == 0) Panel.RowCount++;
        int w = Panel.RowCount - 1;

        var lbl = new Label { Text = etykieta, AutoSize = false, Dock = DockStyle.Fill,
                              TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                              Margin = new Padding(0, 3, 6, 3) };
        kontrolka.Dock = kontrolka is CheckBox ? DockStyle.Left : DockStyle.Fill;
        kontrolka.Margin = new Padding(0, 3, 12, 3);

        Panel.Controls.Add(lbl, _kolumna * 2, w);
        Panel.Controls.Add(kontrolka, _kolumna * 2 + 1, w);
        // A span of n pairs covers the control's own column plus the next n-1 label/control pairs,
        // so a span of 2 takes 3 columns.
        if (rozpietosc > 1) Panel.SetColumnSpan(kontrolka, rozpietosc * 2 - 1);

        // Multiline boxes set their own row height of at least 66 px; other rows get 32 px, added
        // by the field that opens the row.
        if (kontrolka is TextBox tb && tb.Multiline)
            Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(tb.Height, 60) + 6));
        else if (_kolumna == 0)
            Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

        // Reaching or passing the last pair resets the position to 0, so the next field starts a
        // new row.
        _kolumna += rozpietosc;
        if (_kolumna >= pary) _kolumna = 0;
        return kontrolka;
    }

    public void NowyWiersz() => _kolumna = 0;

    /// <summary>Wiersz nagłówka sekcji (pogrubiony, w kolorze akcentu).</summary>
    public void Naglowek(string tekst)
    {
        // Resetting the position first puts the header on its own row, and the next Dodaj then
        // opens a fresh row below it.
        NowyWiersz();
        Panel.RowCount++;
        var l = new Label { Text = tekst, Font = Ui.CzcionkaPogrubiona, ForeColor = Ui.Akcent,
                            AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft };
        Panel.Controls.Add(l, 0, Panel.RowCount - 1);
        Panel.SetColumnSpan(l, Panel.ColumnCount);
        Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
    }

    public void Zakoncz()
    {
        // Adds a final row that takes all the remaining height, which keeps the fixed-height rows
        // at the top.
        Panel.RowCount++;
        Panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    }

    /// <summary>
    /// A limit of 0 or less falls back to 32767.
    /// </summary>
    public static TextBox Tekst(int maks = 0) => new() { MaxLength = maks > 0 ? maks : 32767 };

    public static TextBox Wielowierszowy(int wys = 70) => new() { Multiline = true, Height = wys,
                                                                  ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };

    public static NumericUpDown Liczba(decimal min, decimal max, int miejsca = 0) => new()
    {
        Minimum = min,
        Maximum = max,
        DecimalPlaces = miejsca,
        ThousandsSeparator = miejsca > 0,
        // Mono rysuje tekst wyrównany do prawej pod strzałkami pola, więc tam zostaje wyrównanie do lewej.
        TextAlign = Type.GetType("Mono.Runtime") is null ? HorizontalAlignment.Right : HorizontalAlignment.Left,
    };

    /// <summary>Pole daty w formacie yyyy-MM-dd z nazwą dnia tygodnia.</summary>
    public static DateTimePicker Data(bool zPustym = false) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd   dddd",
        ShowCheckBox = zPustym,
    };

    public static ComboBox Lista(bool edytowalna = false) => new()
    {
        DropDownStyle = edytowalna ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
    };
}
