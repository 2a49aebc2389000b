/*
 * Builds in-memory DataSets from documents, reservations, cash entries and cash reports, and sends
 * them to print templates in the weldaZa.Wydruki engine, with a preview. Every public method first
 * calls Przygotuj, which refills the shared static UstawieniaWydrukow state: company data,
 * operator and version. Document-like printouts (single, summary invoice, pro-forma) go through
 * DrukujZDanych. It turns a header row plus item rows into table "d" (header with VAT breakdown
 * and payments) and table "p" (items). All paths end in Drukuj, which takes a template name and a
 * dictionary of "$" variables built by Zmienne. The Tekst, Kwota and Data helpers read columns
 * tolerantly, so a missing or DBNull column yields an empty or zero value instead of an exception.
 */
using System.Text;
using System.Windows.Forms;
using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Core.Repozytoria;
using weldaZa.Wydruki;

namespace weldaZa.Wspolne;

/// <summary>
/// Przygotowanie i uruchamianie wydruków dokumentów.
/// </summary>
public static class WydrukiDokumentow
{
    /// <summary>
    /// Polish culture used for all "N2" amount formatting (space grouping, decimal comma) and for
    /// date strings in this class.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl =
        System.Globalization.CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Lowercase VAT symbols that get their own st_/nt_/vt_ columns in the header table; E and F
    /// are absent, so they count toward totals but get no per-rate columns.
    /// </summary>
    private static readonly string[] StawkiDoWydruku = { "a", "b", "c", "d", "0", "z" };

    /// <summary>Przygotowuje środowisko wydruków: dane firmy, pracownik, wersja, brakujące wzory.</summary>
    public static void Przygotuj(Kontekst k)
    {
        // Registers legacy code pages so Encoding.GetEncoding(1250), used when writing a template
        // in OtworzEdytorDlaSymbolu, works on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Dane firmy
        var daneFirmy = UstawieniaWydrukow.DaneFirmy;
        // Cleared first so keys from an earlier call never survive into this printout.
        daneFirmy.Clear();
        string[] firmy = k.Parametry.DaneFirmy();
        // Always writes exactly eight keys nazwa1..nazwa8: missing lines become empty strings and
        // lines beyond eight are dropped.
        for (int i = 0; i < 8; i++)
            daneFirmy[$"nazwa{i + 1}"] = i < firmy.Length ? firmy[i] : "";
        // Contact and tax fields come from numbered parameters, each defaulting to an empty string
        // when unset.
        daneFirmy["tel"] = k.Parametry.Jaka(403010, "");
        daneFirmy["mail"] = k.Parametry.Jaka(403011, "");
        daneFirmy["bank"] = k.Parametry.Jaka(403012, "");
        daneFirmy["nip"] = k.Parametry.Jaka(403013, "");

        // Operator label is "Id Login", trimmed, or empty when no one is logged in.
        UstawieniaWydrukow.Pracownik = k.Pracownik == null
            ? ""
            : $"{k.Pracownik.Id} {k.Pracownik.Login}".Trim();
        // Keeps only the part before any '+' build metadata, e.g. "1.2.3+abc" becomes "1.2.3".
        UstawieniaWydrukow.Wersja = Application.ProductVersion.Split('+')[0];

        UstawieniaWydrukow.UtworzBrakujaceWzory();
    }

    // ================================================================
    // Wydruki
    // ================================================================

    /// <summary>Wydruk pojedynczego dokumentu (wzór wg symbolu dokumentu).</summary>
    public static void DrukujDokument(IWin32Window w, Kontekst k, long idDokumentu,
        Dictionary<string, string> formyPlatnosci, Dictionary<string, string>? zmienneDodatkowe = null)
    {
        Przygotuj(k);
        // The very wide date range makes the list query filter by id only, not by date.
        var tabDok = k.Dokumenty.Lista($"d.id = {idDokumentu}", new DateTime(1900, 1, 1), new DateTime(2999, 12, 31));
        if (tabDok.Rows.Count == 0) { Ui.Uwaga(w, "Dokument nie istnieje."); return; }
        var pozycje = k.Dokumenty.Pozycje(idDokumentu);
        // The document's own id is the only id used to look up payments.
        DrukujZDanych(w, k, tabDok.Rows[0], pozycje, new[] { idDokumentu }, formyPlatnosci, zmienneDodatkowe);
    }

