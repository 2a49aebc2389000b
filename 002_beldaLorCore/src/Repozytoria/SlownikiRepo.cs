/*
 * Generic dictionary maintenance over a database. DefinicjaSlownika describes one table: its grid
 * columns, searchable columns, sort order, editable fields and natural key. SlownikiRepo turns
 * such a description into SQL for listing, fetching, saving, key checks and deletion. Grid, search
 * and field column lists are first filtered through _baza.MaKolumne, so a definition may name
 * columns the current schema lacks. Usun does no dependency checks of its own, so
 * DlaczegoNieMoznaUsunac is the call that reports blocking usage beforehand. Three ready
 * definitions, Potrawy, Goscie and Surowce, are held as static fields.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using beldaLor.Core.Dane;
using beldaLor.Core.Ksef;

namespace beldaLor.Core.Repozytoria;

/// <summary>Pole edytowalne w ogólnym okienku słownika.</summary>
public sealed record PoleSlownika(
    string Kolumna,                    // nazwa kolumny w tabeli
    string Etykieta,                   // opis wyświetlany na okienku
    RodzajPola Rodzaj = RodzajPola.Tekst,
    int Dlugosc = 0,                   // dla tekstu – ograniczenie znaków (0 = bez)
    bool Wymagane = false,
    string[] Lista = null,             // dla Lista – dopuszczalne wartości
    (string tak, string nie)? TakNie = default,
    int Miejsca = 2);

/// <summary>Opis jednej tabeli słownikowej.</summary>
public sealed class DefinicjaSlownika
{
    /// <summary>
    /// Table name, pasted directly into every SQL statement built by SlownikiRepo;
    /// DlaczegoNieMoznaUsunac and Usun also compare it against fixed table names.
    /// </summary>
    public required string Tabela { get; init; }
    public required string Tytul { get; init; }
    /// <summary>Kolumny siatki listy (oddzielone przecinkami, tylko istniejące w schemacie są używane).</summary>
    public required string KolumnyListy { get; init; }
    /// <summary>Kolumny przeszukiwane opcją „Szukaj”.</summary>
    public required string[] KolumnySzukania { get; init; }
    /// <summary>
    /// SQL ORDER BY text that Lista uses as given, without filtering it against the schema, so it
    /// may hold several columns such as "kto, kto1".
    /// </summary>
    public required string Sortowanie { get; init; }
    /// <summary>
    /// All editable fields of the table; PolaDostepne narrows them to the columns that actually
    /// exist.
    /// </summary>
    public required PoleSlownika[] Pola { get; init; }
    /// <summary>Kolumna klucza naturalnego (np. kod gościa) – niepowtarzalność przy zapisie.</summary>
    public string KluczNaturalny { get; init; }
}

/// <summary>
/// Odczyt / zapis typowego słownika: lista z filtrem, pobranie rekordu, kontrola klucza
/// i zależności przed usunięciem.
/// </summary>
public sealed class SlownikiRepo
{
    /// <summary>
    /// Database access used for every schema check and query in this class.
    /// </summary>
    private readonly Baza _baza;
    public SlownikiRepo(Baza baza) { _baza = baza; }

    /// <summary>Limit wierszy listy.</summary>
    public const int LimitListy = 5000;

    /// <summary>
    /// Builds and runs the grid query from an optional LIKE filter over the searchable columns, the
    /// existing list columns, the definition's sort and a cap of LimitListy rows. For Potrawy with
    /// szukaj "  ab ", the trimmed text becomes one parameter "%ab%". The condition then reads
    /// (ind_typ LIKE p OR nazw_mat LIKE p OR ...), with one term for each searchable column present
    /// in slpotraw.
    /// </summary>
    public DataTable Lista(DefinicjaSlownika d, string szukaj)
    {
        var w = new WarunekSql();
        // Null and whitespace-only search text both trim to empty, which leaves the filter out
        // entirely.
        var s = (szukaj ?? "").Trim();
        if (s.Length > 0)
        {
            // One parameter is shared by all OR terms; the name returned by Param is what gets
            // written into the SQL text.
            var p = w.Param("%" + s + "%", "p");
            w.Dodaj("(" + string.Join(" OR ", d.KolumnySzukania.Where(k => _baza.MaKolumne(d.Tabela, k))
                .Select(k => k + " LIKE " + p)) + ")");
        }
        // The comma list is split and each name trimmed, and names absent from the table are
        // dropped, so "id, ind_typ, ..." yields only the columns the schema really has.
        var kol = string.Join(", ", d.KolumnyListy.Split(',').Select(k => k.Trim())
            .Where(k => _baza.MaKolumne(d.Tabela, k)));
        // The WHERE clause always appears, holding whatever w.Sql produces, and LIMIT keeps the
        // result to at most 5000 rows.
        return _baza.Zapytanie($"SELECT {kol} FROM {d.Tabela} WHERE {w.Sql} " +
            $"ORDER BY {d.Sortowanie} LIMIT {LimitListy}", w.Parametry);
    }

    /// <summary>
    /// Fetches the whole row by primary key; any row count other than exactly one, including none,
    /// gives null.
    /// </summary>
    public DataRow Pobierz(DefinicjaSlownika d, long id)
    {
        // Only the id is a parameter; the table name comes from the definition.
        var t = _baza.Zapytanie($"SELECT * FROM {d.Tabela} WHERE id=@id", new { id });
        return t.Rows.Count == 1 ? t.Rows[0] : null;
    }

    /// <summary>Pola widoczne w okienku – tylko dla istniejących kolumn.</summary>
    public IEnumerable<PoleSlownika> PolaDostepne(DefinicjaSlownika d) =>
        d.Pola.Where(p => _baza.MaKolumne(d.Tabela, p.Kolumna));

    /// <summary>Dodaje (id=0) albo aktualizuje rekord. Zwraca id rekordu.</summary>
    public long Zapisz(DefinicjaSlownika d, long id, Dictionary<string, object> wartosci)
    {
        // Id 0 marks a new record, whose id is then taken from Wstaw's result instead of the
        // caller's argument.
        if (id == 0)
            return _baza.Wstaw(d.Tabela, wartosci);
        // For an existing record, the passed id is returned unchanged after the update.
        _baza.Aktualizuj(d.Tabela, id, wartosci);
        return id;
    }

    /// <summary>Czy klucz naturalny jest już zajęty przez inny rekord.</summary>
    public bool KluczZajety(DefinicjaSlownika d, object wartosc, long pomijajId)
    {
        // A definition without a natural key never reports a clash.
        if (d.KluczNaturalny == null)
            return false;
        // Counts rows holding the same key value while excluding pomijajId, so an edited record
        // passes its own id and is not counted against itself. Any count above zero means the key
        // is taken.
        return _baza.SkalarLong(
            $"SELECT COUNT(*) FROM {d.Tabela} WHERE {d.KluczNaturalny}=@w AND id<>@pomijajId",
            new { w = wartosc, pomijajId }) > 0;
    }

    /// <summary>
    /// Kolejny numer gościa: MAX(kod)+1.
    /// </summary>
    public long NastepnyKodGoscia() =>
        _baza.SkalarLong("SELECT IFNULL(MAX(kod),0) FROM slowodb", null) + 1;

    /// <summary>
    /// Jeśli rekord jest w użyciu – zwraca opis blokady; null gdy można usunąć.
    /// </summary>
    public string DlaczegoNieMoznaUsunac(DefinicjaSlownika d, DataRow r)
    {
        // Dependency checks exist only for the three tables below; any other table falls through
        // to null. Within a case the checks run in the order written, and the first table with a
        // match decides the message.
        switch (d.Tabela)
        {
            case "slpotraw":
            {
                // The dish index is trimmed before lookup, and the same trimmed value is matched
                // in sales, sets, orders and costings.
                var t = r.Str("ind_typ").Trim();
                if (Zlicz("obroty", "ind_typ", t) > 0)
                    return "Potrawa była sprzedana.";
                if (Zlicz("slzestaw", "ind_typ", t) > 0)
                    return "Potrawa znajduje się w zestawach.";
                if (Zlicz("zamowie1", "ind_typ", t) > 0)
                    return "Potrawa znajduje się w zamówieniach.";
                if (Zlicz("zesurow", "ind_typ", t) > 0)
                    return "Potrawa znajduje się w kalkulacjach.";
                break;
            }
            case "slsurow":
            {
                var m = r.Str("ind_mat").Trim();
                // The material index is matched against the ind_typ column of obrpz, while in
                // zesurow it is matched against ind_mat.
                if (Zlicz("obrpz", "ind_typ", m) > 0)
                    return "Był wystawiony dokument PZ z tym surowcem.";
                if (Zlicz("zesurow", "ind_mat", m) > 0)
                    return "Surowiec jest w kalkulacji.";
                break;
            }
            case "slowodb":
            {
                // Guests are matched by their numeric kod, not by id, in the sales and purchase
                // document tables.
                var kod = r.Long("kod");
                if (Zlicz("dokument", "kod", kod) > 0)
                    return "Kontrahent występuje w dokumentach sprzedaży.";
                if (Zlicz("dokupz", "kod", kod) > 0)
                    return "Kontrahent występuje w dokumentach zakupu.";
                break;
            }
        }
        // Null tells the caller that no check blocked the deletion.
        return null;
    }

    /// <summary>Czy potrawa jest umieszczona na ekranach.</summary>
    public bool PotrawaNaEkranach(string indTyp) =>
        _baza.TabelaIstnieje("klawisze") &&
        _baza.SkalarLong("SELECT COUNT(*) FROM klawisze WHERE ind_typ=@t", new { t = indTyp.Trim() }) > 0;

    /// <summary>Właściwe usuwanie – zależności już sprawdzone. Dla potraw usuwa też klawisze ekranów.</summary>
    public void Usun(DefinicjaSlownika d, DataRow r)
    {
        // Deletes by the row's id. The DataRow is still read afterwards, so its ind_typ is
        // available for the second delete.
        _baza.Wykonaj($"DELETE FROM {d.Tabela} WHERE id=@id", new { id = r.Long("id") });
        // For dishes, screen keys pointing at the same trimmed ind_typ are also removed, but only
        // when the klawisze table exists.
        if (d.Tabela == "slpotraw" && _baza.TabelaIstnieje("klawisze"))
            _baza.Wykonaj("DELETE FROM klawisze WHERE ind_typ=@t", new { t = r.Str("ind_typ").Trim() });
    }

    /// <summary>Stawki VAT dostępne w słownikach.</summary>
    public static readonly string[] StawkiVat = { "A", "B", "C", "D", "E", "F", "Z", "0" };

    /// <summary>Słownik potraw.</summary>
    public static readonly DefinicjaSlownika Potrawy = new()
    {
        Tabela = "slpotraw",
        Tytul = "Słownik potraw",
        KolumnyListy = "id, ind_typ, nazw_mat, nazwa, grupa, vat, jm, cena, cena2, cenaza, cenagas, " +
                       "magazyn, zestaw, nieakt, pasek",
        KolumnySzukania = new[] { "ind_typ", "nazw_mat", "nazwa", "pasek", "grupa" },
        Sortowanie = "nazw_mat",
        KluczNaturalny = "ind_typ",
        Pola = new[]
        {
            new PoleSlownika("ind_typ", "Typ potrawy (indeks)", RodzajPola.Tekst, 6, Wymagane: true),
            new PoleSlownika("nazw_mat", "Nazwa potrawy", RodzajPola.Tekst, 30, Wymagane: true),
            new PoleSlownika("nazwa", "Nazwa krótka (bon)", RodzajPola.Tekst, 20),
            new PoleSlownika("grupa", "Grupa", RodzajPola.Tekst, 4),
            new PoleSlownika("vat", "Stawka VAT", RodzajPola.Lista, 1, Wymagane: true, Lista: StawkiVat),
            new PoleSlownika("jm", "Jednostka miary", RodzajPola.Tekst, 3),
            new PoleSlownika("cena", "Cena brutto", RodzajPola.Kwota),
            new PoleSlownika("cena2", "Cena 2 (zniżkowa)", RodzajPola.Kwota),
            new PoleSlownika("cenahh", "Cena „happy hour”", RodzajPola.Kwota),
            new PoleSlownika("cenad", "Cena dodatkowa", RodzajPola.Kwota),
            new PoleSlownika("cenaza", "Cena zakupu", RodzajPola.Kwota),
            new PoleSlownika("cenagas", "Cena gastronom.", RodzajPola.Liczba, Miejsca: 4),
            new PoleSlownika("narzut", "Narzut %", RodzajPola.Liczba),
            new PoleSlownika("magazyn", "Magazyn (punkty wydania)", RodzajPola.Tekst, 25),
            new PoleSlownika("gram", "Gramatura", RodzajPola.Calkowita),
            new PoleSlownika("wydaj", "Wydajność", RodzajPola.Liczba, Miejsca: 3),
            new PoleSlownika("sww", "SWW / PKWiU", RodzajPola.Tekst, 14),
            new PoleSlownika("pasek", "Kod paskowy", RodzajPola.Tekst, 13),
            new PoleSlownika("plu", "PLU", RodzajPola.Calkowita),
            new PoleSlownika("maxupust", "Maksymalny upust", RodzajPola.Kwota),
            new PoleSlownika("zestaw", "Zestaw", RodzajPola.TakNie, TakNie: ("T", "N")),
            new PoleSlownika("nieakt", "Blokada sprzedaży", RodzajPola.TakNie, TakNie: ("T", "N"))
        }
    };

    /// <summary>Słownik gości i kontrahentów (slowodb).</summary>
    public static readonly DefinicjaSlownika Goscie = new()
    {
        Tabela = "slowodb",
        Tytul = "Słownik gości i kontrahentów",
        KolumnyListy = "id, kod, kto, kto1, miasto, ulica, kodpocz, panstwo, nip, telefon, grupa, upust, blokada",
        KolumnySzukania = new[] { "kto", "kto1", "miasto", "ulica", "nip", "telefon", "dowod" },
        Sortowanie = "kto, kto1",
        KluczNaturalny = "kod",
        Pola = new[]
        {
            new PoleSlownika("kod", "Kod (nr gościa)", RodzajPola.Calkowita, Wymagane: true),
            new PoleSlownika("kto", "Nazwisko / nazwa", RodzajPola.Tekst, 40, Wymagane: true),
            new PoleSlownika("kto1", "Imię / c.d. nazwy", RodzajPola.Tekst, 40),
            new PoleSlownika("miasto", "Miasto", RodzajPola.Tekst, 30),
            new PoleSlownika("ulica", "Ulica", RodzajPola.Tekst, 30),
            new PoleSlownika("kodpocz", "Kod pocztowy", RodzajPola.Tekst, 6),
            new PoleSlownika("panstwo", "Państwo", RodzajPola.Tekst, 15),
            new PoleSlownika("nip", "NIP", RodzajPola.Tekst, 13),
            new PoleSlownika("dowod", "Dowód", RodzajPola.Tekst, 10),
            new PoleSlownika("telefon", "Telefon", RodzajPola.Tekst, 13),
            new PoleSlownika("fax", "Fax", RodzajPola.Tekst, 20),
            new PoleSlownika("grupa", "Grupa", RodzajPola.Tekst, 4),
            new PoleSlownika("upust", "Stały upust %", RodzajPola.Kwota),
            new PoleSlownika("plec", "Płeć / firma (M/K/F)", RodzajPola.Lista, 1, Lista: new[] { "M", "K", "F" }),
            new PoleSlownika("preferencje", "Preferencje", RodzajPola.Tekst, 40),
            new PoleSlownika("uwagi", "Uwagi", RodzajPola.Tekst, 40),
            new PoleSlownika("karta", "Karta", RodzajPola.Tekst, 100),
            new PoleSlownika("blokada", "Blokada", RodzajPola.TakNie, TakNie: ("T", "N")),
            new PoleSlownika("TypIdWew", "KSeF – identyfikator nabywcy", RodzajPola.ListaIndeks,
                Lista: KsefRepo.TypyIdentyfikatora),
            new PoleSlownika("idWew", "KSeF – nr identyfikatora", RodzajPola.Tekst, 30),
            new PoleSlownika("rola", "KSeF – rola podmiotu", RodzajPola.ListaIndeks, Lista: KsefRepo.Role)
        }
    };

    /// <summary>Słownik surowców (slsurow).</summary>
    public static readonly DefinicjaSlownika Surowce = new()
    {
        Tabela = "slsurow",
        Tytul = "Słownik surowców",
        KolumnyListy = "id, ind_mat, nazwasur, grupa, jm, vat, cenazak, cenagas, minstan, maxstan, pasek",
        KolumnySzukania = new[] { "ind_mat", "nazwasur", "pasek", "grupa" },
        Sortowanie = "nazwasur",
        KluczNaturalny = "ind_mat",
        Pola = new[]
        {
            new PoleSlownika("ind_mat", "Indeks surowca", RodzajPola.Tekst, 6, Wymagane: true),
            new PoleSlownika("nazwasur", "Nazwa surowca", RodzajPola.Tekst, 20, Wymagane: true),
            new PoleSlownika("grupa", "Grupa", RodzajPola.Tekst, 4),
            new PoleSlownika("jm", "Jednostka miary", RodzajPola.Tekst, 3),
            new PoleSlownika("vat", "Stawka VAT", RodzajPola.Lista, 1, Lista: StawkiVat),
            new PoleSlownika("cenazak", "Cena zakupu", RodzajPola.Kwota),
            new PoleSlownika("cenagas", "Cena gastronom.", RodzajPola.Kwota),
            new PoleSlownika("minstan", "Stan minimalny", RodzajPola.Liczba, Miejsca: 3),
            new PoleSlownika("maxstan", "Stan maksymalny", RodzajPola.Liczba, Miejsca: 3),
            new PoleSlownika("gram", "Gramatura", RodzajPola.Liczba, Miejsca: 3),
            new PoleSlownika("substytut", "Substytut (indeks)", RodzajPola.Tekst, 6),
            new PoleSlownika("sww", "SWW", RodzajPola.Tekst, 15),
            new PoleSlownika("pasek", "Kod paskowy", RodzajPola.Tekst, 13)
        }
    };

    /// <summary>Liczba rekordów tabeli z podaną wartością kolumny (0 gdy tabeli brak).</summary>
    private long Zlicz(string tabela, string kol, object v)
    {
        // A missing table counts as zero references, so a dependency check against an absent table
        // never blocks a deletion.
        if (!_baza.TabelaIstnieje(tabela))
            return 0;
        // Table and column names are inserted into the SQL text; only the compared value is passed
        // as a parameter.
        return _baza.SkalarLong($"SELECT COUNT(*) FROM {tabela} WHERE {kol}=@v", new { v });
    }
}
