/*
 * Runs KSeF operations from the desktop UI: sending documents and showing the service's reply,
 * linking advance invoices, showing the acceptance confirmation and generating the invoice XML.
 * Service calls run in a background task while a FormCzekaj dialog is shown modally. The task
 * catches any exception and keeps only its message, which is reported after the dialog closes.
 * Both the automatic path and the menu's send item call PrzygotujZaliczki before Wyslij, so an
 * invoice that settles advances has its links stored before it is sent.
 */
using beldaLor.Core.Dane;
using beldaLor.Core.Ksef;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;
using System.Data;

namespace beldaLor.Formy
{
    /// <summary>Wyzwalacz wysyłki faktur do KSeF – ręczny (polecenie w menu) oraz
    /// automatyczny po wystawieniu faktury. Wykonanie w tle z komunikatem i podglądem odpowiedzi.</summary>
    internal static class KsefUi
    {
        /// <summary>Wysyła wskazane dokumenty do KSeF, pokazuje wynik i zwraca go (null przy błędzie).</summary>
        public static WynikKsef Wyslij(IWin32Window w, Kontekst k, IReadOnlyCollection<long> ids, bool pokazWynik = true)
        {
            // An empty selection returns null without creating a client, which is the same null
            // that an error returns.
            if (ids.Count == 0) return null;
            WynikKsef wynik = null;
            string blad = null;
            var klient = k.KlientKsef();
            using (var cz = new FormCzekaj(ids.Count == 1 ? "Wysyłanie faktury do KSeF…" : $"Wysyłanie {ids.Count} faktur do KSeF…"))
            {
                cz.Text = "KSeF";
                // The exception is caught inside the task, so only its message reaches the UI.
                // wynik and blad are read only after ShowDialog returns.
                cz.Zadanie = Task.Run(() => { try { wynik = klient.Wyslij(ids); } catch (Exception x) { blad = x.Message; } });
                cz.ShowDialog(w);
            }
            if (blad != null) { Ui.Blad(w, blad, "KSeF"); return null; }
            // With pokazWynik false the caller gets the result without the dialog. The result is
            // returned either way.
            if (pokazWynik && wynik != null) PokazWynik(w, wynik);
            return wynik;
        }

        public static void PokazWynik(IWin32Window w, WynikKsef wynik)
        {
            var linie = new List<string>();
            if (wynik.Pozycje.Count == 0) linie.Add("Usługa KSeF nie zwróciła wyniku wysyłki.");
            else
            {
                linie.Add(wynik.Ok ? "Faktury przyjęte przez KSeF:" : "Wysyłka zakończona z błędami:");
                linie.AddRange(wynik.Pozycje.Select(p => "  " + p));
            }
            // surowe linie usługi, które nie są pozycjami
            var surowe = wynik.Linie.Where(l => KlientInKsef.PozycjaZLinii(l) == null).ToList();
            if (surowe.Count > 0)
            {
                linie.Add(""); linie.Add("Szczegóły:");
                linie.AddRange(surowe.Select(l => "  " + l));
            }
            // The text colour follows wynik.Ok alone.
            using var f = new FormTekstKsef("Wynik wysyłki do KSeF", string.Join(Environment.NewLine, linie),
                wynik.Ok ? Color.DarkGreen : Color.Firebrick);
            f.ShowDialog(w);
        }

        /// <summary>Dla faktury rozliczającej zaliczki: listuje nierozliczone faktury zaliczkowe tego klienta,
        /// pozwala zaznaczyć i utrwala powiązanie na dokumencie przed wysyłką do KSeF. False = anulowano.</summary>
        public static bool PrzygotujZaliczki(IWin32Window w, Kontekst k, long idDokumentu)
        {
            // True means sending may proceed. A document that does not settle advances, or already
            // has linked advances, needs no selection.
            if (!k.Ksef.RozliczaZaliczki(idDokumentu) || k.Ksef.MaPowiazaneZaliczki(idDokumentu)) return true;
            // The document's customer code decides whose advance invoices are offered.
            long kod = k.Baza.SkalarLong("SELECT kod FROM dokument WHERE id=@id", new { id = idDokumentu });
            var dt = Ui.Bezpiecznie(w, () => k.Ksef.ZaliczkiKlienta(kod, idDokumentu), "Odczyt danych");
            // A null table from Bezpiecznie is treated as a cancellation.
            if (dt == null) return false;
            if (dt.Rows.Count == 0)
                return Ui.Pytanie(w, "Faktura rozlicza zaliczki, ale klient nie ma nierozliczonych faktur zaliczkowych.\nWysłać mimo to?", "KSeF – zaliczki");
            using var frm = new FormWyborZaliczek(dt);
            if (frm.ShowDialog(w) != DialogResult.OK) return false;
            // The result of storing the chosen links decides whether sending goes ahead.
            return Ui.Bezpiecznie(w, () => { k.Ksef.PowiazZaliczki(idDokumentu, frm.Wybrane); }, "Operacja na bazie danych");
        }

        /// <summary>Po zapisaniu faktury – gdy włączona jest wysyłka automatyczna
        /// i dokument objęty KSeF (rodzaj = faktura).</summary>
        public static void PoWystawieniu(IWin32Window w, Kontekst k, long idDokumentu, int rodzajKsef)
        {
            // Nothing happens unless automatic sending is on, the document kind is 1 and the id is
            // non-zero.
            if (!k.Ustawienia.Ksef.AutoWysylka || rodzajKsef != 1 || idDokumentu == 0) return;
            if (!PrzygotujZaliczki(w, k, idDokumentu)) return;
            Wyslij(w, k, new[] { idDokumentu }, pokazWynik: true);
        }

