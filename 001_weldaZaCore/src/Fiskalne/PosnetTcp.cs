/*
 * Sends Posnet commands to a fiscal printer over TCP and reads back the matching reply. Rozkaz and
 * RozkazBezWyjatku connect on demand through Polacz, build the frame with PosnetRamka, write it,
 * then scan incoming bytes for an STX…ETX frame whose command matches or is ERR. A read failure or
 * timeout closes the socket through Zamknij and surfaces as NiepewnyWynikException, because the
 * command may already have run. OpisyBledow loads error descriptions once from a text file beside
 * the program and adds them to BladDrukarkiException messages.
 */
using System.Net.Sockets;
using System.Text;

namespace weldaZa.Core.Fiskalne;

/// <summary>
/// Połączenie z drukarką fiskalną Posnet po TCP.
/// Połączenie jest otwierane leniwie (przy pierwszym rozkazie) — gniazdo pozostaje otwarte
/// do zamknięcia obiektu.
/// </summary>
public sealed class PosnetTcp : IDisposable
{
    private readonly UstawieniaFiskalne _u;
    /// <summary>
    /// Both stay null until Polacz succeeds, and Zamknij sets them back to null, so the next
    /// command reconnects.
    /// </summary>
    private TcpClient? _tcp;
    private NetworkStream? _strumien;

    public Encoding Kodowanie { get; }
    public Action<string>? Log { get; set; }

    public PosnetTcp(UstawieniaFiskalne u)
    {
        _u = u;
        // Computed once and used for building frames, decoding replies and log text.
        Kodowanie = u.Kodowanie();
    }

    /// <summary>Nawiązuje połączenie z drukarką (jeśli nie jest już nawiązane).</summary>
    public void Polacz()
    {
        if (_tcp?.Connected == true) return;
        _tcp?.Dispose();
        _tcp = new TcpClient { NoDelay = true, ReceiveTimeout = _u.TimeoutMs, SendTimeout = _u.TimeoutMs };
        try
        {
            var zadanie = _tcp.ConnectAsync(_u.Adres, _u.Port);
            // The connect wait is capped at 5 s even if TimeoutMs is larger, e.g. TimeoutMs 10000
            // waits 5000 ms; any failure disposes the half-made client and becomes an IOException
            // naming address and port.
            if (!zadanie.Wait(Math.Min(_u.TimeoutMs, 5_000)))
                throw new TimeoutException();
            if (zadanie.IsFaulted)
                throw zadanie.Exception!.GetBaseException();
        }
        catch (Exception ex)
        {
            _tcp.Dispose();
            _tcp = null;
            throw new IOException($"Nie można połączyć się z drukarką fiskalną {_u.Adres}:{_u.Port} – " +
                                  (ex is TimeoutException ? "przekroczony czas" : ex.GetBaseException().Message), ex);
        }
        _strumien = _tcp.GetStream();

        // Dane czekające w buforze są odrzucane przed pierwszym rozkazem.
        while (_strumien.DataAvailable)
            _strumien.ReadByte();
    }

    /// <summary>
    /// Wykonuje rozkaz i czeka na odpowiedź. Drukarka odpowiada właściwym rozkazem, ZDARZENIEM
    /// albo „ERR" (błąd). Rzuca <see cref="BladDrukarkiException"/>,
    /// gdy drukarka zgłosi błąd operacji.
    /// </summary>
    public OdpowiedzPosnet Rozkaz(string rozkaz, params (string nazwa, string wartosc)[] parametry)
    {
        var odp = RozkazBezWyjatku(rozkaz, parametry);
        // Ok is false for an ERR reply or any parsed error code; a missing code is reported as -1.
        if (!odp.Ok)
            throw new BladDrukarkiException(rozkaz, odp.KodBledu ?? -1, OpisyBledow.Opis(odp.KodBledu ?? -1));
        return odp;
    }

