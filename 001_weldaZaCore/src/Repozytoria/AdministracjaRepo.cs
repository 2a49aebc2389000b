using System.Data;
using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Administracja: parametry (startmag), rodzaje dokumentów (dokseth), pracownicy (alsah),
/// dostęp pracowników do menu oraz słownik państw.
/// </summary>
public sealed class AdministracjaRepo
{
    private readonly Baza _baza;
    public AdministracjaRepo(Baza baza) => _baza = baza;

    /// <summary>
    /// Dopisanie lub zmiana parametru. Przy zmianie istniejącego parametru wartość null
    /// oznacza, że dane pole zostaje bez zmian.
    /// </summary>
    public void UstawParametr(int pomeg, string? tresc = null, string? jaka = null)
    {
        // A new row gets "" for any null field, and nrtpor is always empty.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM startmag WHERE pomeg=@pomeg", new { pomeg }) == 0)
            _baza.Wstaw("startmag", new Dictionary<string, object?> { ["pomeg"] = pomeg, ["tresc"] = tresc ?? "",
                ["jaka"] = jaka ?? "", ["nrtpor"] = "" });
        else
        {
            // Each non-null field is a separate UPDATE, so passing only one field leaves the other
            // column untouched.
            if (tresc != null) _baza.Wykonaj("UPDATE startmag SET tresc=@tresc WHERE pomeg=@pomeg",
                new { pomeg, tresc });
            if (jaka != null) _baza.Wykonaj("UPDATE startmag SET jaka=@jaka WHERE pomeg=@pomeg",
                new { pomeg, jaka });
        }
    }

    public void UsunParametr(int pomeg) =>
        _baza.Wykonaj("DELETE FROM startmag WHERE pomeg=@pomeg", new { pomeg });

    /// <summary>Lista parametrów bez wpisów 1001-1999 (pozycje menu).</summary>
    public DataTable Parametry() => _baza.Zapytanie(
        "SELECT pomeg, tresc, jaka, nrtpor FROM startmag WHERE pomeg<1001 OR pomeg>1999 ORDER BY pomeg");

    /// <summary>Znak nr (od 1) parametru 500000; brakująca pozycja daje "0".</summary>
    public string ZnakParametru(int nr)
    {
        string s = _baza.Skalar("SELECT tresc FROM startmag WHERE pomeg=500000")?.ToString() ?? "";
        // nr is 1-based; nr ≤ 0 makes Substring throw.
        return s.Length >= nr ? s.Substring(nr - 1, 1) : "0";
    }

    /// <summary>Ustawia znak; pusta pozycja staje się zerem.</summary>
    public void UstawZnakParametru(int nr, char znak)
    {
        // The text is padded with '0' to at least 20 characters or to nr. For example, "101" with
        // nr 5 becomes "10100000000000000000" before position 5 is set.
        char[] tablica = (_baza.Skalar("SELECT tresc FROM startmag WHERE pomeg=500000")?.ToString()
            ?? "").PadRight(Math.Max(nr, 20), '0').ToCharArray();
        tablica[nr - 1] = znak;
        // TrimEnd removes only whitespace, so the padding zeros are stored and the value keeps its
        // padded length.
        UstawParametr(500000, new string(tablica).TrimEnd());
    }
    /// <summary>Rodzaje dokumentów ze wszystkimi kolumnami.</summary>
    public DataTable RodzajeDokumentow() =>
        _baza.Zapytanie("SELECT * FROM dokseth ORDER BY id");

    /// <summary>Kolumny tabeli dokseth.</summary>
    public IReadOnlyCollection<string> KolumnyRodzajow() => _baza.Kolumny("dokseth");

    /// <summary>
    /// Zapis rodzaju dokumentu: id &lt;= 0 dopisuje nowy rodzaj. Zwraca nowe lub aktualne id.
    /// </summary>
    public long ZapiszRodzaj(long id, IDictionary<string, object?> wartosci)
    {
        // An id > 0 is updated in place and returned; any other id inserts, and the new id comes
        // from Wstaw.
        if (id > 0) { _baza.Aktualizuj("dokseth", id, wartosci); return id; }
        return _baza.Wstaw("dokseth", wartosci);
    }

    /// <summary>
    /// Usunięcie rodzaju dokumentu, o ile żaden dokument go nie używa.
    /// </summary>
    /// <returns>null gdy ok; komunikat gdy rodzaj jest w użyciu.</returns>
    public string? UsunRodzaj(long id)
    {
        // Deletion is refused while any dokument row still has this typ.
        long ile = _baza.SkalarLong("SELECT COUNT(*) FROM dokument WHERE typ=@id", new { id });
        if (ile > 0)
            return $"Nie można usunąć – istnieje {ile} dokumentów tego rodzaju.";
        _baza.Wykonaj("DELETE FROM dokseth WHERE id=@id", new { id });
        return null;
    }

    /// <summary>Pracownicy (tabela alsah).</summary>
    public DataTable Pracownicy() => _baza.Zapytanie(
        "SELECT id, imie, nazwisko, haslo, prawa, perm_prac FROM alsah ORDER BY id");

