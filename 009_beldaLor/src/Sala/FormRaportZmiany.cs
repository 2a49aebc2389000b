/*
 * Builds a dialog that takes a time range and a waiter group, runs the waiter report through the
 * context's Zmiana service and shows the returned lines in a print preview. When a start date is
 * passed in, the form is part of closing a shift. The given range is shown, but every non-label
 * control in the upper panel is disabled, so the report covers only that range. The group counter
 * lives in _nrGrupy: the minus and plus buttons change it and Grupa copies it into the label.
 * Wykonaj reads the pickers and the counter at the moment the button is pressed.
 */
using beldaLor.Core.Logika;
using beldaLor.Formy;
using beldaLor.Wspolne;

namespace beldaLor.Sala;

/// <summary>Zamknięcie zmiany - raport kelnerów (Sala.Prg/zm.Scx). nrGrupy=-1 = wszyscy kelnerzy.</summary>
public sealed class FormRaportZmiany : Form
{
    private readonly Kontekst _k;
    /// <summary>
    /// Kept between -1 and 99 by the minus and plus buttons. -1 is displayed as "wszyscy" and is
    /// passed to the report unchanged.
    /// </summary>
    private int _nrGrupy;
    private readonly DateTimePicker _od = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Dock = DockStyle.Fill, Font = Dotyk.Duza };
    private readonly DateTimePicker _do = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Dock = DockStyle.Fill, Font = Dotyk.Duza };
    private readonly Label _grupa = new() { Dock = DockStyle.Fill, Font = Dotyk.Duza, TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle };

    public FormRaportZmiany(Kontekst k, int grupa, DateTime? od = null, DateTime? @do = null)
    {
        _k = k; _nrGrupy = grupa;
        // Only the presence of od decides the mode, so passing @do on its own does not lock the
        // form.
        bool zZamkniecia = od.HasValue; // raport wykonywany na etapie zamykania zmiany - okno nie do zmiany
        Dotyk.Ustaw(this, zZamkniecia ? "Zamknięcie zmiany – raport kelnerów" : "Raport kelnerów", new Size(720, 420));
        _od.Value = od ?? DateTime.Today;
        // The default end is tomorrow's midnight minus one minute, which is 23:59 today, so the
        // whole current day is covered.
        _do.Value = @do ?? DateTime.Today.AddDays(1).AddMinutes(-1);

        var pan = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3, Padding = new Padding(8) };
        pan.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        pan.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pan.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        pan.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        for (int r = 0; r < 3; r++) pan.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
        var etOd = new Label { Text = "Od:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Dotyk.Srednia };
        var etDo = new Label { Text = "Do:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Dotyk.Srednia };
        var etGr = new Label { Text = "Grupa:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Dotyk.Srednia };
        pan.Controls.Add(etOd, 0, 0);
        pan.Controls.Add(_od, 1, 0);
        // "Dziś" resets the start to today at 00:00, while "00:00" keeps the chosen day and only
        // drops its time.
        pan.Controls.Add(Dotyk.Przycisk("Dziś", (_, _) => _od.Value = DateTime.Today), 2, 0);
        pan.Controls.Add(Dotyk.Przycisk("00:00", (_, _) => _od.Value = _od.Value.Date), 3, 0);
        pan.Controls.Add(etDo, 0, 1);
        pan.Controls.Add(_do, 1, 1);
        pan.Controls.Add(Dotyk.Przycisk("Dziś", (_, _) => _do.Value = DateTime.Today.AddDays(1).AddMinutes(-1)), 2, 1);
        // Keeps the selected end day and moves its time to 23:59, because midnight of the next day
        // minus one minute falls on the same date.
        pan.Controls.Add(Dotyk.Przycisk("23:59", (_, _) => _do.Value = _do.Value.Date.AddDays(1).AddMinutes(-1)), 3, 1);
        pan.Controls.Add(etGr, 0, 2);
        pan.Controls.Add(_grupa, 1, 2);
        // The bound is tested before the change, so -1 and 99 are the limits. Grupa runs even when
        // a limit blocks the change, so the label always matches _nrGrupy.
        var btnM = Dotyk.Przycisk("−", (_, _) => { if (_nrGrupy > -1) _nrGrupy--; Grupa(); });
        var btnP = Dotyk.Przycisk("+", (_, _) => { if (_nrGrupy < 99) _nrGrupy++; Grupa(); });
        pan.Controls.Add(btnM, 2, 2);
        pan.Controls.Add(btnP, 3, 2);
        // Runs after every upper control is added, so both pickers and all four buttons are
        // disabled. The labels, including _grupa, and the bottom panel with its buttons stay
        // usable.
        if (zZamkniecia)
            foreach (Control c in pan.Controls)
                if (c is not Label) c.Enabled = false; // raport dotyczy tylko zamykanej zmiany
        Grupa();

        var panDol = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 74, ColumnCount = 2, Padding = new Padding(6) };
        panDol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        panDol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        panDol.Controls.Add(Dotyk.Przycisk("Anuluj", (_, _) => Close()), 0, 0);
        panDol.Controls.Add(Dotyk.Przycisk("Wykonaj raport", (_, _) => Wykonaj(), Ui.Akcent), 1, 0);

        // WinForms docks from the back of the z-order. The later-added bottom bar therefore claims
        // its 74 pixels first and the Fill panel takes the rest.
        Controls.Add(pan);
        Controls.Add(panDol);
    }

    private void Grupa() => _grupa.Text = _nrGrupy == -1 ? "wszyscy" : _nrGrupy.ToString();

    /// <summary>Tekst raportu kelnerów pokazany w podglądzie z wydrukiem.</summary>
    private void Wykonaj()
    {
        // A null result returns with the form still open, so the range or group can be changed and
        // the report retried.
        var linie = Ui.Bezpiecznie(this, () => _k.Zmiana.RaportKelnerow(_nrGrupy, _od.Value, _do.Value), "Raport kelnerów");
        if (linie is null) return;
        FormPodgladBonu.PokazZDrukiem(this, "Raport kelnerów", linie);
        Close();
    }
}
