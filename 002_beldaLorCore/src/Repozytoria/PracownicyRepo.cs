/*
 * Manages the "alsah" employee table: password-only login, listing, adding and editing employees,
 * setting passwords and toggling permission flags. Passwords are stored encoded with the last four
 * characters of a serial number read from "startmag". Both Zaloguj and UstawHaslo go through
 * KodujHaslo, which leaves the text plain when no serial is stored. Every change is recorded
 * through a caller-supplied DziennikRepo with event code 636 (permission), 637 (new or edited
 * employee) or 638 (password).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using beldaLor.Core.Dane;
using beldaLor.Core.Model;

namespace beldaLor.Core.Repozytoria;

/// <summary>"Lista pracowników": logowanie (po haśle), lista, uprawnienia, hasła i nowi pracownicy</summary>
public sealed class PracownicyRepo
{
    private readonly Baza _baza;
    public PracownicyRepo(Baza baza) { _baza = baza; }

    /// <summary>Logowanie samym hasłem: najpierw w postaci wpisanej, potem zakodowanej numerem seryjnym</summary>
    public Pracownik? Zaloguj(string haslo, out int ilu)
    {
        ilu = 0;
        haslo = haslo.Trim();
        if (haslo.Length == 0) return null;
        // The first query matches the password as typed; the encoded form is tried only when no
        // row matches.
        var dt = _baza.Zapytanie("SELECT * FROM alsah WHERE haslo=@haslo", new { haslo });
        if (dt.Rows.Count == 0)
        {
            string kod = KodujHaslo(haslo);
            // When encoding leaves the text unchanged, as in the DEMO case, the second query would
            // repeat the first, so it is skipped.
            if (kod != haslo) dt = _baza.Zapytanie("SELECT * FROM alsah WHERE haslo=@k", new { k = kod });
        }
        // ilu lets the caller tell an unknown password (0) from an ambiguous one (2 or more); only
        // exactly one match yields an employee.
        ilu = dt.Rows.Count;
        return ilu == 1 ? Mapuj(dt.Rows[0]) : null;
    }

    /// <summary>Numer seryjny odczytany z tabeli "startmag" (13 znaków); brak wpisu = "DEMO"</summary>
    public string NumerSeryjny()
    {
        // The serial comes from the "tresc" column of a row with pomeg 999; a missing row or empty
        // text gives "DEMO".
        string s = (_baza.Skalar("SELECT tresc FROM startmag WHERE pomeg=999 LIMIT 1")?.ToString() ?? "").Trim();
        if (s.Length == 0) return "DEMO";
        string n = s.PadRight(13, '0');
        // The value is padded with '0' to 13 characters, and longer values are cut to 13. Each
        // character at 1-based position i is shifted by 5 − 2i, so position 1 moves up by 3 and
        // position 13 moves down by 21.
        return new string(Enumerable.Range(1, 13).Select(i => (char)(n[i - 1] - i * 2 + 5)).ToArray());
    }

    /// <summary>Koduje hasło końcówką numeru seryjnego; w wersji DEMO hasło zostaje jawne</summary>
    public string KodujHaslo(string haslo)
    {
        string ns = NumerSeryjny();
        return ns == "DEMO" ? haslo.Trim() : Koduj(haslo, ns);
    }

    /// <summary>Testowalny wariant kodowania z podanym numerem seryjnym</summary>
    public static string Koduj(string haslo, string numerSeryjny)
    {
        // Only the last four serial characters are used; a shorter serial is used whole.
        string nseryj = numerSeryjny.Length >= 4 ? numerSeryjny.Substring(numerSeryjny.Length - 4) : numerSeryjny;
        string tekst = haslo + nseryj;
        // Asc is a 1-based character code lookup that returns 0 past the end of tekst. The serial
        // tail therefore fills the last block, and anything beyond it contributes only the offset.
        int Asc(int i) => i < 1 || i > tekst.Length ? 0 : tekst[i - 1];
        var sb = new StringBuilder();
        for (int i = 1; i <= haslo.Length; i += 4)
        {
            char a = (char)(Asc(i) + i % 3), b = (char)(Asc(i + 1) + i % 7),
                 c = (char)(Asc(i + 2) + i % 9), d = (char)(Asc(i + 3) + i % 12);
            // Each block of four input characters yields four output characters, in the order
            // third, first, fourth, second. For example, "abcd" with tail "0123" gives i=1, every
            // offset 1, the letters b,c,d,e, and the output "dbec". An empty password gives an
            // empty string.
            sb.Append(c).Append(a).Append(d).Append(b);
        }
        return sb.ToString();
    }

    /// <summary>Wszyscy pracownicy do edycji w kolejności id</summary>
    public DataTable ListaEdycji() =>
        _baza.Zapytanie("SELECT id, nazwisko, imie, prawa, grupa, startpotraw, czasomierz, filia1, perm_prac, perm_stoliki, perm_potrawy, IF(TRIM(haslo)='', 0, 1) AS ma_haslo FROM alsah ORDER BY id");

    /// <summary>"nowy pracownik": prawa 0, bez hasła</summary>
    public long Dodaj(string nazwisko, string imie, long kto, DziennikRepo dziennik)
    {
        // A new employee gets no password, rights "0", 50 cleared staff permission flags and 99
        // set flags each for tables and dishes.
        long id = _baza.Wstaw("alsah", new Dictionary<string, object?>
        {
            ["nazwisko"] = nazwisko, ["imie"] = imie, ["haslo"] = "", ["prawa"] = "0",
            ["perm_prac"] = new string('0', 50), ["perm_stoliki"] = new string('1', 99), ["perm_potrawy"] = new string('1', 99),
            ["perm_slgos"] = "", ["perm_slpot"] = "", ["perm_slsur"] = "",
            ["startpotraw"] = 0, ["czasomierz"] = 0, ["grupa"] = 0, ["filia1"] = "0",
        });
        dziennik.Zapisz(kto, 637, id, $"Nowy pracownik {id}: {nazwisko} {imie}".Trim());
        return id;
    }

    /// <summary>Edycja karty pracownika: tylko znane pola, nazwisko niepuste, prawa ∈ {0,1,2,9}</summary>
    public void Zapisz(long id, IDictionary<string, object?> pola, long kto, DziennikRepo dziennik)
    {
        // Keys are matched without regard to case, and any key outside this set is dropped
        // silently. Password and perm_sl* fields therefore cannot be changed here.
        var dozwolone = new HashSet<string>(new[] { "nazwisko", "imie", "prawa", "grupa", "startpotraw", "czasomierz", "filia1",
            "perm_prac", "perm_stoliki", "perm_potrawy" }, StringComparer.OrdinalIgnoreCase);
        var aktualizacja = pola.Where(p => dozwolone.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // If no allowed field is left, nothing is updated and nothing is journaled.
        if (aktualizacja.Count == 0) return;
        if (aktualizacja.TryGetValue("nazwisko", out var nz) && (nz?.ToString() ?? "").Trim().Length == 0)
            throw new InvalidOperationException("Podaj nazwisko pracownika.");
        // An empty rights value passes this check; any other value outside 0, 1, 2 and 9 is
        // refused.
        if (aktualizacja.TryGetValue("prawa", out var pr) && (pr?.ToString() ?? "") is not ("0" or "1" or "2" or "9" or ""))
            throw new InvalidOperationException("Prawa: 0 – kelner, 1 – pracownik, 9 – administrator.");
        _baza.Aktualizuj("alsah", id, aktualizacja);
        dziennik.Zapisz(kto, 637, id, $"Zmiana pracownika {id}: {string.Join(", ", aktualizacja.Keys)}");
    }

    /// <summary>Ustawia hasło pracownika (zapisywane w postaci zakodowanej)</summary>
    public void UstawHaslo(long id, string haslo, long kto, DziennikRepo dziennik)
    {
        haslo = (haslo ?? "").Trim();
        if (haslo.Length == 0) throw new InvalidOperationException("Hasło nie może być puste.");
        if (haslo.Length > 20) throw new InvalidOperationException("Hasło może mieć najwyżej 20 znaków.");
        // logowanie jest samym hasłem, więc sprawdzamy postać jawną i zakodowaną
        string zakoduj = KodujHaslo(haslo);
        // Login is by password alone, so a match in either stored form on another employee would
        // make login ambiguous (ilu > 1). The employee's own row is excluded, so setting the same
        // password again is allowed.
        if (_baza.SkalarLong("SELECT COUNT(*) FROM alsah WHERE id<>@id AND (haslo=@h OR haslo=@z)", new { id, h = haslo, z = zakoduj }) > 0)
            throw new InvalidOperationException("Takie hasło ma już inny pracownik – logowanie jest samym hasłem, więc musi być niepowtarzalne.");
        _baza.Wykonaj("UPDATE alsah SET haslo=@z WHERE id=@id", new { z = zakoduj, id });
        dziennik.Zapisz(kto, 638, id, $"Zmiana hasła pracownika {id}");
    }

    public Pracownik? Pobierz(long id)
    {
        DataTable dt = _baza.Zapytanie("SELECT * FROM alsah WHERE id=@id", new { id });
        return dt.Rows.Count == 1 ? Mapuj(dt.Rows[0]) : null;
    }

    /// <summary>Włącza/wyłącza uprawnienie o podanym numerze (1..50) w polu perm_prac pracownika; pozostałe pozycje zostają</summary>
    public string UstawUprawnienie(long idPracownika, int pozycja, bool wartosc, long kto, DziennikRepo dziennik)
    {
        if (pozycja is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(pozycja));
        string? stare = _baza.Skalar("SELECT perm_prac FROM alsah WHERE id=@id", new { id = idPracownika })?.ToString()
                        ?? throw new InvalidOperationException("Nie ma takiego pracownika.");
        // Trailing spaces are cut, and the string is padded with '0' up to the position, so
        // positions past the stored length read as off. For example, "101" at position 5 set on
        // becomes "10100" and then "10101".
        char[] chars = stare.TrimEnd().PadRight(pozycja, '0').ToCharArray();
        // If the flag already has the wanted value, nothing is written or journaled and the padded
        // string is returned.
        if ((chars[pozycja - 1] == '1') == wartosc) return new string(chars);
        chars[pozycja - 1] = wartosc ? '1' : '0';
        string nowe = new(chars);
        _baza.Wykonaj("UPDATE alsah SET perm_prac=@p WHERE id=@id", new { p = nowe, id = idPracownika });
        dziennik.Zapisz(kto, 636, idPracownika, $"Uprawnienie {pozycja} pracownika {idPracownika}: {(wartosc ? "nadane" : "odebrane")}");
        return nowe;
    }

    /// <summary>Lista pracowników z kolumną "ma" — czy mają uprawnienie o podanej pozycji</summary>
    public DataTable ListaZUprawnieniem(int pozycja)
    {
        var t = _baza.Zapytanie("SELECT id, nazwisko, imie, prawa, grupa, perm_prac FROM alsah ORDER BY nazwisko, imie");
        t.Columns.Add("ma", typeof(bool));
        foreach (DataRow r in t.Rows)
        {
            string p = r.Str("perm_prac");
            // A position past the end of the stored string counts as not granted.
            r["ma"] = p.Length >= pozycja && p[pozycja - 1] == '1';
        }
        return t;
    }

    /// <summary>"Lista pracowników": wszyscy, w kolejności nazwiska i imienia</summary>
    public DataTable Lista() =>
        _baza.Zapytanie("SELECT id, nazwisko, imie, prawa, grupa FROM alsah ORDER BY nazwisko, imie");

    /// <summary>
    /// Names, rights and branch are trimmed, but the permission strings are kept as stored because
    /// their character positions carry meaning.
    /// </summary>
    public static Pracownik Mapuj(DataRow r) => new()
    {
        Id = r.Long("id"),
        Nazwisko = r.Str("nazwisko").Trim(), Imie = r.Str("imie").Trim(),
        Prawa = r.Str("prawa").Trim(),
        PermPrac = r.Str("perm_prac"), PermSlGosci = r.Str("perm_slgos"), PermSlPotraw = r.Str("perm_slpot"),
        PermSlSurowcow = r.Str("perm_slsur"), PermStoliki = r.Str("perm_stoliki"), PermPotrawy = r.Str("perm_potrawy"),
        Grupa = r.Int("grupa"), StartPotraw = r.Int("startpotraw"), Czasomierz = r.Int("czasomierz"),
        Filia = r.Str("filia1").Trim(),
    };
}
