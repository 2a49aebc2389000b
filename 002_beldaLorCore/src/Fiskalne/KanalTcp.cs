/*
 * Holds one TCP connection to a fiscal printer, opened in the constructor with a connect time
 * limit and reopened by Odnow. Wyslij discards bytes still waiting from earlier replies and then
 * writes the frame at once. Czytaj waits up to 50 ms for data and returns 0 when none came. Socket
 * and stream errors, connect timeouts and a connection closed by the printer all surface as
 * FiskalnaException, with a message naming the likely cause.
 */
using System.Net.Sockets;

namespace beldaLor.Core.Fiskalne;

/// <summary>Kanał TCP/IP – drukarki Posnet podłączone przez sieć (domyślnie port 6666).</summary>
public sealed class KanalTcp :  KanalStrumieniowy
{
    public const int PortDomyslny = 6666;

    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _czasPolaczenia;

    private TcpClient? _tcp;
    private NetworkStream? _s;

    public override string Opis { get; }

    public KanalTcp(string host, int port = PortDomyslny, TimeSpan? czasPolaczenia = null)
    {
        _host = host.Trim();
        // A port of 0 or below falls back to 6666, and a missing time limit means 5 seconds.
        _port = port > 0 ? port : PortDomyslny;
        _czasPolaczenia = czasPolaczenia ?? TimeSpan.FromSeconds(5);
        Opis = $"{_host}:{_port}";
        Polacz();
    }

    private void Polacz()
    {
        // Closing first lets Odnow reuse this method without leaving the previous socket open.
        Zamknij();
        // NoDelay sends short frames immediately instead of holding them back to merge with later
        // data.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            // Wait returns false on timeout. The FiskalnaException thrown here is not an
            // AggregateException, so it passes the catch below unchanged.
            if (!tcp.ConnectAsync(_host, _port).Wait(_czasPolaczenia))
            {
                tcp.Dispose();
                throw new FiskalnaException($"Brak połączenia z drukarką fiskalną {Opis} (upłynął czas {_czasPolaczenia.TotalSeconds:0} s). " +
                                            "Sprawdź adres IP, kabel sieciowy i czy drukarka jest włączona.");
            }
        }
        catch (AggregateException ae)
        {
            tcp.Dispose();
            // Task.Wait opakowuje wyjątek w AggregateException – konkretny powód jest w InnerException
            var przyczyna = ae.InnerException as SocketException
                            ?? ae.InnerException?.InnerException as SocketException;
            var szczegol = przyczyna?.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "drukarka odrzuciła połączenie – interfejs PC drukarki nie jest " +
                                                 $"ustawiony na TCP/IP, port jest inny niż {_port} albo drukarka " +
                                                 "jest już połączona z innym komputerem",
                SocketError.HostNotFound => "nieznana nazwa drukarki",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => "adres jest nieosiągalny – sprawdź adres IP i sieć",
                _ => ae.InnerException?.Message ?? ae.Message,
            };
            throw new FiskalnaException($"Brak połączenia z drukarką fiskalną {Opis}: {szczegol}.", innerException: ae);
        }
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        // The fields are set only after a successful connect, so after a failure they stay null
        // and Wyslij and Czytaj report no connection.
        _tcp = tcp;
        _s = tcp.GetStream();
        _s.WriteTimeout = 5000;
        WyczyscZaleglosci();
    }

    /// <summary>
    /// Turns a reconnect failure into false; exceptions of other types still propagate.
    /// </summary>
    public override bool Odnow()
    {
        try { Polacz(); return true; }
        catch (FiskalnaException) { return false; }
    }

    public override void Wyslij(byte[] ramka)
    {
        if (_tcp is null || _s is null)
            throw new FiskalnaException($"Brak połączenia z drukarką fiskalną {Opis}.");
        try
        {
            // zaległe bajty z poprzednich odpowiedzi są odrzucane przed wysłaniem polecenia
            while (_tcp.Available > 0)
                _s.ReadByte();
            WyczyscZaleglosci();
            _s.Write(ramka);
            _s.Flush();
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            throw new FiskalnaException($"Połączenie z drukarką fiskalną {Opis} zostało zerwane ({ex.Message}).", innerException: ex);
        }
    }

    protected override int Czytaj(byte[] bufor)
    {
        if (_tcp is null || _s is null)
            throw new FiskalnaException($"Brak połączenia z drukarką fiskalną {Opis}.");
        try
        {
            // The timeout is in microseconds. Poll also reports the socket as readable when the
            // peer has closed it; Read then returns 0, which becomes an error rather than an empty
            // reply.
            if (!_tcp.Client.Poll(50_000, SelectMode.SelectRead))
                return 0;                              // brak danych w ciągu 50 ms
            var n = _s.Read(bufor, 0, bufor.Length);
            if (n == 0)
                throw new FiskalnaException($"Drukarka fiskalna {Opis} zamknęła połączenie.");
            return n;
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            throw new FiskalnaException($"Połączenie z drukarką fiskalną {Opis} zostało zerwane ({ex.Message}).", innerException: ex);
        }
    }

    private void Zamknij()
    {
        // Errors while disposing are ignored, so closing never throws and both fields are always
        // reset.
        try { _s?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _s = null;
        _tcp = null;
    }

    public override void Dispose() => Zamknij();
}