    /// <summary>Wydruk zbiorczej faktury – jej pozycje zbiorcze.</summary>
    public static void DrukujFaktureZbiorcza(IWin32Window w, Kontekst k, long idFaktury, Dictionary<string, string> formyPlatnosci)
    {
        Przygotuj(k);
        // Besides the invoice row and items, the repository returns the ids of the grouped
        // documents (used for payments) and a text listing them.
        var (faktura, pozycje, dokumenty, doDokumentow) = k.Dokumenty.FakturaZbiorczaDoWydruku(idFaktury);
        if (faktura == null) { Ui.Uwaga(w, "Faktura nie istnieje."); return; }
        // That text is exposed to the template as $dodokumentow, overriding the empty default from
        // Zmienne.
        DrukujZDanych(w, k, faktura, pozycje, dokumenty, formyPlatnosci,
            new Dictionary<string, string> { ["$dodokumentow"] = doDokumentow });
    }

    /// <summary>
    /// Faktura pro-forma dla płatnika z podanych pozycji rachunku i przedpłat.
    /// </summary>
    public static void DrukujProForma(IWin32Window w, Kontekst k, Gosc platnik,
        List<PozycjaRachunku> pozycje, decimal przedplaty, string dopisek)
    {
        Przygotuj(k);
        // Builds a one-row header table shaped like a document row so the shared DrukujZDanych
        // path can print it; columns are matched by name, so the table needs no name.
        var dt = new System.Data.DataTable();
        foreach (string kol in new[] { "sdow", "typ_symbol", "typ_nazwa", "dopisy1", "dopisy2", "spzaplaty", "platnik" })
            dt.Columns.Add(kol, typeof(string));
        foreach (string kol in new[] { "data", "termin", "datasp" })
            dt.Columns.Add(kol, typeof(DateTime));
        dt.Columns.Add("id", typeof(long));
        dt.Columns.Add("kod", typeof(long));
        foreach (string kol in new[] { "kwota", "zaplata", "dozaplaty", "przedplata",
                                       "bra", "brb", "brc", "brd", "bre", "brf", "br0", "brz" })
            dt.Columns.Add(kol, typeof(decimal));

        var r = dt.NewRow();
        // Gross total is the sum of all item values; Br sums only items whose VAT symbol, trimmed
        // and uppercased, matches, so " a" counts as A.
        decimal brutto = pozycje.Sum(p => p.Wartosc);
        decimal Br(string vat) => pozycje.Where(p => p.Vat.Trim().ToUpperInvariant() == vat).Sum(p => p.Wartosc);
        // Number is "PF/" plus the current date and time to the minute, since a pro-forma has no
        // stored number.
        r["sdow"] = $"PF/{DateTime.Now:yyyyMMdd-HHmm}";
        r["typ_symbol"] = "PF";
        r["typ_nazwa"] = "FAKTURA PRO-FORMA";
        r["dopisy1"] = dopisek;
        r["dopisy2"] = "";
        r["spzaplaty"] = "";
        r["platnik"] = platnik.NazwaPelna;
        r["data"] = DateTime.Today;
        r["termin"] = DateTime.Today;
        r["datasp"] = DateTime.Today;
        // Id 0 marks an unsaved document; kod holds the payer id, so DrukujZDanych loads the
        // payer's address from the guest file.
        r["id"] = 0L;
        r["kod"] = platnik.Id;
        r["kwota"] = brutto;
        r["zaplata"] = przedplaty;
        // Amount due is gross minus prepayments, e.g. 500.00 − 200.00 = 300.00; it may go negative
        // when prepayments exceed the total.
        r["dozaplaty"] = brutto - przedplaty;
        r["przedplata"] = przedplaty;
        // Fills the gross-per-rate columns bra..brz, which DrukujZDanych uses to split net and
        // VAT.
        foreach (var (vat, kol) in (List<(string, string)>)[
            ("A", "bra"), ("B", "brb"), ("C", "brc"), ("D", "brd"),
            ("E", "bre"), ("F", "brf"), ("0", "br0"), ("Z", "brz")])
            r[kol] = Br(vat);
        dt.Rows.Add(r);

        var tp = new System.Data.DataTable();
        foreach (string kol in new[] { "ind_typ", "usluga", "nazwa", "jm", "vat", "pkwiu" })
            tp.Columns.Add(kol, typeof(string));
        foreach (string kol in new[] { "ilosc", "cena", "upust", "wartosc" })
            tp.Columns.Add(kol, typeof(decimal));
        // The "usluga" column gets the item name, so the printed description equals the name.
        foreach (var p in pozycje)
            tp.Rows.Add(p.IndTyp, p.Nazwa, p.Nazwa, p.Jm, p.Vat, p.Pkwiu, p.Ilosc, p.Cena, p.Upust, p.Wartosc);

        // No ids for payment lookup and no payment-form descriptions, so the payments field stays
        // empty and the form code prints as stored.
        DrukujZDanych(w, k, r, tp, Array.Empty<long>(), new Dictionary<string, string>(), null);
    }

