/*
 * Collects one cash-desk entry (an incoming or outgoing amount, payment form, optional reference
 * number and description) and writes it through the matching Kasa call for the chosen TrybKasy
 * mode: general in/out, prepayment, prepayment refund or top-up to a document. The constructor
 * lays out the fields and locks or links them per mode. Load fills the payment-form list and the
 * preselected contractor, and Shown may open the contractor picker. Zatwierdz validates, saves,
 * optionally prints, and exposes the saved document through Wynik.
 */
using CustomGrid;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Formularz wpłaty/wypłaty z kasy – tryb ogólny (przycisk „Kasa"), przedpłata,
/// zwrot przedpłaty lub dopłata do dokumentu.
/// </summary>
public sealed class FormDokumentKasowy : Form
{
    private readonly Kontekst _k;
    private readonly TrybKasy _tryb;
    /// <summary>
    /// Used only by the Przedplata and ZwrotPrzedplaty calls; _dokumentId is used only by Doplata.
    /// </summary>
    private readonly long _rezerwacjaId;
    private readonly long _dokumentId;

    private Gosc? _kontrahent;
    /// <summary>
    /// Filled in Load; the same map is handed to the KP/KW printout.
    /// </summary>
    private Dictionary<string, string> _formy = new();  // kody form płatności
    /// <summary>
    /// Keyed by the one-character code that KodFormy returns, so only forms with an entry here
    /// enable the Numer field.
    /// </summary>
    private Dictionary<string, string> _pytania = new(); // forma → pytanie o numer/opis

    private readonly Label _lblKontrahent = new()
    { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.CzcionkaPogrubiona, Text = "— wybierz —" };
    private readonly Label _lblInfo = new()
    { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
    private readonly NumericUpDown _wplacono = FormularzPol.Liczba(0, 99999999, 2);
    private readonly NumericUpDown _pobrano = FormularzPol.Liczba(0, 99999999, 2);
    private readonly ComboBox _forma = FormularzPol.Lista();
    private readonly TextBox _numer = FormularzPol.Tekst(32);
    private readonly Label _lblPytanie = new()
    { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly TextBox _tresc = FormularzPol.Tekst(64);
    private readonly CheckBox _drukuj = new() { Text = "drukuj dokument (KP/KW)", Checked = true, AutoSize = true };

    /// <summary>Wynik dialogu (null gdy anulowano).</summary>
    public DokumentKasowy? Wynik { get; private set; }

    public FormDokumentKasowy(Kontekst k, TrybKasy tryb, long kontrahentId = 0, decimal kwota = 0,
                              long rezerwacjaId = 0, long dokumentId = 0, string tresc = "")
    {
        _k = k; _tryb = tryb; _rezerwacjaId = rezerwacjaId; _dokumentId = dokumentId;

        Ui.UstawFormularz(this, tryb switch
        {
            TrybKasy.Przedplata => "Dokument kasowy – PRZEDPŁATA",
            TrybKasy.ZwrotPrzedplaty => "Dokument kasowy – ZWROT PRZEDPŁATY",
            TrybKasy.Doplata => "Dopłata do dokumentu",
            _ => "Wpłata / wypłata z kasy",
        }, new Size(560, 430), true);

        // --- pola ---
        var pl = new FormularzPol();
        pl.Naglowek(tryb == TrybKasy.Doplata ? "Dokument" : "Kontrahent");
        var wiersz = new TableLayoutPanel
        {
            ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty, Height = 28,
        };
        wiersz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wiersz.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        wiersz.Controls.Add(_lblKontrahent, 0, 0);
        // The picker is enabled only for modes whose TrybKasy value is not greater than
        // Przedplata; in the other modes the contractor comes from the caller.
        var btnKtr = new Button { Text = "Wybierz…", Dock = DockStyle.Fill, Enabled = tryb <= TrybKasy.Przedplata };
        btnKtr.Click += (_, _) => { if (FormGoscie.Wybierz(this, _k) is { } g) UstawKontrahenta(g); };
        wiersz.Controls.Add(btnKtr, 1, 0);
        pl.Dodaj("Kontrahent:", wiersz);
        pl.Dodaj("", _lblInfo);

        pl.Naglowek("Kwota");
        pl.Dodaj("Wpłacono:", _wplacono);
        pl.Dodaj("Pobrano (wypłata):", _pobrano);
        pl.Dodaj("Forma płatności:", _forma);
        pl.Dodaj("", _lblPytanie);
        pl.Dodaj("Numer:", _numer);
        pl.Dodaj("Dotyczy:", _tresc);
        pl.Dodaj("", _drukuj);
        pl.Zakoncz();

        var btnDalej = Ui.PrzyciskGlowny("Zatwierdź", (_, _) => Zatwierdz(), 110);
        var btnZamknij = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);
        Controls.Add(pl.Panel);
        Controls.Add(Ui.PasekPrzyciskow(btnZamknij, btnDalej));
        AcceptButton = btnDalej;
        CancelButton = btnZamknij;

        // --- zachowanie per tryb ---
        switch (tryb)
        {
            case TrybKasy.Przedplata:
                _pobrano.Enabled = false;
                _tresc.Text = string.IsNullOrEmpty(tresc) ? "Przedpłata" : tresc;
                _wplacono.Value = Math.Clamp(kwota, 0, _wplacono.Maximum);
                break;
            case TrybKasy.ZwrotPrzedplaty:
                _wplacono.Enabled = false;
                // A refund may arrive as a negative amount, so Abs turns it into a positive
                // payout. ReadOnly and a zero step keep the refund amount fixed to what the caller gave.
                _pobrano.Value = Math.Clamp(Math.Abs(kwota), 0, _pobrano.Maximum);
                _pobrano.ReadOnly = true;
                _pobrano.Increment = 0;
                _tresc.Text = string.IsNullOrEmpty(tresc) ? "Zwrot przedpłaty" : tresc;
                break;
            case TrybKasy.Doplata:
                _pobrano.Enabled = false;
                _wplacono.Value = Math.Clamp(kwota, 0, _wplacono.Maximum);
                _tresc.Text = tresc;
                break;
            default:
                // In the general mode, typing a nonzero payment disables the payout field and the
                // reverse, so the form yields one direction; Zatwierdz still prefers _wplacono
                // when both are nonzero.
                _wplacono.ValueChanged += (_, _) => _pobrano.Enabled = _wplacono.Value == 0;
                _pobrano.ValueChanged += (_, _) => _wplacono.Enabled = _pobrano.Value == 0;
                break;
        }
        // Wired before Load on purpose: setting SelectedIndex in Load fires this and sets the
        // question label and Numer field for the first form.
        _forma.SelectedIndexChanged += (_, _) => FormaZmieniona();

        Load += (_, _) =>
        {
            // If the result is null, a single cash form "G" is offered so the list is never empty.
            _formy = Ui.Bezpiecznie(this, () => _k.Parametry.FormyPlatnosci())
                     ?? new Dictionary<string, string> { ["G"] = "Gotówka" };
            _pytania = Ui.Bezpiecznie(this, () => _k.Parametry.PytaniaFormPlatnosci())
                       ?? new Dictionary<string, string>();
            foreach (var (kod, opis) in _formy)
                _forma.Items.Add($"{kod} - {opis}");
            _forma.SelectedIndex = 0;
            // Runs after the forms are loaded. In Doplata mode the document text is written to
            // _lblInfo afterwards, so it stays and is not replaced by address data.
            if (kontrahentId > 0 && Ui.Bezpiecznie(this, () => _k.Goscie.Pobierz(kontrahentId)) is { } g)
                UstawKontrahenta(g);
            if (tryb == TrybKasy.Doplata)
                _lblInfo.Text = tresc;
        };
        Shown += (_, _) =>
        {
            // Only the general mode asks for a contractor on opening. The other modes rely on the
            // caller's kontrahentId or the enabled button.
            if (_kontrahent is null && tryb == TrybKasy.WplataWyplata)
                if (FormGoscie.Wybierz(this, _k) is { } g) UstawKontrahenta(g);
            (_wplacono.Enabled ? _wplacono : _pobrano).Focus();
        };
    }

    /// <summary>
    /// Items have the form "kod - opis", so the code is the first character, e.g. "P - Przelew"
    /// gives "P". With no selection it falls back to "G".
    /// </summary>
    private string KodFormy
    {
        get
        {
            string? kod = _forma.SelectedItem?.ToString();
            return string.IsNullOrEmpty(kod) ? "G" : kod[..1];
        }
    }

    private void FormaZmieniona()
    {
        bool jest = _pytania.TryGetValue(KodFormy, out var pytanie);
        _lblPytanie.Text = jest ? pytanie + ":" : "";
        _numer.Enabled = jest;
        if (!jest) _numer.Text = "";
        // Only the "G" form is described as printing a KP/KW; the others print a confirmation.
        _drukuj.Text = KodFormy == "G" ? "drukuj dokument (KP/KW)" : "drukuj potwierdzenie";
    }

    private void UstawKontrahenta(Gosc g)
    {
        _kontrahent = g;
        _lblKontrahent.Text = $"{g.Id}: {g.NazwaPelna}";
        if (_tryb != TrybKasy.Doplata)
            _lblInfo.Text = string.Join("   ", new[] { g.Adres, g.Nip.Trim().Length > 0 ? "NIP " + g.Nip.Trim() : "" }
                .Where(s => s.Length > 0));
    }

    private void Zatwierdz()
    {
        // The sign carries the direction: 150 paid in gives +150, while 0 paid in and 150 paid out
        // gives −150. The refund and payout paths therefore always pass a negative amount.
        decimal kwota = _wplacono.Value != 0 ? _wplacono.Value : -_pobrano.Value;
        if (kwota == 0)
        {
            Ui.Uwaga(this, "Nie można wystawić dokumentu – kwota jest równa 0.");
            return;
        }
        // The checks run in this order, so a zero amount is reported before a missing contractor.
        if (_kontrahent is null)
        {
            Ui.Uwaga(this, "Nie można wystawić dokumentu – nie wybrano kontrahenta.");
            return;
        }
        if (string.IsNullOrWhiteSpace(_tresc.Text))
        {
            Ui.Uwaga(this, "Uzupełnij pole „Dotyczy”.");
            return;
        }

        string forma = KodFormy;
        string nr = _numer.Text.Trim();
        string tresc = _tresc.Text.Trim();
        long prac = _k.IdPracownika;

        DokumentKasowy? dok = null;
        // The save returns early if the call reports failure or no document was produced. Wynik
        // then stays null and the dialog stays open.
        if (!Ui.Bezpiecznie(this, () =>
        {
            dok = _tryb switch
            {
                TrybKasy.Przedplata => _k.Kasa.Przedplata(_rezerwacjaId, _kontrahent.Id, forma, kwota, tresc, prac, nr),
                TrybKasy.ZwrotPrzedplaty => _k.Kasa.ZwrotPrzedplaty(_rezerwacjaId, _kontrahent.Id, forma, kwota, tresc, prac, nr),
                TrybKasy.Doplata => _k.Kasa.Doplata(_dokumentId, forma, kwota, tresc, prac, nr),
                _ => _k.Kasa.Wystaw(KasaRepo.BezDokumentu, _kontrahent.Id, forma, kwota, tresc, prac, nr),
            };
        }, "Zapis dokumentu kasowego") || dok is null)
            return;

        // Wynik and DialogResult are set before printing, so a printing error does not undo the
        // saved result the caller reads.
        Wynik = dok;
        DialogResult = DialogResult.OK;
        if (_drukuj.Checked)
            Ui.Bezpiecznie(this, () => WydrukiDokumentow.DrukujDokumentKasowy(this, _k, dok.Id, _formy), "Wydruk dokumentu kasowego");
        else
            Ui.Info(this, dok.Gotowka ? $"Wystawiono {dok.Nr}." : "Zapisano wpłatę.");
        Close();
    }
}
