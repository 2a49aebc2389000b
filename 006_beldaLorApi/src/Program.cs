/*
 * Starts the phone server. It finds the ini file, reads and tests the database connection, builds
 * the web app from the server object and runs a discovery responder next to it. Exit code 1 means
 * a missing file or incomplete connection settings, 2 a failed connection test, and 0 a normal
 * stop after the app ends.
 */
using System.Globalization;
using beldaLor.Api;
using beldaLor.Core.Dane;
using beldaLor.Core.Konfiguracja;
using beldaLor.Core.Logika;
using beldaLor.Druk;

// beldaLorSerwer – serwer telefonów obsługi. Plik oblavik.ini jak w programie: pierwszy argument
// będący istniejącym plikiem, inaczej obok programu. --podglad / --podglad-pelny: podgląd ruchu.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("pl-PL");
Action<string> log = s => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}");

// Only an argument that is not a switch and names an existing file counts; a wrong path silently
// falls back to oblavik.ini beside the program.
string? podany = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
string sciezkaIni = podany != null ? Path.GetFullPath(podany) : Path.Combine(AppContext.BaseDirectory, "oblavik.ini");
var ini = new IniFile(sciezkaIni);
var pol = UstawieniaPolaczenia.ZPlikuIni(ini);
if (!ini.Istnieje || !pol.Kompletne)
{
    log($"Brak pliku {sciezkaIni} albo niepełne połączenie z bazą [Baza].");
    return 1;
}
var baza = new Baza(pol);
// Testuj yields error text or null, and the pattern matches only a non-null result.
if (baza.Testuj() is { } blad)
{
    log("Błąd połączenia z bazą danych: " + blad);
    return 2;
}
var ust = UstawieniaProgramu.ZPlikuIni(ini);
var o = OpcjeSerwera.ZPlikuIni(ini, ust);
var serwer = new SerwerTelefonow(new Kontekst(baza, ust), o, DrukarkiWindows.Wyslij, log)
{
    Podglad = args.Contains("--podglad") || args.Contains("--podglad-pelny"),
    PodgladPelny = args.Contains("--podglad-pelny")
};
var app = serwer.Zbuduj();
// port HTTP do odpowiedzi na wyszukiwanie (adres 0.0.0.0 / * / + nie jest poprawnym hostem Uri)
int port = new Uri(o.Adres.Replace("0.0.0.0", "localhost").Replace("*", "localhost").Replace("+", "localhost")).Port;
using var cts = new CancellationTokenSource();
var udp = serwer.OdpowiadajNaWyszukiwanie(port, cts.Token);
log($"Serwer telefonów: {o.Adres}, baza {pol.Baza} na {pol.Host}.");
await app.RunAsync();
// RunAsync returns when the host stops; cancelling and then awaiting lets the responder finish
// before exit code 0.
cts.Cancel();
await udp;
return 0;
