#!/usr/bin/env bash
# Uruchamia MariaDB na 127.0.0.1:3306, jeśli nie działa, i pozwala rootowi logować się po TCP bez hasła
# (tak jak na świeżym serwerze deweloperskim; programy i testy łączą się jako root na 127.0.0.1).
set -euo pipefail
if ! mysqladmin -h 127.0.0.1 -P 3306 -u root ping >/dev/null 2>&1; then
  if [ -x /etc/init.d/mariadb ]; then /etc/init.d/mariadb start >/dev/null || true; fi
  for i in $(seq 1 30); do
    mysqladmin ping >/dev/null 2>&1 && break
    sleep 1
  done
  mysql -u root -e "ALTER USER 'root'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('');" 2>/dev/null || true
fi
mysqladmin -h 127.0.0.1 -P 3306 -u root ping >/dev/null
