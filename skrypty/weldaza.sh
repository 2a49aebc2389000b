#!/usr/bin/env bash
# Uruchamia program weldaZa (hotel) na tym komputerze:
#  1. MariaDB na 127.0.0.1:3306 (skrypty/baza.sh),
#  2. program zbudowany, jeśli go jeszcze nie ma,
#  3. baza `weldaza` zakładana własnym kodem programu (InstalacjaBazy.Utworz ze skryptem
#     instalacja/weldaza_instalacja.sql – tak jak przycisk „Nowa baza…”), gdy jej nie ma,
#  4. weldaza.ini (127.0.0.1, root, puste hasło) zapisany przez InstalacjaBazy.ZapiszIni,
#  5. program z tym plikiem: pod Xvfb, gdy nie ma ekranu (DISPLAY), inaczej na ekranie.
# Dodatkowe argumenty trafiają do programu (np. --konfiguracja).
# Zmienne: WELDAZA_BAZA (nazwa bazy, domyślnie weldaza), WELDAZA_INI (ścieżka pliku .ini).
set -euo pipefail
KATALOG="$(cd "$(dirname "$0")/.." && pwd)"
BIN="$KATALOG/010_weldaZa/bin/Debug/net48"
BAZA="${WELDAZA_BAZA:-weldaza}"
INI="${WELDAZA_INI:-$BIN/weldaza.ini}"

bash "$KATALOG/skrypty/baza.sh"

if [ ! -f "$BIN/weldaZa.exe" ]; then
  dotnet build "$KATALOG/010_weldaZa/weldaZa.csproj" -nologo -v q
fi

# Krok przez kod programu: interpreter C# z Mono wczytuje weldaZa.Core.dll z katalogu programu.
(cd "$BIN" && MONO_PATH="$BIN" csharp -r:weldaZa.Core.dll -r:MySql.Data.dll -e "
try {
var u = new weldaZa.Core.Konfiguracja.UstawieniaPolaczenia { Host = \"127.0.0.1\", Port = 3306, Uzytkownik = \"root\", Haslo = \"\", Baza = \"$BAZA\" };
if (!weldaZa.Core.Instalacja.InstalacjaBazy.Istnieje(u, u.Baza)) {
  weldaZa.Core.Instalacja.InstalacjaBazy.Utworz(u, u.Baza, \"$BIN/instalacja/weldaza_instalacja.sql\");
  print(\"Założono bazę \" + u.Baza + \".\");
}
weldaZa.Core.Instalacja.InstalacjaBazy.ZapiszIni(new weldaZa.Core.Konfiguracja.IniFile(\"$INI\"), u);
} catch (System.Exception e) { System.Console.Error.WriteLine(\"Nie udało się przygotować bazy: \" + e.Message); System.Environment.Exit(1); }
")

if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1366x768x24" mono "$BIN/weldaZa.exe" "$INI" "$@"
else
  exec mono "$BIN/weldaZa.exe" "$INI" "$@"
fi
