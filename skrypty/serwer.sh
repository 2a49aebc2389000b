#!/usr/bin/env bash
# Uruchamia serwer telefonów beldaLorSerwer (006): MariaDB na 127.0.0.1 (skrypty/baza.sh), baza `beldalor`
# zakładana – gdy jej nie ma – przez InstalacjaBazy.Utworz ze skryptu instalacja/beldalor_instalacja.sql
# (skrypty/beldalor_baza.sh, jak w skrypty/beldalor.sh), plik oblavik.ini obok serwera, potem serwer
# na http://0.0.0.0:5080 i wyszukiwanie UDP 5081. Dalsze argumenty (--podglad, --podglad-pelny) idą do serwera.
set -euo pipefail
cd "$(dirname "$0")/.."
bash skrypty/baza.sh
dotnet build 006_beldaLorApi/beldaLor.Api.csproj -nologo -v q
dotnet build 002_beldaLorCore/beldaLor.Core.csproj -f net48 -nologo -v q
bin="$PWD/006_beldaLorApi/bin/Debug/net10.0"
ini="$bin/oblavik.ini"
bash skrypty/beldalor_baza.sh "$ini"
exec "$bin/beldaLorSerwer" "$ini" "$@"
