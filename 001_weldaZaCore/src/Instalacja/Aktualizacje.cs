using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace weldaZa.Core.Instalacja;

/// <summary>
/// Wpis pliku wersji leżącego na serwerze obok instalatorów:
///
///   {
///     "beldalor":  { "wersja": "6.1.9", "plik": "beldaLorSetup_v6.1.9.exe",
///                 "sha256": "0f8e…64 znaki…", "rozmiar": 12345678,
///                 "data": "2026-07-12",
///                 "zmiany": ["linia opisu zmian", …] },
///     "weldaza": { … }, "imrest": { … }
///   }
/// </summary>
public sealed class WydanieProgramu
{
    [JsonPropertyName("wersja")] public string Wersja { get; set; } = "";
    [JsonPropertyName("plik")] public string Plik { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("rozmiar")] public long Rozmiar { get; set; }
    [JsonPropertyName("data")] public string Data { get; set; } = "";
    [JsonPropertyName("zmiany")] public List<string> Zmiany { get; set; } = new();

    /// <summary>Pełny adres pliku, wyliczony względem adresu pliku wersji.</summary>
    [JsonIgnore] public Uri? Adres { get; set; }
}

public sealed class WersjeNaSerwerze
{
    [JsonPropertyName("beldalor")] public WydanieProgramu? BeldaLor { get; set; }
    [JsonPropertyName("weldaza")] public WydanieProgramu? WeldaZa { get; set; }
    [JsonPropertyName("imrest")] public WydanieProgramu? Imrest { get; set; }
}

/// <summary>
/// Sprawdzanie i pobieranie aktualizacji, wspólne dla beldaLor, imREST i iHotela.
/// </summary>
public static class Aktualizacje
{
    /// <summary>Domyślne źródło pliku wersji.</summary>
    public const string AdresDomyslny = "https://stats.oblavik.com.pl/beldalor/wersja.json";

    /// <summary>
    /// Reads the version file within czas. The shared client has no timeout of its own, so this
    /// linked token is the only limit besides ct. An invalid address or a non-success status
    /// throws.
    /// </summary>
    public static async Task<WersjeNaSerwerze> Sprawdz(string adres, TimeSpan czas,
                                                       CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(czas);
        var baza = new Uri(adres);
        // The tick count in the query stops caches from returning an old version file. It replaces
        // any query in adres, while file entries are resolved against baza, which has no query.
        var url = new UriBuilder(baza) { Query = "t=" + DateTime.UtcNow.Ticks }.Uri;
        return Parsuj(await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false), baza);
    }

    /// <summary>
    /// A JSON body of null yields an empty object, not null. An entry with an empty file name keeps
    /// Adres null, which Pobierz rejects.
    /// </summary>
    public static WersjeNaSerwerze Parsuj(string json, Uri adresJson)
    {
        var w = JsonSerializer.Deserialize<WersjeNaSerwerze>(json) ?? new WersjeNaSerwerze();
        foreach (var wydanie in new[] { w.BeldaLor, w.WeldaZa, w.Imrest })
            if (wydanie is { Plik.Length: > 0 } p) p.Adres = new Uri(adresJson, p.Plik);
        return w;
    }

    /// <summary>
    /// Czy wersja na serwerze jest nowsza od zainstalowanej. Nierozpoznana wersja na serwerze
    /// to brak aktualizacji, nierozpoznana zainstalowana – aktualizacja.
    /// </summary>
    public static bool Nowsza(string naSerwerze, string zainstalowana)
    {
        var serwer = Wersja(naSerwerze);
        if (serwer is null) return false;
        var program = Wersja(zainstalowana);
        return program is null || serwer > program;
    }

    /// <summary>
    /// Wersja z napisu: liczy się część przed pierwszym „+", „-" lub spacją
    /// (np. „6.1.10+" → 6.1.10.0); brakujące składniki przyjmują 0.
    /// </summary>
    public static Version? Wersja(string? s)
    {
        // Version.TryParse needs at least major.minor, so "6" or an empty string gives null.
        if ((s ?? "").Split('+', '-', ' ')[0].Trim() is { } liczby
            && Version.TryParse(liczby, out var v))
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        return null;
    }

    /// <summary>
    /// Pobiera plik wydania do katalogu (domyślnie w temp) i sprawdza rozmiar oraz sumę
    /// SHA-256 podane w pliku wersji. Zwraca ścieżkę pobranego pliku.
    /// </summary>
    public static async Task<string> Pobierz(WydanieProgramu w, string? katalog = null,
        IProgress<(long pobrano, long razem)>? postep = null, CancellationToken ct = default)
    {
        if (w.Adres is null) throw new InvalidOperationException("Brak adresu pliku aktualizacji.");
        katalog ??= Path.Combine(Path.GetTempPath(), "Oblavik");
        Directory.CreateDirectory(katalog);
        var cel = Path.Combine(katalog, Path.GetFileName(w.Adres.LocalPath)); // nazwa z adresu na serwerze
        // Data goes to a side file first, so cel is replaced only after size and checksum pass.
        var tymczasowy = cel + ".pobieranie";

        // The block closes the output file before it is measured, hashed and moved.
        using (var odp = await Http.GetAsync(w.Adres, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            odp.EnsureSuccessStatusCode();
            // Without Content-Length, the total comes from the version file and may be 0.
            var razem = odp.Content.Headers.ContentLength ?? w.Rozmiar;
            using var we = await odp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var wy = File.Create(tymczasowy);
            var bufor = new byte[80 * 1024];
            long pobrano = 0;
            for (int n; (n = await we.ReadAsync(bufor, ct).ConfigureAwait(false)) > 0; )
            {
                await wy.WriteAsync(bufor.AsMemory(0, n), ct).ConfigureAwait(false);
                pobrano += n;
                postep?.Report((pobrano, razem));
            }
        }

        // Each check is skipped when the version file leaves its field empty (size 0, no sum). A
        // failed check deletes the side file before throwing.
        if (w.Rozmiar > 0 && new FileInfo(tymczasowy).Length != w.Rozmiar)
        {
            File.Delete(tymczasowy);
            throw new InvalidOperationException("Pobrany plik ma inny rozmiar niż na serwerze – spróbuj ponownie.");
        }
        // The expected sum is trimmed and compared without regard to case. Sha256 returns
        // lowercase hex.
        if (w.Sha256.Length > 0 && !Sha256(tymczasowy).Equals(w.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tymczasowy);
            throw new InvalidOperationException("Suma kontrolna pobranego pliku się nie zgadza – plik uszkodzony albo podmieniony.");
        }

        File.Move(tymczasowy, cel, true);
        return cel;
    }

    public static string Sha256(string plik)
    {
        using var strumien = File.OpenRead(plik);
        return Convert.ToHexString(SHA256.HashData(strumien)).ToLowerInvariant();
    }

    /// <summary>Bez limitu czasu (pobieranie pliku może trwać minutami).</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
}
