// Zastępuje drukarkę fiskalną POSNET podłączoną po TCP (protokół POSNET, z którym rozmawia PosnetTcp
// z weldaZa.Core): nasłuchuje na 127.0.0.1, przyjmuje ramki STX treść#CRC ETX (CRC-16/XMODEM treści,
// tekst w CP1250), odpowiada tak jak drukarka i wypisuje każdą odebraną ramkę na konsoli.
// Uruchomienie: dotnet posnet.dll [port]   (domyślnie 6666, jak UstawieniaFiskalne.Port)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Posnet;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 6666;
        using var drukarka = new DrukarkaPosnet(port);
        drukarka.Start();
        Console.WriteLine($"Drukarka POSNET (zastępcza) nasłuchuje na 127.0.0.1:{drukarka.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>Drukarka POSNET na gnieździe TCP: stan transakcji, liczniki, odpowiedzi na rozkazy.</summary>
public sealed class DrukarkaPosnet : IDisposable
{
    private const byte Stx = 0x02, Etx = 0x03;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TcpListener _nasluch;
    private readonly Encoding _kodowanie;
    private readonly object _blokada = new();

    private bool _otwarta;
    private long _sumaPozycji;
    private int _paragonow;
    private int _raportow;

    /// <summary>Treści odebranych ramek (rozkaz i pola rozdzielone TAB-ami), w kolejności odbioru.</summary>
    public List<string> Odebrane { get; } = [];

    /// <summary>Czy jest otwarta transakcja (po trinit, przed trend lub prncancel).</summary>
    public bool Otwarta { get { lock (_blokada) return _otwarta; } }

    /// <summary>Port 0 – wolny port wybrany przez system (odczyt z <see cref="Port"/> po Start).</summary>
    public DrukarkaPosnet(int port)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _kodowanie = Encoding.GetEncoding(1250);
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
                    TcpClient klient = _nasluch.AcceptTcpClient();
                    new Thread(() => Obsluz(klient)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }      // nasłuch zatrzymany
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Jedno połączenie: wiele ramek, aż klient je zamknie.</summary>
    private void Obsluz(TcpClient klient)
    {
        using (klient)
        {
            NetworkStream s = klient.GetStream();
            var bufor = new List<byte>();
            bool wRamce = false;
            try
            {
                int b;
                while ((b = s.ReadByte()) >= 0)
                {
                    if (b == Stx) { wRamce = true; bufor.Clear(); continue; }
                    if (!wRamce) continue;
                    if (b != Etx) { bufor.Add((byte)b); continue; }
                    wRamce = false;
                    byte[] odp = Ramka(Odpowiedz(bufor.ToArray()));
                    s.Write(odp, 0, odp.Length);
                }
            }
            catch (IOException) { }
        }
    }

    /// <summary>Treść odpowiedzi na ramkę (bez STX, ETX i sumy kontrolnej).</summary>
    private string Odpowiedz(byte[] ramka)
    {
        int krzyzyk = Array.LastIndexOf(ramka, (byte)'#');
        byte[] tresc = krzyzyk >= 0 ? ramka.Take(krzyzyk).ToArray() : ramka;
        string crc = krzyzyk >= 0 ? Encoding.ASCII.GetString(ramka, krzyzyk + 1, ramka.Length - krzyzyk - 1) : "";
        string tekst = _kodowanie.GetString(tresc);
        Console.WriteLine("< " + tekst.Replace('\t', ' ') + "#" + crc);
        if (crc != Crc16(tresc).ToString("X4", Inv))
            return "ERR\t?5\t";          // zła suma kontrolna

        string[] czesci = tekst.Split('\t');
        string rozkaz = czesci[0];
        var pola = new Dictionary<string, string>();
        foreach (string c in czesci.Skip(1).Where(c => c.Length >= 2))
            pola[c.Substring(0, 2)] = c.Substring(2);
        long Kwota(string nazwa) => pola.TryGetValue(nazwa, out string? v) && long.TryParse(v, NumberStyles.Integer, Inv, out long k) ? k : 0;

        lock (_blokada)
        {
            Odebrane.Add(tekst);
            switch (rozkaz)
            {
                case "vatget":
                    return "vatget\tva23,00\tvb8,00\tvc5,00\tvd0,00\tve100,00\tvf101,00\tvg101,00\t";
                case "rtcget":
                    return "rtcget\tda" + DateTime.Now.ToString("yyyy-MM-dd,HH:mm", Inv) + "\t";
                case "sdev":
                    return "sdev\tds0\tpe0\t";
                case "sprn":
                    return "sprn\tpr0\t";
                case "scnt":
                    return $"scnt\trd{_raportow + 1}\tbn{_paragonow}\t";
                case "trinit":
                    _otwarta = true;
                    _sumaPozycji = 0;
                    break;
                case "trline":
                    _sumaPozycji += Kwota("wa");
                    break;
                case "trend":
                    // total różny od sumy pozycji – drukarka odrzuca, transakcja zostaje otwarta
                    if (Kwota("to") != _sumaPozycji)
                        return "trend\t?2008\t";      // błąd kwoty total
                    if (_otwarta)
                        _paragonow++;
                    _otwarta = false;
                    break;
                case "prncancel":
                    _otwarta = false;
                    break;
                case "dailyrep":
                    _raportow++;
                    _paragonow = 0;
                    break;
            }
            // trinit, trline, trpayment, trend, prncancel, dailyrep, rozkaz NIP: potwierdzenie samą nazwą
            return rozkaz + "\t";
        }
    }

    private byte[] Ramka(string tresc)
    {
        byte[] t = _kodowanie.GetBytes(tresc);
        return [Stx, .. t, (byte)'#', .. Encoding.ASCII.GetBytes(Crc16(t).ToString("X4", Inv)), Etx];
    }

    /// <summary>CRC-16/XMODEM: wielomian 0x1021, wartość początkowa 0, bez odbicia bitów.</summary>
    private static ushort Crc16(byte[] dane)
    {
        ushort crc = 0;
        foreach (byte b in dane)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    public void Dispose() => _nasluch.Stop();
}
