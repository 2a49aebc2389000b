using System.Net;
using System.Text;
using System.Text.Json;
using weldaZa.Core.Kreatory;

namespace weldaZa.Wspolne;

/// <summary>
/// Dołączanie tego komputera jako stanowiska: kod z komputera głównego (Narzędzia › Dodaj stanowisko)
/// wysyłany do serwera stanowisk i pokojowych, w odpowiedzi ustawienia połączenia z bazą hotelu.
/// </summary>
public static class DolaczanieStanowiska
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="adres">Adres serwera komputera głównego, np. <c>http://192.168.1.10:5090</c>.</param>
    /// <exception cref="BlednyKodException">Serwer odrzucił kod (błędny, wygasły albo wyczerpane próby).</exception>
    public static async Task<StanowiskoOdpowiedz> Dolacz(string adres, string kod, string komputer)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var tresc = JsonSerializer.Serialize(new StanowiskoZadanie { Kod = kod.Trim(), Komputer = komputer }, Json);
        using var odp = await http.PostAsync(adres.TrimEnd('/') + "/api/instalacja/stanowisko",
            new StringContent(tresc, Encoding.UTF8, "application/json"));
        var odpowiedz = await odp.Content.ReadAsStringAsync();
        if (odp.StatusCode == HttpStatusCode.Forbidden)
            throw new BlednyKodException(Komunikat(odpowiedz) ?? "Kod jest błędny albo wygasł. Wygeneruj nowy kod na komputerze głównym.");
        if (!odp.IsSuccessStatusCode)
            throw new InvalidOperationException(Komunikat(odpowiedz) ?? $"Serwer odpowiedział: {(int)odp.StatusCode} {odp.ReasonPhrase}");
        return JsonSerializer.Deserialize<StanowiskoOdpowiedz>(odpowiedz, Json)
               ?? throw new InvalidOperationException("Pusta odpowiedź komputera głównego.");
    }

    /// <summary>Komunikat błędu z odpowiedzi <c>{"komunikat": …}</c>; null, gdy go nie ma.</summary>
    private static string? Komunikat(string odpowiedz)
    {
        try
        {
            using var d = JsonDocument.Parse(odpowiedz);
            return d.RootElement.TryGetProperty("komunikat", out var k) && k.GetString() is { Length: > 0 } s ? s : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>Komputer główny odrzucił kod dołączania stanowiska; komunikat jest dla użytkownika.</summary>
public sealed class BlednyKodException(string message) : Exception(message);
