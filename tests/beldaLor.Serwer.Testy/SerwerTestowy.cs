/*
 * Runs a real phone server in-process for tests: a fresh test database, a context whose header is
 * the restaurant name, and free loopback ports for HTTP and for the discovery UDP listener. The
 * constructor blocks until the web application has started, and only then creates the client.
 * Printouts go through a callback into Bony instead of to a printer. DisposeAsync tears everything
 * down in reverse: client, UDP loop, web application, then the database.
 */
using System.Net;
using System.Net.Sockets;
using beldaLor.Api;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Testy;
using beldaLor.Kontrakt;
using Microsoft.AspNetCore.Builder;

namespace beldaLor.Serwer.Testy;

/// <summary>
/// Serwer telefonów uruchomiony w teście tak jak w beldaLorSerwer (Zbuduj + odpowiadanie na wyszukiwanie),
/// na wolnym porcie 127.0.0.1, nad własną bazą testową. Bony zamiast na drukarkę trafiają do listy <see cref="Bony"/>.
/// </summary>
public sealed class SerwerTestowy : IAsyncDisposable
{
    public const string Restauracja = "Restauracja testowa";
    public BazaTestowa Baza { get; }
    public Kontekst K { get; }
    public int PortHttp { get; }
    public int PortUdp { get; }
    public KlientBeldaLor Klient { get; }
    /// <summary>
    /// Filled by the print callback on server threads, which is why additions take a lock on this
    /// list.
    /// </summary>
    public List<(string Drukarka, string Tytul, IReadOnlyList<string> Linie)> Bony { get; } = new();
    private readonly WebApplication _app;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _udp;

    private SerwerTestowy(string skrot)
    {
        Baza = BazaTestowa.Nowa(skrot);
        K = new Kontekst(Baza.Baza, new UstawieniaProgramu { Naglowek = [Restauracja] });
        PortHttp = WolnyPort();
        PortUdp = WolnyPort();
        var serwer = new SerwerTelefonow(K, new OpcjeSerwera { Adres = $"http://127.0.0.1:{PortHttp}" }, (d, linie, tytul) =>
        {
            lock (Bony) Bony.Add((d.Nazwa, tytul, linie));
            return true;
        });
        _app = serwer.Zbuduj();
        // The start is awaited synchronously so that the server is already listening when Klient
        // sends its first request.
        _app.StartAsync().GetAwaiter().GetResult();
        _udp = serwer.OdpowiadajNaWyszukiwanie(PortHttp, _cts.Token, PortUdp);
        Klient = new KlientBeldaLor($"http://127.0.0.1:{PortHttp}");
    }

    public static SerwerTestowy Start(string skrot) => new(skrot);

    /// <summary>Klient zalogowany hasłem administratora z bazy startowej (1234).</summary>
    public static async Task<SerwerTestowy> StartZalogowany(string skrot)
    {
        var s = Start(skrot);
        await s.Klient.Zaloguj("1234", "test");
        return s;
    }

    private static int WolnyPort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped straight away so that
        // the server can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        Klient.Dispose();
        // The UDP loop is cancelled and awaited before the web application stops, and the database
        // is disposed last, after nothing can reach it any more.
        _cts.Cancel();
        await _udp;
        await _app.StopAsync();
        await _app.DisposeAsync();
        Baza.Dispose();
    }
}
