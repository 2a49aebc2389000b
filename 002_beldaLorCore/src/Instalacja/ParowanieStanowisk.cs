using System.Security.Cryptography;
using System.Text;
using beldaLor.Core.Dane;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Core.Instalacja;

/// <summary>
/// Kod dołączania stanowisk do serwera.
///
/// <para>Przechowywany w <c>startmag</c>, pomeg <b>990100</b>, jako
/// «kod|termin|liczba prób». Kod jest ważny 30 minut; po wyczerpaniu prób
/// przestaje działać.</para>
/// </summary>
public sealed class ParowanieStanowisk
{
    public static readonly TimeSpan Waznosc = TimeSpan.FromMinutes(30);
    public const int PomegKodu = 990_100;
    public const int MaksProb = 5;

    readonly Baza baza;
    readonly ParametryRepo parametry;

    public ParowanieStanowisk(Baza baza, ParametryRepo parametry)
    {
        this.baza = baza;
        this.parametry = parametry;
    }

    /// <summary>Kod, termin ważności i liczba nieudanych prób.</summary>
    sealed record Stan(string Kod, DateTime Do, int Proby);

    Stan? Czytaj()
    {
        var t = (baza.Skalar($"SELECT tresc FROM startmag WHERE pomeg={PomegKodu} LIMIT 1")?.ToString() ?? "")
                .Trim();
        if (t == "") return null;
        var c = t.Split('|');
        // Any malformed record, such as a code not six characters long or a bad date, reads as no
        // code; an unparsable attempt count is taken as exhausted.
        return c.Length >= 3 && c[0].Length == 6
            && DateTime.TryParseExact(c[1], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.None, out var d)
            ? new Stan(c[0], d, int.TryParse(c[2], out var p) ? p : MaksProb)
            : null;
    }

    void Zapisz(Stan? s)
    {
        var tresc = s is null ? "" : $"{s.Kod}|{s.Do:yyyyMMddHHmmss}|{s.Proby}";
        // Update first and insert only when no row exists, so one record holds the current code.
        if (baza.Wykonaj("UPDATE startmag SET tresc=@tresc WHERE pomeg=@pomeg",
                new { pomeg = PomegKodu, tresc }) == 0)
            baza.Wykonaj(
                "INSERT IGNORE INTO startmag (pomeg, tresc, jaka, nrtpor) VALUES (@pomeg, @tresc, 'kod dołączania stanowiska', '')",
                new { pomeg = PomegKodu, tresc });
    }

    /// <summary>Losuje świeży kod (<c>6 cyfr</c>) i unieważnia poprzedni</summary>
    public (string Kod, DateTime WaznyDo) NowyKod()
    {
        // Range 100000–999999 always gives exactly six digits, e.g. 042017 is never produced.
        var kod = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Local time is stored and compared with DateTime.Now, so both sides must stay in local
        // time.
        var s = new Stan(kod, DateTime.Now.Add(Waznosc), 0);
        Zapisz(s);
        return (s.Kod, s.Do);
    }

    public (string Kod, DateTime Do)? Aktualny()
    {
        var s = Czytaj();
        return s is null || s.Do <= DateTime.Now || s.Proby >= MaksProb ? null : (s.Kod, s.Do);
    }

    /// <summary>
    /// Sprawdza kod zgłoszony przez stanowisko. Poprawny kod jest zużywany,
    /// błędny zwiększa licznik prób.
    /// </summary>
    public bool Sprawdz(string kod)
    {
        var s = Czytaj();
        if (s is null || s.Do <= DateTime.Now || s.Proby >= MaksProb) return false;

        var oczekiwany = Encoding.ASCII.GetBytes(s.Kod);
        // Padding to six makes a short entry the same length as the stored code, since
        // FixedTimeEquals returns false at once on differing lengths.
        var zgloszony = Encoding.ASCII.GetBytes((kod ?? "").Trim().PadRight(6));

        // porównanie w czasie stałym
        if (CryptographicOperations.FixedTimeEquals(zgloszony, oczekiwany))
        {
            // A correct code is cleared so it can be used only once.
            Zapisz(null);
            return true;
        }
        // After five wrong attempts Aktualny and Sprawdz treat the code as invalid until a new one
        // is generated.
        Zapisz(s with { Proby = s.Proby + 1 });
        return false;
    }

    /// <summary>
    /// Numer dla dołączanego stanowiska: następny po najwyższym z parametrów stanowisk (pomeg 500000+N)
    /// i z numeru <paramref name="biezace"/>. Zapisuje parametry nowego stanowiska, żeby numer był zajęty.
    /// </summary>
    public int NastepneStanowisko(int biezace)
    {
        int numer = (int)Math.Max(baza.SkalarLong("SELECT IFNULL(MAX(pomeg),500000) FROM startmag WHERE pomeg BETWEEN 500001 AND 500099") - 500000, biezace) + 1;
        parametry.ZapiszTresc(500000 + numer, parametry.ParametryStanowiska(numer));
        return numer;
    }
}
