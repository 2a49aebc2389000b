/*
 * Lays out forms in a TableLayoutPanel where each label and its control take two adjacent columns,
 * with kolumnyPar such pairs per row. Dodaj places pairs left to right and opens new rows as
 * needed, tracking the next free pair in _kolumna. Naglowek inserts full-width header rows, and
 * Zakoncz adds a filler row that absorbs leftover height, so it belongs after the last field. The
 * static helpers return controls that are preconfigured but not yet placed.
 */
namespace beldaLor.Wspolne;

// ---------------------------------------------------------------------------
// FormularzPol — siatka etykiet i kontrolek w dwóch kolumnach.
// ---------------------------------------------------------------------------
public sealed class FormularzPol
{
    public TableLayoutPanel Panel { get; }
    /// <summary>
    /// Index of the next free pair in the current row; 0 means the next Dodaj opens a new row.
    /// </summary>
    private int _kolumna;

    public FormularzPol(int kolumnyPar = 1)
    {
        Panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = kolumnyPar * 2, Padding = new Padding(12),
        };
        for (int i = 0; i < kolumnyPar; i++)
        {
            // Each pair gets a fixed 130 px label column plus an equal share of the remaining
            // width, e.g. 50% each with two pairs.
            Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / kolumnyPar));
        }
    }

    public T Dodaj<T>(string etykieta, T kontrolka, int rozpietosc = 1) where T : Control
    {
        int koloryPar = Panel.ColumnCount / 2;
        // A control that does not fit in what is left of the row moves to a new one; e.g. with two
        // pairs per row, a span of 2 at _kolumna 1 starts the next row.
        if (_kolumna + rozpietosc > koloryPar)
        {
            NowyWiersz();
        }

        if (_kolumna == 0)
        {
            Panel.RowCount++;
        }

        int wiersz = Panel.RowCount - 1;
        var lbl = new Label
        {
            Text = etykieta, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 6, 3),
        };
        kontrolka.Dock = kontrolka is CheckBox ? DockStyle.Left : DockStyle.Fill;
        kontrolka.Margin = new Padding(0, 3, 12, 3);
        Panel.Controls.Add(lbl, _kolumna * 2, wiersz);
        Panel.Controls.Add(kontrolka, _kolumna * 2 + 1, wiersz);
        if (rozpietosc > 1)
        {
            // Spanning k pairs covers the control's own column plus the 2(k−1) columns that
            // follow, hence 2k−1; the labels of the covered pairs stay empty.
            Panel.SetColumnSpan(kontrolka, rozpietosc * 2 - 1);
        }

        // A multiline text box gets a row fitting its height, at least 60 plus 6 px. Otherwise
        // only the first pair in a row sets the fixed 32 px style.
        if (kontrolka is TextBox { Multiline: true } tb)
        {
            Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(tb.Height, 60) + 6));
        }
        else if (_kolumna == 0)
        {
            Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        }

        _kolumna += rozpietosc;
        // Wrapping to 0 once the row is full makes the next Dodaj open a new row.
        if (_kolumna >= koloryPar)
        {
            _kolumna = 0;
        }

        return kontrolka;
    }

    public void NowyWiersz()
    {
        _kolumna = 0;
    }

    public void Naglowek(string tekst)
    {
        NowyWiersz();
        Panel.RowCount++;
        var lbl = new Label
        {
            Text = tekst, Font = Ui.CzcionkaPogrubiona, ForeColor = Ui.Akcent, AutoSize = false, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft
        };
        Panel.Controls.Add(lbl, 0, Panel.RowCount - 1);
        Panel.SetColumnSpan(lbl, Panel.ColumnCount);
        Panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
    }

    public void Zakoncz()
    {
        Panel.RowCount++;
        Panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    }

    public static TextBox Tekst(int maks = 0)
    {
        // A maks of 0 or less falls back to 32767, the TextBox default limit.
        return new TextBox { MaxLength = maks > 0 ? maks : 32767 };
    }

    public static TextBox Wielowierszowy(int wys = 70)
    {
        return new TextBox { Multiline = true, Height = wys, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    }

    public static NumericUpDown Liczba(decimal min, decimal max, int miejsca = 0)
    {
        return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = miejsca, ThousandsSeparator = miejsca > 0,
            // Mono rysuje tekst wyrównany do prawej pod strzałkami pola, więc tam zostaje wyrównanie do lewej.
            TextAlign = Type.GetType("Mono.Runtime") is null ? HorizontalAlignment.Right : HorizontalAlignment.Left };
    }

    public static DateTimePicker Data(bool zPustym = false)
    {
        // With zPustym the picker shows a checkbox, so the user can leave the date unset by
        // clearing it.
        return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd   dddd", ShowCheckBox = zPustym };
    }

    /// <summary>
    /// <paramref name="pusta"/> – pusta pierwsza pozycja (pole niewymagane); pozycje dopisuje wołający.
    /// </summary>
    public static ComboBox Lista(bool edytowalna = false, bool pusta = false)
    {
        var c = new ComboBox { DropDownStyle = edytowalna ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList };
        if (pusta) c.Items.Add("");
        return c;
    }
}