    /// <summary>Wydruk karty zakwaterowania (wg rezerwacji – karta.wzr).</summary>
    public static void DrukujKarteZakwaterowania(IWin32Window w, Kontekst k, long rezerwacjaId)
    {
        Przygotuj(k);
        var rz = k.Rezerwacje.Pobierz(rezerwacjaId);
        if (rz == null) { Ui.Uwaga(w, "Rezerwacja nie istnieje."); return; }
        var gosc = k.Goscie.Pobierz(rz.GoscId);
        // Reuses the guest object when guest and payer are the same id, avoiding a second lookup.
        var platnik = rz.PlatnikId == rz.GoscId ? gosc : k.Goscie.Pobierz(rz.PlatnikId);
        var pokoj = k.Pokoje.Pobierz(rz.PokojId);

        // Cena za dobę: pozycja Cena gdy podana, inaczej cena wg rodzaju w karcie pokoju.
        string cena = rz.Cena > 0 ? $"{rz.Cena.ToString("N2", Pl)} zł"
            : (rz.RodzajCeny == RodzajCeny.WgCennika ? "wg cennika"
               : (pokoj is { } ? $"{pokoj.CenaWgRodzaju(rz.RodzajCeny).ToString("N2", Pl)} zł" : ""));

        var ds = new System.Data.DataSet();
        var dt = new System.Data.DataTable("d");
        foreach (string kol in new[] { "id", "pokoj", "przyjazd", "godzina", "wyjazd", "doby", "sniadanie",
                                       "nazwisko", "datau", "miejsceu", "ulica", "kodpocz", "miasto", "panstwo",
                                       "dowod", "telefon", "mail", "platnik", "cena", "info" })
            dt.Columns.Add(kol, typeof(string));
        // Arrival time is a digit string padded with zeros to four characters, then split as
        // HH:MM, e.g. "14" becomes "1400" and prints "14:00".
        string g = rz.Godzina.PadRight(4, '0');
        // All columns are strings; missing guest or room data print as empty text instead of
        // failing.
        dt.Rows.Add(rz.Id.ToString(), pokoj?.Numer ?? "", rz.Data.ToString("yyyy-MM-dd"),
            g.Substring(0, 2) + ":" + g.Substring(2, 2), rz.DataDo.ToString("yyyy-MM-dd"),
            rz.IloscDni.ToString(), rz.Sniadanie ? "tak" : "nie",
            gosc?.NazwaPelna ?? "", gosc?.DataUrodzenia?.ToString("yyyy-MM-dd") ?? "", gosc?.MiejsceUrodzenia ?? "",
            gosc?.Ulica ?? "", gosc?.KodPocztowy ?? "", gosc?.Miasto ?? "", gosc?.Panstwo ?? "",
            gosc?.Dowod ?? "", gosc?.Telefon ?? "", gosc?.Email ?? "",
            platnik?.NazwaPelna ?? "", cena, (rz.Info ?? "").Replace("\r", " ").Replace("\n", " "));
        ds.Tables.Add(dt);
        Drukuj(w, ds, WzoryDomyslne.KartaZakwaterowania, Zmienne(k));
    }

