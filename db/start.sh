#!/usr/bin/env bash
# Starts a MariaDB server for this project on 127.0.0.1:${BL_DB_PORT:-3306} (installing Debian's
# mariadb-server when it is missing), creates the database and user, and loads db/*.sql in order.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${BL_DB_PORT:-3306}
data=${BL_DB_DATA:-/tmp/bl-mariadb}
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null 2>&1
fi
client() { mariadb --socket="$data/mysqld.sock" -u root "$@"; }
if ! client -e 'SELECT 1' >/dev/null 2>&1; then
  rm -rf "$data"; mkdir -p "$data"
  mariadb-install-db --user=root --datadir="$data" --lower-case-table-names=1 >/dev/null 2>&1
  mariadbd --user=root --datadir="$data" --socket="$data/mysqld.sock" --pid-file="$data/mysqld.pid" \
    --bind-address=127.0.0.1 --port="$port" --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    --session-track-system-variables= --session-track-schema=OFF --session-track-state-change=OFF \
    --transaction-isolation=READ-COMMITTED \
    >"$data/server.log" 2>&1 &
  for _ in $(seq 60); do client -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
fi
client <<SQL
DROP DATABASE IF EXISTS bl;
CREATE DATABASE bl;
CREATE USER IF NOT EXISTS 'bl'@'localhost' IDENTIFIED BY 'bl';
CREATE USER IF NOT EXISTS 'bl'@'127.0.0.1' IDENTIFIED BY 'bl';
GRANT ALL ON bl.* TO 'bl'@'localhost';
GRANT ALL ON bl.* TO 'bl'@'127.0.0.1';
SQL
for f in "$here"/*.sql; do client bl < "$f"; done
