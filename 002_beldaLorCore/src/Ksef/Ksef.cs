/*
 * Sends text commands to a local service and turns its replies into results, and also reads
 * invoices and their submission state from the database. KlientInKsef opens a new TCP connection
 * for each command, writes one CP1250 line, and reads until the peer closes or a deadline passes.
 * Reply lines then go through PozycjaZLinii, and WynikKsef keeps the parsed items together with
 * the raw lines. KsefRepo covers invoices whose type has a non-zero dokseth.ksef and derives each
 * one's state from its joined ksef row. Most of its queries first check that the table or column
 * exists and fall back to empty results or defaults.
 */
using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Ksef;

/// <summary>Wynik polecenia usługi KSeF: rozpoznane pozycje i surowe linie odpowiedzi.</summary>
public sealed record WynikKsef(IReadOnlyList<PozycjaWynikuKsef> Pozycje, IReadOnlyList<string> Linie)
{
    /// <summary>
    /// A reply with no status line at all also counts as a failure.
    /// </summary>
    public bool Ok => Pozycje.Count > 0 && Pozycje.All(p => p.Ok);

    public string Opis => string.Join("\n", Linie.Where(l => l.Trim().Length > 0));
}

/// <summary>
/// Klient usługi lokalnej InKsef2.exe – wysyłka faktur do KSeF i generowanie XML
/// poleceniami tekstowymi przez TCP.
/// </summary>
public sealed class KlientInKsef
{
    public static readonly TimeSpan CzasWysylki = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan CzasXml = TimeSpan.FromSeconds(60);
    private readonly UstawieniaKsef _u;

    public KlientInKsef(UstawieniaKsef u) => _u = u;

    /// <summary>Wysyła zaznaczone faktury do KSeF i wskazuje każdą jako przyjętą lub z listą błędów.</summary>
    public WynikKsef Wyslij(IEnumerable<long> idDokumentow, TimeSpan? czas = null)
    {
        // Duplicates are dropped before joining, so ids 5,7,5 send "SendFaktId|wrest|d|5,7".
        var ids = idDokumentow.Distinct().ToList();
        if (ids.Count == 0)
            throw new InvalidOperationException("Nie wybrano dokumentów do wysłania.");
        return Parsuj(Polecenie($"SendFaktId|wrest|d|{string.Join(",", ids)}",
            czas ?? CzasWysylki));
    }

    /// <summary>Generuje XML faktury; zwraca treść odpowiedzi i listę błędów.</summary>
    public (string Plik, IReadOnlyList<string> Bledy) GenerujXml(long idDokumentu)
    {
        var linie = Polecenie($"SendFaktId|wrest|D|{idDokumentu}", CzasXml);
        // Lines that are not status lines become the returned text, joined with CRLF. Only "error"
        // status lines go into the error list.
        return (string.Join("\r\n", linie.Where(l => PozycjaZLinii(l) == null)).Trim(),
            linie.Select(PozycjaZLinii).Where(p => p is { Ok: false }).Select(p => p!.ToString()).ToList());
    }

    /// <summary>Zamienia linie odpowiedzi usługi na wynik.</summary>
    public static WynikKsef Parsuj(IReadOnlyList<string> linie)
        => new(linie.Select(PozycjaZLinii).Where(p => p != null).Select(p => p!).ToList(), linie.ToList());