    /// <summary>
    /// Shared printer for document-like data: r is the header row, poz the item rows, idDlaWplat
    /// the document ids whose payments are listed; the template is chosen from the document type
    /// symbol.
    /// </summary>
    private static void DrukujZDanych(IWin32Window w, Kontekst k, System.Data.DataRow r,
        System.Data.DataTable poz, IReadOnlyCollection<long> idDlaWplat,
        Dictionary<string, string> formyPlatnosci, Dictionary<string, string>? zmienneDodatkowe)
    {
        // A null kod means no guest record; then kto falls back to the free-text payer name and
        // the address fields stay empty.
        var goscKartoteka = r["kod"] is DBNull ? null : k.Goscie.Pobierz(Convert.ToInt64(r["kod"]));

        var ds = new System.Data.DataSet();
        var dt = new System.Data.DataTable("d");
        // kolumny nagłówka dokumentu
        foreach (string kol in new[] { "id", "numer", "typ", "typ_nazwa", "data_s", "termin_s", "datasp_s",
                                       "dataorig_s", "czas", "forma", "spzaplaty", "kto", "kto1",
                                       "ulica", "kodpocz", "miasto", "panstwo", "nip", "nrorig",
                                       "dopisy1", "dopisy2", "slownie", "wplaty" })
            dt.Columns.Add(kol, typeof(string));
        // VAT columns for each printable rate are added in the loop below, three per symbol.
        dt.Columns.Add("kod", typeof(long));
        foreach (string kol in new[] { "kwota", "zaplata", "dozaplaty", "bra", "brb", "brc", "brd", "bre",
                                       "brf", "br0", "brz", "przedplata", "netto", "podatek" })
            dt.Columns.Add(kol, typeof(decimal));
        foreach (string st in StawkiDoWydruku)
        {
            dt.Columns.Add("st_" + st, typeof(string));
            dt.Columns.Add("nt_" + st, typeof(decimal));
            dt.Columns.Add("vt_" + st, typeof(decimal));
        }

        var row = dt.NewRow();
        row["id"] = r["id"].ToString();
        // Uses the "dokument" number when it is present and non-empty, otherwise "sdow"; this also
        // covers rows that lack the column.
        row["numer"] = Tekst(r, "dokument") is { Length: > 0 } nr ? nr : Tekst(r, "sdow");
        row["typ"] = Tekst(r, "typ_symbol");
        row["typ_nazwa"] = Tekst(r, "typ_nazwa") is { Length: > 0 } tn ? tn : "Dokument";
        row["data_s"] = Data(r, "data");
        row["termin_s"] = Data(r, "termin");
        // Sale date falls back to the document date when it is empty or a placeholder.
        row["datasp_s"] = Data(r, "datasp") is { Length: > 0 } dsp ? dsp : Data(r, "data");
        row["dataorig_s"] = Data(r, "dataorig");
        row["czas"] = Tekst(r, "czas");
        row["dopisy1"] = Tekst(r, "dopisy1");
        row["dopisy2"] = Tekst(r, "dopisy2");
        // kod formy płatności – w wydruku ma być opis formy
        string forma = Tekst(r, "spzaplaty");
        row["spzaplaty"] = forma;
        // The form column shows the description mapped from the payment code, or the raw code when
        // the dictionary has no entry.
        row["forma"] = formyPlatnosci.TryGetValue(forma, out var opisFormy) ? opisFormy : forma;
        row["kod"] = r["kod"] is DBNull ? 0L : Convert.ToInt64(r["kod"]);
        // Surname and first name come from the guest file when found; otherwise only the stored
        // payer text is printed.
        row["kto"] = goscKartoteka?.Nazwisko ?? Tekst(r, "platnik");
        row["kto1"] = goscKartoteka?.Imie ?? "";
        row["ulica"] = goscKartoteka?.Ulica ?? "";
        row["kodpocz"] = goscKartoteka?.KodPocztowy ?? "";
        row["miasto"] = goscKartoteka?.Miasto ?? "";
        row["panstwo"] = goscKartoteka?.Panstwo ?? "";
        row["nip"] = goscKartoteka?.Nip ?? "";
        row["nrorig"] = Tekst(r, "nrorig");
        // Copies gross totals; Kwota gives 0 for any column the source row lacks, such as
        // przedplata on stored documents.
        foreach (string kol in new[] { "kwota", "zaplata", "dozaplaty", "bra", "brb", "brc", "brd", "bre", "brf", "br0", "brz", "przedplata" })
            row[kol] = Kwota(r, kol);

        // kwoty VAT per stawka (podatek = brutto×stawka/(100+stawka))
        var stawki = k.Parametry.StawkiVat();
        // Net and VAT totals are built from the per-rate gross amounts, not read from the source
        // row.
        decimal netto = 0, podatek = 0;
        foreach (var (vat, br) in (List<(string, string)>)[
            ("A", "bra"), ("B", "brb"), ("C", "brc"), ("D", "brd"),
            ("E", "bre"), ("F", "brf"), ("0", "br0"), ("Z", "brz")])
        {
            decimal brutto = Kwota(r, br);
            // Exempt Z is always 0%; a symbol missing from the VAT parameters also gives 0.
            decimal stawka = vat == "Z" ? 0 : stawki.GetValueOrDefault(vat);
            // VAT is taken out of gross, e.g. 123.00 at 23% gives 123 × 23 / 123 = 23.00 and net
            // 100.00; rounding is to cents, halves away from zero.
            decimal pod = Math.Round(brutto * stawka / (100 + stawka), 2, MidpointRounding.AwayFromZero);
            netto += brutto - pod;
            podatek += pod;
            string st = vat.ToLowerInvariant();
            // Only symbols in StawkiDoWydruku have columns; E and F still add to netto and podatek
            // above.
            if (StawkiDoWydruku.Contains(st))
            {
                // Label is "zw." for Z, otherwise the rate without trailing zeros, e.g. 23 gives
                // "23%".
                row["st_" + st] = vat == "Z" ? "zw." : $"{stawka:0.##}%";
                row["nt_" + st] = brutto - pod;
                row["vt_" + st] = pod;
            }
        }
        row["netto"] = netto;
        row["podatek"] = podatek;
        // Amount in words is made from the stored gross "kwota", not from the computed netto +
        // podatek.
        row["slownie"] = Slownie.Kwota(Kwota(r, "kwota"));

        // wpłaty przypisane do dokumentu (raport)
        try
        {
            // Payments are read only when the "raport" table exists and there are ids to match;
            // otherwise an empty table yields an empty list.
            var wpl = k.Baza.TabelaIstnieje("raport") && idDlaWplat.Count > 0
                ? k.Baza.Zapytanie($"SELECT rodzaj, kwota, nr FROM raport WHERE dokument_id IN ({string.Join(",", idDlaWplat)}) ORDER BY id")
                : new System.Data.DataTable();
            // Each payment prints as "form amount (nr)", with the form mapped through
            // formyPlatnosci and the parenthesis left out when nr is empty; entries are joined
            // with "; ".
            row["wplaty"] = string.Join("; ", wpl.Rows.Cast<System.Data.DataRow>()
                .Select(x => { string id = Tekst(x, "rodzaj"); return (formyPlatnosci.TryGetValue(id, out var nr) ? nr : id) + " " + Kwota(x, "kwota").ToString("N2", Pl) + (Tekst(x, "nr").Length > 0 ? " (" + Tekst(x, "nr") + ")" : ""); }));
        }
        catch { row["wplaty"] = ""; }

        dt.Rows.Add(row);
        ds.Tables.Add(dt);

        // pozycje dokumentu (tabela p)
        var tp = new System.Data.DataTable("p");
        tp.Columns.Add("grupa", typeof(string));
        foreach (string kol in new[] { "ind_typ", "opis", "nazwa", "jm", "vat", "pkwiu" })
            tp.Columns.Add(kol, typeof(string));
        foreach (string kol in new[] { "ilosc", "cena", "upust", "wartosc" })
            tp.Columns.Add(kol, typeof(decimal));
        foreach (System.Data.DataRow pr in poz.Rows)
        {
            string usl = Tekst(pr, "usluga");
            // Every item gets group "1", so the template sees one group; the description uses
            // "usluga" when set, else the name.
            tp.Rows.Add("1",
                Tekst(pr, "ind_typ"),
                usl.Length > 0 ? usl : Tekst(pr, "nazwa"),
                Tekst(pr, "nazwa"),
                Tekst(pr, "jm"), Tekst(pr, "vat"), Tekst(pr, "pkwiu"),
                Kwota(pr, "ilosc"), Kwota(pr, "cena"), Kwota(pr, "upust"), Kwota(pr, "wartosc"));
        }
        ds.Tables.Add(tp);

        var zmienne = Zmienne(k);
        // $dokument is type and number, e.g. "FV" and "12" give "FV 12"; Trim drops the space when
        // the type is empty.
        zmienne["$dokument"] = $"{row["typ"]} {row["numer"]}".Trim();
        // Caller variables are applied last, so they override defaults from Zmienne and the
        // $dokument set above.
        if (zmienneDodatkowe != null)
            foreach (var (klucz, v) in zmienneDodatkowe) zmienne[klucz] = v;

        // The template is picked by the type symbol.
        Drukuj(w, ds, WzoryDomyslne.WzorDlaSymbolu(row["typ"].ToString() ?? ""), zmienne);
    }

