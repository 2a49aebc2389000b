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
bash skrypty/beldalor_baza.sh "$ini"
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$bin/beldaLor.exe" "$ini"
else
  exec xvfb-run -a mono "$bin/beldaLor.exe" "$ini"
fi
