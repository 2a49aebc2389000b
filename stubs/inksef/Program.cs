// Zastępuje lokalną usługę KSeF (InKsef2.exe), z którą beldaLor rozmawia przez KlientInKsef (beldaLor.Core):
// nasłuchuje na 127.0.0.1 (port jak [Root] ksefPort, domyślnie 10010), jedno polecenie na połączenie, linie CP1250
// zakończone CRLF; po odpowiedzi zamyka połączenie (klient czyta do zamknięcia).
//   SendFaktId|wrest|d|<id,id,…> – wysyłka: dla każdego dokumentu zapisuje (lub poprawia) wiersz tabeli ksef bazy
//       programu (idd, data, ksefenumber, ksefrefno, refno, ksefx = kod QR w PNG/Base64, error, errors) i odpowiada
//       linią OK|refNo|numerKsef|numerFaktury albo error|opis (brak dokumentu, rodzaj dokumentu bez KSeF);
//   SendFaktId|wrest|D|<id> – zwraca XML faktury zbudowany z dokumentu (dokument, obroty, slowodb, slpotraw).
// Uruchomienie: dotnet inksef.dll [port] [parametry połączenia MySQL]
//   (domyślnie 10010 i baza wrestmp na 127.0.0.1:3306, root bez hasła)
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using QRCoder;