    /// <summary>
    /// Lista dokumentów (przegląd dokumentów wydrukiem) – wzór dokumenty.wzr.
    /// </summary>
    public static void DrukujListe(IWin32Window w, Kontekst k,
        IEnumerable<System.Data.DataRow> dokumenty, string okres, string filtr)
    {
        Przygotuj(k);
        var ds = new System.Data.DataSet();
        var dt = new System.Data.DataTable("d");
        dt.Columns.Add("grupa", typeof(string));
        foreach (string kol in new[] { "id", "typ", "numer", "data_s", "termin_s", "platnik", "miasto", "nip", "spzaplaty" })
            dt.Columns.Add(kol, typeof(string));
        dt.Columns.Add("kod", typeof(long));
        foreach (string kol in new[] { "kwota", "zaplata", "dozaplaty" })
            dt.Columns.Add(kol, typeof(decimal));
        // Each input row becomes one list line; all lines share group "1". City and tax id come
        // from the k_ prefixed columns of the list query.
        foreach (var r in dokumenty)
        {
            dt.Rows.Add("1",
                r["id"].ToString(),
                Tekst(r, "typ_symbol"),
                Tekst(r, "dokument") is { Length: > 0 } nr ? nr : Tekst(r, "sdow"),
                Data(r, "data"),
                Data(r, "termin"),
                Tekst(r, "platnik"),
                Tekst(r, "k_miasto"),
                Tekst(r, "k_nip"),
                Tekst(r, "spzaplaty"),
                r["kod"] is DBNull ? 0L : Convert.ToInt64(r["kod"]),
                Kwota(r, "kwota"), Kwota(r, "zaplata"), Kwota(r, "dozaplaty"));
        }
        // Checked after the loop, so an empty sequence shows a notice and nothing is printed.
        if (dt.Rows.Count == 0) { Ui.Uwaga(w, "Brak dokumentów do wydruku."); return; }
        ds.Tables.Add(dt);
        var zmienne = Zmienne(k);
        zmienne["$okres"] = okres;
        // An empty or whitespace filter prints as "brak".
        zmienne["$filtr"] = string.IsNullOrWhiteSpace(filtr) ? "brak" : filtr;
        Drukuj(w, ds, WzoryDomyslne.ListaDokumentow, zmienne);
    }

