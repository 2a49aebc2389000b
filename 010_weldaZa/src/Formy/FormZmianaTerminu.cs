/*
 * A dialog that shows a guest's current room, start date and night count next to a proposed room,
 * date and count, and asks for confirmation. The room box is filled from the given list and preset
 * to the proposed room. On "Tak" the typed number is looked up in that list, and only a match sets
 * Pokoj, returns OK and closes. "Nie" closes without setting a result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Formularz zmiany zakresu pobytu gościa na wybranym pokoju.
/// Porównuje bieżący stan rezerwacji gościa z nowym wybranym pokojem i czasem.
/// </summary>
public sealed class FormZmianaTerminu : Form
{
    /// <summary>Wybrany pokój po zatwierdzeniu.</summary>
    public Pokoj Pokoj { get; private set; } = null!;

    /// <summary>
    /// Keeps the same list that fills the combo box, so Zatwierdz can turn the typed number back
    /// into a Pokoj.
    /// </summary>
    private readonly List<Pokoj> _pokoje;

    /// <summary>
    /// DropDown style allows free typing, so the text may name no listed room and must be checked
    /// on confirm.
    /// </summary>
    private readonly ComboBox _pokoj = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 120 };

    /// <summary>Tworzy formularz, lista pokoji musi być już zaczytana.</summary>
    public FormZmianaTerminu(List<Pokoj> pokoje, PozycjaGrafiku poz, Rezerwacja r, Pokoj nowyPokoj, DateTime nowaData, int noweDni)
    {
        _pokoje = pokoje;
        Ui.UstawFormularz(this, "Zmiana zakresu pobytu gościa", new Size(470, 260), true);

        // Row 0 holds the warning, row 1 the headers, row 2 the current values and row 3 the new
        // ones, in four 25% columns.
        var tabela = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 4, RowCount = 5 };
        for (int i = 0; i < 4; i++) tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

        var etykieta = Etykieta($"UWAGA – zamierzasz zmienić zakres pobytu gościa\n{poz.Gosc}", true);
        etykieta.ForeColor = Color.Firebrick;
        tabela.Controls.Add(etykieta, 0, 0);
        tabela.SetColumnSpan(etykieta, 4);
        tabela.Controls.Add(Etykieta(""), 0, 1);
        tabela.Controls.Add(Etykieta("Pokój:", true), 1, 1);
        tabela.Controls.Add(Etykieta("Od dnia:", true), 2, 1);
        tabela.Controls.Add(Etykieta("Dób:", true), 3, 1);

        tabela.Controls.Add(Etykieta("Z:", true), 0, 2);
        tabela.Controls.Add(Etykieta(poz.NrPokoju), 1, 2);
        tabela.Controls.Add(Etykieta($"{r.Data:yyyy-MM-dd}"), 2, 2);
        tabela.Controls.Add(Etykieta(r.IloscDni.ToString()), 3, 2);

        tabela.Controls.Add(Etykieta("Na:", true), 0, 3);
        tabela.Controls.Add(_pokoj, 1, 3);
        tabela.Controls.Add(Etykieta($"{nowaData:yyyy-MM-dd}"), 2, 3);
        tabela.Controls.Add(Etykieta(noweDni.ToString()), 3, 3);

        // Items are room numbers, not Pokoj objects, so the choice is resolved by number.
        _pokoj.Items.AddRange(pokoje.Select(p => (object)p.Numer).ToArray());
        _pokoj.Text = nowyPokoj.Numer;

        Button tak = Ui.PrzyciskGlowny("Tak", (_, _) => Zatwierdz(), 110);
        Button nie = Ui.Przycisk("Nie", (_, _) => Close(), 100);
        AcceptButton = tak;
        CancelButton = nie;

        Controls.Add(tabela);
        Controls.Add(Ui.PasekPrzyciskow(nie, tak));
    }

    private void Zatwierdz()
    {
        // Trim and OrdinalIgnoreCase make " 12a " match "12A"; with duplicate numbers the first
        // wins.
        Pokoj? p = _pokoje.FirstOrDefault(x => x.Numer.Equals(_pokoj.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Without a match the dialog stays open and Pokoj is left unchanged.
        if (p is null) { Ui.Uwaga(this, "Błędny numer pokoju.", "weldaZa"); _pokoj.Focus(); return; }
        Pokoj = p;
        DialogResult = DialogResult.OK;
        Close();
    }

    internal static Label Etykieta(string s, bool b = false) => new()
    {
        Text = s,
        AutoSize = true,
        Font = b ? Ui.CzcionkaPogrubiona : Ui.Czcionka,
        Margin = new Padding(3, 8, 3, 3)
    };
}
