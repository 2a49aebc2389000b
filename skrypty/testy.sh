#!/usr/bin/env bash
# Buduje całe rozwiązanie i uruchamia wszystkie projekty testów (net48 pod Mono w Xvfb, net10.0 natywnie).
# MariaDB na 127.0.0.1 jest uruchamiana, jeśli nie działa.
set -euo pipefail
cd "$(dirname "$0")/.."
bash skrypty/baza.sh
bash skrypty/drukarka.sh
dotnet build weldaZa_beldaLor.sln -nologo -v q
log=$(mktemp)
set +e
xvfb-run -a dotnet test weldaZa_beldaLor.sln --no-build -nologo 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
awk -F'[:,]' '/(Passed|Failed)! +- +Failed:/ { f += $2; p += $4 } END { printf "%d passed, %d failed\n", p, f }' "$log"
rm -f "$log"
exit $rc
