/*
 * Writes and reads the "syslog" event journal through the shared Baza. Zapisz inserts one entry
 * stamped with the local clock. Lista returns entries between two inclusive dates, newest first
 * and capped at 20000 rows. Each row carries the employee name joined from "alsah", with missing
 * parts treated as empty, and when kto is above zero only that employee's entries are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using beldaLor.Core.Dane;

namespace beldaLor.Core.Repozytoria;

/// <summary>"syslog" — dziennik zdarzeń</summary>
public sealed class DziennikRepo
{
    private readonly Baza _baza;
    public DziennikRepo(Baza baza) { _baza = baza; }

    /// <summary>
    /// co is a numeric event code; PracownicyRepo passes 636, 637 and 638.
    /// </summary>
    public void Zapisz(long idPracownika, int co, long idx, string objaw)
    {
        try
        {
            _baza.Wstaw("syslog", new Dictionary<string, object?>
            {
                ["idx"] = idx, ["kto"] = idPracownika, ["data"] = DateTime.Now, ["co"] = co, ["objaw"] = objaw,
            });
        }
        catch { /* dziennik nie blokuje operacji biznesowej */ }
    }

    /// <summary>"Dziennik": wpisy z okresu, z opcjonalnym filtrem po pracowniku (nazwisko każdego wiersza)</summary>
    public DataTable Lista(DateTime od, DateTime @do, long kto = 0) =>
        _baza.Zapytanie("SELECT s.*, TRIM(CONCAT(IFNULL(a.nazwisko,''),' ',IFNULL(a.imie,''))) AS pracownik " +
                        "FROM syslog s LEFT JOIN alsah a ON a.id=s.kto WHERE s.data BETWEEN @od AND @do" +
                        (kto > 0 ? " AND s.kto=@kto" : "") + " ORDER BY s.data DESC LIMIT 20000",
            new { od, @do, kto });
}
