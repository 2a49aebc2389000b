/*
 * Implements LAN server discovery over UDP broadcast: clients send a fixed query text, servers
 * answer with a pipe-separated reply built by Odpowiedz, and Parsuj turns such a reply into a
 * SerwerWSieci. Szukaj uses AdresyRozgloszenia for targets unless given its own, then loops until
 * the deadline, resending the query every 700 ms and waiting at most 300 ms per receive. Replies
 * are keyed by IP and port so repeats collapse, and the result is sorted by computer name.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace beldaLor.Kontrakt;

/// <summary>Protokół wykrywania serwera beldaLor w sieci lokalnej (UDP broadcast).</summary>
public static class WyszukiwanieSerwera
{
    public const int PortUdp = 5081;
    public const string Pytanie = "BELDALOR-SZUKAJ|1";
    private const string Prefiks = "BELDALOR-SERWER";

    /// <summary>Format: BELDALOR-SERWER|{kontrakt}|{portHttp}|{komputer}|{restauracja}</summary>
    public static string Odpowiedz(int portHttp, string komputer, string restauracja) =>
        $"{Prefiks}|{WersjaKontraktu.Numer}|{portHttp}|{Bez(komputer)}|{Bez(restauracja)}";

    /// <summary>
    /// Pipes would split fields in Parsuj, so they become slashes and line breaks become spaces;
    /// null becomes empty, e.g. "A|B\n" becomes "A/B".
    /// </summary>
    private static string Bez(string s) => (s ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>Parsuje odpowiedź serwera. Zwraca null, gdy to nie nasz serwer.</summary>
    public static SerwerWSieci? Parsuj(string tekst, string ip)
    {
        var c = (tekst ?? "").Split('|');
        // Fields beyond the fifth are ignored.
        if (c.Length < 5 || c[0] != Prefiks) return null;
        // The contract number is only parsed here, not compared with WersjaKontraktu.Numer.
        if (!int.TryParse(c[1], out var kontrakt) || !int.TryParse(c[2], out var port)) return null;
        return new SerwerWSieci(ip, port, c[3], c[4], kontrakt);
    }

    /// <summary>Adresy rozgłoszeniowe podsieci do rozesłania zapytania + ograniczony broadcast.</summary>
    public static List<IPAddress> AdresyRozgloszenia()
    {
        // The limited broadcast address stays first; subnet broadcasts are appended after it.
        var lista = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var adr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (adr.Address.AddressFamily != AddressFamily.InterNetwork || adr.IPv4Mask is null) continue;
                    var ip = adr.Address.GetAddressBytes();
                    var maska = adr.IPv4Mask.GetAddressBytes();
                    if (maska.All(b => b == 0)) continue;
                    var bcast = new byte[4];
                    for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~maska[i]);
                    var a = new IPAddress(bcast);
                    // Interfaces on the same subnet produce equal addresses, added once.
                    if (!lista.Contains(a)) lista.Add(a);
                }
            }
        }
        catch { /* błąd odczytu interfejsów — zostają dotychczas zebrane adresy */ }
        return lista;
    }

    /// <summary>Rozsyła zapytanie i zbiera odpowiedzi przez zadany czas. Wyniki bez duplikatów.</summary>
    public static async Task<List<SerwerWSieci>> Szukaj(TimeSpan czas, IEnumerable<IPAddress>? adresy = null,
        int port = PortUdp, CancellationToken ct = default)
    {
        var znalezione = new Dictionary<string, SerwerWSieci>();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };

        var pytanie = Encoding.UTF8.GetBytes(Pytanie);
        var cele = (adresy ?? AdresyRozgloszenia()).ToList();

        var koniec = DateTime.UtcNow + czas;
        // MinValue makes the first loop pass send immediately.
        var nastepneWyslanie = DateTime.MinValue;

        while (DateTime.UtcNow < koniec && !ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= nastepneWyslanie)
            {
                foreach (var cel in cele)
                {
                    try { await udp.SendAsync(pytanie, pytanie.Length, new IPEndPoint(cel, port)); }
                    catch { }
                }
                // Resending covers lost datagrams and servers that start during the search.
                nastepneWyslanie = DateTime.UtcNow.AddMilliseconds(700);
            }

            var pozostalo = koniec - DateTime.UtcNow;
            if (pozostalo <= TimeSpan.Zero) break;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The short limit lets the loop resend on schedule and stop near the deadline; the
            // linked token also ends the wait when ct is cancelled.
            cts.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(300, pozostalo.TotalMilliseconds)));
            try
            {
                var wynik = await udp.ReceiveAsync(cts.Token);
                var ip = wynik.RemoteEndPoint.Address;
                // Normalizing keeps one key per host whether the reply arrived as IPv4 or mapped
                // IPv6.
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                var serwer = Parsuj(Encoding.UTF8.GetString(wynik.Buffer), ip.ToString());
                // A later reply from the same IP and port replaces the earlier entry.
                if (serwer != null) znalezione[serwer.Ip + ":" + serwer.Port] = serwer;
            }
            catch (OperationCanceledException) { /* upłynął krótki limit — pętla dalej */ }
            catch (SocketException) { }
        }
        return znalezione.Values.OrderBy(s => s.Komputer).ToList();
    }
}
