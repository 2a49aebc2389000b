using System.Data;
using System.Data.Common;
using beldaLor.Core.Dane;

namespace beldaLor.Core.Repozytoria;

/// <summary>
/// Lista dokumentów sprzedaży z filtrami/paginacją oraz drobne akcje wymagające nagłówka (import
/// "Imprezy" ustawia flagę IMPREZA). Tabela <c>dokument</c> niesie cały nagłówek (kwotę, zapłatę,
/// termin, nabywcę, datę); pozycje towarowe są w <c>obroty</c> (slxx_obroty.pas).
/// </summary>
public sealed class DokumentyRepo(Baza baza)
{
    private readonly Baza _baza = baza;

    /// <summary>Górny limit wierszy listy (gdy nie ma paginacji po protokole).</summary>
    public const int LimitWierszy = 20000;

    /// <summary>Kolumny dostępne w filtrze tekstowym (klucz = wyrażenie SQL po aliasie dokumentu d).</summary>
    public List<KolumnaFiltra> KolumnyFiltra()
    {
        var kolumny = new List<KolumnaFiltra>
        {
            new("Id", "d.id"),
            new("Numer", "d.sdow"),
            new("Typ dokumentu", "t.symbol"),
            new("Data", "d.data"),
            new("Pracownik", "d.prac"),
            new("Kwota", "d.kwota"),
            new("Zapłata", "d.zaplata"),
            new("Forma płatności", "d.spzaplaty"),
            new("Termin płatności", "d.termin"),
            new("Kod płatnika", "d.kod"),
            new("Płatnik", "concat(k.kto,' ',k.kto1)"),
            new("Miasto", "k.miasto"),
            new("Ulica", "k.ulica"),
            new("NIP", "k.nip"),
            new("Grupa", "k.grupa"),
            new("Nr oryginału (korekta)", "d.nrorig")
        };
        // Optional columns are offered only when the database has them, so filters never reference
        // a missing column; sale date goes right after the date entry.
        if (_baza.MaKolumne("dokument", "datasp"))
            kolumny.Insert(4, new KolumnaFiltra("Data sprzedaży", "d.datasp"));
        if (_baza.MaKolumne("dokument", "osob"))
            kolumny.Add(new KolumnaFiltra("Liczba osób", "d.osob"));
        if (_baza.MaKolumne("dokument", "zafiskalizowany"))
            kolumny.Add(new KolumnaFiltra("Zafiskalizowany (1/0)", "d.zafiskalizowany"));
        if (_baza.MaKolumne("dokument", "impreza"))
            kolumny.Add(new KolumnaFiltra("Impreza (1/0)", "d.impreza"));
        if (_baza.MaKolumne("dokument", "rola"))
            kolumny.Add(new KolumnaFiltra("Rodzaj wydania (S/W/O)", "d.rola"));
        if (_baza.MaKolumne("dokument", "dopisy1"))
            kolumny.Add(new KolumnaFiltra("Dopisy", "d.dopisy1"));
        if (_baza.MaKolumne("dokument", "stanowisko"))
            kolumny.Add(new KolumnaFiltra("Stanowisko", "d.stanowisko"));
        return kolumny;
    }

    /// <summary>
    /// Lista dokumentów (filtr tekstowy/przedział daty/status), jedna tabela z kolumną <c>zaznacz</c>
    /// 0/1 dla zaznaczania wielu dokumentów (do zbiorczej akcji "Imprezy"). Do 20000 wierszy.
    /// </summary>
    public DataTable Lista(string warunekFiltra, DateTime od, DateTime @do, StatusZaplaty status, string filie = "")
    {
        var warunek = new WarunekSql().Filtr(warunekFiltra);
        warunek.Dodaj("d.data >= " + warunek.Param(od.Date));
        // The upper bound is exclusive at midnight after the end date, so documents timed anywhere
        // on the last day are included; e.g. @do = 12 May gives d.data < 13 May 00:00.
        warunek.Dodaj("d.data < " + warunek.Param(@do.Date.AddDays(1)));
        // Paid means amount equals payment exactly; any overpayment or partial payment counts as
        // unpaid.
        if (status == StatusZaplaty.Zaplacone) warunek.Dodaj("d.kwota = d.zaplata");
        if (status == StatusZaplaty.Niezaplacone) warunek.Dodaj("d.kwota <> d.zaplata");
        // The branch filter is skipped when the string is blank or the column is absent, which
        // then lists every branch.
        if (filie.Trim().Length > 0 && _baza.MaKolumne("dokument", "filia"))
            warunek.W("d.filia", filie.Trim().Select(c => c.ToString()).Distinct());

        bool jestKsef = _baza.TabelaIstnieje("ksef");
        string sql =
            "SELECT d.*, d.kwota - d.zaplata AS pozostalo, t.symbol AS typ_symbol, t.nazwa AS typ_nazwa, " +
            "TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS platnik, " +
            "k.miasto AS k_miasto, k.ulica AS k_ulica, k.kodpocz AS k_kodpocz, k.panstwo AS k_panstwo, k.nip AS k_nip, k.grupa AS k_grupa, k.telefon AS k_telefon, " +
            "TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik" +
            (jestKsef ? ", (SELECT MAX(f.ksefenumber) FROM ksef f WHERE f.idd = d.id) AS ksef_numer " : " ") +
            "FROM dokument d " +
            "LEFT JOIN (SELECT kod, MIN(id) AS idk FROM slowodb GROUP BY kod) kx ON kx.kod = d.kod " +
            "LEFT JOIN slowodb k ON k.id = kx.idk " +
            "LEFT JOIN dokseth t ON t.id = d.typ " +
            "LEFT JOIN alsah a ON a.id = d.prac " +
            "WHERE " + warunek.Sql +
            $" ORDER BY d.data DESC, d.id DESC LIMIT {LimitWierszy}";

        var tabela = _baza.Zapytanie(sql, warunek.Parametry);
        var kolumnaZaznaczenia = new DataColumn("zaznacz", typeof(int)) { DefaultValue = 0 };
        tabela.Columns.Add(kolumnaZaznaczenia);
        // The selection column goes first so it shows as the leftmost grid column.
        kolumnaZaznaczenia.SetOrdinal(0);
        foreach (DataRow wiersz in tabela.Rows)
            wiersz["zaznacz"] = 0;
        // Columns from the query may arrive read-only; clearing the flag lets the grid edit the
        // selection and other cells.
        foreach (DataColumn kol in tabela.Columns)
            kol.ReadOnly = false;
        // Accepting changes makes the zeroed selection the baseline, so only later user ticks
        // count as modifications.
        tabela.AcceptChanges();
        return tabela;
    }

