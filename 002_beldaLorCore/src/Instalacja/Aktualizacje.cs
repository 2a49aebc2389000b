using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beldaLor.Core.Instalacja;

/// <summary>Opis wydania programu w pliku <c>wersja.json</c> na serwerze aktualizacji.</summary>
public sealed class WydanieProgramu
{
    [JsonPropertyName("wersja")] public string Wersja { get; set; } = "";
    [JsonPropertyName("plik")] public string Plik { get; set; } = "";
    [JsonPropertyName("rozmiar")] public long Rozmiar { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("data")] public string Data { get; set; } = "";
    [JsonPropertyName("zmiany")] public List<string> Zmiany { get; set; } = new();

    /// <summary>Adres pliku – <see cref="Plik"/> względem adresu <c>wersja.json</c>.</summary>
    [JsonIgnore] public Uri? Adres { get; set; }
}

/// <summary>Plik <c>wersja.json</c> zbiorczy (beldalor/weldaza/imrest).</summary>
public sealed class WersjeNaSerwerze
{
    [JsonPropertyName("beldalor")] public WydanieProgramu? BeldaLor { get; set; }
    [JsonPropertyName("weldaza")] public WydanieProgramu? WeldaZa { get; set; }
    [JsonPropertyName("imrest")] public WydanieProgramu? Imrest { get; set; }
}

/// <summary>Sprawdzanie i pobieranie aktualizacji z serwera HTTP.</summary>
public static class Aktualizacje
{
    /// <summary>Jeden klient na proces – nagłówki i połączenia współdzielone.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan }; // limit robimy timeoutem totalnym (CancelAfter), nie per-operacja

    /// <summary>Domyślny adres pliku <c>wersja.json</c>.</summary>
    public const string AdresDomyslny = "https://stats.oblavik.com.pl/beldalor/wersja.json";

    /// <summary>
    /// Pobiera i parsuje <c>wersja.json</c> spod podanego adresu. Do adresu dokleja cache-buster, żeby nie
    /// dostać starego pliku z proxy po drodze. <see cref="OperationCanceledException"/> także po
    /// upłynięciu <paramref name="czas"/>.
    /// </summary>
    public static async Task<WersjeNaSerwerze> Sprawdz(string adres, TimeSpan czas, CancellationToken ct = default)
    {
        // The caller's token and the time limit share one source, so the whole request, body
        // included, ends in OperationCanceledException. The client's own Timeout is infinite and
        // sets no limit.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(czas);
        var baza = new Uri(adres);
        // Setting Query replaces any query already in the address. The ticks differ on every call,
        // so a proxy cannot serve a cached copy.
        var uri = new UriBuilder(baza) { Query = "t=" + DateTime.UtcNow.Ticks };
        string json = await Http.GetStringAsync(uri.Uri, cts.Token).ConfigureAwait(false);
        // The address without the cache-buster is passed on, so relative file names resolve
        // against the clean path.
        return Parsuj(json, baza);
    }

    /// <summary>Parsuje <c>wersja.json</c>; relatywne nazwy plików rozwiązywane względem adresu json.</summary>
    public static WersjeNaSerwerze Parsuj(string json, Uri adresJson)
    {
        // A JSON literal null gives an empty object, and a missing program section leaves its
        // property null. Unknown keys are ignored by the serializer's default settings.
        var w = JsonSerializer.Deserialize<WersjeNaSerwerze>(json) ?? new WersjeNaSerwerze();
        foreach (var wyd in new[] { w.BeldaLor, w.WeldaZa, w.Imrest })
            if (wyd is not null && wyd.Plik.Length > 0) wyd.Adres = new Uri(adresJson, wyd.Plik);
        return w;
    }

