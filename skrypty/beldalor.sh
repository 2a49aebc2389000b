#!/usr/bin/env bash
# Uruchamia beldaLor: MariaDB na 127.0.0.1 (skrypty/baza.sh), baza `beldalor` zakładana – gdy jej nie ma –
# przez InstalacjaBazy.Utworz programu ze skryptu instalacja/beldalor_instalacja.sql, plik oblavik.ini
# obok programu (127.0.0.1, root bez hasła, drukarka fiskalna w symulacji), potem sam program
# (bez DISPLAY – w Xvfb). Logowanie: hasło 1234.
set -euo pipefail
cd "$(dirname "$0")/.."
bash skrypty/baza.sh
dotnet build 009_beldaLor/beldaLor.csproj -nologo -v q
bin="$PWD/009_beldaLor/bin/Debug/net48"
ini="$bin/oblavik.ini"
if [ ! -f "$ini" ]; then
  cat > "$ini" <<'KONIEC'
[Root]
stanowisko=1
Filia=0
[Baza]
rodzaj=MYSQL
name=beldalor
user=root
password=
host=127.0.0.1
port=3306
[NET]
Sterownik=MySqlData
DrukarkaFiskalna=symulacja
KONIEC
fi
# Baza z ustawień pliku ini, zakładana tą samą drogą co przycisk „Nowa baza…” programu.
(cd "$bin" && csharp -r:./beldaLor.Core.dll -r:./MySql.Data.dll -e '
  var u = beldaLor.Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(new beldaLor.Core.Konfiguracja.IniFile("oblavik.ini"));
  if (!beldaLor.Core.Instalacja.InstalacjaBazy.Istnieje(u, u.Baza))
    beldaLor.Core.Instalacja.InstalacjaBazy.Utworz(u, u.Baza, "instalacja/beldalor_instalacja.sql");')
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$bin/beldaLor.exe" "$ini"
else
  exec xvfb-run -a mono "$bin/beldaLor.exe" "$ini"
fi
