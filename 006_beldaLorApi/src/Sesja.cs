using beldaLor.Core.Model;

namespace beldaLor.Api;

/// <summary>Sesja logowania pracownika. W pamięci przechowujemy też czas ostatniego użycia (do bezczynności).</summary>
internal sealed class Sesja
{
    public required Pracownik Pracownik { get; init; }
    public string Urzadzenie { get; init; } = "";
    /// <summary>
    /// Mutable so each use can refresh the idle timestamp; uses local time.
    /// </summary>
    public DateTime Ostatnio { get; set; } = DateTime.Now;
}