    /// <summary>
    /// Zapis pracownika: imie to imię, nazwisko to login, który musi być unikalny.
    /// Hasło null oznacza brak zmiany hasła. Zwraca id (nowe lub istniejące).
    /// </summary>
    public long ZapiszPracownika(long id, string imie, string login, string haslo,
        string prawa, string uprawnienia)
    {
        var wartosci = new Dictionary<string, object?>
        {
            ["imie"] = imie.Trim(), ["nazwisko"] = login.Trim(),
            ["prawa"] = prawa, ["perm_prac"] = uprawnienia,
        };
        if (haslo != null) wartosci["haslo"] = haslo;   // null = nie zmieniaj

        // The uniqueness check uses the trimmed login and skips the worker's own row, and it runs
        // before any write.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM alsah WHERE nazwisko=@login AND id<>@id",
            new { login = login.Trim(), id }) > 0)
            throw new InvalidOperationException($"Pracownik o loginie „{login.Trim()}” już istnieje.");

        if (id > 0) { _baza.Aktualizuj("alsah", id, wartosci); return id; }
        // A new worker with a null password is saved with an empty password.
        if (haslo == null) wartosci["haslo"] = "";
        return _baza.Wstaw("alsah", wartosci);
    }

    /// <summary>Usunięcie pracownika; konta administratora (id=1) nie można usunąć.
    /// null = ok, tekst = powód odmowy.</summary>
    public string? UsunPracownika(long id)
    {
        // Id 1 is always refused, whatever its data.
        if (id == 1) return "Konta administratora (nr 1) nie można usunąć.";
        _baza.Wykonaj("DELETE FROM alsah WHERE id=@id", new { id });
        return null;
    }

    /// <summary>
    /// Pozycje menu (startmag 1100-1999) z dostępem danego pracownika. Menu główne to 1001-1008;
    /// pozycja 1000+nr*100+poz należy do menu nr i dostaje jego nazwę. Dostęp to znak '1'
    /// na pozycji numeru pracownika w kolumnie jaka. Pozycje bez nazwy są pomijane.
    /// </summary>
    public List<(int Pomeg, string Mono, string Menu, bool Dostep)>
        DostepDoMenu(long idPracownika)
    {
        DataTable t = _baza.Zapytanie(
            "SELECT pomeg, tresc, jaka FROM startmag WHERE pomeg BETWEEN 1001 AND 1999 ORDER BY pomeg");
        // Main menu rows 1001–1008 are keyed 1–8. Rows 1009–1099 are neither main menus nor items.
        var glowne = t.Rows.Cast<DataRow>().Where(r => r.Int("pomeg") <= 1008)
            .ToDictionary(r => r.Int("pomeg") - 1000, r => r.Str("tresc").Trim());
        return t.Rows.Cast<DataRow>()
            .Where(r => r.Int("pomeg") > 1099)
            .Select(r =>
            {
                string jaka = r.Str("jaka");
                // The hundreds digit picks the menu; for example, 1305 / 100 = 13, and 13 % 10 =
                // 3.
                int nrMenu = r.Int("pomeg") / 100 % 10;
                return (r.Int("pomeg"),
                    glowne.GetValueOrDefault(nrMenu, $"Menu {nrMenu}"),
                    r.Str("tresc").Trim(),
                    idPracownika >= 1 && jaka.Length >= idPracownika && jaka[(int)idPracownika - 1] == '1');
            })
            .Where(x => x.Item3.Length > 0).ToList();
    }

    /// <summary>
    /// Zapis dostępu pracownika do pozycji menu: w kolumnie jaka każdej pozycji znak na miejscu
    /// numeru pracownika to '1' (dostęp) lub '0'. Zapisywane są tylko zmienione pozycje.
    /// </summary>
    public void UstawDostepDoMenu(long idPracownika, IReadOnlyDictionary<int, bool> dostep)
    {
        // Ids outside 1–64 are ignored silently, with no write.
        if (idPracownika < 1 || idPracownika > 64) return;  // flagi tylko dla pracowników 1..64
        int pozycja = (int)idPracownika - 1;
        foreach ((int pomeg, bool wlacz) in dostep)
        {
            // The flags are padded with '0' so the worker's position exists. For example, "11" for
            // worker 5 becomes "11000". A missing pomeg row yields an UPDATE that matches nothing.
            char[] tablica = (_baza.Skalar("SELECT jaka FROM startmag WHERE pomeg=@pomeg", new { pomeg })
                ?.ToString() ?? "").PadRight(pozycja + 1, '0').ToCharArray();
            if ((tablica[pozycja] == '1') != wlacz)     // zapis tylko przy zmianie
            {
                tablica[pozycja] = wlacz ? '1' : '0';
                _baza.Wykonaj("UPDATE startmag SET jaka=@jaka WHERE pomeg=@pomeg",
                    new { jaka = new string(tablica), pomeg });
            }
        }
    }

    // ----- Państwa (tabela panstwa).

    /// <summary>Czy baza ma tabelę państw.</summary>
    public bool JestSlownikPanstw => _baza.TabelaIstnieje("panstwa");

    public DataTable Panstwa() => _baza.Zapytanie("SELECT * FROM panstwa ORDER BY nazwa");

    public long ZapiszPanstwo(long id, string nazwa, string skrot, string kierunkowy, string waluta)
    {
        var w = new Dictionary<string, object?> { ["nazwa"] = nazwa.Trim(), ["nazwa_skr"] = skrot.Trim(),
            ["nr_kier"] = kierunkowy.Trim(), ["waluta"] = waluta.Trim() };
        if (id > 0) { _baza.Aktualizuj("panstwa", id, w); return id; }
        return _baza.Wstaw("panstwa", w);
    }

    public string? UsunPanstwo(long id)
    {
        // The guest check runs only when slowodb has id_panstwa; otherwise the country is deleted
        // without checking.
        if (_baza.MaKolumne("slowodb", "id_panstwa"))
        {
            long ile = _baza.SkalarLong("SELECT COUNT(*) FROM slowodb WHERE id_panstwa=@id", new { id });
            if (ile > 0) return $"Nie można usunąć – państwo ma {ile} gości w słowniku.";
        }
        _baza.Wykonaj("DELETE FROM panstwa WHERE id=@id", new { id });
        return null;
    }
}
