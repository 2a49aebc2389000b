/*
 * Serves files over HTTP on loopback for tests. A background thread handles one connection at a
 * time: it reads the request line, skips the headers, and answers with the named file from the
 * aktualizacje folder, or an empty 404. Dispose stops the listener, which ends the thread.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Testy;

/// <summary>
/// Serwer HTTP aktualizacji na 127.0.0.1 (wolny port): podaje pliki z folderu aktualizacje obok testów
/// (wersja.json i instalator ze stubs/aktualizacje), brakujące jako 404.
/// </summary>
internal sealed class SerwerAktualizacji : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which Adres reads after Start.
    /// </summary>
    private readonly TcpListener _serwer = new(IPAddress.Loopback, 0);

    public string Adres { get; }

    public SerwerAktualizacji()
    {
        _serwer.Start();
        Adres = $"http://127.0.0.1:{((IPEndPoint)_serwer.LocalEndpoint).Port}/";
        var pliki = Path.Combine(AppContext.BaseDirectory, "aktualizacje");
        new Thread(() =>
        {
            while (true)
            {
                TcpClient k;
                // After Stop, AcceptTcpClient throws, so the loop ends.
                try { k = _serwer.AcceptTcpClient(); } catch { return; }
                using (k)
                using (var s = k.GetStream())
                {
                    var czytnik = new StreamReader(s, Encoding.ASCII);
                    var zadanie = czytnik.ReadLine() ?? "";
                    while (czytnik.ReadLine() is { Length: > 0 }) { }
                    // Only the last path segment is used, so "GET /x/wersja.json" maps to
                    // aktualizacje/wersja.json.
                    var plik = Path.Combine(pliki, Path.GetFileName(new Uri(new Uri(Adres), zadanie.Split(' ')[1]).LocalPath));
                    var tresc = File.Exists(plik) ? File.ReadAllBytes(plik) : [];
                    var naglowek = Encoding.ASCII.GetBytes($"HTTP/1.1 {(File.Exists(plik) ? "200 OK" : "404 Not Found")}\r\n" +
                        $"Content-Length: {tresc.Length}\r\nConnection: close\r\n\r\n");
                    s.Write(naglowek, 0, naglowek.Length);
                    s.Write(tresc, 0, tresc.Length);
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => _serwer.Stop();
}