    public static PozycjaWynikuKsef? PozycjaZLinii(string linia)
    {
        string[] cz = linia.Split('|');
        int i = Array.FindIndex(cz, c => c.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase)
                                         || c.Trim().Equals("error", StringComparison.OrdinalIgnoreCase));
        // The status token may sit in field 0 or 1, so "12|OK|..." still parses. A token found
        // further along leaves the line as plain text.
        if (i < 0 || i > 1) return null;       // wiersz statusu nie zawsze zaczyna się od "OK"/"error"
        // Returns the trimmed field n places after the status, or "" when the line is shorter.
        string P(int n) => i + n < cz.Length ? cz[i + n].Trim() : "";
        if (cz[i].Trim().Equals("OK", StringComparison.OrdinalIgnoreCase))
            return new PozycjaWynikuKsef(true, P(1), P(2), P(3), "", "");
        string kod = P(1);
        // A numeric first field becomes the code: "error|102|Bad NIP|x" gives code "102" and
        // message "Bad NIP|x", while "error|Bad NIP" gives an empty code. The Length check is
        // needed because All is true for an empty string.
        return kod.All(char.IsDigit) && kod.Length > 0
            ? new PozycjaWynikuKsef(false, "", "", "", kod, string.Join("|", cz.Skip(i + 2)).Trim())
            : new PozycjaWynikuKsef(false, "", "", "", "", string.Join("|", cz.Skip(i + 1)).Trim());
    }

    /// <summary>Jedno polecenie do usługi – osobne połączenie TCP, odpowiedź czytana do zamknięcia lub upływu czasu.</summary>
    private List<string> Polecenie(string polecenie, TimeSpan czas)
    {
        var ansi = Kodowanie.Cp1250;
        using var gniazdo = new System.Net.Sockets.TcpClient { NoDelay = true };
        try
        {
            // The connection attempt waits at most 5 s. A refused connection surfaces from Wait as
            // an AggregateException, which is rewrapped below with its inner message.
            if (!gniazdo.ConnectAsync(_u.Host, _u.Port).Wait(TimeSpan.FromSeconds(5)))
                throw new InvalidOperationException(
                    $"Brak połączenia z usługą KSeF (InKsef2) {_u.Host}:{_u.Port} – sprawdź, czy InKsef2.exe jest uruchomiony.");
        }
        catch (AggregateException ae)
        {
            throw new InvalidOperationException(
                $"Brak połączenia z usługą KSeF (InKsef2) {_u.Host}:{_u.Port} – sprawdź, czy InKsef2.exe jest uruchomiony " +
                $"(Root/ksefHost, Root/ksefPort w oblavik.ini). {ae.InnerException?.Message}", ae);
        }
        var siec = gniazdo.GetStream();
        var bajty = ansi.GetBytes(polecenie + "\r\n");
        siec.Write(bajty);
        siec.Flush();

        using var buf = new MemoryStream();
        var tmp = new byte[8192];
        // The deadline starts after the command is sent. Poll waits 200,000 µs (0.2 s) each time,
        // so the deadline is rechecked often while no data arrives.
        DateTime doZakonczenia = DateTime.UtcNow + czas;
        while (DateTime.UtcNow < doZakonczenia)
        {
            if (!gniazdo.Client.Poll(200_000, System.Net.Sockets.SelectMode.SelectRead))
                continue;
            int n;
            try { n = siec.Read(tmp, 0, tmp.Length); }
            catch (IOException) { break; }     // serwer zamknął połączenie = koniec odpowiedzi
            // Poll also reports readable when the peer closes; Read then returns 0, which ends the
            // reply.
            if (n == 0) break;
            buf.Write(tmp, 0, n);
        }
        // The call throws only when nothing arrived; a partial reply at the deadline is returned
        // as it is.
        if (DateTime.UtcNow >= doZakonczenia && buf.Length == 0)
            throw new InvalidOperationException(
                $"Usługa KSeF {_u.Host}:{_u.Port} nie odpowiedziała w ciągu {czas.TotalSeconds:0} s.");

        // CRLF and LF line endings are both handled, stray CRs are trimmed, and blank lines are
        // dropped.
        return ansi.GetString(buf.ToArray()).Replace("\r\n", "\n").Split('\n')
                   .Select(l => l.TrimEnd('\r'))
                   .Where(l => l.Trim().Length > 0)
                   .ToList();
    }
}

