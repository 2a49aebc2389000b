/*
 * Sends receipt or report text lines to a printer by one of three routes picked from the warehouse
 * printer settings: drawing through `PrintDocument`, a RAW byte stream through the Windows
 * spooler, or direct writes to a COM/LPT device. `Wyslij` chooses the route. `Raw` and `DoPortu`
 * both use `Bajty` to turn the lines into CP1250 bytes. `Graficznie` splits the lines into pages
 * with a counter that carries over from one page to the next.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using beldaLor.Core;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Druk;

/// <summary>Drukowanie bonów fiskalnych: graficznie (drukarka Windows), jako strumień RAW, albo prościej przez port COM/LPT.</summary>
public static class DrukarkiWindows
{
    /// <summary>
    /// These are P/Invoke entry points into the spooler. `SetLastError` keeps the Win32 error code,
    /// which `Raw` reads with `Marshal.GetLastWin32Error` when a call fails.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// The sequential ANSI layout matches the DOC_INFO_1A structure that `StartDocPrinter` expects
    /// at level 1. A null `pOutputFile` sends the job to the printer instead of a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName = "";
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "RAW";
    }

    /// <summary>Drukuje linie bonu/raportu zgodnie z nastawami drukarki magazynu (startmag 26xxx). True gdy wysłano.</summary>
    public static bool Wyslij(DrukarkaBonowDane d, IReadOnlyList<string> linie, string tytul)
    {
        // Nothing is printed and false is returned when both name and port are blank. An EKRAN
        // name with `Tryb3` 0 also returns false, and POSNET with `Tryb3` 0 throws.
        var nazwa = d.Nazwa.Trim();
        if (nazwa.Length == 0 && d.Port.Trim().Length == 0) return false;
        if (nazwa.Equals("EKRAN", StringComparison.OrdinalIgnoreCase) && d.Tryb3 == 0) return false;
        if (nazwa.Equals("POSNET", StringComparison.OrdinalIgnoreCase) && d.Tryb3 == 0)
            throw new NotSupportedException("Wydruk bonów na drukarce fiskalnej POSNET nie jest jeszcze obsługiwany w wersji .NET – ustaw dla tego magazynu drukarkę Windows (startmag 26xxx).");

        var port = d.Port.Trim().ToUpperInvariant();
        // The port route is taken only when `Tryb3` is 1 and the port starts with COM or LPT. A
        // bare "COM" becomes "COM1" and "LPT" becomes "LPT1", while "COM3" stays unchanged.
        if (d.Tryb3 == 1 && (port.StartsWith("COM") || port.StartsWith("LPT")))
        {
            DoPortu(port.Length == 3 ? port + "1" : port, linie);                 // drukarka podłączona do portu szeregowego/równoległego
            return true;
        }
        // Only `Tryb3` 0 with `Tryb2` 1 goes RAW. Every other case, including `Tryb3` 1 with a
        // non-COM/LPT port, is printed graphically.
        if (d.Tryb3 == 0 && d.Tryb2 == 1) Raw(nazwa, linie, tytul);               // drukarka termiczna: RAW z tekstem w CP1250
        else Graficznie(nazwa, linie, tytul);
        return true;
    }

    /// <summary>
    /// Each line gets CRLF and three more CRLFs follow at the end, so ["A","B"] gives
    /// "A\r\nB\r\n\r\n\r\n\r\n", which is 12 bytes.
    /// </summary>
    private static byte[] Bajty(IEnumerable<string> linie)
        => Kodowanie.Cp1250.GetBytes(string.Concat(linie.Select(l => l + "\r\n")) + "\r\n\r\n\r\n");

    /// <summary>Drukowanie graficzne (zwykła drukarka Windows), czcionka stałoszerokościowa, cała zawartość na wybranej drukarce.</summary>
    public static void Graficznie(string drukarka, IReadOnlyList<string> linie, string tytul)
    {
        // `StandardPrintController` prints without the progress dialog that the default controller
        // shows.
        using var doc = new PrintDocument { DocumentName = tytul, PrintController = new StandardPrintController() };
        // An empty name leaves the default Windows printer selected.
        if (drukarka.Length > 0) doc.PrinterSettings.PrinterName = drukarka;
        if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException($"Nie znaleziono drukarki „{drukarka}”.");
        doc.DefaultPageSettings.Margins = new Margins(5, 5, 5, 5);
        using var font = new Font("Courier New", 9f);
        // `idx` lives outside the handler, so each `PrintPage` call resumes at the first line the
        // previous page did not print.
        int idx = 0;
        doc.PrintPage += (_, e) =>
        {
            float y = e.MarginBounds.Top, h = font.GetHeight(e.Graphics!);
            // A line is drawn only if its full height still fits above the bottom margin.
            while (idx < linie.Count && y + h <= e.MarginBounds.Bottom)
            {
                e.Graphics!.DrawString(linie[idx++], font, Brushes.Black, e.MarginBounds.Left, y);
                y += h;
            }
            // Setting `HasMorePages` to true makes `PrintDocument` raise `PrintPage` again for the
            // next page.
            e.HasMorePages = idx < linie.Count;
        };
        doc.Print();
    }

    /// <summary>Drukowanie bezpośrednie (RAW) na drukarce termicznej – tekst w CP1250.</summary>
    public static void Raw(string drukarka, IReadOnlyList<string> linie, string tytul)
    {
        var bytes = Bajty(linie);
        if (!OpenPrinter(drukarka, out var h, IntPtr.Zero))
            throw new InvalidOperationException($"Nie można otworzyć drukarki „{drukarka}”.");
        // The nested finally blocks release resources in reverse order (buffer, document, handle),
        // even when `WritePrinter` throws.
        try
        {
            var di = new DOCINFOA { pDocName = tytul, pDataType = "RAW" };
            if (!StartDocPrinter(h, 1, di)) throw new InvalidOperationException("StartDocPrinter: błąd " + Marshal.GetLastWin32Error());
            try
            {
                StartPagePrinter(h);
                // `WritePrinter` takes a pointer, so the bytes are copied into unmanaged memory
                // first and that memory is freed afterwards.
                IntPtr p = Marshal.AllocCoTaskMem(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    if (!WritePrinter(h, p, bytes.Length, out _)) throw new InvalidOperationException("WritePrinter: błąd " + Marshal.GetLastWin32Error());
                }
                finally { Marshal.FreeCoTaskMem(p); }
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>Drukowanie bezpośrednio na porcie (COM/LPT).</summary>
    public static void DoPortu(string port, IReadOnlyList<string> linie)
    {
        // The "\\.\" prefix opens the port in the device namespace. `FileMode.Open` requires the
        // device to exist.
        using var fs = new FileStream(@"\\.\" + port, FileMode.Open, FileAccess.Write);
        var bytes = Bajty(linie);
        fs.Write(bytes, 0, bytes.Length);
    }
}