    /// <summary>Czy serwerowa wersja jest nowsza od zainstalowanej (nieparsowalna serwerowa ⇒ false,
    /// nieparsowalna zainstalowana ⇒ true).</summary>
    public static bool Nowsza(string naSerwerze, string zainstalowana)
    {
        Version? serwer = Wersja(naSerwerze), lokalna = Wersja(zainstalowana);
        return serwer is not null && (lokalna is null || serwer > lokalna);
    }

    /// <summary>
    /// Parsuje wersję „x.y.z+build” (odcina sufiks po „+”, „-” albo spacji) do
    /// <see cref="Version"/>; brakujące człony ⇒ 0. Pusta/nieparsowalna ⇒ <c>null</c>.
    /// </summary>
    public static Version? Wersja(string? s)
    {
        string rdzen = (s ?? "").Split('+', '-', ' ')[0].Trim();
        return !System.Version.TryParse(rdzen, out var v) ? null : new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>
    /// Pobiera plik <c>w</c>, sprawdza rozmiar i (jeżeli podane) SHA-256, zwraca ścieżkę. Plik zapisywany jest
    /// najpierw jako <c>.pobieranie</c>, potem przenoszony. <paramref name="katalog"/> domyślnie systemowy katalog
    /// tymczasowy. Zły rozmiar albo suma ⇒ plik tymczasowy usunięty, wyjątek.
    /// <paramref name="postep"/> dostaje <c>(pobrano, razem)</c> po każdym kawałku.
    /// </summary>
    public static async Task<string> Pobierz(WydanieProgramu w, string? katalog = null,
        IProgress<(long pobrano, long razem)>? postep = null, CancellationToken ct = default)
    {
        if (w.Adres is null) throw new InvalidOperationException("Brak adresu pliku aktualizacji.");
        katalog ??= Path.Combine(Path.GetTempPath(), "Oblavik");
        Directory.CreateDirectory(katalog);
        // The file name comes from the URL path only, so the query never reaches the file name.
        string cel = Path.Combine(katalog, Path.GetFileName(w.Adres.LocalPath));
        string tymczasowy = cel + ".pobieranie";
        // The using block closes the output file before the size and hash checks, so the later
        // Delete/Move can act on it. File.Create truncates a leftover .pobieranie.
        using (HttpResponseMessage odp = await Http.GetAsync(w.Adres, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            odp.EnsureSuccessStatusCode();
            // Without Content-Length the total falls back to Rozmiar, which may be 0.
            long razem = odp.Content.Headers.ContentLength ?? w.Rozmiar;
            using Stream we = await odp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var wy = File.Create(tymczasowy);
            var bufor = new byte[81920];
            long pobrano = 0;
            for (int n; (n = await we.ReadAsync(bufor, ct).ConfigureAwait(false)) > 0;)
            {
                await wy.WriteAsync(bufor.AsMemory(0, n), ct).ConfigureAwait(false);
                pobrano += n;
                postep?.Report((pobrano, razem));
            }
        }
        // Rozmiar 0 means "unknown" and skips this check.
        if (w.Rozmiar > 0 && new FileInfo(tymczasowy).Length != w.Rozmiar)
        {
            File.Delete(tymczasowy);
            throw new InvalidOperationException("Pobrany plik ma inny rozmiar niż na serwerze – spróbuj ponownie.");
        }
        // An empty hash skips verification. The server value is trimmed and compared
        // case-insensitively against the lowercase hex.
        if (w.Sha256.Length > 0 && !Sha256(tymczasowy).Equals(w.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tymczasowy);
            throw new InvalidOperationException("Suma kontrolna pobranego pliku się nie zgadza – plik uszkodzony albo podmieniony.");
        }
        // Overwrites a file of the same name from an earlier download.
        File.Move(tymczasowy, cel, overwrite: true);
        return cel;
    }

    /// <summary>SHA-256 pliku jako lowercase hex (do porównania z <see cref="WydanieProgramu.Sha256"/>).</summary>
    public static string Sha256(string plik)
    {
        using var f = File.OpenRead(plik);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }
}
