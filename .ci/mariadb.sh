#!/usr/bin/env bash
# Installs MariaDB when missing, starts it on 127.0.0.1 and makes the test database and user.
# Safe to run again: a running server is left as it is, and existing database/user are kept.
# Settings (environment, with defaults): MARIADB_PORT=3306 MARIADB_DATABASE=nbasic_test
# MARIADB_USER=nbasic MARIADB_PASSWORD=nbasic. They must be plain words ([A-Za-z0-9_]), which is
# what keeps them safe inside the SQL below.
set -euo pipefail

port="${MARIADB_PORT:-3306}"
db="${MARIADB_DATABASE:-nbasic_test}"
user="${MARIADB_USER:-nbasic}"
password="${MARIADB_PASSWORD:-nbasic}"

[[ "$port" =~ ^[0-9]+$ ]] || { echo "mariadb.sh: MARIADB_PORT must be a number" >&2; exit 2; }
for value in "$db" "$user" "$password"; do
  [[ "$value" =~ ^[A-Za-z0-9_]+$ ]] || { echo "mariadb.sh: database, user and password must match [A-Za-z0-9_]+" >&2; exit 2; }
done

if ! command -v mariadbd >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -q mariadb-server mariadb-client >/dev/null ||
    { apt-get update -q >/dev/null && apt-get install -y -q mariadb-server mariadb-client >/dev/null; }
fi

if ! mariadb-admin --silent ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  setsid mysqld_safe --user=mysql --bind-address=127.0.0.1 --port="$port" </dev/null >/dev/null 2>&1 &
  for _ in $(seq 60); do
    mariadb-admin --silent ping >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin --silent ping >/dev/null || { echo "mariadb.sh: MariaDB did not start" >&2; exit 1; }
fi

# root reaches the server through its socket (unix_socket authentication).
mariadb -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$password';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$password';
ALTER USER '$user'@'localhost' IDENTIFIED BY '$password';
ALTER USER '$user'@'127.0.0.1' IDENTIFIED BY '$password';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'localhost';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'127.0.0.1';
SQL
echo "MariaDB is up on 127.0.0.1:$port (database $db, user $user)"