    /// <summary>
    /// Wydruk dokumentu kasowego (blankiet KP/KW).
    /// </summary>
    public static void DrukujDokumentKasowy(IWin32Window w, Kontekst k, long idKasowego,
        Dictionary<string, string> formyPlatnosci)
    {
        Przygotuj(k);
        var dk = k.Kasa.Pobierz(idKasowego);
        if (dk == null) { Ui.Uwaga(w, "Dokument kasowy nie istnieje."); return; }
        var gosc = dk.Kod > 0 ? k.Goscie.Pobierz(dk.Kod) : null;
        string sdow = "";
        // The linked document number is fetched only for a positive id other than the
        // KasaRepo.BezDokumentu marker.
        if (dk.DokumentId > 0 && dk.DokumentId != KasaRepo.BezDokumentu)
            sdow = k.Baza.Skalar("SELECT sdow FROM dokument WHERE id=@id",
                new { id = dk.DokumentId })?.ToString()?.Trim() ?? "";

        // The sign of the amount decides the direction: zero or more is a receipt, negative a
        // payout; printed amounts use the absolute value.
        bool wplata = dk.Kwota >= 0;
        var ds = new System.Data.DataSet();
        var dt = new System.Data.DataTable("d");
        foreach (string kol in new[] { "tytul", "nr", "data_s", "nrrap", "nrpoz", "kierunek", "kontrahent",
                                       "adres", "kod", "nip", "tresc", "dokument", "forma", "slownie", "podpis1", "podpis2" })
            dt.Columns.Add(kol, typeof(string));
        dt.Columns.Add("kwota", typeof(decimal));
        // Cash entries get KP/KW titles; non-cash entries get confirmation titles with the same
        // direction rule.
        dt.Rows.Add(
            dk.Gotowka ? (wplata ? "KP – DOWÓD WPŁATY nr" : "KW – DOWÓD WYPŁATY nr")
                       : (wplata ? "POTWIERDZENIE WPŁATY" : "POTWIERDZENIE ZWROTU"),
            dk.Nr, dk.Data.ToString("yyyy-MM-dd"), dk.NrRaportu.ToString(), dk.NrPozycji.ToString(),
            wplata ? "Wpłacający:" : "Otrzymujący:",
            gosc?.NazwaPelna ?? "", gosc?.Adres ?? "", dk.Kod.ToString(), gosc?.Nip ?? "",
            dk.Tresc, sdow,
            formyPlatnosci.TryGetValue(dk.Rodzaj, out var nr) ? nr : dk.Rodzaj,
            Slownie.Kwota(Math.Abs(dk.Kwota)),
            wplata ? "wpłacił" : "otrzymał", wplata ? "przyjął" : "wypłacił",
            Math.Abs(dk.Kwota));
        ds.Tables.Add(dt);
        var zmienne = Zmienne(k);
        zmienne["$dokument"] = dk.Nr;
        Drukuj(w, ds, WzoryDomyslne.DokumentKasowy, zmienne);
    }

