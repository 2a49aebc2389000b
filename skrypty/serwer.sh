#!/usr/bin/env bash
# Uruchamia serwer telefonów beldaLorSerwer (006): MariaDB na 127.0.0.1 (skrypty/baza.sh), baza `beldalor`
# zakładana – gdy jej nie ma – przez InstalacjaBazy.Utworz ze skryptu instalacja/beldalor_instalacja.sql
# (jak w skrypty/beldalor.sh), plik oblavik.ini obok serwera (127.0.0.1, root bez hasła), potem serwer
# na http://0.0.0.0:5080 i wyszukiwanie UDP 5081. Dalsze argumenty (--podglad, --podglad-pelny) idą do serwera.
set -euo pipefail
cd "$(dirname "$0")/.."
bash skrypty/baza.sh
dotnet build 006_beldaLorApi/beldaLor.Api.csproj -nologo -v q
dotnet build 002_beldaLorCore/beldaLor.Core.csproj -f net48 -nologo -v q
bin="$PWD/006_beldaLorApi/bin/Debug/net10.0"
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
KONIEC
fi
# Baza z ustawień pliku ini, zakładana tą samą drogą co przycisk „Nowa baza…” programu.
(cd 002_beldaLorCore/bin/Debug/net48 && csharp -r:./beldaLor.Core.dll -r:./MySql.Data.dll -e '
  var u = beldaLor.Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(new beldaLor.Core.Konfiguracja.IniFile("'"$ini"'"));
  if (!beldaLor.Core.Instalacja.InstalacjaBazy.Istnieje(u, u.Baza))
    beldaLor.Core.Instalacja.InstalacjaBazy.Utworz(u, u.Baza, "instalacja/beldalor_instalacja.sql");')
exec "$bin/beldaLorSerwer" "$ini" "$@"
