/*
 * Serves the waiter phones over an ASP.NET Core HTTP JSON API. It covers login, hall and menu
 * screens, orders and their items, kitchen tickets, trial bills, reservations and the pairing of
 * new workstations, plus a UDP responder that lets phones find the server on the network. Zbuduj
 * creates the web application and Mapuj registers two middlewares before the routes: the traffic
 * preview first, then a handler that turns exceptions into status codes. Almost every route first
 * calls S, which looks up the bearer token in the shared concurrent session dictionary and
 * refreshes the session's last-use time. Order routes then go through Zamowienie and Pozycja to
 * confirm that the order and item exist and that the employee may touch them before anything
 * changes. Ticket printing is serialized by a lock and reported back through Wynik.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using beldaLor.Core.Instalacja;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Core.Sala;
using beldaLor.Kontrakt;
using beldaLor.Core.Repozytoria;
using beldaLor.Core.Dane;

namespace beldaLor.Api;

/// <summary>
/// Serwer HTTP dla telefonów obsługi: logowanie, ekrany sali i menu, zamówienia, bony, rachunek próbny i rezerwacje.
/// Wszystko, co użytkownik widzi w telefonie, liczą klasy wspólne ze stanowiskiem.
/// </summary>
public sealed class SerwerTelefonow
{
    /// <summary>
    /// Shared context that every handler reads: settings, the Sala order and screen store,
    /// repositories, parameters, the journal and ticket printing.
    /// </summary>
    private readonly Kontekst _k;
    /// <summary>
    /// Server options used here: listen address, device key (an empty key turns the check off),
    /// session lifetime and the workstation used for tickets.
    /// </summary>
    private readonly OpcjeSerwera _o;
    /// <summary>
    /// Open sessions keyed by their hex token. The dictionary is concurrent because requests run in
    /// parallel. Entries go away on logout or in the expiry sweep during a later login.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sesja> _sesje = new();
    /// <summary>
    /// Callback that prints one ticket: printer data, text lines and title in, true when it
    /// printed. It is called only from inside DrukujBony.
    /// </summary>
    private readonly Func<DrukarkaBonowDane, IReadOnlyList<string>, string, bool> _druk;
    /// <summary>
    /// Logging sink. It defaults to a no-op lambda, so every call site can log without a null
    /// check.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Held around every ticket print, so two requests never print concurrently.
    /// </summary>
    private readonly object _blokadaDruku = new();
    /// <summary>Ile znaków pokazywać w podglądzie ruchu, gdy podgląd nie jest pełny (hasła i tokeny i tak się maskują).</summary>
    public int DlugoscPodgladu { get; set; } = 600;

    /// <summary>Dołączanie stanowisk odbywa się pojedynczo.</summary>
    private readonly object _blokadaParowania = new();

    /// <summary>
    /// Only stores its dependencies. Nothing listens until the caller runs the application returned
    /// by Zbuduj.
    /// </summary>
    public SerwerTelefonow(Kontekst k, OpcjeSerwera o, Func<DrukarkaBonowDane, IReadOnlyList<string>, string, bool> druk,
        Action<string>? log = null)
    {
        _k = k;
        _o = o;
        _druk = druk;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Podglad switches PodgladPolecen on. PodgladPelny stops Tresc from cutting long bodies to
    /// DlugoscPodgladu characters.
    /// </summary>
    public bool Podglad { get; set; }
    public bool PodgladPelny { get; set; }

    /// <summary>Kto ma otwartą sesję – do żywego licznika w programie. Bez haseł i tokenów.</summary>
    public IReadOnlyList<string> OpisSesji() => _sesje.Values
        .OrderBy(s => s.Pracownik.Id)
        .Select(s => $"{s.Pracownik.Id} {s.Pracownik.Nazwisko} {s.Pracownik.Imie}".Trim() +
                     $"  urządzenie: {s.Urzadzenie}  ostatnio: {s.Ostatnio:HH:mm:ss}")
        .ToList();

    /// <summary>
    /// Counts every stored session, including expired ones not yet swept by a login.
    /// </summary>
    public int Sesje => _sesje.Count;

    /// <summary>
    /// Builds but does not start the web application; the caller runs it. Logging is limited to
    /// warnings, and JSON uses the clients' property naming so field names match on both sides.
    /// </summary>
    public WebApplication Zbuduj(string[] args = null)
    {
        // A null args becomes an empty array.
        var builder = WebApplication.CreateSlimBuilder(args ?? System.Array.Empty<string>());
        builder.WebHost.UseUrls(_o.Adres);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Te same nazwy pól co w klientach.
        builder.Services.ConfigureHttpJsonOptions(j =>
            j.SerializerOptions.PropertyNamingPolicy = KlientBeldaLor.Json.PropertyNamingPolicy);

        var app = builder.Build();
        Mapuj(app);
        return app;
    }

    private void Mapuj(WebApplication app)
    {
        // The preview is registered first, so it wraps the error middleware and also sees error
        // bodies written by it.
        app.Use(PodgladPolecen);
        // Maps exceptions to HTTP replies. BladApi carries its own status,
        // InvalidOperationException becomes 400 with its message, and anything else is logged with
        // its stack trace and returned as 500.
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (BladApi ex)
            {
                await Blad(ctx, ex.Status, ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                await Blad(ctx, 400, ex.Message);
            }
            catch (Exception ex)
            {
                _log($"Błąd {ctx.Request.Method} {ctx.Request.Path}: {ex}");
                await Blad(ctx, 500, "Błąd serwera: " + ex.Message);
            }
        });

        // ---------------------------------------------------------------- ping i logowanie
        // ping NIE sprawdza klucza urządzenia.
        _ = app.MapGet("/api/ping", () => new PingDto
        {
            Wersja = typeof(SerwerTelefonow).Assembly.GetName().Version?.ToString() ?? "",
            Restauracja = _k.Ustawienia.Naglowek.FirstOrDefault() ?? "",
            WymagaKlucza = _o.Klucz.Length > 0
        });

        // Tu NIE sprawdza się klucza urządzenia – dołączenie chroni kod parowania.
        _ = app.MapPost("/api/instalacja/stanowisko", (HttpContext ctx, StanowiskoZadanie z)
            => DolaczStanowisko(ctx, z));

        // Login needs no session. The device key is checked inside Zaloguj.
        _ = app.MapPost("/api/logowanie", (HttpContext ctx, LogowanieZadanie z) => Zaloguj(ctx, z));
        _ = app.MapPost("/api/wyloguj", (HttpContext ctx) =>
        {
            // Logout always answers with an empty result, even for a missing or unknown token.
            var t = Token(ctx);
            if (t != null) _sesje.TryRemove(t, out _);
            return new WynikDto();
        });

        // ------------------------------------------------------------------ obrazki potraw
        // Bez tokenu. Plik wyszukuje Obrazki.Znajdz po nazwie obrazka, a oddawane są tylko obrazki.
        _ = app.MapGet("/api/obrazek", (string nazwa) =>
        {
            // Obrazki.Znajdz resolves the name to a path. The file is sent only when it exists and
            // JestObrazkiem accepts it; otherwise the reply is 404.
            var sciezka = Obrazki.Znajdz(_k.Ustawienia, nazwa);
            return sciezka != null && Obrazki.JestObrazkiem(sciezka)
                ? Results.File(sciezka, Obrazki.TypMime(sciezka))
                : Results.NotFound();
        });

        // ------------------------------------------------------------------ ekran sali i menu
        _ = app.MapGet("/api/ekran/{tryb}/{poziom}", (HttpContext ctx, string tryb, string poziom,
            string? z) => Ekran(S(ctx), tryb, poziom, z));
        _ = app.MapGet("/api/kategorie", (HttpContext ctx) => Kategorie(S(ctx)));

        // ------------------------------------------------------------------ rezerwacje
        _ = app.MapGet("/api/rezerwacje", (HttpContext ctx, string dzien) => Grafik(S(ctx), dzien));
        // Reading one reservation needs a valid session. Rezerwacja turns a missing id into 404.
        _ = app.MapGet("/api/rezerwacje/{id:long}", (HttpContext ctx, long id) =>
        {
            // Called only for its side effect: it rejects a missing or expired session and
            // refreshes the last-use time.
            S(ctx);
            return Dto(Rezerwacja(id));
        });
        _ = app.MapGet("/api/rezerwacje/{id:long}/historia", (HttpContext ctx, long id) =>
        {
            S(ctx);
            // Called only to raise 404 for an unknown id, so a missing reservation is not reported
            // as an empty history.
            Rezerwacja(id);
            return _k.Rezerwacje.Historia(id)
                .Select(w => new WpisRezerwacjiDto
                {
                    IdRezerwacji = w.IdRezerwacji, Data = w.Data, Kto = w.Kto, Pracownik = w.Pracownik,
                    Skad = w.Skad, Akcja = w.Akcja, Opis = w.Opis
                })
                .ToList();
        });
        // Zapis wymaga uprawnienia do rezerwacji.
        _ = app.MapPost("/api/rezerwacje", (HttpContext ctx, ZapiszRezerwacjeZadanie z) => ZapiszRezerwacje(S(ctx), 0, z));
        // PUT passes the real id, while the POST above passes 0, which ZapiszRezerwacje treats as
        // a new reservation.
        _ = app.MapPut("/api/rezerwacje/{id:long}", (HttpContext ctx, long id, ZapiszRezerwacjeZadanie z)
            => ZapiszRezerwacje(S(ctx), id, z));
        _ = app.MapPost("/api/rezerwacje/{id:long}/stan", (HttpContext ctx, long id, StanRezerwacjiZadanie z) =>
        {
            // State change: permission check, then existence check, then the repository call and a
            // log line naming the employee and device.
            var sesja = S(ctx);
            WymagajRezerwacji(sesja);
            Rezerwacja(id);
            // A null state becomes an empty string; otherwise it is trimmed and upper-cased, so "
            // p " is sent as "P".
            var stan = (z.Stan ?? "").Trim().ToUpperInvariant();
            // The last argument is 0 here, where NoweZamowienie passes the id of the order it just
            // created.
            var r = _k.Rezerwacje.ZmienStan(id, stan, sesja.Pracownik.Id, Skad(sesja), 0);
            _log($"Rezerwacja nr {id} – {StanRezerwacji.Nazwa(stan)}: {r.Opis}  [{Kto(sesja)}]");
            return Dto(r);
        });

        _ = app.MapGet("/api/potrawy", (HttpContext ctx, string? poziom, string? szukaj)
            => Potrawy(S(ctx), poziom, szukaj));

        // -------------------------------------------- zamówienia (to samo źródło co ekran: Kontekst.Sala)
        _ = app.MapGet("/api/stoliki/{stolik}/zamowienia", (HttpContext ctx, string stolik)
            => Skroty(_k.Sala.ZamowieniaStolika(stolik, _k.Ustawienia.Filia, S(ctx).Pracownik)));
        // Lists the logged-in employee's orders in the configured branch.
        _ = app.MapGet("/api/zamowienia", (HttpContext ctx) => Skroty(_k.Sala.ZamowieniaPracownika(S(ctx).Pracownik, _k.Ustawienia.Filia)));
        _ = app.MapPost("/api/zamowienia", (HttpContext ctx, NoweZamowienieZadanie z) => NoweZamowienie(S(ctx), z));
        _ = app.MapGet("/api/zamowienia/{id:long}", (HttpContext ctx, long id) => Dto(Zamowienie(S(ctx), id)));
        _ = app.MapPost("/api/zamowienia/{id:long}/pozycje", (HttpContext ctx, long id, DodajPozycjeZadanie z)
            => DodajPozycje(S(ctx), id, z));
        // Deleting an item: Zamowienie checks access, Pozycja returns 404 if the item has already
        // gone, and then Sala decides whether to remove or correct it.
        _ = app.MapDelete("/api/zamowienia/{id:long}/pozycje/{pid:long}", (HttpContext ctx, long id, long pid) =>
        {
            var zam = Zamowienie(S(ctx), id);
            Pozycja(zam, pid);
            _k.Sala.UsunLubKoryguj(pid);
            // Dto re-reads the items from Sala, so the reply shows the change even though zam was
            // loaded before it.
            return Dto(zam);
        });
        _ = app.MapPut("/api/zamowienia/{id:long}/pozycje/{pid:long}/opis", (HttpContext ctx, long id, long pid, TekstZadanie t) =>
        {
            var zam = Zamowienie(S(ctx), id);
            Pozycja(zam, pid);
            // A null text clears the description to an empty string.
            _k.Sala.UstawOpisPozycji(pid, (t.Tekst ?? "").Trim());
            return Dto(zam);
        });
        // Kolejność wydania, opis i ilość pozycji.
        _ = app.MapPut("/api/zamowienia/{id:long}/pozycje/{pid:long}", (HttpContext ctx, long id, long pid,
            ZmianaPozycjiZadanie z) =>
        {
            var zam = Zamowienie(S(ctx), id);
            Pozycja(zam, pid);
            // Every field is optional and only the non-null ones are applied, in this order. A
            // Kolejnosc outside 0–9, such as 10, is rejected before anything is changed. Opis and
            // Ilosc are passed on without range checks here.
            if (z.Kolejnosc is { } k)
            {
                if (k < 0 || k > 9) throw new BladApi("Niepoprawna kolejność wydawania.", 400);
                _k.Sala.UstawKolejnoscPozycji(pid, k);
            }
            if (z.Opis != null) _k.Sala.UstawOpisPozycji(pid, z.Opis.Trim());
            if (z.Ilosc is { } il) _k.Sala.ZmienIloscPozycji(pid, il);
            return Dto(zam);
        });
        // Ilość osób przy zamówieniu.
        _ = app.MapPut("/api/zamowienia/{id:long}/osoby", (HttpContext ctx, long id, LiczbaZadanie l) =>
        {
            var zam = Zamowienie(S(ctx), id);
            // The person count is checked after the int cast and must be 1–1000. Otherwise the
            // reply is 400 and nothing is stored.
            var osob = (int)l.Wartosc;
            if (osob < 1 || osob > 1000) throw new BladApi("Niepoprawna ilość osób.", 400);
            _k.Sala.UstawOsoby(zam.Id, osob);
            // The order is loaded again so the reply carries the new person count. This calls S a
            // second time.
            return Dto(Zamowienie(S(ctx), id));
        });
        _ = app.MapPost("/api/zamowienia/{id:long}/bony", (HttpContext ctx, long id) =>
        {
            var s = S(ctx);
            var zam = Zamowienie(s, id);
            // Passing the order id makes Wynik attach the refreshed order to the reply.
            return Wynik(DrukujBony(s, zam), zam.Id);
        });
        _ = app.MapPost("/api/zamowienia/{id:long}/zamknij", (HttpContext ctx, long id) =>
        {
            var s = S(ctx);
            // An order that is already gone returns an empty result instead of the 404 that
            // Zamowienie would raise, so closing twice is not an error.
            if (_k.Sala.Pobierz(id) == null) return new WynikDto();
            var zam = Zamowienie(s, id);
            // Pending tickets are printed first. UsunJesliPuste then handles the order, and the
            // reply carries no order because it may no longer exist.
            var bony = DrukujBony(s, zam);
            _k.Sala.UsunJesliPuste(id);
            return Wynik(bony, null);
        });
        _ = app.MapDelete("/api/zamowienia/{id:long}", (HttpContext ctx, long id) =>
        {
            var s = S(ctx);
            var zam = Zamowienie(s, id);
            // Order of steps: mark for deletion, print the remaining tickets, delete, then write
            // the journal entry naming the employee and device.
            _k.Sala.OznaczKasowanie(zam.Id);
            // bony przed usunięciem
            var bony = DrukujBony(s, zam);
            _k.Sala.UsunZamowienie(zam.Id);
            _k.Dziennik.Zapisz(s.Pracownik.Id, Kontekst.Zdarzenia.UsuniecieZamowienia, zam.Id,
                $"Usunięcie zamówienia nr:{zam.Id} (telefon {s.Urzadzenie})");
            return Wynik(bony, null);
        });

        // -------------------------------------------- rachunek próbny
        _ = app.MapGet("/api/zamowienia/{id:long}/rachunek-probny", (HttpContext ctx, long id) =>
        {
            var s = S(ctx);
            var zam = Zamowienie(s, id);
            // The bill lines come from the header, the configured trial-bill name, the order, its
            // current items and the employee. The journal records the guest discount with two
            // decimals.
            var linie = RachunekProbny.Linie(_k.Ustawienia.Naglowek, _k.Parametry.NazwaRachunkuProbnego(),
                zam, _k.Sala.Pozycje(zam.Id), s.Pracownik);
            _k.Dziennik.Zapisz(s.Pracownik.Id, Kontekst.Zdarzenia.RachunekProbny, zam.Id,
                $"Rach. próbny (telefon), upust:{zam.UpustGoscia:0.00}%");
            return new WynikDto { Linie = linie, Zamowienie = Dto(zam) };
        });
    }

    // ================================================================== parowanie stanowisk
    private static Task Blad(HttpContext ctx, int status, string komunikat)
    {
        // Once the response has started, the status cannot change, so the error is dropped
        // silently.
        if (ctx.Response.HasStarted) return Task.CompletedTask;
        ctx.Response.StatusCode = status;
        // Uses the same JSON options as the clients, so BladDto arrives with the field names they
        // expect.
        return ctx.Response.WriteAsJsonAsync(new BladDto { Komunikat = komunikat }, KlientBeldaLor.Json);
    }

    /// <summary>
    /// Pairs a new workstation. The lock makes the code check and the number allocation one step
    /// per request, so two concurrent attempts on this server cannot receive the same number.
    /// </summary>
    private StanowiskoOdpowiedz DolaczStanowisko(HttpContext ctx, StanowiskoZadanie z)
    {
        var parowanie = new ParowanieStanowisk(_k.Baza, _k.Parametry);
        lock (_blokadaParowania)
        {
            // A wrong code is logged with the caller's address and answered with 403. The 1.5 s
            // pause happens while the lock is held, so other pairing attempts wait behind it.
            if (!parowanie.Sprawdz(z.Kod))
            {
                _log($"Dołączanie stanowiska {z.Komputer} ({ctx.Connection.RemoteIpAddress}): błędny kod");
                Thread.Sleep(1500);   // odstraszanie zgadywania kodu
                throw new BladApi("Kod jest błędny albo nieaktualny – na komputerze głównym wybierz w beldaLor: " +
                                  "Nadzór → Dodaj stanowisko i wpisz pokazany kod.", 403);
            }

            // Adres bazy dla nowego stanowiska: gdy baza jest lokalna, podaje się adres, na który przyszło połączenie.
            var ip = ctx.Connection.LocalIpAddress;
            if (ip != null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            var host = _k.Baza.Ustawienia.Host.Trim();
            if (host.Length == 0 || host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.StartsWith("127.", StringComparison.Ordinal) || host == "::1")
                host = ip?.ToString() ?? host;

            // The next station number is chosen with this workstation's own number passed in.
            var numer = parowanie.NastepneStanowisko(_k.Ustawienia.Stanowisko);
            _log($"Dołączono stanowisko nr {numer}: {z.Komputer} ({ctx.Connection.RemoteIpAddress})");
            _k.Dziennik.Zapisz(0, 1, numer, $"Nowe stanowisko {numer}: {z.Komputer}".Trim());

            // The reply carries the database connection settings, including user and password, the
            // assigned station number, and the branch, with "0" when the branch setting is empty.
            return new StanowiskoOdpowiedz
            {
                Host = host,
                Komputer = Environment.MachineName,
                Port = _k.Baza.Ustawienia.Port,
                Baza = _k.Baza.Ustawienia.Baza,
                Uzytkownik = _k.Baza.Ustawienia.Uzytkownik,
                Haslo = _k.Baza.Ustawienia.Haslo,
                CharSet = _k.Baza.Ustawienia.CharSet,
                Przekoduj = _k.Baza.Ustawienia.PrzekodujLatin1NaCp1250,
                Stanowisko = numer,
                Filia = _k.Ustawienia.Filia.Length > 0 ? _k.Ustawienia.Filia : "0",
                Restauracja = _k.Ustawienia.Naglowek.FirstOrDefault() ?? ""
            };
        }
    }

    /// <summary>
    /// Odpowiadanie na wyszukiwanie serwera w sieci (UDP), żeby zamiast wpisywać adres i port można było wybrać restaurację.
    /// </summary>
    public async Task OdpowiadajNaWyszukiwanie(int portHttp, CancellationToken ct, int portUdp = WyszukiwanieSerwera.PortUdp)
    {
        // Discovery is optional. If creating or binding the socket fails, the error is logged and
        // the method returns, and the HTTP server is unaffected.
        UdpClient udp;
        try
        {
            udp = new UdpClient();
            // ReuseAddress is set before Bind so the UDP port can be shared with other sockets
            // that set the same option.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, portUdp));
        }
        catch (Exception ex)
        {
            _log($"Wyszukiwanie w sieci (UDP {portUdp}) niedostępne: {ex.Message}");
            return;
        }

        using (udp)
        {
            // The reply bytes are built once, before the loop, from the HTTP port, machine name
            // and first header line.
            var odpowiedz = Encoding.UTF8.GetBytes(WyszukiwanieSerwera.Odpowiedz(
                portHttp, Environment.MachineName, _k.Ustawienia.Naglowek.FirstOrDefault() ?? ""));
            // Runs until cancelled. Only datagrams whose UTF-8 text starts with the probe prefix
            // are answered, and the reply goes straight back to the sender's endpoint.
            while (!ct.IsCancellationRequested)
                try
                {
                    var rzadanie = await udp.ReceiveAsync(ct);
                    if (Encoding.UTF8.GetString(rzadanie.Buffer).StartsWith("BELDALOR-SZUKAJ", StringComparison.Ordinal))
                        await udp.SendAsync(odpowiedz, odpowiedz.Length, rzadanie.RemoteEndPoint);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { await Task.Delay(200); }   // błąd gniazda – chwila przerwy i słuchamy dalej
        }
    }

    // ================================================================== logowanie
    private LogowanieOdpowiedz Zaloguj(HttpContext ctx, LogowanieZadanie z)
    {
        // When a device key is configured, the X-Klucz header must match it exactly. The reply is
        // 403 before any password is checked.
        if (_o.Klucz.Length > 0 && ctx.Request.Headers["X-Klucz"].ToString() != _o.Klucz)
            throw new BladApi("To urządzenie nie ma uprawnień do serwera (niepoprawny klucz urządzenia).", 403);

        // Returns the employee or null, along with how many employees share the password. Null
        // with more than one match produces the message about a shared password instead of "wrong
        // password".
        var p = _k.Pracownicy.Zaloguj(z.Haslo ?? "", out var ileTakich);
        if (p == null)
        {
            Thread.Sleep(500);   // odstraszanie zgadywania haseł
            throw new BladApi(ileTakich > 1
                ? "To hasło ma kilku pracowników – popraw hasła w programie."
                : "Błędne hasło.", 401);
        }

        // 24 random bytes become a 48-character upper-case hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _sesje[token] = new Sesja { Pracownik = p, Urzadzenie = (z.Urzadzenie ?? "").Trim() };

        // Expired sessions are swept only here, at login. Removing entries while enumerating is
        // allowed for ConcurrentDictionary.
        foreach (var (k, s) in _sesje)
            if (DateTime.Now - s.Ostatnio > _o.CzasSesji)
                _sesje.TryRemove(k, out _);

        _k.Dziennik.Zapisz(p.Id, 1, 0, "Logowanie z telefonu: " + z.Urzadzenie);
        _log($"Zalogowano {p.Id} {p.NazwaPelna} ({z.Urzadzenie})");

        // LiczbaOsob is true only when station parameter 14 reads exactly "1".
        var stanowisko = _k.Ustawienia.Stanowisko;
        return new LogowanieOdpowiedz
        {
            Token = token,
            Pracownik = new PracownikDto
            {
                Id = p.Id,
                Nazwisko = p.Nazwisko,
                Imie = p.Imie,
                PermStoliki = p.PermStoliki,
                PermPotrawy = p.PermPotrawy,
                PermPrac = p.PermPrac,
                StartPotraw = p.StartPotraw,
                Grupa = p.Grupa,
                Cena2 = p.SprzedazPoCenie2,
                ZerujIlosc = p.ZerujIloscPoPotrawie,
                ZamowieniaGrupy = p.WidziZamowieniaGrupy
            },
            Parametry = new ParametryDto
            {
                Restauracja = _k.Ustawienia.Naglowek.FirstOrDefault() ?? "",
                NazwyDan = _k.Parametry.NazwyDan(),
                OpisyPotraw = _k.Parametry.OpisyPotraw(),
                Magazyny = _k.Parametry.Magazyny().Select(m => new MagazynDto { Symbol = m.Symbol, Nazwa = m.Nazwa }).ToList(),
                LiczbaOsob = _k.Parametry.ParStan(stanowisko, 14) == "1",
                PokazujIndeksy = _k.Ustawienia.PokazujIndeksy
            }
        };
    }

    // ================================================================== podgląd ruchu
    /// <summary>
    /// Co przychodzi z telefonów i co im wychodzi. Włączane z programu, bez wpływu na pracę, gdy wyłączone.
    /// </summary>
    private async Task PodgladPolecen(HttpContext ctx, Func<Task> next)
    {
        // When the preview is off, the request passes straight through with no buffering.
        if (!Podglad) { await next(); return; }

        var czas = Stopwatch.StartNew();
        var req = ctx.Request;
        var wejscie = "";
        // The body is read only when it has a length or uses transfer encoding. EnableBuffering
        // plus the reset to position 0 let the endpoint's JSON binding read the same body again;
        // without the reset, the binder would see an empty stream.
        if ((req.ContentLength is > 0) || req.Headers.TransferEncoding.Count > 0)
        {
            req.EnableBuffering();
            using (var r = new StreamReader(req.Body, Encoding.UTF8, false, 4096, leaveOpen: true))
                wejscie = await r.ReadToEndAsync();
            req.Body.Position = 0;
        }

        var token = Token(ctx);
        // Label for the log: employee and device for a known token, otherwise the remote IP as
        // IPv4. This lookup neither checks expiry nor refreshes the session.
        var kto = token != null && _sesje.TryGetValue(token, out var s)
            ? $"{s.Pracownik.Id} {s.Pracownik.Nazwisko}".Trim() + (s.Urzadzenie.Length > 0 ? " (" + s.Urzadzenie + ")" : "")
            : ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "?";
        _log($"→ [{kto}] {req.Method} {req.Path}{req.QueryString}" + (wejscie.Length > 0 ? "  " + Tresc(wejscie) : ""));

        // The response goes into a memory buffer so it can be logged. The finally block restores
        // the real stream and copies the buffer into it, even when the pipeline throws.
        var oryginal = ctx.Response.Body;
        using var bufor = new MemoryStream();
        ctx.Response.Body = bufor;
        try
        {
            await next();
        }
        finally
        {
            ctx.Response.Body = oryginal;
            var typOdp = ctx.Response.ContentType ?? "";
            // JSON and text bodies are decoded and logged. Other types are summarised as type and
            // size, for example "[image/jpeg 20480 B]".
            var odp = bufor.Length == 0
                ? ""
                : typOdp.Contains("json") || typOdp.StartsWith("text")
                    ? Tresc(Encoding.UTF8.GetString(bufor.GetBuffer(), 0, (int)bufor.Length))
                    : $"[{typOdp} {bufor.Length} B]";
            _log($"← [{kto}] {ctx.Response.StatusCode} {req.Method} {req.Path} ({czas.ElapsedMilliseconds} ms)" +
                 (odp.Length > 0 ? "  " + odp : ""));
            // The buffer is rewound first; otherwise CopyToAsync would start at the end and send
            // nothing to the client.
            bufor.Position = 0;
            await bufor.CopyToAsync(oryginal);
        }
    }

    private string Tresc(string s)
    {
        s = s.Replace("\r", "").Replace("\n", " ");
        // Hasła i tokeny nie trafiają do podglądu.
        s = Tajne.Replace(s, m => "\"" + m.Groups[1].Value + "\":\"***\"");
        s = Znaki.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        if (!PodgladPelny && s.Length > DlugoscPodgladu)
            return s[..DlugoscPodgladu] + $"… (+{s.Length - DlugoscPodgladu} znaków)";
        return s;
    }

    private static readonly Regex Znaki = new(@"\\u([0-9a-fA-F]{4})", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 keeps the key exactly as written, so the masked output preserves its original case.
    /// </summary>
    private static readonly Regex Tajne = new("\"(haslo|token)\"\\s*:\\s*\"[^\"]*\"", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // ================================================================== sesje
    private static string? Token(HttpContext ctx)
    {
        // "Bearer abc" gives "abc". The scheme is matched case-insensitively, and any other
        // header, or none, gives null.
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    private Sesja S(HttpContext ctx)
    {
        // A missing, unknown or expired token gives 401. The expired entry is not removed here;
        // each successful call moves Ostatnio forward, so the session lifetime slides with use.
        var t = Token(ctx);
        if (t == null || !_sesje.TryGetValue(t, out var s) || DateTime.Now - s.Ostatnio > _o.CzasSesji)
            throw new BladApi("Sesja wygasła – zaloguj się ponownie.", 401);
        s.Ostatnio = DateTime.Now;
        return s;
    }

    // ================================================================== ekran i menu
    private EkranDto Ekran(Sesja s, string tryb, string poziom, string? biezacy)
    {
        // Any mode starting with S or s, such as "sala", means the hall; anything else means the
        // dish screens.
        var sala = tryb.Trim().ToUpperInvariant().StartsWith('S');
        var p = s.Pracownik;

        // The requested and current levels are parsed with ParametryRepo.Val and clamped to 1–99,
        // so "150" gives 99. Without z, the current level equals the requested one. Ustal then
        // picks the level the employee's permission string allows.
        var lp = UprawnieniaEkranow.Poziom(Math.Clamp((int)ParametryRepo.Val(poziom), 1, 99));
        var l0 = biezacy is { Length: > 0 } ? UprawnieniaEkranow.Poziom(Math.Clamp((int)ParametryRepo.Val(biezacy), 1, 99)) : lp;
        var pp = UprawnieniaEkranow.Ustal(sala ? p.PermStoliki : p.PermPotrawy, l0, lp);
        var tr = sala ? TrybEkranu.Stoliki : TrybEkranu.Potrawy;

        // Layout and keys are loaded for the resolved level pp, not the raw requested one.
        var uk = _k.Sala.Uklad(tr, pp);
        var kl = _k.Sala.Klawisze(tr, pp);

        // Table states are fetched only for keys that are tables in the station's branch. On dish
        // screens both maps stay empty, so the per-key lookups below find nothing.
        var stany = sala
            ? _k.Sala.StanStolikow(kl.Where(k => k.JestStolikiem).Select(k => k.Indeks), _k.Ustawienia.FiliaStanowiska)
            : new Dictionary<string, StanStolika>();
        // Reading failures are absorbed in NajblizszeRezerwacje, so the hall screen still renders.
        var rezerwacje = sala ? NajblizszeRezerwacje() : new Dictionary<string, Rezerwacja>();

        return new EkranDto
        {
            Tryb = sala ? "S" : "P",
            Poziom = pp,
            Rozmiar = uk.Rozmiar,
            Margines = uk.Margines,
            Klawisze = kl.Select(k =>
            {
                var d = new KlawiszDto
                {
                    Id = k.Id,
                    Typ = k.Typ,
                    Idt = k.Idt,
                    Indeks = k.Indeks,
                    Nazwa = k.Nazwa,
                    NazwaPotrawy = k.NazwaPotrawy,
                    Bitmapa = k.Bitmapa,
                    X = k.X, Y = k.Y,
                    PoziomDocelowy = k.PoziomDocelowy,
                    Tlo = k.Tlo,
                    Kolor1 = k.Kolor1, Kolor2 = k.Kolor2,
                    Czcionka1 = k.Czcionka1, Czcionka2 = k.Czcionka2,
                    Procedura = k.Procedura,
                    Cena = k.Cena, Cena2 = k.Cena2
                };
                // Occupancy fields stay at their defaults for tables with no recorded state.
                if (stany.TryGetValue(k.Indeks, out var st) && k.JestStolikiem)
                {
                    d.Zamowien = st.Zamowien;
                    d.Osob = st.Osob;
                    d.Opisy = st.Opisy;
                }
                if (k.JestStolikiem && rezerwacje.TryGetValue(k.Indeks, out var r))
                {
                    d.RezerwacjaId = r.Id;
                    // The label shows start time, guest surname and persons, for example "18:30
                    // <surname> (4)".
                    d.RezerwacjaOpis = $"{r.Od:HH:mm} {r.Nazwisko} ({r.Osob})";
                }
                return d;
            }).ToList()
        };
    }

    /// <summary>
    /// Only dish screens for which MaEkran allows the level parsed from the screen's first value
    /// are listed.
    /// </summary>
    private List<KategoriaDto> Kategorie(Sesja s)
    {
        // Tylko te ekrany potraw, do których pracownik ma uprawnienie.
        return _k.Sala.EkranyPotraw()
            .Where(e => s.Pracownik.MaEkran(false, (int)ParametryRepo.Val(e.Item1)))
            .Select(e => new KategoriaDto { Poziom = e.Item1, Nazwa = e.Item2 })
            .ToList();
    }

    // ================================================================== potrawy
    /// <summary>
    /// Wyszukiwanie (do 100 potraw) albo potrawy z jednego ekranu menu, w kolejności ułożenia klawiszy.
    /// </summary>
    private List<PotrawaDto> Potrawy(Sesja s, string? poziom, string? szukaj)
    {
        // The employee's flag decides whether the second price column is shown instead of the
        // first, both in search results and on screens.
        var cena2 = s.Pracownik.SprzedazPoCenie2;

        // A search term takes precedence over poziom. At most 100 rows come back from
        // SzukajPotraw.
        if (szukaj is { Length: > 0 })
            return _k.Sala.SzukajPotraw(szukaj, 100).Rows.Cast<System.Data.DataRow>().Select(r => new PotrawaDto
            {
                Idt = r.Long("id"),
                Indeks = r.Str("ind_typ").Trim(),
                Nazwa = r.Str("nazw_mat").Trim(),
                Cena = cena2 ? r.Dec("cena2") : r.Dec("cena"),
                Grupa = r.Str("grupa").Trim(),
                Bitmapa = r.Str("bitmapa").Trim()
            }).ToList();

        // With neither a search term nor a level, the result is an empty list.
        if (poziom is not { Length: > 0 })
            return [];

        // Uses the same clamp as Ekran, but unlike Ekran a forbidden level is refused with 403
        // instead of being replaced by an allowed one.
        var lp = UprawnieniaEkranow.Poziom(Math.Clamp((int)ParametryRepo.Val(poziom), 1, 99));
        if (!s.Pracownik.MaEkran(false, (int)ParametryRepo.Val(lp)))
            throw new BladApi("Brak uprawnień do tego ekranu potraw.", 403);

        // Only dish keys are returned, ordered row by row (Y, then X). A key with no caption of
        // its own falls back to the dish name.
        return _k.Sala.Klawisze(TrybEkranu.Potrawy, lp)
            .Where(k => k.JestPotrawa)
            .OrderBy(k => k.Y)
            .ThenBy(k => k.X)
            .Select(k => new PotrawaDto
            {
                Idt = k.Idt,
                Indeks = k.Indeks,
                Nazwa = k.Nazwa.Length > 0 ? k.Nazwa : k.NazwaPotrawy,
                Cena = cena2 ? k.Cena2 : k.Cena,
                Bitmapa = k.Bitmapa
            }).ToList();
    }

    // ------------------------------------------------------------- zamówienia
    private Zamowienie Zamowienie(Sesja s, long id)
    {
        // A missing order gives 404. Another waiter's order is allowed only when it appears in the
        // same table list that /api/stoliki/{stolik}/zamowienia shows this employee; otherwise the
        // reply is 403.
        var z = _k.Sala.Pobierz(id) ?? throw new BladApi("Zamówienie zostało usunięte albo rozliczone na innym stanowisku.", 404);

        // Cudze zamówienie tylko wtedy, gdy pracownik widzi je wśród zamówień tego stolika.
        if (z.Kelner != s.Pracownik.Id &&
            !_k.Sala.ZamowieniaStolika(z.Stolik, _k.Ustawienia.Filia, s.Pracownik).Rows.Cast<System.Data.DataRow>().Any(r => r.Long("id") == id))
            throw new BladApi("To zamówienie należy do innego kelnera.", 403);

        return z;
    }

    /// <summary>Sprawdza, czy pozycja wciąż jest w zamówieniu.</summary>
    private void Pozycja(Zamowienie zam, long pid)
    {
        // Re-queries the order's items, so an item already removed elsewhere gives 404 before any
        // change.
        if (!_k.Sala.Pozycje(zam.Id).Rows.Cast<System.Data.DataRow>().Any(r => r.Long("id") == pid))
            throw new BladApi("Pozycja została już usunięta.", 404);
    }

    private ZamowienieDto NoweZamowienie(Sesja s, NoweZamowienieZadanie z)
    {
        // The table is trimmed and must exist, otherwise 400. A person count outside 1–1000
        // becomes 1, so 0 or 1500 both give 1.
        var stolik = (z.Stolik ?? "").Trim();
        if (stolik.Length == 0 || !_k.Sala.StolikIstnieje(stolik, 0))
            throw new BladApi($"Nie ma stolika „{stolik}”.", 400);
        var osob = z.Osob is < 1 or > 1000 ? 1 : z.Osob;
        var idZamowienia = _k.Sala.NoweZamowienie(stolik, s.Pracownik.Id, _k.Ustawienia.FiliaStanowiska, osob);

        // Zamówienie z rezerwacji: goście przyszli.
        if (z.IdRezerwacji != 0)
        {
            // For an order opened from a reservation, the reservation is set to "P" and linked to
            // the new order id.
            var r = _k.Rezerwacje.ZmienStan(z.IdRezerwacji, "P", s.Pracownik.Id, Skad(s), idZamowienia);
            _log($"Rezerwacja nr {r.Id} – goście przyszli, zamówienie nr {idZamowienia}: {r.Opis}  [{Kto(s)}]");
        }

        return Dto(_k.Sala.Pobierz(idZamowienia));
    }

    /// <summary>
    /// Source label for reservation history, with "?" when the phone sent no device name.
    /// </summary>
    private static string Skad(Sesja s)
        => "telefon " + (s.Urzadzenie is { Length: > 0 } u ? u : "?");

    private static string Kto(Sesja s)
        => $"{s.Pracownik.Id} {s.Pracownik.Nazwisko}".Trim() +
           (s.Urzadzenie is { Length: > 0 } u ? " (" + u + ")" : "");

    /// <summary>
    /// Shared existence check; a missing reservation raises 404.
    /// </summary>
    private Rezerwacja Rezerwacja(long id)
        => _k.Rezerwacje.Pobierz(id) ?? throw new BladApi("Nie ma takiej rezerwacji.", 404);

    /// <summary>
    /// Najbliższe rezerwacje do pokazania na stolikach; błąd odczytu nie blokuje ekranu.
    /// </summary>
    private Dictionary<string, Rezerwacja> NajblizszeRezerwacje()
    {
        // Any read error is logged and an empty map is returned, so tables simply show no
        // reservation.
        try
        {
            return _k.Rezerwacje.Najblizsze(DateTime.Now, _k.Ustawienia.Rezerwacje.OstrzezenieMinut,
                _k.Ustawienia.FiliaStanowiska);
        }
        catch (Exception ex)
        {
            _log("Rezerwacje – błąd odczytu: " + ex.Message);
            return new Dictionary<string, Rezerwacja>();
        }
    }

    /// <summary>
    /// The day is parsed with the invariant culture and any time part is dropped. Unparseable text
    /// falls back to today.
    /// </summary>
    private GrafikRezerwacjiDto Grafik(Sesja s, string dzien)
    {
        var data = DateTime.TryParse(dzien, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;

        var ust = _k.Ustawienia.Rezerwacje;
        return new GrafikRezerwacjiDto
        {
            Dzien = data,
            GodzinaOd = ust.GodzinaOd, GodzinaDo = ust.GodzinaDo, CzasMinut = ust.CzasMinut,
            Stoliki = _k.Rezerwacje.Stoliki().Select(t => new StolikRezerwacjiDto
            {
                Indeks = t.Indeks, Nazwa = t.Nazwa, Sala = t.Sala, NazwaSali = t.NazwaSali
            }).ToList(),
            Rezerwacje = _k.Rezerwacje.Dzien(data, _k.Ustawienia.FiliaStanowiska, true).Select(Dto).ToList()
        };
    }

    /// <summary>
    /// Gate for every reservation write; without the employee's flag the reply is 403.
    /// </summary>
    private void WymagajRezerwacji(Sesja s)
    {
        if (!s.Pracownik.MozeRezerwowac)
            throw new BladApi("Brak uprawnienia do rezerwacji stolików (uprawnienie 41).", 403);
    }

    /// <summary>
    /// Id 0 means a new reservation. An existing id must still exist (404 otherwise). The branch
    /// always comes from this station, and MimoKolizji is passed through to Zapisz.
    /// </summary>
    private ZapiszRezerwacjeOdpowiedz ZapiszRezerwacje(Sesja s, long id, ZapiszRezerwacjeZadanie z)
    {
        WymagajRezerwacji(s);
        var d = z.Rezerwacja ?? new RezerwacjaDto();
        var r = new Rezerwacja
        {
            Id = id, Stolik = d.Stolik, Od = d.Od, Do = d.Do, Osob = d.Osob,
            Nazwisko = d.Nazwisko, Telefon = d.Telefon, Uwagi = d.Uwagi,
            Filia = _k.Ustawienia.FiliaStanowiska
        };
        if (id != 0) Rezerwacja(id);   // 404, gdy zniknęła

        try
        {
            var nowa = id == 0;
            var nr = _k.Rezerwacje.Zapisz(r, s.Pracownik.Id, Skad(s), z.MimoKolizji);
            // The stored reservation is re-read so the reply carries the repository's values, not
            // the request's.
            var zapisana = _k.Rezerwacje.Pobierz(nr)!;   // do odpowiedzi trzeba dociągnąć zapisaną
            _log($"Rezerwacja nr {nr} – {(nowa ? "dodanie" : "zmiana")}: {zapisana.Opis}  [{Kto(s)}]");
            return new ZapiszRezerwacjeOdpowiedz { Zapisano = true, Rezerwacja = Dto(zapisana) };
        }
        catch (KolizjaRezerwacjiException ex)
        {
            return new ZapiszRezerwacjeOdpowiedz
            {
                Zapisano = false, Komunikat = ex.Message,
                Kolizje = ex.Kolizje.Select(Dto).ToList()
            };
        }
    }

    private static RezerwacjaDto Dto(Rezerwacja r) => new()
    {
        Id = r.Id, Stolik = r.Stolik, Od = r.Od, Do = r.Do, Osob = r.Osob,
        Nazwisko = r.Nazwisko, Telefon = r.Telefon, Uwagi = r.Uwagi,
        Stan = r.Stan, StanNazwa = StanRezerwacji.Nazwa(r.Stan),
        Kto = r.Kto, KtoNazwa = r.KtoNazwa, Utworzono = r.Utworzono, Zmieniono = r.Zmieniono,
        IdZamowienia = r.IdZamowienia
    };

    /// <summary>
    /// The dish is found by Indeks when it is non-blank, otherwise by Idt. Guest bonus points are
    /// fetched only when the dish's points are negative and the guest code is 2 or more.
    /// </summary>
    private DodajPozycjeOdpowiedz DodajPozycje(Sesja s, long id, DodajPozycjeZadanie z)
    {
        var zam = Zamowienie(s, id);

        var t = (z.Indeks ?? "").Trim().Length > 0
            ? _k.Sala.Potrawa(z.Indeks.Trim())
            : _k.Sala.PotrawaPoId(z.Idt);

        var bonGoscia = t != null && t.Int("punkty") < 0 && zam.KodGoscia >= 2
            ? _k.Sala.PunktyBonusoweGoscia(zam.KodGoscia) : 0m;

        // Ta sama reguła potraw co na stanowisku.
        var d = RegulyPotrawy.Ustal(t, new ZadaniePotrawy
        {
            Indeks = (z.Indeks ?? "").Trim(), Idt = z.Idt, NazwaKlawisza = z.NazwaKlawisza ?? "",
            Ilosc = z.Ilosc == 0 ? 1 : z.Ilosc, Kolejnosc = z.Kolejnosc,
            CenaPodana = z.Cena, IloscPodana = z.IloscPodana, MagazynPodany = z.Magazyn, OpisPodany = z.Opis
        }, zam, s.Pracownik, bonGoscia, _k.Ustawienia.MagazynDomyslny);
        if (d.Blad != null) return new DodajPozycjeOdpowiedz { Komunikat = d.Blad };
        // The missing-data kind is sent lower-cased, with the default quantity and the warehouses
        // to choose from, each with its full name.
        if (d.Wymaga != BrakDanychPotrawy.Brak)
            return new DodajPozycjeOdpowiedz
            {
                Wymaga = d.Wymaga.ToString().ToLowerInvariant(),
                IloscDomyslna = d.IloscDomyslna,
                Magazyny = d.Magazyny.Select(m => new MagazynDto { Symbol = m, Nazwa = _k.Parametry.PelnaNazwaMagazynu(m) }).ToList()
            };

        // Uses the values the rule settled on, not the raw request, except for Kolejnosc, which is
        // taken from the request.
        _k.Sala.DodajPozycje(zam.Id, d.Indeks, d.Idt, d.Nazwa, d.Ilosc, d.Cena, d.Magazyn, d.Opis, z.Kolejnosc, "4");
        return new DodajPozycjeOdpowiedz { Dodano = true, Komunikat = d.Informacja, Zamowienie = Dto(_k.Sala.Pobierz(zam.Id)) };
    }

    // ------------------------------------------------------------- bony
    private WynikBonow DrukujBony(Sesja s, Zamowienie zam)
    {
        // Only one print job runs at a time. The wrapped callback logs each ticket as printed or
        // skipped, together with the printer name and port.
        lock (_blokadaDruku)
            return _k.Bony.Drukuj(zam, s.Pracownik, _o.StanowiskoBonow,
                _k.Parametry.NazwyDan(), _k.Ustawienia.WaskieBony, _k.Ustawienia.BonyBezPolskichZnakow, (d, linie, tytul) =>
                {
                    var ok = _druk(d, linie, tytul);
                    // TrimEnd removes the trailing space when the port is empty.
                    _log($"{tytul} – {(ok ? "wydrukowano na " : "pominięto ")}{d.Nazwa} {d.Port}".TrimEnd());
                    return ok;
                });
    }

    /// <summary>
    /// Builds the reply message from counts and errors, joined with newlines. For 2 printed and 1
    /// pending it gives two lines; with nothing to report the message is null. The order is
    /// attached only when an id is given and the order still exists.
    /// </summary>
    private WynikDto Wynik(WynikBonow w, long? idZamowienia)
    {
        var komunikat = new List<string>();
        if (w.Wydrukowane > 0) komunikat.Add($"Wydrukowano bonów: {w.Wydrukowane}.");
        if (w.Oczekujace > 0) komunikat.Add($"Bony czekają na wydruk na stanowisku ({w.Oczekujace}).");
        komunikat.AddRange(w.Bledy);

        return new WynikDto
        {
            Ok = w.Ok,
            Komunikat = komunikat.Count > 0 ? string.Join("\n", komunikat) : null,
            Zamowienie = idZamowienia is { } id && _k.Sala.Pobierz(id) is { } zam ? Dto(zam) : null
        };
    }

    // ================================================================== DTO
    private ZamowienieDto Dto(Zamowienie z)
    {
        // Totals come from the current item rows. razem sums price × quantity; zaplata applies
        // each item's discount; kaucja is added at the end. Example: one item at 10.00 × 2 with a
        // 10% discount gives razem 20 and zaplata 18.
        var poz = _k.Sala.Pozycje(z.Id);
        decimal razem = 0, zaplata = 0, kaucja = 0;

        var pozDto = new List<PozycjaDto>();
        foreach (System.Data.DataRow r in poz.Rows)
        {
            razem += r.Dec("cena") * r.Dec("ilosc");
            zaplata += r.Dec("cena") * r.Dec("ilosc") * (100m - r.Dec("upust")) / 100m;
            kaucja += r.Dec("kaucja");
            pozDto.Add(new PozycjaDto
            {
                Id = r.Long("id"),
                Indeks = r.Str("ind_typ").Trim(),
                Nazwa = r.Str("usluga").Trim(),
                Ilosc = r.Dec("ilosc"),
                Cena = r.Dec("cena"),
                Upust = r.Dec("upust"),
                Wartosc = r.Dec("wartosc"),
                Magazyn = r.Str("magazyn").Trim(),
                Opis = r.Str("opsi").Trim(),
                Kolejnosc = r.Int("kolwyd"),
                Wydrukowana = r.Str("wydruk").Trim() is not ("0" or ""),
                Korekta = r.Str("doskas").Trim() == "T"
            });
        }

        // If any item has its own discount, the order shows the combined percentage with an
        // asterisk (20 → 18 gives "*10%") and charges zaplata. Otherwise the guest discount
        // applies to razem, so 20 at 5% gives 19. The deposit is added in both cases.
        var zUpustem = pozDto.Any(x => x.Upust != 0);
        return new ZamowienieDto
        {
            Id = z.Id,
            Numer = z.Numer,
            Stolik = z.Stolik,
            Data = z.Data,
            Kelner = z.Kelner,
            KelnerNazwa = z.KelnerNazwa,
            KodGoscia = z.KodGoscia,
            Gosc = z.Gosc,
            Opis = z.Opis,
            Osob = z.Osob,
            Razem = Math.Round(razem, 2),
            Pozycje = pozDto,
            // Upusty na pozycjach – łączny procent z gwiazdką; inaczej upust gościa.
            Upust = zUpustem
                ? (razem == 0 ? "*0%" : $"*{(razem - zaplata) / razem * 100:0}%")
                : $"{z.UpustGoscia:0.##}%",
            DoZaplaty = Math.Round((zUpustem ? zaplata : razem * (100 - z.UpustGoscia) / 100) + kaucja, 2)
        };
    }

    /// <summary>
    /// Maps order summary rows. kelner_nazwa and pozycje are optional columns that default to "", a
    /// non-DateTime date becomes DateTime.MinValue, and a null value becomes 0.
    /// </summary>
    private static List<ZamowienieSkrotDto> Skroty(System.Data.DataTable dt) => dt.Rows.Cast<System.Data.DataRow>().Select(r => new ZamowienieSkrotDto
    {
        Id = r.Long("id"),
        Stolik = r.Str("stolik").Trim(),
        Data = r["data"] is DateTime d ? d : DateTime.MinValue,
        Kelner = r.Long("kelner"),
        KelnerNazwa = r.Table.Columns.Contains("kelner_nazwa") ? r.Str("kelner_nazwa").Trim() : "",
        Gosc = r.Str("gosc").Trim(),
        Opis = r.Str("opis").Trim(),
        Pozycje = r.Table.Columns.Contains("pozycje") ? r.Str("pozycje") : "",
        Wartosc = r["wartosc"] is DBNull ? 0 : r.Dec("wartosc")
    }).ToList();
}
