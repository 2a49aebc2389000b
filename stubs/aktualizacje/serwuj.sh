#!/usr/bin/env bash
# Zastępuje serwer aktualizacji weldaZa i beldaLor: serwuje wersja.json i pliki instalatorów z tego folderu na
# http://127.0.0.1:8090/ (w weldaza.ini i oblavik.ini: [NET] AdresAktualizacji=http://127.0.0.1:8090/wersja.json).
# Uruchomienie: bash stubs/aktualizacje/serwuj.sh [port]
cd "$(dirname "$0")"
exec python3 -m http.server "${1:-8090}" --bind 127.0.0.1
