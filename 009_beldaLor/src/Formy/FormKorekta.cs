/*
 * Dialog that collects the original invoice a correction refers to. The user types its number, and
 * a lookup through the context's Ksef fetches the original's date and KSeF number. The caller
 * reads Numer and Data after an OK result. The lookup runs silently when the number box loses
 * focus, and runs again with warnings on Zakończ, which closes the dialog only when the lookup
 * succeeds.
 */
namespace beldaLor.Formy;

using System;
using System.Drawing;
using System.Windows.Forms;
using beldaLor.Core.Logika;
using beldaLor.Wspolne;

/// <summary>Dane korekty: numer faktury korygowanej + data (dociągane z ksef po numerze; wymagane w KSeF).</summary>
internal sealed class FormKorekta : Form
{
  private readonly Kontekst _k;
  private readonly TextBox _numer;
  private readonly DateTimePicker _data;
  private readonly Label _info;

  /// <summary>
  /// Trimmed, so surrounding spaces never reach the lookup or the caller.
  /// </summary>
  public string Numer { get { return _numer.Text.Trim(); } }
  /// <summary>
  /// Date part only; the time of day is dropped.
  /// </summary>
  public DateTime Data { get { return _data.Value.Date; } }

  public FormKorekta(Kontekst k, string numer = "")
  {
    _k = k;
    _numer = new TextBox { MaxLength = 10 };
    _data = Ui.Data(110);
    _info = new Label { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 6, 0, 0) };

    Ui.UstawFormularz(this, "Wpisz dane korekty", new Size(420, 190));
    _numer.Text = numer;
    _numer.Width = 140;
    var tabela = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
    tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
    tabela.Controls.Add(Ui.Etykieta("Nr oryginału"), 0, 0);
    tabela.Controls.Add(_numer, 1, 0);
    tabela.Controls.Add(Ui.Etykieta("Data oryginału"), 0, 1);
    tabela.Controls.Add(_data, 1, 1);
    tabela.Controls.Add(_info, 1, 2);
    Controls.Add(tabela);

    // Silent check: fills in the date and the KSeF line when the number matches, without showing
    // message boxes.
    _numer.Leave += (_, _) => Sprawdz(false);
    Controls.Add(Ui.PasekPrzyciskow(
      Ui.Przycisk("Anuluj", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, 90),
      Ui.PrzyciskGlowny("Zakończ", (_, _) => { if (Sprawdz(true)) { DialogResult = DialogResult.OK; Close(); } }, 100)));
    // Leaves the form with no default button, so Enter does not finish the dialog before the
    // number has been checked.
    AcceptButton = null;
  }

  /// <summary>Szuka oryginału w ksef po wpisanym numerze i uzupełnia jego datę.</summary>
  private bool Sprawdz(bool komunikat)
  {
    // Returns true only when an original is found. With komunikat false it reports nothing; with
    // true it warns and moves focus back to the number box.
    if (Numer.Length == 0) { if (komunikat) Ui.Uwaga(this, "Wpisz numer faktury korygowanej."); return false; }
    (long Id, DateTime Data, string KsefNumer)? znaleziona = Ui.Bezpiecznie(this, () => _k.Ksef.DokumentKorygowany(Numer), "Odczyt danych");
    if (znaleziona is null)
    {
      _info.Text = "";
      if (komunikat) { Ui.Uwaga(this, "Błędny numer faktury"); _numer.Focus(); }
      return false;
    }
    _data.Value = znaleziona.Value.Data.Date;
    _info.Text = znaleziona.Value.KsefNumer.Length > 0 ? "KSeF: " + znaleziona.Value.KsefNumer : "faktura bez numeru KSeF";
    return true;
  }
}
