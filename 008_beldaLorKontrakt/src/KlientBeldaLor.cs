/*
 * Wraps an HttpClient for the beldaLor server API. Each public method builds a relative path and,
 * where needed, a request object, then hands both to the private Wyslij. Wyslij sends them as JSON
 * with the shared options and turns transport failures and non-success statuses into
 * BeldaLorException. Zaloguj stores the returned token in the client's default Authorization
 * header, so every later call carries it until Wyloguj clears it. An optional key is attached
 * once, at construction, as the X-Klucz default header. Obrazek bypasses Wyslij and reports any
 * failure as null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace beldaLor.Kontrakt;

/// <summary>
/// Klient HTTP serwera beldaLor. Po zalogowaniu żeton sesji
/// towarzyszy każdemu wywołaniu aż do wylogowania.
/// </summary>
public sealed class KlientBeldaLor : IDisposable
{
    /// <summary>
    /// Its default headers hold the key and the bearer token, so they are state shared by every
    /// call made on this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Set to true in the constructor; Dispose disposes _http only when this is true.
    /// </summary>
    private readonly bool _wlasny;
    /// <summary>Żeton sesji od zalogowania do wylogowania.
    /// Z każdym wywołaniem leci jako nagłówek – serwer wie kim jesteś.</summary>
    public string? Token { get; private set; }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// request bodies and read both success and error responses.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// BaseAddress is set in the constructor, so the null-forgiving operator holds here.
    /// </summary>
    public Uri Adres => _http.BaseAddress!;
    public KlientBeldaLor(string adres, string? klucz = null, HttpMessageHandler? handler = null)
    {
        if (!adres.EndsWith('/')) adres += "/";
        // When a handler is supplied, the client sends through it; otherwise a default handler is
        // used.
        _http = handler is null ? new() : new(handler);
        _wlasny = true;
        _http.BaseAddress = new(adres);
        // A request that runs past 30 seconds surfaces in Wyslij as TaskCanceledException and is
        // reported as the server not responding.
        _http.Timeout = TimeSpan.FromSeconds(30);
        // A null, empty or whitespace-only key adds no header; any other key is trimmed before
        // being sent.
        if (!string.IsNullOrWhiteSpace(klucz)) _http.DefaultRequestHeaders.Add("X-Klucz", klucz.Trim());
    }

    public void Dispose() { if (_wlasny) _http.Dispose(); }

    // ---- sprawdzenie połączenia --------------------------------------------
    public Task<PingDto> Ping()
        => Wyslij<PingDto>(HttpMethod.Get, "api/ping");

    // ---- stanowisko: kod + komputer → połączenie ----------------------------
    public Task<StanowiskoOdpowiedz> DolaczStanowisko(string kod, string komputer)
        => Wyslij<StanowiskoOdpowiedz>(HttpMethod.Post, "api/instalacja/stanowisko",
            new StanowiskoZadanie { Kod = kod, Komputer = komputer });

    // ---- logowanie/ wylogowywanie ---------------------------------------------------//
    public async Task<LogowanieOdpowiedz> Zaloguj(string haslo, string urzadzenie)
    {
        // If login fails, Wyslij throws here, before Token or the header change, so the previous
        // session state is left as it was.
        var odpowiedz = await Wyslij<LogowanieOdpowiedz>(HttpMethod.Post, "api/logowanie",
            new LogowanieZadanie { Haslo = haslo, Urzadzenie = urzadzenie });
        Token = odpowiedz.Token;
        // As a default header, the bearer token also goes out on Obrazek requests, which use _http
        // directly.
        _http.DefaultRequestHeaders.Authorization = new("Bearer", Token);
        return odpowiedz;
    }

    public async Task Wyloguj()
    {
        // Any exception from the logout call is swallowed, so the local session is cleared
        // whatever the server or network does.
        try { await Wyslij<WynikDto>(HttpMethod.Post, "api/wyloguj"); }
        catch { /* token już skasowany – wylogowanie i tak się udało */ }
        // The token is cleared only after the call, because the logout request itself must still
        // carry the Authorization header.
        Token = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    // ---- ekrany zamówień ---------------------------------------------------//
    public Task<EkranDto>            Ekran(string tryb, string poziom, string? biezacy = null)
        => Wyslij<EkranDto>(HttpMethod.Get, $"api/ekran/{Uri.EscapeDataString(tryb)}/{Uri.EscapeDataString(poziom)}"
            + (biezacy != null ? "?z=" + Uri.EscapeDataString(biezacy) : ""));

    public Task<List<KategoriaDto>>  Kategorie()
        => Wyslij<List<KategoriaDto>>(HttpMethod.Get, "api/kategorie");

    /// <summary>
    /// The query is built from the optional parameters: poziom "01" and szukaj "zupa" give
    /// "api/potrawy?poziom=01&amp;szukaj=zupa", and with both null the path is "api/potrawy?".
    /// </summary>
    public Task<List<PotrawaDto>>    Potrawy(string? poziom = null, string? szukaj = null)
        => Wyslij<List<PotrawaDto>>(HttpMethod.Get,
            $"api/potrawy?{(poziom != null ? "poziom=" + Uri.EscapeDataString(poziom) : "")}"
          + $"{(szukaj != null ? "&szukaj=" + Uri.EscapeDataString(szukaj) : "")}");

    // ---- zdjęcia ---------------------------------------------------//
    public Uri AdresObrazka(string bitmapa)
        => new(_http.BaseAddress!, "api/obrazek?nazwa=" + Uri.EscapeDataString(bitmapa));

    public async Task<byte[]?> Obrazek(string bitmapa)
    {
        try
        {
            // Goes straight to HttpClient, so errors are not turned into BeldaLorException; any
            // failure or non-success status yields null.
            using var r = await _http.GetAsync(AdresObrazka(bitmapa));
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    // ---- zamówienia ---------------------------------------------------//
    public Task<List<ZamowienieSkrotDto>> ZamowieniaStolika(string stolik)
        => Wyslij<List<ZamowienieSkrotDto>>(HttpMethod.Get, $"api/stoliki/{Uri.EscapeDataString(stolik)}/zamowienia");

    /// <summary>Zamówienia zalogowanego pracownika.</summary>
    public Task<List<ZamowienieSkrotDto>> MojeZamowienia()
        => Wyslij<List<ZamowienieSkrotDto>>(HttpMethod.Get, "api/zamowienia");

    /// <summary>
    /// The defaults are sent as they are, so an order opened without a reservation carries
    /// IdRezerwacji 0 and Osob 1.
    /// </summary>
    public Task<ZamowienieDto> NoweZamowienie(string stolik, int osob = 1, long idRezerwacji = 0)
        => Wyslij<ZamowienieDto>(HttpMethod.Post, "api/zamowienia",
            new NoweZamowienieZadanie { Stolik = stolik, Osob = osob, IdRezerwacji = idRezerwacji });

    // ---- rezerwacje ---------------------------------------------------//
    public Task<GrafikRezerwacjiDto> Rezerwacje(DateTime dzien)
        => Wyslij<GrafikRezerwacjiDto>(HttpMethod.Get, $"api/rezerwacje?dzien={dzien:yyyy-MM-dd}");

    public Task<RezerwacjaDto> Rezerwacja(long id)
        => Wyslij<RezerwacjaDto>(HttpMethod.Get, $"api/rezerwacje/{id}");

    /// <summary>
    /// Id 0 marks a new reservation, which is POSTed to the collection; any other Id is PUT to its
    /// own path, e.g. Id 42 goes to api/rezerwacje/42. Both carry mimoKolizji in the same body
    /// shape.
    /// </summary>
    public Task<ZapiszRezerwacjeOdpowiedz> ZapiszRezerwacje(RezerwacjaDto r, bool mimoKolizji = false)
        => r.Id == 0
            ? Wyslij<ZapiszRezerwacjeOdpowiedz>(HttpMethod.Post, "api/rezerwacje",
                new ZapiszRezerwacjeZadanie { Rezerwacja = r, MimoKolizji = mimoKolizji })
            : Wyslij<ZapiszRezerwacjeOdpowiedz>(HttpMethod.Put, $"api/rezerwacje/{r.Id}",
                new ZapiszRezerwacjeZadanie { Rezerwacja = r, MimoKolizji = mimoKolizji });

    public Task<RezerwacjaDto> StanRezerwacji(long id, string stan)
        => Wyslij<RezerwacjaDto>(HttpMethod.Post, $"api/rezerwacje/{id}/stan",
            new StanRezerwacjiZadanie { Stan = stan });

    public Task<List<WpisRezerwacjiDto>> HistoriaRezerwacji(long id)
        => Wyslij<List<WpisRezerwacjiDto>>(HttpMethod.Get, $"api/rezerwacje/{id}/historia");

    // ---- zamówienie ---------------------------------------------------//
    public Task<ZamowienieDto> Zamowienie(long id)
        => Wyslij<ZamowienieDto>(HttpMethod.Get, $"api/zamowienia/{id}");

    public Task<DodajPozycjeOdpowiedz> DodajPozycje(long id, DodajPozycjeZadanie z)
        => Wyslij<DodajPozycjeOdpowiedz>(HttpMethod.Post, $"api/zamowienia/{id}/pozycje", z);

    /// <summary>
    /// Storno is a DELETE on the item's path and returns the updated order.
    /// </summary>
    public Task<ZamowienieDto> Storno(long id, long idPozycji)
        => Wyslij<ZamowienieDto>(HttpMethod.Delete, $"api/zamowienia/{id}/pozycje/{idPozycji}");

    public Task<ZamowienieDto> OpisPozycji(long id, long idPozycji, string opis)
        => Wyslij<ZamowienieDto>(HttpMethod.Put, $"api/zamowienia/{id}/pozycje/{idPozycji}/opis",
            new TekstZadanie { Tekst = opis });

    public Task<ZamowienieDto> ZmienPozycje(long id, long idPozycji, ZmianaPozycjiZadanie z)
        => Wyslij<ZamowienieDto>(HttpMethod.Put, $"api/zamowienia/{id}/pozycje/{idPozycji}", z);

    public Task<ZamowienieDto> LiczbaOsob(long id, int osob)
        => Wyslij<ZamowienieDto>(HttpMethod.Put, $"api/zamowienia/{id}/osoby", new LiczbaZadanie { Wartosc = osob });

    public Task<WynikDto> WyslijBony(long id)
        => Wyslij<WynikDto>(HttpMethod.Post, $"api/zamowienia/{id}/bony");

    public Task<WynikDto> Zamknij(long id)
        => Wyslij<WynikDto>(HttpMethod.Post, $"api/zamowienia/{id}/zamknij");

    public Task<WynikDto> Kasuj(long id)
        => Wyslij<WynikDto>(HttpMethod.Delete, $"api/zamowienia/{id}");

    /// <summary>
    /// A GET with no body; the result comes back as WynikDto lines.
    /// </summary>
    public Task<WynikDto> RachunekProbny(long id)
        => Wyslij<WynikDto>(HttpMethod.Get, $"api/zamowienia/{id}/rachunek-probny");

    // ---- wysyłanie ---------------------------------------------------//
    private async Task<T> Wyslij<T>(HttpMethod metoda, string sciezka, object? tresc = null)
    {
        // Declared outside the try so the response remains usable after the transport-level catch
        // blocks have had their chance.
        HttpResponseMessage odp;
        try
        {
            // The request message is disposed when the try block ends, after SendAsync has
            // returned the response.
            using var zlecenie = new HttpRequestMessage(metoda, sciezka);
            // Serializing with the runtime type writes every property of the actual request class
            // rather than those of object.
            if (tresc != null) zlecenie.Content = JsonContent.Create(tresc, tresc.GetType(), options: Json);
            odp = await _http.SendAsync(zlecenie);
        }
        catch (TaskCanceledException w) { throw new BeldaLorException($"Serwer {Adres} nie odpowiada (przekroczony czas).", inner: w); }
        catch (HttpRequestException w)  { throw new BeldaLorException($"Brak połączenia z serwerem {Adres}: {w.Message}", inner: w); }

        // The response is disposed after either the error message or the success body has been
        // read.
        using (odp)
        {
            if (!odp.IsSuccessStatusCode)
            {
                // W razie błędu serwer odsyła BladDto z komunikatem
                string pomocnicza;
                // The message is chosen in order: BladDto.Komunikat, then the reason phrase, then
                // an empty string; if the body cannot be read as BladDto, the reason phrase is
                // used, falling back to the status name.
                try { pomocnicza = (await odp.Content.ReadFromJsonAsync<BladDto>(Json))?.Komunikat ?? odp.ReasonPhrase ?? ""; }
                catch { pomocnicza = odp.ReasonPhrase ?? odp.StatusCode.ToString(); }
                // Example: a 401 whose body is {"komunikat":""} leaves an empty message, because
                // ?? does not replace an empty string, so the fixed session-expired text is used
                // instead.
                if (odp.StatusCode == HttpStatusCode.Unauthorized && pomocnicza.Length == 0)
                    pomocnicza = "Sesja wygasła – zaloguj się ponownie.";
                // The status code travels with the exception, so callers can test WymagaLogowania.
                throw new BeldaLorException(pomocnicza, odp.StatusCode);
            }
            // Success bodies are read into T with the same options used for requests.
            return (await odp.Content.ReadFromJsonAsync<T>(Json))!;
        }
    }
}
