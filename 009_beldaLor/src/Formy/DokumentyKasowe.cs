/*
 * Prints cash slips (KP/KW) for cash entries. It also picks a contractor from the guest dictionary
 * and runs a form that lists that contractor's documents with their payments and records top-up
 * payments. FormDoplaty opens the contractor picker as soon as it is shown and loads the documents
 * into the upper grid. Each selection change there reloads the lower payments grid. A top-up goes
 * through Rozliczenie.Doplata, and the report id it returns is passed to DrukKasowy. The document
 * list is then reloaded so that totals and remainders include the new payment.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Core.Model;
using beldaLor.Wspolne;

namespace beldaLor.Formy
{
    // Wydruk dokumentu kasowego KP/KW (tylko dla płatności gotówką).
    internal static class DrukKasowy
    {
        public static void Drukuj(IWin32Window w, Kontekst k, long idRaportu)
        {
            // Looks up the cash-report entry by id. Nothing is printed when no entry comes back or
            // its payment form is not G, so non-cash top-ups end here without a message.
            var d = k.Rozliczenie.DokumentKasowy(idRaportu);
            if (d == null || d.Str("rodzaj").Trim() != "G") return;
            // The sign of the amount picks the slip type: zero or positive gives KP, negative
            // gives KW. For example, -50.00 yields KW, and Math.Abs below prints it as 50.00.
            bool kp = d.Dec("kwota") >= 0;
            // Printing needs the user's confirmation; declining returns before anything is built.
            if (!Ui.Pytanie(w, $"Wydrukować {(kp ? "KP" : "KW")} {d.Str("nr").Trim()}?", "Dokument kasowy", false)) return;
            var linie = new List<string>();
            linie.AddRange(k.Ustawienia.Naglowek);
            linie.Add("");
            linie.Add((kp ? "KP – KASA PRZYJMIE" : "KW – KASA WYDA") + "   nr " + d.Str("nr").Trim());
            linie.Add($"Data: {d.Data("data"):yyyy-MM-dd}     raport kasowy nr {d.Long("nrrap")}, poz. {d.Long("nrpoz")}");
            linie.Add("");
            // The two name parts are joined with a space, and TrimEnd drops the trailing space
            // when the second part is empty.
            linie.Add($"{(kp ? "Od" : "Dla")}: {d.Str("kto").Trim()} {d.Str("kto1").Trim()}".TrimEnd());
            // The address and NIP lines are added only when their fields are non-blank after
            // trimming.
            if (d.Str("ulica").Trim().Length > 0) linie.Add($"     {d.Str("ulica").Trim()}, {d.Str("kodpocz").Trim()} {d.Str("miasto").Trim()}");
            if (d.Str("nip").Trim().Length > 0) linie.Add("     NIP " + d.Str("nip").Trim());
            linie.Add("Tytułem: " + d.Str("cynk").Trim());
            linie.Add("");
            linie.Add($"Kwota: {Math.Abs(d.Dec("kwota")):N2} zł");
            linie.Add("");
            linie.Add("");
            linie.Add("......................          ......................");
            linie.Add("   wystawił                         " + (kp ? "wpłacił" : "otrzymał"));
            // The print call runs through Ui.Bezpiecznie with a caption naming the operation, and
            // the print job is titled KP or KW to match the slip.
            Ui.Bezpiecznie(w, () => Druk.DrukarkiWindows.Graficznie("", linie, kp ? "KP" : "KW"), "Wydruk dokumentu kasowego");
        }
    }

    /// <summary>Wspólny wybór kontrahenta (słownik gości) – zwraca id i opis do etykiety.</summary>
    internal static class WyborKontrahenta
    {
        /// <summary>
        /// Returns null when the dialog is not confirmed, when nothing is chosen (id 0), or when
        /// the chosen id has no row in slowodb. The id handed back is the kod column, not the
        /// dictionary row id.
        /// </summary>
        public static (long id, string opis)? Wybierz(IWin32Window w, Kontekst k)
        {
            using var f = FormSlownik.Goscie(k, wybor: true);
            if (f.ShowDialog(w) != DialogResult.OK || f.WybraneId == 0) return null;
            var dane = k.Baza.Zapytanie("SELECT kod, kto, kto1, ulica, kodpocz, miasto, nip FROM slowodb WHERE id=@id", new { id = f.WybraneId });
            if (dane.Rows.Count == 0) return null;
            var d = dane.Rows[0];
            // The label is the trimmed name, then the number in parentheses, then street, postcode
            // and city only when the city is non-blank, then the NIP only when present.
            return (d.Long("kod"), (d.Str("kto").Trim() + " " + d.Str("kto1").Trim()).Trim()
                + $"   (nr {d.Long("kod")})" + (d.Str("miasto").Trim().Length > 0 ? $", {d.Str("ulica").Trim()}, {d.Str("kodpocz").Trim()} {d.Str("miasto").Trim()}" : "")
                + (d.Str("nip").Trim().Length > 0 ? ", NIP " + d.Str("nip").Trim() : ""));
        }

        /// <summary>
        /// Fills a drop-down with the configured payment forms. When none are configured, a single
        /// cash entry G is added so the list is never empty.
        /// </summary>
        public static ComboBox FormyPlatnosci(Kontekst k)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            foreach (var f in k.Parametry.FormyPlatnosci()) cb.Items.Add(f);
            if (cb.Items.Count == 0) cb.Items.Add(new FormaPlatnosci("G", "Gotówka"));
            // FindIndex gives -1 when there is no G entry, and Math.Max turns that into 0, which
            // selects the first form instead.
            cb.SelectedIndex = Math.Max(0, cb.Items.Cast<FormaPlatnosci>().ToList().FindIndex(f => f.Symbol == "G"));
            return cb;
        }
    }

    /// <summary>Dokumenty do zapłaty kontrahenta i dopłaty do nich.</summary>
    public sealed class FormDoplaty : Form
    {
        private readonly Kontekst _k;
        /// <summary>
        /// Contractor number from the picker. 0 means none has been chosen yet, and Dokumenty does
        /// nothing until it is set.
        /// </summary>
        private long _kod;
        private readonly DataGridView _dok, _wplaty;
        private readonly Label _kontrahent = new() { AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new Padding(8, 7, 0, 0) };
        private readonly CheckBox _niezaplacone = new() { Text = "Pokaż tylko dokumenty niezapłacone", AutoSize = true, Checked = true, Padding = new Padding(12, 5, 0, 0) };
        private readonly Label _razem = new() { AutoSize = true, Padding = new Padding(12, 7, 0, 0), ForeColor = Color.DimGray };

        public FormDoplaty(Kontekst k)
        {
            _k = k;
            Ui.UstawFormularz(this, "Dopłaty do rachunków", new Size(980, 600), false);
            _dok = Gridy.Nowy("doplaty_dok", "Dokumenty kontrahenta",
                new Kol("sdow", "Dokument", 130), new Kol("data", "Data", 110, "yyyy-MM-dd HH:mm"), new Kol("kwota", "Kwota", 90, "N2"),
                new Kol("zaplata", "Zapłacono", 90, "N2"), new Kol("pozostalo", "Pozostało", 90, "N2"),
                new Kol("termin", "Termin", 90, "yyyy-MM-dd"), new Kol("po_terminie", "Dni po terminie", 90), new Kol("spzaplaty", "Forma", 50), new Kol("id", "Id", 50));
            _wplaty = Gridy.Nowy("doplaty_wpl", "Płatności do dokumentu",
                new Kol("nr", "Nr", 100), new Kol("data", "Data", 90, "yyyy-MM-dd"), new Kol("kwota", "Kwota", 90, "N2"),
                new Kol("rodzaj", "Forma", 50), new Kol("nrrap", "Raport", 60), new Kol("nrpoz", "Poz.", 50), new Kol("tresc", "Treść", 300));
            // Each selection change in the document grid reloads the payments for the newly
            // current document.
            _dok.SelectionChanged += (_, _) => Wplaty();
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0), BackColor = Ui.TloPaska };
            top.Controls.Add(Ui.Przycisk("Kontrahent…", (_, _) => WybierzKontrahenta(), 100));
            top.Controls.Add(_kontrahent); top.Controls.Add(_niezaplacone); top.Controls.Add(_razem);
            // Toggling the unpaid-only filter reloads the document list for the same contractor.
            _niezaplacone.CheckedChanged += (_, _) => Dokumenty();
            var pion = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            pion.Panel1.Controls.Add(_dok);
            var grBox = new GroupBox { Text = "Płatności do dokumentu", Dock = DockStyle.Fill }; grBox.Controls.Add(_wplaty);
            pion.Panel2.Controls.Add(grBox);
            // The Fill container is added before the Top strip so that the strip claims its height
            // first and the split container takes the remaining space.
            Controls.Add(pion); Controls.Add(top);
            Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100), Ui.PrzyciskGlowny("Dopłata…", (_, _) => Doplata(), 110)));
            // The picker opens as soon as the form appears, because the form shows nothing until a
            // contractor is chosen.
            Shown += (_, _) => WybierzKontrahenta();
        }

        private void WybierzKontrahenta()
        {
            var k = WyborKontrahenta.Wybierz(this, _k);
            // Cancelling the picker keeps the previously chosen contractor and its list unchanged.
            if (k == null) return;
            _kod = k.Value.id; _kontrahent.Text = k.Value.opis;
            Dokumenty();
        }

        private void Dokumenty()
        {
            if (_kod == 0) return;
            // A null result leaves both grids as they were.
            var dt = Ui.Bezpiecznie(this, () => _k.Rozliczenie.DokumentyKontrahenta(_kod, _niezaplacone.Checked), "Odczyt danych");
            if (dt == null) return;
            Gridy.Zasil(_dok, dt, 0);
            // Both totals are summed over the rows returned, so with the unpaid filter on they
            // cover only unpaid documents.
            _razem.Text = $"Razem: {dt.Rows.Cast<DataRow>().Sum(r => r.Dec("kwota")):N2}   pozostało do zapłaty: {dt.Rows.Cast<DataRow>().Sum(r => r.Dec("pozostalo")):N2}";
            Wplaty();
        }

        private void Wplaty()
        {
            long id = Gridy.IdBiezacego(_dok);
            // An id of 0 (no current row) clears the payments grid.
            _wplaty.DataSource = id == 0 ? null : Ui.Bezpiecznie(this, () => _k.Rozliczenie.WplatyDoDokumentu(id), "Odczyt danych");
        }

        private void Doplata()
        {
            var dok = Gridy.WierszBiezacy(_dok);   // wybrany dokument
            if (dok == null) { Ui.Uwaga(this, "Wybierz dokument."); return; }
            using var f = new Form();
            Ui.UstawFormularz(f, $"Dopłata do {dok.Str("sdow").Trim()} z dnia {dok.Data("data"):yyyy-MM-dd}", new Size(440, 190), true);
            var siatka = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            // The amount starts at the outstanding remainder, so confirming without editing pays
            // the document off. A negative value records a payout, as the label says.
            var kwota = new NumericUpDown { Minimum = -999999, Maximum = 9999999, DecimalPlaces = 2, Width = 120, Value = dok.Dec("pozostalo"), ThousandsSeparator = true };
            var forma = WyborKontrahenta.FormyPlatnosci(_k);
            siatka.Controls.Add(Ui.Etykieta("Wartość / zapłacono")); siatka.Controls.Add(new Label { Text = $"{dok.Dec("kwota"):N2}  /  {dok.Dec("zaplata"):N2}   (brakuje {dok.Dec("pozostalo"):N2})", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            siatka.Controls.Add(Ui.Etykieta("Wpłata (minus – wypłata)")); siatka.Controls.Add(kwota);
            siatka.Controls.Add(Ui.Etykieta("Forma płatności")); siatka.Controls.Add(forma);
            var ok = Ui.PrzyciskGlowny("Zatwierdź", (_, _) => f.DialogResult = DialogResult.OK, 110);
            f.Controls.Add(siatka); f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), 100), ok)); f.AcceptButton = ok;
            // Only Zatwierdź sets OK; Anuluj or closing the window leaves without recording
            // anything.
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // An InvalidOperationException is shown as a warning with its own message, and any
            // other exception is shown as an error. In both cases the list is not reloaded.
            try
            {
                // SelectedItem is never null here, because FormyPlatnosci always adds at least one
                // item and selects an index.
                long idRap = _k.Rozliczenie.Doplata(dok.Long("id"), kwota.Value, ((FormaPlatnosci)forma.SelectedItem!).Symbol, _k.IdPracownika);
                DrukKasowy.Drukuj(this, _k, idRap);   // wydruk KP/KW – z pytaniem
                Dokumenty();
            }
            catch (InvalidOperationException ex) { Ui.Uwaga(this, ex.Message, "Dopłata"); }
            catch (Exception ex) { Ui.Blad(this, "Dopłata nie powiodła się:\n\n" + ex.Message); }
        }
    }
}