    /// <summary>Wydruk raportu kasowego.</summary>
    public static void DrukujRaportKasowy(IWin32Window w, Kontekst k, long nrrap, System.Data.DataTable pozycje, decimal stanPoprzedni)
    {
        Przygotuj(k);
        var ds = new System.Data.DataSet();
        var dt = new System.Data.DataTable("d");
        dt.Columns.Add("grupa", typeof(string));
        foreach (string kol in new[] { "nrpoz", "nr", "data_s", "kontrahent", "tresc" })
            dt.Columns.Add(kol, typeof(string));
        dt.Columns.Add("przychod", typeof(decimal));
        dt.Columns.Add("rozchod", typeof(decimal));
        // Running totals: non-negative amounts go to income and the KP count, negative ones add
        // their magnitude to expense and the KW count.
        decimal przychod = 0, rozchod = 0;
        int kp = 0, kw = 0;
        DateTime? dmin = null, dmax = null;
        foreach (System.Data.DataRow r in pozycje.Rows)
        {
            decimal kwota = Kwota(r, "kwota");
            if (kwota >= 0) { przychod += kwota; kp++; }
            else { rozchod -= kwota; kw++; }
            // Only real DateTime values widen the period; rows with DBNull dates are skipped for
            // it.
            if (r["data"] is DateTime d)
            {
                if (dmin == null || d < dmin) dmin = d;
                if (dmax == null || d > dmax) dmax = d;
            }
            // The content column is read from "cynk"; each row fills only one of income or expense
            // and leaves the other at 0.
            dt.Rows.Add("1", Tekst(r, "nrpoz"), Tekst(r, "nr"), Data(r, "data"),
                Tekst(r, "kontrahent"), Tekst(r, "cynk"),
                kwota >= 0 ? kwota : 0, kwota < 0 ? -kwota : 0);
        }
        // Checked after the loop, so an empty report shows a notice and nothing is printed.
        if (dt.Rows.Count == 0) { Ui.Uwaga(w, "Brak pozycji w raporcie kasowym."); return; }
        ds.Tables.Add(dt);
        var zmienne = Zmienne(k);
        zmienne["$nrrap"] = nrrap.ToString();
        zmienne["$okres"] = dmin == null ? "" : $"{dmin:yyyy-MM-dd} – {dmax:yyyy-MM-dd}";
        // Amounts are right-aligned in 14 characters so the columns line up on the template.
        zmienne["$stanpoprzedni"] = stanPoprzedni.ToString("N2", Pl).PadLeft(14);
        zmienne["$przychod"] = przychod.ToString("N2", Pl).PadLeft(14);
        zmienne["$rozchod"] = rozchod.ToString("N2", Pl).PadLeft(14);
        // Closing balance is opening + income − expense, e.g. 100.00 + 50.00 − 20.00 = 130.00.
        zmienne["$stanobecny"] = (stanPoprzedni + przychod - rozchod).ToString("N2", Pl).PadLeft(14);
        zmienne["$kp"] = kp.ToString();
        zmienne["$kw"] = kw.ToString();
        Drukuj(w, ds, WzoryDomyslne.RaportKasowy, zmienne);
    }

    /// <summary>
    /// Default variables; keys the template may reference are preset to empty so every printout
    /// defines them, and callers overwrite the ones they use.
    /// </summary>
    private static Dictionary<string, string> Zmienne(Kontekst k)
    {
        return new Dictionary<string, string>
        {
            ["$data"] = DateTime.Now.ToString("yyyy.MM.dd HH:mm"),
            ["$pracownik"] = UstawieniaWydrukow.Pracownik,
            ["$okres"] = "", ["$filtr"] = "", ["$dokument"] = "", ["$odbierajacy"] = "", ["$dodokumentow"] = "",
        };
    }

