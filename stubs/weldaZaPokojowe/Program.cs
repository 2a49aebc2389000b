// Zastępuje aplikację dla pokojowych weldaZaPokojowe.exe – serwer stanowisk na komputerze głównym hotelu,
// który FormInstalacja i FormKodStanowiska (010) uruchamiają i odpytują, a którego nie ma w drzewie.
// Robi tylko to, czego oczekują te formularze:
//  - odpowiada na zapytanie wyszukiwania UDP na porcie 5091 (protokół WyszukiwanieSerwera z 008, jak w 010)
//    portem HTTP i nazwą hotelu;
//  - na adresie [POKOJOWE] Adres z weldaza.ini (domyślnie http://0.0.0.0:5090) przyjmuje
//    POST /api/instalacja/stanowisko {kod, komputer} (DolaczanieStanowiska), sprawdza kod prawdziwym
//    ParowanieStanowisk.Sprawdz z weldaZa.Core i oddaje dane połączenia z bazą (StanowiskoOdpowiedz);
//    błędny kod: 403 i {"komunikat": …}.
// Uruchomienie: mono weldaZaPokojowe.exe [ścieżka weldaza.ini]   (domyślnie weldaza.ini obok programu)
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using weldaZa.Core.Dane;
using weldaZa.Core.Konfiguracja;
using weldaZa.Core.Kreatory;
using weldaZa.Core.Repozytoria;

namespace weldaZaPokojowe;

using WyszukiwanieSerwera = beldaLor.Kontrakt.WyszukiwanieSerwera;

public static class Program
{
    public const int PortUdp = 5091;

    public static void Main(string[] args)
    {
        var ini = new IniFile(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "weldaza.ini"));
        var baza = new Baza(UstawieniaPolaczenia.ZPlikuIni(ini));
        var adres = ini.Czytaj("POKOJOWE", "Adres", "http://0.0.0.0:5090").Trim();
        using var serwer = new SerwerStanowisk(baza, adres);
        serwer.Start();
        serwer.OdpowiadajNaWyszukiwanie(PortUdp);
        Console.WriteLine($"Serwer stanowisk (zastępczy) – HTTP {adres}, wyszukiwanie UDP {PortUdp}, baza {baza.Ustawienia.Baza}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>Serwer stanowisk: dołączanie stanowiska kodem (HTTP) i odpowiedź na wyszukiwanie (UDP).</summary>
public sealed class SerwerStanowisk : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Baza _baza;
    private readonly HttpListener _http = new();
    private readonly object _blokadaParowania = new();
    private UdpClient? _udp;

    /// <param name="adres">Adres nasłuchu, np. <c>http://0.0.0.0:5090</c> (0.0.0.0 = wszystkie interfejsy).</param>
    public SerwerStanowisk(Baza baza, string adres)
    {
        _baza = baza;
        var uri = new Uri(adres.Replace("0.0.0.0", "localhost").Replace("*", "localhost").Replace("+", "localhost"));
        Port = uri.Port;
        var host = adres.Contains("0.0.0.0") || adres.Contains("*") || adres.Contains("+") ? "*" : uri.Host;
        _http.Prefixes.Add($"http://{host}:{Port}/");
    }

    public int Port { get; }

    /// <summary>Nazwa hotelu z danych firmy (startmag 403001).</summary>
    private string Hotel => new ParametryRepo(_baza).DaneFirmy().FirstOrDefault()?.Trim() ?? "";

    public void Start()
    {
        _http.Start();
        new Thread(() =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); }
                catch { return; }   // zatrzymany
                ThreadPool.QueueUserWorkItem(_ => Obsluz(ctx));
            }
        }) { IsBackground = true }.Start();
    }

    private void Obsluz(HttpListenerContext ctx)
    {
        try
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath.TrimEnd('/') != "/api/instalacja/stanowisko")
            {
                Odpowiedz(ctx, 404, new { komunikat = "Nie ma takiej usługi." });
                return;
            }
            string tresc;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) tresc = sr.ReadToEnd();
            var z = JsonSerializer.Deserialize<StanowiskoZadanie>(tresc, Json) ?? new StanowiskoZadanie();
            if (DolaczStanowisko(ctx, z) is { } odpowiedz)
                Odpowiedz(ctx, 200, odpowiedz);
            else
                Odpowiedz(ctx, 403, new
                {
                    komunikat = "Kod jest błędny albo nieaktualny – na komputerze głównym wybierz w weldaZa: " +
                                "Narzędzia → Dodaj stanowisko i wpisz pokazany kod.",
                });
        }
        catch (Exception e)
        {
            Console.WriteLine("Błąd: " + e.Message);
            try { Odpowiedz(ctx, 500, new { komunikat = e.Message }); } catch { }
        }
    }

    /// <summary>Dane połączenia dla nowego stanowiska; null – kod odrzucony (403).</summary>
    private StanowiskoOdpowiedz? DolaczStanowisko(HttpListenerContext ctx, StanowiskoZadanie z)
    {
        lock (_blokadaParowania)
        {
            if (!new ParowanieStanowisk(_baza).Sprawdz(z.Kod))
            {
                Console.WriteLine($"Dołączanie stanowiska {z.Komputer} ({ctx.Request.RemoteEndPoint}): błędny kod");
                return null;
            }
        }
        // Baza lokalna – nowe stanowisko dostaje adres, na który przyszło zgłoszenie.
        var u = _baza.Ustawienia;
        var host = u.Host.Trim();
        var ip = ctx.Request.LocalEndPoint?.Address;
        if (ip != null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (host.Length == 0 || host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("127.", StringComparison.Ordinal) || host == "::1")
            host = ip?.ToString() ?? host;
        Console.WriteLine($"Dołączono stanowisko {z.Komputer} ({ctx.Request.RemoteEndPoint})");
        return new StanowiskoOdpowiedz
        {
            Host = host,
            Komputer = Environment.MachineName,
            Port = u.Port,
            Baza = u.Baza,
            Uzytkownik = u.Uzytkownik,
            Haslo = u.Haslo,
            CharSet = u.CharSet,
            Przekoduj = u.PrzekodujLatin1NaCp1250,
            Hotel = Hotel,
        };
    }

    private static void Odpowiedz(HttpListenerContext ctx, int kod, object tresc)
    {
        var bajty = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(tresc, tresc.GetType(), Json));
        ctx.Response.StatusCode = kod;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bajty.Length;
        ctx.Response.OutputStream.Write(bajty, 0, bajty.Length);
        ctx.Response.Close();
    }

    /// <summary>Odpowiada na zapytania wyszukiwania (UDP) portem HTTP, nazwą komputera i hotelu.</summary>
    public void OdpowiadajNaWyszukiwanie(int portUdp)
    {
        _udp = new UdpClient();
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, portUdp));
        var odpowiedz = Encoding.UTF8.GetBytes(WyszukiwanieSerwera.Odpowiedz(Port, Environment.MachineName, Hotel));
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    var nadawca = new IPEndPoint(IPAddress.Any, 0);
                    var pytanie = _udp.Receive(ref nadawca);
                    if (Encoding.UTF8.GetString(pytanie).StartsWith("BELDALOR-SZUKAJ", StringComparison.Ordinal))
                        _udp.Send(odpowiedz, odpowiedz.Length, nadawca);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) when (_udp.Client is null) { return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _udp?.Close();
        if (_http.IsListening) _http.Stop();
        _http.Close();
    }
}
