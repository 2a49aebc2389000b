/*
 * Builds fiscal receipts either from a cash document read from the database or from a room bill,
 * and sends them to a Posnet fiscal printer. ZDokumentu and ZRachunku both fill a ParagonFiskalny
 * and pass it through Przygotuj. Przygotuj drops zero lines, nets down-payments against sales at
 * the same rate, rejects negative lines and fits the payments to the receipt total. Drukuj then
 * reads the printer's VAT rates with vatget and maps each receipt rate to a printer index with
 * MapaStawek. It sends trinit, an optional NIP command, one trline per item, optional trpayment
 * commands and trend, and issues prncancel if a printer error or uncertain result occurs while the
 * transaction is open. Other members handle manual cancelling, the daily report, diagnostics and
 * an optional append-only log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using weldaZa.Core.Dane;
using weldaZa.Core.Repozytoria;

namespace weldaZa.Core.Fiskalne;

/// <summary>
/// Budowanie i wydruk paragonu na drukarce fiskalnej Posnet:
/// ZRachunku - z rachunku pokoju,
/// ZDokumentu - z pozycji dokumentu kasy.
/// </summary>
public sealed class Fiskalizacja
{
    /// <summary>
    /// Invariant culture keeps printer amounts, quantities and parsed rates independent of the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Baza _baza;
    /// <summary>
    /// Payment-form names from ParametryRepo, loaded by NazwaFormy on its first call and reused for
    /// the life of this instance.
    /// </summary>
    private Dictionary<string, string>? _nazwyForm;

    public Fiskalizacja(Baza baza, UstawieniaFiskalne ustawienia)
    {
        _baza = baza;
        Ustawienia = ustawienia;
        // Every call creates a new connection, and Drukuj, AnulujTransakcje, RaportDobowy and Test
        // each open and dispose their own.
        Polaczenie = () => new PosnetTcp(ustawienia);
    }

    public UstawieniaFiskalne Ustawienia { get; }

    /// <summary>Tworzy połączenie z drukarką - zastępowane w testach.</summary>
    public Func<PosnetTcp> Polaczenie { get; set; }

    /// <summary>
    /// Decyzja z pola kwfiskal.
    /// Zwraca (fiskalizować?, kredyt operatorem?, kredyt w paragonie?).
    /// </summary>
    public static (bool drukuj, bool operatorem, bool wParagonie) Decyzja(string fiskal)
    {
        // The value is trimmed first, so " 2 " gives (true, true, true), while any value other
        // than 1, 2 or 3, including an empty one, gives no fiscalization.
        return fiskal.Trim() switch
        {
            "1" => (true, false, true),
            "2" => (true, true, true),
            "3" => (true, true, false),
            _ => (false, false, false),
        };
    }

    /// <summary>
    /// Paragon z dokumentu kasy.
    /// </summary>
    public ParagonFiskalny ZDokumentu(long idDokumentu)
    {
        // The LEFT JOIN lets a document without a matching customer row still load.
        DataTable hd = _baza.Zapytanie(
            "SELECT d.sdow, d.kwota, d.spzaplaty, k.nip FROM dokument d LEFT JOIN slowodb k ON k.id=d.kod WHERE d.id=@idDokumentu",
            new { idDokumentu });
        if (hd.Rows.Count == 0)
            throw new InvalidOperationException("Dokument nie istnieje.");
        var p = new ParagonFiskalny
        {
            Numer = hd.Rows[0].Str("sdow").Trim(),
            Nip = Ustawienia.NipNaParagonie ? CzystyNip(hd.Rows[0].Str("nip")) : "",
        };
        // Lines come in o.id order, and a line whose ind_typ has no row in slusl gets rate A.
        foreach (DataRow r in _baza.Zapytanie(
            "SELECT o.ind_typ, o.usluga, o.ilosc, o.cena, o.upust, IFNULL(s.vat,'A') AS vat FROM obroty o LEFT JOIN slusl s ON s.ind_typ=o.ind_typ WHERE o.idd=@idDokumentu ORDER BY o.id",
            new { idDokumentu }).Rows)
        {
            // The discount is a percentage: cena 10.00 with upust 15 gives 10.00 * 85 / 100 =
            // 8.50, rounded half away from zero to the grosz.
            decimal cenaPoUpuscie = Math.Round(r.Dec("cena") * (100 - r.Dec("upust")) / 100m, 2, MidpointRounding.AwayFromZero);
            p.Pozycje.Add(new PozycjaParagonu
            {
                Nazwa = NazwaPozycji(r.Str("ind_typ").Trim(), r.Str("usluga").Trim()),
                Ilosc = r.Dec("ilosc"),
                Cena = cenaPoUpuscie,
                Wartosc = Math.Round(r.Dec("ilosc") * cenaPoUpuscie, 2, MidpointRounding.AwayFromZero),
                Vat = r.Str("vat").Trim().ToUpperInvariant(),
            });
        }
        // Platnosci - z raport.dokument_id, zsumowane wg rodzaju.
        if (_baza.TabelaIstnieje("raport"))
            foreach (DataRow r in _baza.Zapytanie(
                "SELECT rodzaj, SUM(kwota) AS kwota FROM raport WHERE dokument_id=@idDokumentu GROUP BY rodzaj",
                new { idDokumentu }).Rows)
            {
                // Zero sums are skipped here, and negative sums are dropped later because
                // Przygotuj only takes positive payments.
                if (r.Dec("kwota") != 0)
                    p.Platnosci.Add(new PlatnoscParagonu
                    {
                        Typ = TypFormy(r.Str("rodzaj").Trim()),
                        Kwota = r.Dec("kwota"),
                        Nazwa = NazwaFormy(r.Str("rodzaj").Trim()),
                    });
            }
        return Przygotuj(p, "Do zapłaty");
    }

    /// <summary>
    /// Paragon z rachunku pokoju.
    /// </summary>
    public ParagonFiskalny ZRachunku(Repozytoria.Rachunek r, string nip)
    {
        var p = new ParagonFiskalny { Nip = Ustawienia.NipNaParagonie ? CzystyNip(nip) : "" };
        foreach (PozycjaRachunku w in r.Pozycje)
        {
            p.Pozycje.Add(new PozycjaParagonu
            {
                Nazwa = NazwaPozycji(w.IndTyp, w.Nazwa),
                Ilosc = w.Ilosc,
                // paragon ma wlasne zaokraglenie pozycji, niezalezne od cen jednostkowych rachunku
                Cena = Math.Round(w.Cena * (100 - w.Upust) / 100m, 2, MidpointRounding.AwayFromZero),
                Wartosc = w.Wartosc,
                Vat = string.IsNullOrWhiteSpace(w.Vat) ? "A" : w.Vat.Trim().ToUpperInvariant(),
            });
        }
        foreach (Platnosc pl in r.Platnosci.Where(w => w.Kwota != 0))
            p.Platnosci.Add(new PlatnoscParagonu
            {
                Typ = TypFormy(pl.Forma),
                Kwota = pl.Kwota,
                Nazwa = NazwaFormy(pl.Forma),
            });
        // The unpaid remainder is labelled "Przedpłata" when the bill has a positive prepayment,
        // otherwise "Kredyt hotelowy".
        return Przygotuj(p, r.Przedplata > 0 ? "Przedpłata" : "Kredyt hotelowy");
    }

    private string NazwaPozycji(string symbol, string nazwa)
    {
        // The symbol is prefixed only when SymbolWNazwie is set and the symbol is non-empty, e.g.
        // "SN" and "Nocleg" give "SN-Nocleg".
        string pelna = (Ustawienia.SymbolWNazwie && symbol.Length > 0 ? symbol + "-" : "") + nazwa.Trim();
        // Tabs and line breaks become spaces so the name stays on one line in the printer command.
        pelna = pelna.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        return pelna.Length <= Ustawienia.DlugoscNazwy ? pelna : pelna[..Ustawienia.DlugoscNazwy];
    }

    private string NazwaFormy(string forma)
    {
        _nazwyForm ??= new ParametryRepo(_baza).FormyPlatnosci();
        // An unknown form falls back to its raw code, and the name is cut to 25 characters.
        string nazwa = _nazwyForm.TryGetValue(forma.Trim(), out string? n) ? n : forma;
        return nazwa.Length <= 25 ? nazwa : nazwa[..25];
    }

    /// <summary>
    /// Maps a payment-form code to a printer payment type, and unmapped codes get TypPozostale.
    /// </summary>
    private int TypFormy(string forma) => Ustawienia.FormyPlatnosci.TryGetValue(forma.Trim(), out int t) ? t : Ustawienia.TypPozostale;

    private static string CzystyNip(string nip)
    {
        // Only letters and digits are kept: "PL 123-456-78-90" becomes "PL1234567890" (12
        // characters, kept), while "123-45" becomes "12345" and is dropped.
        string cyfry = new(((nip ?? "")).Where(char.IsLetterOrDigit).ToArray());
        return cyfry.Length >= 10 ? cyfry : "";
    }

    /// <summary>
    /// Usuwa pozycje zerowe. Zaliczki (pozycje o kwocie ujemnej) odejmuje od sprzedazy
    /// w tej samej stawce i usuwa. Platnosci przycina do sumy paragonu, a brakujaca
    /// reszte dopisuje jako forme pozostala.
    /// </summary>
    private ParagonFiskalny Przygotuj(ParagonFiskalny p, string nazwaPozostalej)
    {
        // Zero lines go first, so they count neither as down-payments nor as sales to be reduced.
        p.Pozycje.RemoveAll(x => x.Ilosc == 0 || x.Wartosc == 0);
        if (Ustawienia.UsuwajZaliczki)
        {
            // ToList takes a snapshot because the loop removes and edits lines in Pozycje.
            foreach (IGrouping<string, PozycjaParagonu> zalicz in p.Pozycje.Where(x => x.Wartosc < 0).GroupBy(x => x.Vat).ToList())
            {
                // For example, down-payments of -30 and -20 at rate A give 50 to deduct.
                decimal do_potracenia = -zalicz.Sum(x => x.Wartosc);
                p.Pozycje.RemoveAll(x => x.Wartosc < 0 && x.Vat == zalicz.Key);
                // Deduction runs over sale lines of the same rate in list order.
                foreach (PozycjaParagonu x in p.Pozycje.Where(x => x.Vat == zalicz.Key).ToList())
                {
                    if (do_potracenia <= 0)
                        break;
                    // Deducting 50 from lines worth 40 and 100 removes the first (10 left), then
                    // the second becomes value 90 with Cena 90 and Ilosc 1, so price times
                    // quantity still equals value.
                    if (x.Wartosc <= do_potracenia)
                    {
                        do_potracenia -= x.Wartosc;
                        p.Pozycje.Remove(x);
                    }
                    else
                    {
                        x.Wartosc -= do_potracenia;
                        x.Cena = x.Wartosc;
                        x.Ilosc = 1;
                        do_potracenia = 0;
                    }
                }
                // A remainder means the down-payments at this rate exceed the sales at this rate.
                if (do_potracenia > 0)
                    throw new InvalidOperationException(
                        $"Zaliczki w stawce {zalicz.Key} są większe niż sprzedaż w tej stawce – paragonu nie można wydrukować.");
            }
        }
        // This also catches negative lines left when UsuwajZaliczki is off.
        if (p.Pozycje.Any(x => x.Wartosc < 0 || x.Ilosc < 0 || x.Cena < 0))
            throw new InvalidOperationException("Paragon fiskalny nie może zawierać pozycji ujemnych (korekty, zwroty).");
        if (p.Pozycje.Count == 0)
            throw new InvalidOperationException("Brak pozycji do wydrukowania na paragonie.");
        decimal suma = p.Suma;
        decimal przypisane = 0;
        var plat = new List<PlatnoscParagonu>();
        // Positive payments are fitted in order: with a total of 100 and payments of 60 and 70,
        // the second becomes min(70, 40) = 40, and any later payments are dropped.
        foreach (PlatnoscParagonu f in p.Platnosci.Where(w => w.Kwota > 0))
        {
            decimal ile = Math.Min(f.Kwota, suma - przypisane);
            if (ile <= 0)
                break;
            plat.Add(new PlatnoscParagonu { Typ = f.Typ, Kwota = ile, Nazwa = f.Nazwa });
            przypisane += ile;
        }
        // A shortfall, e.g. 60 paid of 100, adds 40 under TypPozostale with the label passed in.
        if (przypisane < suma)
            plat.Add(new PlatnoscParagonu { Typ = Ustawienia.TypPozostale, Kwota = suma - przypisane, Nazwa = nazwaPozostalej });
        // The list is replaced in place, so the caller's object carries the fitted payments.
        p.Platnosci.Clear();
        p.Platnosci.AddRange(plat);
        return p;
    }

    /// <summary>
    /// Przypisania stawek VAT (111112): pary znakow stawka programu -> litera stawki
    /// drukarki, filtrowane do liter A..G.
    /// </summary>
    public Dictionary<string, char> PrzypisaniaStawek()
    {
        // A missing parameter row gives an empty text and therefore an empty map.
        string txt = _baza.Skalar("SELECT tresc FROM startmag WHERE pomeg=111112", null)?.ToString() ?? "";
        var wynik = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase);
        // The text is read in pairs, and a trailing odd character is ignored: "ABBC" maps A→B and
        // B→C. Pairs with a blank program character or a printer letter outside A..G are skipped,
        // and a later pair for the same character overwrites an earlier one.
        for (int i = 0; i + 1 < txt.Length; i += 2)
        {
            char dok = char.ToUpperInvariant(txt[i]);
            char dru = char.ToUpperInvariant(txt[i + 1]);
            if (dok != ' ' && dru >= 'A' && dru <= 'G')
                wynik[dok.ToString()] = dru;
        }
        return wynik;
    }

    /// <summary>
    /// Stawki ustawione w drukarce, z odpowiedzi "vatget": pola va..vg.
    /// Indeks stawki trafia do pola vt paragonu.
    /// </summary>
    public static List<StawkaDrukarki> StawkiZOdpowiedzi(OdpowiedzPosnet o)
    {
        var wynik = new List<StawkaDrukarki>();
        // Reads the seven fields va..vg and stores each field's position 0..6 with its rate.
        // Missing or unparseable fields are skipped, so positions can have gaps, and a comma is
        // accepted as the decimal separator.
        for (int i = 0; i < 7; i++)
        {
            string? v = o["v" + (char)('a' + i)];
            if (v != null && decimal.TryParse(v.Replace(',', '.'), NumberStyles.Any, Inv, out decimal pr))
                wynik.Add(new StawkaDrukarki(i, pr));
        }
        return wynik;
    }

    /// <summary>
    /// Mapa potrzebnych stawek -> indeks vt drukarki. Stawka drukarki jest szukana
    /// wg przypisanej litery, a bez przypisania wg wartosci; wartosci musza sie zgadzac.
    /// </summary>
    public Dictionary<string, int> MapaStawek(IReadOnlyList<StawkaDrukarki> drukarka, IEnumerable<string> potrzebne)
    {
        Dictionary<string, decimal> stawkiVat = new ParametryRepo(_baza).StawkiVat();
        Dictionary<string, char> przypisania = PrzypisaniaStawek();
        var mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string s in potrzebne.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // "Z" is compared as 100 and "0" as 0, while a rate absent from the program's VAT
            // table gives -1.
            decimal proc = s == "Z" ? 100 : s == "0" ? 0 : stawkiVat.GetValueOrDefault(s, -1);
            StawkaDrukarki? wg = null;
            // An explicit letter assignment takes precedence, and the search by value is used only
            // when no printer rate has that letter.
            if (przypisania.TryGetValue(s, out char ch))
                wg = drukarka.Cast<StawkaDrukarki?>().FirstOrDefault(x => x!.Value.Litera == ch);
            // A printer rate of 101 is never chosen by value, and it is rejected below even when
            // reached by letter.
            wg ??= drukarka.Cast<StawkaDrukarki?>().FirstOrDefault(x => x!.Value.Procent == proc && x.Value.Procent != 101);
            if (wg is null || wg.Value.Procent == 101)
                throw new InvalidOperationException(
                    $"Stawka VAT {s} ({(s == "Z" ? "zw." : proc + "%")}) nie ma odpowiednika w drukarce fiskalnej. Sprawdź parametr „stawki drukarki” (111112).");
            // Even an assigned letter must carry the same percentage; for example, program rate
            // 23% assigned to printer letter B at 8% stops printing.
            if (wg.Value.Procent != proc)
                throw new InvalidOperationException(
                    $"Stawka VAT {s} w programie = {(s == "Z" ? "zw." : proc + "%")}, a w drukarce stawka {wg.Value.Litera} = {(wg.Value.Procent == 100 ? "zw." : wg.Value.Procent + "%")}. Popraw przypisanie stawek – paragon nie został wydrukowany.");
            mapa[s] = wg.Value.Indeks;
        }
        return mapa;
    }

    /// <summary>
    /// Amounts are sent as whole grosze: 12.345 becomes 1234.5 and rounds away from zero to "1235".
    /// </summary>
    private static string Grosze(decimal kwota) => ((long)Math.Round(kwota * 100, MidpointRounding.AwayFromZero)).ToString(Inv);

    /// <summary>
    /// Quantities keep up to three decimals, and the separator is replaced by SeparatorIlosci: 2
    /// gives "2", while 1.5 gives "1" + separator + "5".
    /// </summary>
    private string Ilosc(decimal il) => il.ToString("0.###", Inv).Replace(".", Ustawienia.SeparatorIlosci);

    /// <summary>Drukuje paragon: trinit - [nip] - trline... - [trpayment] - trend.</summary>
    public void Drukuj(ParagonFiskalny p)
    {
        using PosnetTcp d = Polaczenie();
        if (Ustawienia.Log)
            d.Log = DopiszLog;
        DopiszLog($"=== paragon {p.Numer} suma {p.Suma:0.00}");
        // Rates are read and mapped before trinit, so a missing rate throws before any transaction
        // is opened.
        List<StawkaDrukarki> drukarka = StawkiZOdpowiedzi(d.Rozkaz("vatget"));
        Dictionary<string, int> mapa = MapaStawek(drukarka, p.Pozycje.Select(x => x.Vat));
        // True only from a successful trinit until just before trend, and the catch filters use it
        // to decide whether to cancel.
        bool transakcja = false;
        try
        {
            d.Rozkaz("trinit", ("bm", "0"));
            transakcja = true;
            if (p.Nip.Length > 0)
                d.Rozkaz(Ustawienia.RozkazNip, ("ni", p.Nip));
            foreach (PozycjaParagonu w in p.Pozycje)
                d.Rozkaz("trline",
                    ("na", w.Nazwa),
                    ("vt", mapa[w.Vat].ToString(Inv)),
                    ("pr", Grosze(w.Cena)),
                    ("il", Ilosc(w.Ilosc)),
                    ("wa", Grosze(w.Wartosc)));
            if (Ustawienia.Platnosci)
                foreach (PlatnoscParagonu f in p.Platnosci)
                {
                    // The payment name is left out when the type is 0 or the name is empty.
                    if (f.Typ == 0 || f.Nazwa.Length == 0)
                        d.Rozkaz("trpayment", ("ty", f.Typ.ToString(Inv)), ("wa", Grosze(f.Kwota)), ("re", "0"));
                    else
                        d.Rozkaz("trpayment", ("ty", f.Typ.ToString(Inv)), ("wa", Grosze(f.Kwota)), ("na", f.Nazwa), ("re", "0"));
                }
            // Cleared before trend, so a failure in trend itself propagates without prncancel.
            transakcja = false;
            if (Ustawienia.Platnosci)
                d.Rozkaz("trend", ("to", Grosze(p.Suma)), ("fp", Grosze(p.Platnosci.Sum(w => w.Kwota))));
            else
                d.Rozkaz("trend", ("to", Grosze(p.Suma)));
            DopiszLog("=== paragon wydrukowany");
        }
        catch (BladDrukarkiException) when (transakcja)
        {
            // Cancel first, then rethrow the original printer error; Anuluj logs its own failures.
            Anuluj(d);
            throw;
        }
        catch (NiepewnyWynikException) when (transakcja)
        {
            try { Anuluj(d); } catch { }
            throw;
        }
    }

    private void Anuluj(PosnetTcp d)
    {
        try
        {
            d.RozkazBezWyjatku("prncancel");
            DopiszLog("=== transakcja anulowana");
        }
        catch (Exception ex) { DopiszLog("anulowanie nieudane: " + ex.Message); }
    }

    /// <summary>Ręczne anulowanie otwartej transakcji prncancel (forma "Anuluj").</summary>
    public OdpowiedzPosnet AnulujTransakcje()
    {
        using PosnetTcp d = Polaczenie();
        if (Ustawienia.Log)
            d.Log = DopiszLog;
        // Returns the raw response so the caller can inspect it.
        return d.RozkazBezWyjatku("prncancel");
    }

    public void RaportDobowy()
    {
        using PosnetTcp d = Polaczenie();
        if (Ustawienia.Log)
            d.Log = DopiszLog;
        // Sends today's local date in yyyy-MM-dd form.
        d.Rozkaz("dailyrep", ("da", DateTime.Today.ToString("yyyy-MM-dd", Inv)));
    }

    /// <summary>Odczyty diagnostyczne do formy Test fiskalnej: czas, raport VAT, stan drukarki.</summary>
    public List<string> Test()
    {
        var wynik = new List<string>();
        using PosnetTcp d = Polaczenie();
        if (Ustawienia.Log)
            d.Log = DopiszLog;
        // Commands run in this order over a single connection, and each result, error code or
        // exception message becomes one line.
        foreach (string rozkaz in new[] { "rtcget", "vatget", "sdev", "sprn", "scnt" })
        {
            try
            {
                OdpowiedzPosnet o = d.RozkazBezWyjatku(rozkaz);
                wynik.Add(o.Ok
                    ? rozkaz + ": " + string.Join(", ", o.Parametry.Select(p => p.Key + "=" + p.Value)) + OpisStatusu(rozkaz, o)
                    : $"{rozkaz}: błąd {o.KodBledu} {OpisyBledow.Opis(o.KodBledu ?? -1)}");
                // For vatget, the parsed rates are listed too, with 100 shown as "zw." and 101 as
                // "—".
                if (rozkaz == "vatget" && o.Ok)
                    wynik.Add("   stawki drukarki: " + string.Join("  ",
                        StawkiZOdpowiedzi(o).Select(s => $"{s.Litera}={(s.Procent == 100 ? "zw." : s.Procent == 101 ? "—" : s.Procent.ToString("0.##", Inv) + "%")}")));
            }
            catch (Exception ex)
            {
                // For any other exception, the loop moves on to the next command.
                wynik.Add(rozkaz + ": " + ex.Message);
                if (ex is NiepewnyWynikException or IOException)
                    break; //stan gniazda niepewny - kolejne odpowiedzi byłyby przesunięte
            }
        }
        return wynik;
    }

    /// <summary>Status urzadzenia z odpowiedzi "sdev" i "sprn" na polskie opisy (do formy Test).</summary>
    private static string OpisStatusu(string rozkaz, OdpowiedzPosnet o)
    {
        // Only sdev with a ds field and sprn with a pr field get a description; every other case
        // gives an empty string.
        if (rozkaz == "sdev" && o["ds"] is { } ds)
        {
            string stan = ds switch
            {
                "0" => "gotowość",
                "1" => "w menu",
                "2" => "oczekiwanie na klawisz",
                "3" => "oczekiwanie na reakcję użytkownika (błąd)",
                _ => "stan " + ds,
            };
            // The paper flag is accepted as "1", "t" or "T".
            string papier = o["pe"] is "1" or "t" or "T" ? ", kończy się papier" : "";
            return "  → " + stan + papier;
        }
        if (rozkaz == "sprn" && o["pr"] is { } pr)
        {
            string s = pr switch
            {
                "0" => "mechanizm sprawny",
                "1" => "podniesiona dźwignia",
                "2" => "brak dostępu do mechanizmu",
                "3" => "podniesiona pokrywa",
                "5" => "brak papieru",
                "6" => "nieodpowiednia temperatura lub zasilanie",
                "7" => "chwilowy zanik zasilania",
                "8" => "błąd obcinacza",
                "9" => "błąd zasilacza",
                "10" => "podniesiona pokrywa przy obcinaniu",
                _ => "stan " + pr,
            };
            return "  → " + s;
        }
        return "";
    }

    /// <summary>
    /// The log lives in weldaZa\fiskalna.log under the user's ApplicationData folder.
    /// </summary>
    public static string PlikLogu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "weldaZa", "fiskalna.log");

    private void DopiszLog(string t)
    {
        // Checked here as well, so the direct calls from Drukuj also respect the Log setting.
        if (!Ustawienia.Log)
            return;
        try
        {
            // Failures in creating the folder or appending the line are ignored, so logging never
            // stops a print.
            Directory.CreateDirectory(Path.GetDirectoryName(PlikLogu)!);
            File.AppendAllText(PlikLogu, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {t}{Environment.NewLine}");
        }
        catch { }
    }
}