    /// <summary>Drukuje zestaw danych na podanym wzorze; błędy są pokazywane użytkownikowi.</summary>
    private static void Drukuj(IWin32Window w, System.Data.DataSet ds, string wzor, Dictionary<string, string> zmienne)
    {
        try
        {
            // Maps each table name to 0 for the print engine.
            var tabele = ds.Tables.Cast<System.Data.DataTable>().ToDictionary(t => t.TableName, _ => 0);
            // The constructor gets the template name with a leading backslash; the DrukujValues
            // call below uses the bare name.
            var druk = new weldaZa.Wydruki.Drukuj(ds, "\\" + wzor, zmienne, tabele);
            // When the engine reports it is not ready, printing stops without a message.
            if (!druk.Gotowy) return;
            try { druk.DrukujValues(ds, wzor, zmienne, ds.Tables.Cast<System.Data.DataTable>().ToDictionary(t => t.TableName, _ => 0)); } catch { }
            // Preview is switched on before DrukujPlik runs.
            druk.drukujDokumentPreview = true;
            druk.DrukujPlik(9);
        }
        catch (Exception ex) { Ui.Blad(w, "Błąd wydruku (" + wzor + "):\n\n" + ex.Message, "weldaZa – błąd"); }
    }

    // ================================================================

    /// <summary>
    /// Otwiera edytor wzorów zaznaczając wzór odpowiedni dla symbolu dokumentu.
    /// </summary>
    public static void OtworzEdytorDlaSymbolu(IWin32Window w, Kontekst k, string symbol)
    {
        Przygotuj(k);
        // A null symbol becomes empty; an empty symbol opens the general document template.
        symbol = (symbol ?? "").Trim();
        if (symbol.Length == 0) { OtworzEdytor(w, k, WzoryDomyslne.Dokument); return; }
        string wzor = WzoryDomyslne.NazwaDlaSymbolu(symbol);
        // A separate template is offered only when none exists for this symbol; declining opens
        // the general template instead.
        if (UstawieniaWydrukow.ZnajdzWzor(wzor) == null)
        {
            if (!Ui.Pytanie(w,
                $"Dokumenty {symbol} drukują się teraz na wzorze ogólnym dokument.wzr.\n\n" +
                $"Utworzyć osobny wzór {wzor} (kopia wzoru ogólnego) i otworzyć go w edytorze?",
                "Edytor wydruków", false)) { OtworzEdytor(w, k, WzoryDomyslne.Dokument); return; }
            var zrodlo = UstawieniaWydrukow.ZnajdzWzor(WzoryDomyslne.Dokument);
            string katalog = UstawieniaWydrukow.KatalogLokalny;
            Directory.CreateDirectory(katalog);
            string docelowy = Path.Combine(katalog, wzor);
            // The new template copies the general template file, or, when none is found, gets the
            // built-in text written in code page 1250.
            if (zrodlo != null) File.Copy(zrodlo, docelowy, overwrite: false);
            else File.WriteAllText(docelowy, WzoryDomyslne.WzorDokumentu, Encoding.GetEncoding(1250));
        }
        OtworzEdytor(w, k, wzor);
    }

    /// <summary>Otwiera edytor wzorów.</summary>
    public static void OtworzEdytor(IWin32Window w, Kontekst k, string? wzor = null)
    {
        // Przygotuj fills company and template settings before the editor opens, the same as
        // before printing.
        Przygotuj(k);
        var form = new weldaZa.Wydruki.Edytor.FormEdytorWydrukow();
        // With no template name, the editor opens without one selected.
        if (wzor != null) form.OtworzWzor(wzor);
        form.Show(w);
    }

    // ---------------------------------------------------------------- pomocnicze

    private static string Tekst(System.Data.DataRow r, string kol)
    {
        // A missing column or DBNull gives an empty string; other values are converted to text and
        // trimmed.
        if (!r.Table.Columns.Contains(kol) || r[kol] is DBNull) return "";
        return (r[kol]?.ToString() ?? "").Trim();
    }

    private static decimal Kwota(System.Data.DataRow r, string kol)
    {
        // A missing column or DBNull gives 0; any other value goes through Convert.ToDecimal.
        if (!r.Table.Columns.Contains(kol) || r[kol] is DBNull) return 0;
        return Convert.ToDecimal(r[kol]);
    }

    private static string Data(System.Data.DataRow r, string kol)
    {
        // Only DateTime values with a year after 1900 are printed, so the 1900-01-01 placeholder
        // and earlier dates show as empty.
        if (r.Table.Columns.Contains(kol) && r[kol] is DateTime d && d.Year > 1900)
            return d.ToString("yyyy-MM-dd", Pl);
        return "";
    }
}
