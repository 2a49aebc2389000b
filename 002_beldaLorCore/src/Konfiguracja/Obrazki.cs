namespace beldaLor.Core.Konfiguracja;

/// <summary>
/// Wyszukiwanie plików obrazków – najpierw <see cref="UstawieniaProgramu.KatalogObrazkow"/>, potem
/// katalog programu, katalog ini i katalog aplikacji (także ich podkatalog jpg).
/// Zarówno wpisy ze ścieżką, jak i sama nazwa (S149.jpg).
/// </summary>
public static class Obrazki
{
    private static readonly string[] Rozszerzenia = { ".jpg", ".jpeg", ".bmp", ".png", ".gif", ".tif", ".tiff", ".ico" };

    /// <summary>Bazy, w których szukamy obrazków, w kolejności pierwszeństwa, bez powtórzeń.</summary>
    public static IEnumerable<string> Bazy(UstawieniaProgramu u)
        => new[] { u.KatalogObrazkow, u.Sciezka, u.KatalogIni, AppContext.BaseDirectory }
            .Select(s => (s ?? "").Trim().Trim('"')).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Znajduje plik bitmapy po wpisie (nazwa, ścieżka, mieszana składnia).</summary>
    public static string? Znajdz(UstawieniaProgramu u, string bitmapa)
    {
        string wpis = (bitmapa ?? "").Trim().Trim('"');
        if (wpis.Length == 0) return null;
        try
        {
            // An absolute path is used only if the file exists; otherwise its file name is
            // searched in the bases.
            if (Path.IsPathRooted(wpis) && File.Exists(wpis)) return wpis;
            // Both slash kinds are normalized first, so GetFileName takes the last part of
            // mixed-syntax entries too.
            string nazwa = Path.GetFileName(wpis.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar));
            string wzgl = wpis.Replace('\\', Path.DirectorySeparatorChar);
            foreach (string baza in Bazy(u))
                foreach (string plik in new[] { Path.Combine(baza, "jpg", wzgl), Path.Combine(baza, wzgl),
                                                Path.Combine(baza, "jpg", nazwa), Path.Combine(baza, nazwa) })
                    if (File.Exists(plik)) return plik;
        }
        catch { /* błędna ścieżka oznacza brak pliku */ }
        return null;
    }

    /// <summary>Czy plik wygląda na bitmapę (po rozszerzeniu).</summary>
    public static bool JestObrazkiem(string plik) => Rozszerzenia.Contains(Path.GetExtension(plik).ToLowerInvariant());

    /// <summary>Typ MIME na podstawie rozszerzenia pliku.</summary>
    public static string TypMime(string plik) => Path.GetExtension(plik).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };
}