        /// <summary>Potwierdzenie przyjęcia dokumentu przez KSeF.</summary>
        public static void Potwierdzenie(IWin32Window w, Kontekst k, long idDokumentu)
        {
            var v = Ui.Bezpiecznie(w, () => k.Ksef.Potwierdzenie(idDokumentu), "Odczyt danych");
            // A missing record or a blank ksefenumber both count as not yet accepted.
            if (v == null || v.Str("ksefenumber").Trim().Length == 0)
            {
                Ui.Uwaga(w, "Dokument nie został jeszcze przyjęty przez KSeF – brak numeru KSeF.", "Potwierdzenie KSeF");
                return;
            }
            using var f = new FormPotwierdzenieKsef(v);
            f.ShowDialog(w);
        }

        /// <summary>Pobiera od usługi KSeF sam XML faktury (bez wysyłki do KSeF) i go pokazuje; można zapisać do pliku.</summary>
        public static void Xml(IWin32Window w, Kontekst k, long idDokumentu, string numer)
        {
            (string xml, IReadOnlyList<string> uwagi) wynik = default;
            string blad = null;
            var klient = k.KlientKsef();
            using (var cz = new FormCzekaj("Generowanie XML faktury (KSeF)…"))
            {
                cz.Text = "KSeF";
                cz.Zadanie = Task.Run(() => { try { wynik = klient.GenerujXml(idDokumentu); } catch (Exception x) { blad = x.Message; } });
                cz.ShowDialog(w);
            }
            if (blad != null) { Ui.Blad(w, blad, "KSeF"); return; }
            var (xml, uwagi) = wynik;
            // When no XML comes back, the service's notes, if any, become the error text.
            if (xml.Length == 0) { Ui.Blad(w, uwagi.Count > 0 ? string.Join("\n", uwagi) : "Usługa KSeF nie zwróciła XML.", "KSeF"); return; }
            // The viewer shows the notes above the XML after a blank line, but only the bare xml
            // is passed as the file content.
            var pelny = uwagi.Count > 0 ? string.Join(Environment.NewLine, uwagi) + Environment.NewLine + Environment.NewLine + xml : xml;
            using var v = new FormTekstKsef("XML faktury " + numer, pelny, Color.Black, "FA_" + Bezpieczny(numer) + ".xml", xml);
            v.ShowDialog(w);
        }

        private static string Bezpieczny(string s)
        {
            var inval = Path.GetInvalidFileNameChars();
            // Invalid file-name characters and spaces become underscores. For example, " FV 7/A "
            // is trimmed and becomes "FV_7_A".
            return new string(s.Trim().Select(c => inval.Contains(c) || c == ' ' ? '_' : c).ToArray());
        }

        /// <summary>Pozycje KSeF w menu kontekstowym zestawienia dokumentów.</summary>
        public static void DodajMenu(ContextMenuStrip menu, IWin32Window w, Kontekst k,
            Func<DataRow> biezacy, Func<IReadOnlyList<long>> zaznaczone, Action poWyslaniu)
        {
            menu.Items.Add(new ToolStripSeparator());
            var wyslij = menu.Items.Add("Wyślij do KSeF", null, (_, _) =>
            {
                var ids = zaznaczone();
                // When no rows are selected, the current row is used instead.
                if (ids.Count == 0) { var r = biezacy(); if (r != null) ids = new[] { r.Long("id") }; }
                if (ids.Count == 0) return;
                // Advance linking is offered only when a single document is sent. A multi-document
                // send skips that step.
                if (ids.Count == 1 && !PrzygotujZaliczki(w, k, ids[0])) return;
                // StanDokumentu is queried for each id, once per filter.
                var bezRodzaju = ids.Where(id => k.Ksef.StanDokumentu(id) == StanKsef.NieDotyczy).ToList();
                if (bezRodzaju.Count == ids.Count) { Ui.Uwaga(w, "Wybrane dokumenty nie podlegają KSeF (rodzaj dokumentu – pole KSeF = 0).", "beldaLor"); return; }
                var juzWyslane = ids.Where(id => k.Ksef.StanDokumentu(id) == StanKsef.Wyslany).ToList();
                if (juzWyslane.Count > 0 && !Ui.Pytanie(w, $"{juzWyslane.Count} z wybranych dokumentów ma już numer KSeF – zostaną pominięte. Kontynuować?", "KSeF")) return;
                // Example: for ids {1,2,3}, where 2 is NieDotyczy and 3 is Wyslany, only {1} is
                // sent.
                var doWyslania = ids.Except(bezRodzaju).Except(juzWyslane).ToList();
                if (doWyslania.Count == 0) return;
                Wyslij(w, k, doWyslania);
                // poWyslaniu runs after Wyslij whether or not sending succeeded.
                poWyslaniu();
            });
            var potw = menu.Items.Add("Potwierdzenie KSeF (kod QR)…", null, (_, _) => { var r = biezacy(); if (r != null) Potwierdzenie(w, k, r.Long("id")); });
            var xml = menu.Items.Add("Generuj XML KSeF…", null, (_, _) => { var r = biezacy(); if (r != null) Xml(w, k, r.Long("id"), r.Str("sdow")); });
            menu.Opening += (_, _) =>
            {
                var r = biezacy();
                // The confirmation item needs the grid to have a ksef_numer column with a
                // non-blank value in the current row.
                var maKsef = r != null && r.Table.Columns.Contains("ksef_numer") && r.Str("ksef_numer").Trim().Length > 0;
                potw.Enabled = maKsef; xml.Enabled = r != null;
                // Send stays available with a selection even if there is no current row.
                wyslij.Enabled = r != null || zaznaczone().Count > 0;
            };
        }
    }
}
