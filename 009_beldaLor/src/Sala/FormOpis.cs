/*
 * A touch dialog for typing a short extra description, where preset phrases can be added with one
 * tap each and OK returns the trimmed text through Opis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace beldaLor.Sala;

/// <summary>Dodatkowy opis – najczęściej stosowane opcje do jednego dotknięcia.</summary>
public sealed class FormOpis : Form
{
    /// <summary>
    /// The initial limit of 40 is overwritten in the constructor by the maks argument.
    /// </summary>
    private readonly TextBox _tekst = new() { Dock = DockStyle.Top, Font = Dotyk.Duza, MaxLength = 40 };
    public string Opis => _tekst.Text.Trim();

    public FormOpis(IEnumerable<string> gotowe, string poczatkowy = "", int maks = 40)
    {
        Dotyk.Ustaw(this, "Dodatkowy opis", new Size(720, 520));
        // The caller's length limit and starting text are applied to the text box.
        _tekst.MaxLength = maks; _tekst.Text = poczatkowy;
        var lista = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6) };
        foreach (string o in gotowe)
        {
            var b = new Button { Text = o, Size = new Size(165, 64), Margin = new Padding(4),
                                 FlatStyle = FlatStyle.Flat, Font = Dotyk.Srednia,
                                 BackColor = Color.FromArgb(232, 240, 250), TabStop = false };
            // Each tap appends the phrase after a single space and trims, e.g. "bez cebuli" plus
            // "ostre" gives "bez cebuli ostre"; the caret then moves to the end so typing
            // continues after it.
            b.Click += (_, _) => { _tekst.Text = (_tekst.Text.Trim() + " " + o).Trim(); _tekst.Focus(); _tekst.SelectionStart = _tekst.Text.Length; };
            lista.Controls.Add(b);
        }
        var przyciski = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 70, ColumnCount = 3, Padding = new Padding(6) };
        for (int i = 0; i < 3; i++) przyciski.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        przyciski.Controls.Add(Dotyk.Przycisk("Wyczyść", (_, _) => _tekst.Clear()), 0, 0);
        przyciski.Controls.Add(Dotyk.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }), 1, 0);
        var domyslny = Dotyk.Przycisk("OK", (_, _) => { DialogResult = DialogResult.OK; Close(); }, beldaLor.Wspolne.Ui.Akcent);
        przyciski.Controls.Add(domyslny, 2, 0);
        AcceptButton = domyslny;
        // The list is added first so it docks last and fills the space between the text box and
        // the buttons.
        Controls.Add(lista); Controls.Add(_tekst); Controls.Add(przyciski);
        Shown += (_, _) => _tekst.Focus();
    }
}
