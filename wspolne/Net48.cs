// Członkowie Windows Forms i Environment z .NET 5+, których nie ma w .NET Framework 4.8 (Mono):
// SetHighDpiMode, HighDpiMode, TextBox.PlaceholderText, Environment.TickCount64.
#if NETFRAMEWORK
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Net48Rozszerzenia
    {
        private static readonly ConditionalWeakTable<TextBox, string> _podpowiedzi = new();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        extension(Application)
        {
            // .NET Framework ustawia DPI z manifestu; tu nie ma czego zmieniać.
            public static bool SetHighDpiMode(HighDpiMode tryb) => false;
        }

        extension(TextBox t)
        {
            public string PlaceholderText
            {
                get => _podpowiedzi.TryGetValue(t, out var s) ? s : "";
                set
                {
                    _podpowiedzi.Remove(t);
                    _podpowiedzi.Add(t, value ?? "");
                    if (!Windows) return;
                    if (t.IsHandleCreated) SendMessage(t.Handle, 0x1501, (IntPtr)1, value ?? "");
                    else t.HandleCreated += (_, _) => SendMessage(t.Handle, 0x1501, (IntPtr)1, t.PlaceholderText);
                }
            }
        }

        extension(Environment)
        {
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }
    }
}
#endif