namespace InKsef;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 10010;
        string polaczenie = args.Length > 1 ? args[1] : UslugaInKsef.PolaczenieDomyslne;
        using var usluga = new UslugaInKsef(port, polaczenie);
        usluga.Start();
        Console.WriteLine($"Usługa KSeF (zastępcza) nasłuchuje na 127.0.0.1:{usluga.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>Usługa KSeF na gnieździe TCP: polecenia SendFaktId, zapis wyniku wysyłki w tabeli ksef.</summary>
public sealed class UslugaInKsef : IDisposable
{
    public const string PolaczenieDomyslne =
        "Server=127.0.0.1;Port=3306;Database=wrestmp;Uid=root;Pwd=;SslMode=Disabled;Convert Zero Datetime=True;";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TcpListener _nasluch;
    private readonly string _polaczenie;
    private readonly Encoding _cp1250;

    /// <summary>Port 0 – wolny port wybrany przez system (odczyt z <see cref="Port"/> po Start).</summary>
    public UslugaInKsef(int port, string polaczenie)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _cp1250 = Encoding.GetEncoding(1250);
        _polaczenie = polaczenie;
        _nasluch = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_nasluch.LocalEndpoint).Port;

    public void Start()
    {
        _nasluch.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var klient = _nasluch.AcceptTcpClient();
                    new Thread(() => Obsluz(klient)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }          // nasłuch zatrzymany
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => _nasluch.Stop();

    private void Obsluz(TcpClient klient)
    {
        using (klient)
        {
            var siec = klient.GetStream();
            // polecenie: jedna linia do CRLF
            var bufor = new List<byte>();
            int b;
            while ((b = siec.ReadByte()) >= 0 && b != '\n') bufor.Add((byte)b);
            string polecenie = _cp1250.GetString(bufor.ToArray()).TrimEnd('\r');
            List<string> odpowiedz;
            try { odpowiedz = Wykonaj(polecenie); }
            catch (Exception ex) { odpowiedz = ["error|" + ex.Message.Replace("\r", " ").Replace("\n", " ")]; }
            byte[] bajty = _cp1250.GetBytes(string.Join("\r\n", odpowiedz) + "\r\n");
            siec.Write(bajty, 0, bajty.Length);
        }
    }

    private List<string> Wykonaj(string polecenie)
    {
        string[] cz = polecenie.Split('|');
        if (cz.Length < 4 || cz[0] != "SendFaktId")
            return ["error|Nieznane polecenie: " + polecenie];
        var ids = cz[3].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => long.Parse(s, Inv)).ToList();
        using var c = new MySqlConnection(_polaczenie);
        c.Open();
        if (cz[2] == "D") return [Xml(c, ids[0])];
        if (cz[2] != "d") return ["error|Nieznany tryb polecenia: " + cz[2]];
        // jedna sesja wysyłki – wspólny numer referencyjny partii
        string refNo = DateTime.Now.ToString("yyyyMMdd-'SE'-", Inv) + Losowy(10);
        // Nothing is sent to KSeF. Each document gets a locally generated result line, and all
        // documents in the command share this one batch reference.
        return ids.Select(id => Wyslij(c, id, refNo)).ToList();
    }

    private string Wyslij(MySqlConnection c, long id, string refNo)
    {
        var dok = Tabela(c, "SELECT d.id, d.data, CAST(d.sdow AS BINARY) AS sdow, IFNULL(t.ksef,0) AS ksef " +
                            "FROM dokument d LEFT JOIN dokseth t ON t.id=d.typ WHERE d.id=@id", ("id", id));
        if (dok.Rows.Count == 0) return $"error|Dokument {id}: brak w bazie";
        var d = dok.Rows[0];
        string numer = Tekst(d["sdow"]);
        if (Convert.ToInt32(d["ksef"], Inv) == 0)
        {
            const string blad = "Rodzaj dokumentu nie podlega KSeF";
            Zapisz(c, id, new() { ["error"] = 1, ["errors"] = blad, ["refno"] = refNo });
            return $"error|{numer}: {blad}";
        }
        // numer KSeF: NIP wystawcy (tu zerowy) - data - identyfikator - suma
        string ksef = $"0000000000-{Convert.ToDateTime(d["data"], Inv):yyyyMMdd}-{Losowy(12)}-{Losowy(2)}";
        string ksefRef = DateTime.Now.ToString("yyyyMMdd-'EE'-", Inv) + Losowy(10);
        Zapisz(c, id, new()
        {
            ["data"] = DateTime.Now, ["ksefenumber"] = ksef, ["error"] = 0, ["errors"] = "",
            ["ksefx"] = KodQr("https://ksef.mf.gov.pl/web/verify/" + ksef), ["ksefrefno"] = ksefRef, ["refno"] = refNo,
        });
        return $"OK|{refNo}|{ksef}|{numer}";
    }

    /// <summary>Wiersz tabeli ksef dokumentu: poprawiany, gdy jest, inaczej dopisywany.</summary>
    private static void Zapisz(MySqlConnection c, long idd, Dictionary<string, object> pola)
    {
        pola["data"] = pola.TryGetValue("data", out var dt) ? dt : DateTime.Now;
        bool jest = Convert.ToInt64(Polecenie(c, "SELECT COUNT(*) FROM ksef WHERE idd=@idd", idd).ExecuteScalar(), Inv) > 0;
        string sql = jest
            ? "UPDATE ksef SET " + string.Join(", ", pola.Keys.Select(k => $"{k}=@{k}")) + " WHERE idd=@idd"
            : $"INSERT INTO ksef (idd, {string.Join(", ", pola.Keys)}) VALUES (@idd, {string.Join(", ", pola.Keys.Select(k => "@" + k))})";
        var cmd = Polecenie(c, sql, idd);
        foreach (var p in pola) cmd.Parameters.AddWithValue("@" + p.Key, p.Value);
        cmd.ExecuteNonQuery();
    }

    private static MySqlCommand Polecenie(MySqlConnection c, string sql, long idd)
    {
        var cmd = new MySqlCommand(sql, c);
        cmd.Parameters.AddWithValue("@idd", idd);
        return cmd;
    }

    /// <summary>XML faktury z dokumentu: nabywca, data, numer, pozycje i kwota brutto.</summary>
    private string Xml(MySqlConnection c, long id)
    {
        var dok = Tabela(c,
            "SELECT d.data, d.datasp, d.kwota, CAST(d.sdow AS BINARY) AS sdow, IFNULL(t.koryg,'0') AS koryg, " +
            "CAST(IFNULL(k.nip,'') AS BINARY) AS nip, CAST(TRIM(CONCAT(IFNULL(k.kto,''),' ',IFNULL(k.kto1,''))) AS BINARY) AS nazwa, " +
            "CAST(IFNULL(k.ulica,'') AS BINARY) AS ulica, CAST(TRIM(CONCAT(IFNULL(k.kodpocz,''),' ',IFNULL(k.miasto,''))) AS BINARY) AS miasto " +
            "FROM dokument d LEFT JOIN dokseth t ON t.id=d.typ " +
            "LEFT JOIN slowodb k ON k.id=(SELECT MIN(x.id) FROM slowodb x WHERE x.kod=d.kod) WHERE d.id=@id", ("id", id));
        if (dok.Rows.Count == 0) return $"error|Dokument {id}: brak w bazie";
        var d = dok.Rows[0];
        var poz = Tabela(c,
            "SELECT o.ind_typ, CAST(o.usluga AS BINARY) AS usluga, CAST(IFNULL(s.jm,'') AS BINARY) AS jm, o.ilosc, o.cena, o.upust, IFNULL(s.vat,'') AS vat " +
            "FROM obroty o LEFT JOIN slpotraw s ON s.ind_typ=o.ind_typ WHERE o.idd=@id ORDER BY o.id", ("id", id));
        // stawki VAT A–F: startmag 111111, po 5 znaków na stawkę
        string stawki = Convert.ToString(Tabela(c, "SELECT tresc FROM startmag WHERE pomeg=111111").Rows.Cast<DataRow>()
            .Select(r => r["tresc"]).FirstOrDefault() ?? "", Inv) ?? "";
        string Stawka(string vat)
        {
            int i = "ABCDEF".IndexOf(vat.Trim().ToUpperInvariant(), StringComparison.Ordinal);
            if (vat.Trim().Length != 1) i = -1;
            if (i >= 0 && stawki.Length >= 5 * i + 5) return decimal.Parse(stawki.Substring(5 * i, 5), Inv).ToString("0.##", Inv);
            return vat.Trim().ToUpperInvariant() == "Z" ? "zw" : "0";
        }
        string K(object v) => Convert.ToDecimal(v, Inv).ToString("0.00", Inv);
        bool zaliczka = poz.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["ind_typ"], Inv)!.StartsWith("ZALIC") && Convert.ToDecimal(r["ilosc"], Inv) > 0);

        int lp = 0;
        // The XML holds only the buyer, dates, number, lines, gross total and invoice kind. It has
        // no Podmiot1 seller section, and the FA (2) schema requires one.
        var fa = new XElement("Faktura",
            new XElement("Naglowek",
                new XElement("KodFormularza", new XAttribute("kodSystemowy", "FA (2)"), new XAttribute("wersjaSchemy", "1-0E"), "FA"),
                new XElement("WariantFormularza", 2),
                new XElement("DataWytworzeniaFa", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv)),
                new XElement("SystemInfo", "wrest")),
            new XElement("Podmiot2",
                new XElement("DaneIdentyfikacyjne",
                    Tekst(d["nip"]).Trim().Length > 0 ? new XElement("NIP", new string(Tekst(d["nip"]).Where(char.IsDigit).ToArray())) : new XElement("BrakID", 1),
                    new XElement("Nazwa", Tekst(d["nazwa"]))),
                new XElement("Adres", new XElement("KodKraju", "PL"), new XElement("AdresL1", Tekst(d["ulica"])), new XElement("AdresL2", Tekst(d["miasto"])))),
            new XElement("Fa",
                new XElement("KodWaluty", "PLN"),
                new XElement("P_1", Convert.ToDateTime(d["data"], Inv).ToString("yyyy-MM-dd", Inv)),
                new XElement("P_2", Tekst(d["sdow"])),
                new XElement("P_6", Convert.ToDateTime(d["datasp"], Inv).ToString("yyyy-MM-dd", Inv)),
                new XElement("P_15", K(d["kwota"])),
                new XElement("RodzajFaktury", Convert.ToString(d["koryg"], Inv)!.Trim() == "1" ? (zaliczka ? "KOR_ZAL" : "KOR") : zaliczka ? "ZAL" : "VAT"),
                poz.Rows.Cast<DataRow>().Select(r => new XElement("FaWiersz",
                    new XElement("NrWierszaFa", ++lp),
                    new XElement("P_7", Tekst(r["usluga"])),
                    new XElement("P_8A", Tekst(r["jm"])),
                    new XElement("P_8B", Convert.ToDecimal(r["ilosc"], Inv).ToString("0.###", Inv)),
                    new XElement("P_9B", K(r["cena"])),
                    new XElement("P_11A", K(Math.Round(Convert.ToDecimal(r["ilosc"], Inv) * Convert.ToDecimal(r["cena"], Inv), 2))),
                    new XElement("P_12", Stawka(Convert.ToString(r["vat"], Inv)!))))));
        return fa.ToString();
    }

    /// <summary>Tekst z bazy: kolumny latin1 niosą bajty CP1250 (odczyt jako BINARY).</summary>
    private string Tekst(object v) => v is byte[] b ? _cp1250.GetString(b).Trim() : Convert.ToString(v, Inv)?.Trim() ?? "";

    private static DataTable Tabela(MySqlConnection c, string sql, params (string nazwa, object wartosc)[] parametry)
    {
        using var cmd = new MySqlCommand(sql, c);
        foreach (var (n, w) in parametry) cmd.Parameters.AddWithValue("@" + n, w);
        var dt = new DataTable();
        using var r = cmd.ExecuteReader();
        dt.Load(r);
        return dt;
    }

    private static readonly Random Los = new();
    private static string Losowy(int znakow)
    {
        var sb = new StringBuilder();
        lock (Los)
            while (sb.Length < znakow) sb.Append(Los.Next(16).ToString("X", Inv));
        return sb.ToString();
    }

    /// <summary>Kod QR (PNG, Base64) z adresem weryfikacji faktury.</summary>
    private static string KodQr(string tresc)
    {
        using var gen = new QRCodeGenerator();
        using var dane = gen.CreateQrCode(tresc, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(dane).GetGraphic(4));
    }
}
