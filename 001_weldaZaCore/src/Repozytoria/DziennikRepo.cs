using weldaZa.Core.Dane;

namespace weldaZa.Core.Repozytoria;

/// <summary>
/// Dziennik zdarzeń i użycia menu — tabele <c>syslog</c> i <c>usermenu</c>.
/// </summary>
public sealed class DziennikRepo
{
    private readonly Baza _baza;

    public DziennikRepo(Baza baza) => _baza = baza;

    /// <summary>
    /// Wiersz dziennika zdarzenia: <c>idr</c>=<paramref name="idRezerwacji"/>, <c>idpo</c>=<paramref name="idPokoju"/>
    /// (0 = „nie dotyczy”), <c>idp</c>=<paramref name="idPracownika"/>, <c>data</c>, <c>kto</c>,
    /// <c>co</c>=<paramref name="kod"/>, <c>objaw</c>=<paramref name="opis"/>.
    ///
    /// Brak tabeli lub błąd zapisu nie blokuje pracy.
    /// </summary>
    public void Zapisz(long idRezerwacji, long idPokoju, long idPracownika, int kod, string opis)
    {
        try
        {
            // Checking for the table first lets installations without syslog run, and any
            // exception below is swallowed as well.
            if (!_baza.TabelaIstnieje("syslog")) return;
            _baza.Wstaw("syslog", new Dictionary<string, object?>
            {
                ["idr"] = idRezerwacji, ["idpo"] = idPokoju, ["idp"] = idPracownika,
                ["data"] = DateTime.Now, ["kto"] = idPracownika.ToString(), ["co"] = kod, ["objaw"] = opis,
            });
        }
        catch { /* Dziennik jest uboczny — brak wiersza nie unieważnia dokonanej operacji. */ }
    }

    /// <summary>
    /// Użycie pozycji menu: bez tabeli <c>usermenu</c> zapis jest pomijany.
    /// </summary>
    public void UzycieMenu(string nrPracownika, int kod)
    {
        try
        {
            // A missing usermenu table returns quietly, and an insert failure is swallowed so that
            // menu navigation continues.
            if (!_baza.TabelaIstnieje("usermenu")) return;
            // The program name is fixed in the SQL, while the employee number and code are passed
            // as parameters.
            _baza.Wykonaj("INSERT INTO usermenu (program,nrprac,data,procedura) VALUES ('weldaZaNet',@p,NOW(),@k)",
                new { p = nrPracownika, k = kod });
        }
        catch { /* Zapis użycia menu nie powinien unieważnić skoku do ekranu. */ }
    }
}
