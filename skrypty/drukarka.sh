#!/usr/bin/env bash
# Drukarka PDF (CUPS, cups-pdf) jako drukarka domyślna: Mono nie rysuje podglądu wydruku bez żadnej drukarki.
set -euo pipefail
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