    /// <summary>Wykonuje rozkaz i zwraca odpowiedź także gdy drukarka zgłosi błąd (nie rzuca BladDrukarkiException).</summary>
    public OdpowiedzPosnet RozkazBezWyjatku(string rozkaz, params (string nazwa, string wartosc)[] parametry)
    {
        Polacz();
        var ramka = PosnetRamka.Zbuduj(rozkaz, parametry, Kodowanie);
        Log?.Invoke("> " + Czytelnie(ramka));

        // A failed write is thrown as a plain IOException, not as an uncertain result.
        try { _strumien!.Write(ramka); }
        catch (Exception ex)
        {
            Zamknij();
            throw new IOException("Nie udało się wysłać rozkazu do drukarki: " + ex.Message, ex);
        }

        var bufor = new List<byte>();
        // The overall deadline is measured from after the frame was sent.
        var poczatek = DateTime.UtcNow;
        bool wRamce = false;

        try
        {
            while (true)
            {
                // The read blocks for up to ReceiveTimeout; a socket timeout arrives as
                // IOException and is handled by the catch below.
                int b = _strumien!.ReadByte();
                if (b < 0) throw new IOException("Drukarka zamknęła połączenie.");

                // Each STX restarts the buffer, so a partial earlier frame is dropped.
                if (b == PosnetRamka.Stx)
                {
                    wRamce = true;
                    bufor.Clear();
                    continue;
                }
                if (!wRamce) continue;

                if (b == PosnetRamka.Etx)
                {
                    var odp = PosnetRamka.Rozbierz(bufor.ToArray(), Kodowanie);
                    Log?.Invoke("< " + odp);
                    // Frames for other commands, such as events or late replies, are skipped and
                    // scanning continues.
                    if (odp.Rozkaz != rozkaz && odp.Rozkaz != "ERR")
                    {
                        // Zdarzenie / poprzedni rozkaz – czytaj dalej
                        wRamce = false;
                        continue;
                    }
                    // The checksum is checked only for the frame that is accepted as the reply.
                    if (!odp.CrcPoprawne)
                        throw new IOException("Błędna suma kontrolna odpowiedzi drukarki.");
                    return odp;
                }

                bufor.Add((byte)b);
                if (bufor.Count > 65536)
                    throw new IOException("Zbyt długa odpowiedź drukarki.");

                var uplynalo = DateTime.UtcNow - poczatek;
                // The limit is three times TimeoutMs, e.g. 2000 gives 6000 ms; it is checked only
                // after a byte arrives, so a silent printer is stopped by ReceiveTimeout instead.
                if (uplynalo.TotalMilliseconds > _u.TimeoutMs * 3)
                    break;
            }
            throw new TimeoutException();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or SocketException)
        {
            // Closing discards any bytes still pending, so a later command starts on a fresh
            // connection.
            Zamknij();
            throw new NiepewnyWynikException(
                $"Brak odpowiedzi drukarki na rozkaz „{rozkaz}” ({ex.Message}). " +
                "Sprawdź na drukarce, czy operacja została wykonana – nie powtarzaj jej w ciemno.", ex);
        }
    }

    /// <summary>Treść ramki zamieniona na znaki czytelne w logu (bez znaków sterujących).</summary>
    private string Czytelnie(byte[] ramka) => Kodowanie.GetString(ramka)
        .Replace("\u0002", "<STX>").Replace("\u0003", "<ETX>").Replace("\t", "→");

    /// <summary>Zamyka gniazdo (kolejne rozkazy otworzą połączenie od nowa).</summary>
    public void Zamknij()
    {
        // Disposal errors are swallowed because Zamknij is also called from the catch blocks and
        // from Dispose.
        try { _strumien?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _strumien = null;
        _tcp = null;
    }

    public void Dispose() => Zamknij();
}

/// <summary>Opisy kodów błędów drukarki Posnet (plik posnet_bledy.txt obok programu).</summary>
public static class OpisyBledow
{
    private static Dictionary<int, string>? _opisy;

    public static string? Opis(int kod)
    {
        // The dictionary is loaded on the first call and cached, even when it is empty.
        _opisy ??= Wczytaj();
        return _opisy.TryGetValue(kod, out var opis) ? opis : null;
    }

    private static Dictionary<int, string> Wczytaj()
    {
        var d = new Dictionary<int, string>();
        try
        {
            string plik = Path.Combine(AppContext.BaseDirectory, "posnet_bledy.txt");
            // A missing file gives an empty cached dictionary, so adding the file later has no
            // effect while the program runs.
            if (!File.Exists(plik)) return d;
            foreach (var linia in File.ReadAllLines(plik))
            {
                int r = linia.IndexOf('=');
                // A line such as "5 = text" yields key 5 and value "text"; lines without a key
                // before "=" or with a non-numeric key are skipped, and later duplicates overwrite
                // earlier ones.
                if (r > 0 && int.TryParse(linia[..r].Trim(), out var k))
                    d[k] = linia[(r + 1)..].Trim();
            }
        }
        catch { }
        // After a read error, the entries parsed so far are kept.
        return d;
    }
}
