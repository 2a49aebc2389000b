/*
 * Edits the receipt totals in a caller-owned SumyPZ. It shows net and VAT for each letter in
 * SumyPZ.LiteryVat, plus the 0%, exempt and gross amounts. Save copies every field back into that
 * object and returns OK. Cancel closes without touching it, so the caller reads the object only
 * after OK.
 */
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;
using beldaLor.Wspolne;
using static beldaLor.Wspolne.Ui;

namespace beldaLor.Formy;

/// <summary>Ręczna korekta wartości brutto dokumentu przyjęcia w podziale na stawki VAT.</summary>
public sealed class FormKorektaBrutto : Form
{
    public FormKorektaBrutto(Kontekst k, SumyPZ s, string dotyczy)
    {
        UstawFormularz(this, "Korekta wartości brutto" + (dotyczy.Length > 0 ? " – " + dotyczy : ""), new Size(460, 400));
        var stawki = k.Parametry.StawkiVat();
        var tlo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12), AutoScroll = true };
        tlo.Controls.Add(Etykieta(""));
        tlo.Controls.Add(Etykieta("Netto"));
        tlo.Controls.Add(Etykieta("VAT"));
        var netto = new Dictionary<char, NumericUpDown>();
        var vat = new Dictionary<char, NumericUpDown>();
        // Each character is one VAT rate, and both dictionaries are keyed by it, so the saving
        // loop finds the same editors that were created here.
        const string literyV = SumyPZ.LiteryVat;
        foreach (char lit in literyV)
        {
            tlo.Controls.Add(Etykieta(stawki.Opis(lit)));
            tlo.Controls.Add(netto[lit] = Num(s.Netto[lit]));
            tlo.Controls.Add(vat[lit] = Num(s.Vat[lit]));
        }
        var zero = Num(s.Zero);
        var zw = Num(s.Zw);
        var kwota = Num(s.Kwota);
        tlo.Controls.Add(Etykieta("Netto 0%")); tlo.Controls.Add(zero); tlo.Controls.Add(new Label());
        tlo.Controls.Add(Etykieta("Zwolnione")); tlo.Controls.Add(zw); tlo.Controls.Add(new Label());
        tlo.Controls.Add(Etykieta("Kwota brutto")); tlo.Controls.Add(kwota);
        // The gross amount is rebuilt as all net amounts, plus all VAT amounts, plus 0%, plus
        // exempt, plus s.F, which is not editable here. For example, net 100, VAT 23, 0% 10 and F
        // 0 give 133.
        var przelicz = Przycisk("Netto + VAT", (_, _) => kwota.Value = netto.Values.Sum(x => x.Value) + vat.Values.Sum(x => x.Value) + zero.Value + zw.Value + s.F, 100);
        tlo.Controls.Add(przelicz);
        var tak = PrzyciskGlowny("Zapisz", (_, _) =>
        {
            foreach (char lit in literyV)
            {
                s.Netto[lit] = netto[lit].Value;
                s.Vat[lit] = vat[lit].Value;
            }
            s.Zero = zero.Value;
            s.Zw = zw.Value;
            s.Kwota = kwota.Value;
            // Setting DialogResult on a modal form closes it, so no explicit Close is needed.
            DialogResult = DialogResult.OK;
        }, 110);
        var nie = Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(tlo);
        Controls.Add(PasekPrzyciskow(nie, tak));
        AcceptButton = tak;
        CancelButton = nie;
    }

    /// <summary>
    /// Every amount must lie within ±99,999,999, because NumericUpDown throws when Value is set
    /// outside Minimum/Maximum.
    /// </summary>
    internal static NumericUpDown Num(decimal v) => new() { Minimum = -99999999, Maximum = 99999999, DecimalPlaces = 2, Width = 120, TextAlign = HorizontalAlignment.Right, ThousandsSeparator = true, Value = v };
}
