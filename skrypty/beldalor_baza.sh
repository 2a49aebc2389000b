#!/usr/bin/env bash
# Przygotowuje beldaLor na 127.0.0.1 (dla skrypty/beldalor.sh i skrypty/serwer.sh): plik ini podany jako argument
# (gdy go nie ma: 127.0.0.1, root bez hasła, drukarka fiskalna w symulacji) i baza `beldalor` z jego ustawień,
# zakładana – gdy jej nie ma – tą samą drogą co przycisk „Nowa baza…” programu (InstalacjaBazy.Utworz ze skryptu
# instalacja/beldalor_instalacja.sql). Wymaga działającej MariaDB i zbudowanego beldaLor.Core dla net48.
set -euo pipefail
cd "$(dirname "$0")/.."
ini="$1"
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
(cd 002_beldaLorCore/bin/Debug/net48 && csharp -r:./beldaLor.Core.dll -r:./MySql.Data.dll -e '
  var u = beldaLor.Core.Konfiguracja.UstawieniaPolaczenia.ZPlikuIni(new beldaLor.Core.Konfiguracja.IniFile("'"$ini"'"));
  if (!beldaLor.Core.Instalacja.InstalacjaBazy.Istnieje(u, u.Baza))
    beldaLor.Core.Instalacja.InstalacjaBazy.Utworz(u, u.Baza, "instalacja/beldalor_instalacja.sql");')
