/*
 * Opens a Windows serial port through the Win32 API and sets it to 8 data bits, one stop bit, and
 * the given speed and parity. Wyslij purges both port buffers and then writes a whole frame,
 * treating a partial write as an error. Czytaj returns whatever bytes arrive within about 100 ms,
 * or 0. The single handle is created in the constructor and released by Dispose; on any other OS
 * the constructor throws.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace beldaLor.Core.Fiskalne;

/// <summary>Kanał portu szeregowego – drukarki Posnet podłączone bezpośrednio do komputera kasowego.</summary>
public sealed class KanalCom : KanalStrumieniowy
{
    private readonly SafeFileHandle _h;

    public override string Opis { get; }

    public KanalCom(string port, int predkosc = 9600, int parzystosc = 1)
    {
        Opis = $"{port} {predkosc}";
        if (!OperatingSystem.IsWindows())
            throw new FiskalnaException("Port szeregowy jest obsługiwany tylko w Windows.");
        // The \\.\ device prefix lets names such as COM10 open. Sharing mode 0 opens the port
        // exclusively, so a port held by another program fails here.
        _h = CreateFile("\\\\.\\" + port, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (_h.IsInvalid)
            throw new FiskalnaException($"Nie można otworzyć portu {port} (błąd {Marshal.GetLastWin32Error()}) – " +
                                        "sprawdź, czy drukarka jest podłączona i czy port nie jest zajęty przez inny program.");
        // DCBlength must carry the struct size. GetCommState fills in the current settings, so
        // only the fields set below change.
        var dcb = new Dcb { DCBlength = (uint)Marshal.SizeOf<Dcb>() };
        GetCommState(_h, ref dcb);
        dcb.BaudRate = (uint)predkosc;
        dcb.ByteSize = 8;
        dcb.StopBits = 0; // jeden bit stopu
        // For example, parzystosc 1 or any value other than 2 or 3 gives 0.
        dcb.Parity = (byte)(parzystosc == 2 ? 1 : parzystosc == 3 ? 2 : 0);  // brak / nieparzysta / parzysta
        // Binary + DtrControl(=1) + RtsControl(=1)
        dcb.Flags = 0x0001 | 0x0010 | 0x1000;
        if (!SetCommState(_h, ref dcb))
        {
            // The handle is released before throwing because a failed constructor leaves no object
            // whose Dispose could do it.
            _h.Dispose();
            throw new FiskalnaException("Nie można ustawić parametrów portu " + port + ".");
        }
        // odczyt nieblokujący (100 ms), zapis z przekroczeniem 5 s
        var to = new CommTimeouts { ReadIntervalTimeout = uint.MaxValue, ReadTotalTimeoutConstant = 100, WriteTotalTimeoutConstant = 5000 };
        SetCommTimeouts(_h, ref to);
    }

    public override void Wyslij(byte[] ramka)
    {
        // Dropping stale bytes first means what is read afterwards can only be a reply to this
        // frame.
        PurgeComm(_h, 0x0004 | 0x0008);           // odbiornik i nadajnik
        WyczyscZaleglosci();
        if (!WriteFile(_h, ramka, ramka.Length, out var zapisano, IntPtr.Zero) || zapisano != ramka.Length)
            throw new FiskalnaException($"Błąd zapisu do portu {Opis} (błąd {Marshal.GetLastWin32Error()}).");
    }

    protected override int Czytaj(byte[] bufor)
    {
        // zwraca 0 także przy przekroczeniu ReadTotalTimeoutConstant (brak odpowiedzi w ciągu 100 ms)
        return ReadFile(_h, bufor, bufor.Length, out var n, IntPtr.Zero) ? n : 0;
    }

    public override void Dispose() => _h.Dispose();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec,
                                                    uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetCommState(SafeFileHandle h, ref Dcb dcb);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommState(SafeFileHandle h, ref Dcb dcb);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle h, ref CommTimeouts t);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PurgeComm(SafeFileHandle h, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h, byte[] buf, int n, out int written, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int read, IntPtr ov);

    /// <summary>
    /// Field order and sizes must match the Win32 COMMTIMEOUTS layout, since the struct is passed
    /// by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CommTimeouts
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    /// <summary>
    /// Mirrors the Win32 DCB layout field for field; its single-bit settings are packed into Flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Dcb
    {
        public uint DCBlength;
        public uint BaudRate;
        public uint Flags;
        public ushort wReserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public ushort wReserved1;
    }
}
