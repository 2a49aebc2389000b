#!/usr/bin/env bash
# Zastępuje serwer aktualizacji weldaZa: serwuje wersja.json i plik instalatora z tego folderu na
# http://127.0.0.1:8090/ (w weldaza.ini: [NET] AdresAktualizacji=http://127.0.0.1:8090/wersja.json).
# Uruchomienie: bash stubs/aktualizacje/serwuj.sh [port]
cd "$(dirname "$0")"
exec python3 -m http.server "${1:-8090}" --bind 127.0.0.1