    /// <summary>
    /// Flaga "impreza" — odpowiednik procedury imprezy w slxx_obroty.pas:
    /// UPDATE DOKUMENT SET IMPREZA = x WHERE ID=...
    /// </summary>
    public int UstawImpreza(IEnumerable<long> idDokumentow, bool impreza)
    {
        // Without the column nothing is updated and zero is returned rather than failing.
        if (!_baza.MaKolumne("dokument", "impreza")) return 0;
        int n = 0;
        // One UPDATE per id; the result is the number of rows changed, so unknown ids add nothing
        // and duplicate ids are counted again.
        foreach (long id in idDokumentow)
            n += _baza.Wykonaj("UPDATE dokument SET impreza=@v WHERE id=@id", new { v = impreza ? 1 : 0, id });
        return n;
    }

    /// <summary>Pozycje dokumentu (z aktualnym cennikiem do porównania ceny).</summary>
    public DataTable Pozycje(long idDokumentu) => _baza.Zapytanie(
        "SELECT o.id, o.ind_typ, o.usluga, p.nazw_mat AS nazwa, o.ilosc, p.jm, o.cena, o.upust, " +
        "ROUND(o.ilosc * o.cena, 2) AS wartosc, p.cena AS cena_cennik, p.vat, p.grupa, o.magazyn, o.cena1, o.idt " +
        "FROM obroty o LEFT JOIN slpotraw p ON o.ind_typ = p.ind_typ WHERE o.idd = @id ORDER BY o.id",
        new { id = idDokumentu });

    /// <summary>Podpięte dokumenty pochodne (id_zal).</summary>
    public DataTable Powiazane(long idDokumentu) =>
        _baza.MaKolumne("dokument", "id_zal")
            ? _baza.Zapytanie(
                "SELECT id, sdow, data, kwota, zaplata, spzaplaty FROM dokument WHERE id_zal=@id ORDER BY data",
                new { id = idDokumentu })
            : new DataTable();
}

/// <summary>
/// Dane pozycji dokumentu zaliczki (potrzebne do odtworzenia pozycji w części pobytowej przy
/// tworzeniu zbiorczej: <c>ok.dodajfaktureimpreza</c>).
/// </summary>
public sealed record PozycjaZaliczki(string Indeks, string Nazwa, string Vat);

/// <summary>
/// Dane dokumentu "części pobytowej" docierane z dokumentu zaliczki (deimprezy.pas tworzyło
/// obiekt <c>TABeleDokument</c> i wywoływało <c>ok.dodajfaktureimpreza(..., true)</c>).
/// Kwoty per inna stawka VAT tłumaczą wystawienie pozycji per stawka.
/// </summary>
public sealed class DaneZaliczki
{
    public long KodKlienta { get; init; }
    public DateTime DataSprzedazy { get; init; } = DateTime.Today;
    public DateTime Termin { get; init; } = DateTime.Today;
    public decimal Zaplata { get; init; }
    public string FormaPlatnosci { get; init; } = "G";
    public bool Korekta { get; init; }
    public string Dopis { get; init; } = "";
    public string Filia { get; init; } = "0";
    public string FiliaNumeru { get; init; } = "0";
    public long Pracownik { get; init; }
    public int Stanowisko { get; init; }
    /// <summary>Kwota części pobytowej per stawka VAT wspólna (np. "8"→80).</summary>
    public Dictionary<string, decimal> Kwoty { get; init; } = new();
    public bool DokumentKasowy { get; init; } = true;
}

/// <summary>
/// Projekt <em>zwykłej</em> faktury zbiorczej (s03fdm.pas / s06fdm.pas): jeden odbiorca na
/// pozycje — dokumenty jak w widoku zaznaczania. Tworzenie w repozytorium faktur;
/// ta forma zasila ustalone źródło danych per dokument.
/// </summary>
public sealed record ProjektFakturyZbiorczej(
    IReadOnlyList<long> Dokumenty, long KodPlatnika, int IluPlatnikow,
    decimal Kwota, decimal Zaplacono, DateTime Data, DateTime Termin, IReadOnlyList<string> JuzZafakturowane);