/// <summary>
/// Faktury ze stanem KSeF: dokseth.ksef (0 = typ niepodpięty), tabela ksef (wysyłka).
/// </summary>
public sealed class KsefRepo
{
    private readonly beldaLor.Core.Dane.Baza _baza;
    public KsefRepo(beldaLor.Core.Dane.Baza baza) => _baza = baza;

    /// <summary>Kontrola numeru NIP (suma kontrolna).</summary>
    public static bool NipPoprawny(string nip)
    {
        // Keeps letters and digits, upper-cases them, and strips a leading "PL": "PL
        // 123-456-32-18" becomes "1234563218". Weighted sum: 6+10+21+8+15+24+15+12+7 = 118, and
        // 118 % 11 = 8, which matches the last digit. A remainder of 10 is never valid.
        string c = new string((nip ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (c.StartsWith("PL")) c = c[2..];
        if (c.Length != 10 || !c.All(char.IsDigit)) return false;
        int[] wagi = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
        int s = 0;
        for (int i = 0; i < 9; i++) s += (c[i] - '0') * wagi[i];
        int wyn = s % 11;
        return wyn != 10 && wyn == c[9] - '0';
    }
    /// <summary>
    /// Checked against the database on every access.
    /// </summary>
    public bool Dostepny => _baza.TabelaIstnieje("ksef");

    /// <summary>Rodzaj KSeF typu dokumentu (dokseth.ksef; 0 = brak).</summary>
    public int RodzajKsef(long idTypu) => _baza.MaKolumne("dokseth", "ksef")
        ? (int)_baza.SkalarLong("SELECT IFNULL(ksef,0) FROM dokseth WHERE id=@id", new { id = idTypu })
        : 0;

    /// <summary>Faktury podpięte pod KSeF w okresie – z ich stanem (do wysłania/wysłana/błąd).</summary>
    public DataTable Dokumenty(DateTime od, DateTime @do, StanKsef? tylko = null, string filie = "")
    {
        if (!_baza.MaKolumne("dokseth", "ksef"))
            return new DataTable();
        var w = new WarunekSql();
        w.Dodaj("t.ksef > 0");
        // The range covers whole days: from od's midnight up to, but not including, the day after
        // @do.
        w.Dodaj("d.data >= " + w.Param(od.Date, "p"));
        w.Dodaj("d.data < " + w.Param(@do.Date.AddDays(1), "p"));
        if (filie.Trim().Length > 0 && _baza.MaKolumne("dokument", "filia"))
            w.W("d.filia", filie.Trim().Select(c => c.ToString()).Distinct());

        bool ksef = Dostepny;
        // Without the ksef table, constant columns with the same names stand in, so Stan and
        // callers work unchanged. The payer comes from the lowest slowodb id with the document's
        // kod, so duplicate codes do not multiply rows.
        var dt = _baza.Zapytanie(
            "SELECT d.id, d.sdow, d.data, d.datasp, d.kod, TRIM(CONCAT(IFNULL(o.kto,''),' ',IFNULL(o.kto1,''))) AS platnik, o.nip, d.kwota, d.nrorig, " +
            "t.symbol AS typ_symbol, t.ksef AS rodzaj_ksef, " +
            (ksef
                ? "f.id AS ksef_id, f.data AS ksef_data, IFNULL(f.ksefenumber,'') AS ksef_numer, IFNULL(f.error,0) AS ksef_blad, IFNULL(f.errors,'') AS ksef_bledy, IF(IFNULL(f.ksefx,'')='',0,1) AS ksef_qr "
                : "NULL AS ksef_id, NULL AS ksef_data, '' AS ksef_numer, 0 AS ksef_blad, '' AS ksef_bledy, 0 AS ksef_qr ") +
            "FROM dokument d JOIN dokseth t ON t.id=d.typ " +
            "LEFT JOIN slowodb o ON o.id=(SELECT MIN(x.id) FROM slowodb x WHERE x.kod=d.kod) " +
            (ksef ? "LEFT JOIN ksef f ON f.idd=d.id " : "") +
            "WHERE " + w.Sql + " ORDER BY d.data, d.id", w.Parametry);
        dt.Columns.Add("stan", typeof(string));
        dt.Columns.Add("zaznacz", typeof(int)).DefaultValue = 0;
        foreach (DataRow r in dt.Rows)
        {
            var stan = Stan(r);
            r["stan"] = stan == StanKsef.Wyslany ? "wysłana" : stan == StanKsef.Blad ? "BŁĄD" : "do wysłania";
            r["zaznacz"] = 0;
        }
        // With the DoWyslania filter, failed submissions are kept as well. Rows are collected with
        // ToList before removal because a collection cannot change while it is enumerated.
        if (tylko is { } t)
            foreach (var r in dt.Rows.Cast<DataRow>().Where(r => Stan(r) != t
                                                                 && !(t == StanKsef.DoWyslania && Stan(r) == StanKsef.Blad)).ToList())
                dt.Rows.Remove(r);                    // do wysyłki = do wysłania + wysyłka zakończona błędem
        // All columns are made writable for callers, such as the zaznacz selection flag.
        // AcceptChanges marks the rows unchanged, so the filled-in columns do not count as edits.
        foreach (DataColumn c in dt.Columns)
            c.ReadOnly = false;
        dt.AcceptChanges();
        return dt;
    }

    /// <summary>
    /// An error flag wins even when a number is present. A ksef row with neither a number nor an
    /// error still counts as waiting to be sent.
    /// </summary>
    private static StanKsef Stan(DataRow r)
    {
        if (r["ksef_id"] is DBNull) return StanKsef.DoWyslania;
        if (r.Long("ksef_blad") != 0) return StanKsef.Blad;
        return r.Str("ksef_numer").Trim().Length > 0 ? StanKsef.Wyslany : StanKsef.DoWyslania;
    }

    /// <summary>Stan KSeF jednego dokumentu.</summary>
    public StanKsef StanDokumentu(long idDokumentu)
    {
        // The checks run in order: a non-KSeF type first, then a missing table, then the first
        // ksef row for the document.
        long typ = _baza.SkalarLong("SELECT typ FROM dokument WHERE id=@id", new { id = idDokumentu });
        if (RodzajKsef(typ) == 0) return StanKsef.NieDotyczy;
        if (!Dostepny) return StanKsef.DoWyslania;
        var dt = _baza.Zapytanie(
            "SELECT id AS ksef_id, IFNULL(ksefenumber,'') AS ksef_numer, IFNULL(error,0) AS ksef_blad FROM ksef WHERE idd=@id",
            new { id = idDokumentu });
        return dt.Rows.Count == 0 ? StanKsef.DoWyslania : Stan(dt.Rows[0]);
    }

    /// <summary>Dane potwierdzenia KSeF dokumentu (numer, QR) wraz z danymi płatnika.</summary>
    public DataRow? Potwierdzenie(long idDokumentu) => Dostepny
        ? _baza.Zapytanie(
            "SELECT d.id, d.sdow, d.data, d.datasp, d.kwota, d.kod, o.kto, o.kto1, o.ulica, o.kodpocz, o.miasto, o.nip, " +
            "f.ksefenumber, f.data AS ksef_data, f.ksefx, f.ksefrefno, f.refno " +
            "FROM dokument d JOIN ksef f ON f.idd=d.id " +
            "LEFT JOIN slowodb o ON o.id=(SELECT MIN(x.id) FROM slowodb x WHERE x.kod=d.kod) WHERE d.id=@id",
            new { id = idDokumentu }).Rows.Cast<DataRow?>().FirstOrDefault()
        : null;

    /// <summary>Kod QR z kolumny ksefx (Base64).</summary>
    public static byte[]? KodQr(DataRow? potwierdzenie)
    {
        // Returns null for an empty value or invalid Base64.
        string kod = potwierdzenie.Str("ksefx").Trim();
        if (kod.Length == 0) return null;
        try { return Convert.FromBase64String(kod); }
        catch (FormatException) { return null; }
    }

    public static readonly string[] TypyIdentyfikatora = { "Brak ID", "NIP", "IDWew", "KodUE NrVatUE", "KodKraju NrID" };
    /// <summary>
    /// Each role label begins with its own index number.
    /// </summary>
    public static readonly string[] Role = { "0-brak", "1-Faktor", "2-Odbiorca", "3-Podmiot pierwotny", "4-Dodatkowy nabywca",
        "5-Wystawca faktury", "6-Dokonujący płatności", "7-JST wystawca", "8-JST odbiorca", "9-Członek GV wystawca",
        "10-Członek GV odbiorca", "11-Pracownik" };

    /// <summary>
    /// Czy faktura rozlicza zaliczki? Szukamy pozycji obrotów typu zaliczkowego z ujemną ilością.
    /// </summary>
    public bool RozliczaZaliczki(long idDokumentu)
        => _baza.SkalarLong("SELECT COUNT(*) FROM obroty WHERE idd=@id AND ind_typ LIKE 'ZALIC%' AND ilosc<0",
            new { id = idDokumentu }) > 0;

    /// <summary>Czy do faktury są już przypięte wpłaty zaliczkowe (dokument.id_zal)?</summary>
    public bool MaPowiazaneZaliczki(long idDokumentu)
        => _baza.MaKolumne("dokument", "id_zal")
           && _baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE id_zal=@id", new { id = idDokumentu }) > 0;

    /// <summary>Otwarte wpłaty zaliczkowe klienta (ilosc&gt;0 – jeszcze nie rozliczone fakturą końcową).</summary>
    public DataTable ZaliczkiKlienta(long kod, long pomijajId)
        => _baza.MaKolumne("dokument", "id_zal")
            ? _baza.Zapytanie(
                "SELECT d.id, d.sdow, d.data, d.kwota, d.zaplata FROM dokument d " +
                "WHERE d.kod=@kod AND d.id<>@p AND IFNULL(d.id_zal,0)=0 " +
                "AND EXISTS (SELECT 1 FROM obroty o WHERE o.idd=d.id AND o.ind_typ LIKE 'ZALIC%' AND o.ilosc>0) " +
                "ORDER BY d.data DESC",
                new { kod, p = pomijajId })
            : new DataTable();

    /// <summary>Faktura końcowa rozlicza wskazane wpłaty zaliczkowe (dokument.id_zal).</summary>
    public int PowiazZaliczki(long idDokumentu, IEnumerable<long> zaliczki)
    {
        int n = 0;
        // Returns the total number of rows updated; ids that match no document add 0.
        foreach (long id in zaliczki.Distinct())
            n += _baza.Wykonaj("UPDATE dokument SET id_zal=@d WHERE id=@z", new { d = idDokumentu, z = id });
        return n;
    }

    /// <summary>
    /// Dokument korygowany wg numeru (sdow) – najnowszy o tym numerze, z jego numerem KSeF.
    /// </summary>
    public (long Id, DateTime Data, string Ksef)? DokumentKorygowany(string numer)
    {
        string n = (numer ?? "").Trim();
        if (n.Length == 0) return null;
        // For a repeated number, the highest document id wins; its KSeF number is the largest
        // ksefenumber among its ksef rows.
        var dt = _baza.Zapytanie(
            "SELECT d.id, d.data" + (Dostepny ? ", (SELECT MAX(f.ksefenumber) FROM ksef f WHERE f.idd=d.id) AS ksef" : ", '' AS ksef")
            + " FROM dokument d WHERE d.sdow=@n ORDER BY d.id DESC LIMIT 1", new { n });
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        // A missing date falls back to today.
        return (r.Long("id"), r.Data("data") ?? DateTime.Today, r.Str("ksef").Trim());
    }
}
