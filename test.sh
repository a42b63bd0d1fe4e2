#!/usr/bin/env bash
# Installs what is missing, starts a scratch MariaDB on 127.0.0.1:3307 and the example application, runs the tests, stops both.
set -u
cd "$(dirname "$0")"
src=src/deps/renvador-assemblies_dotnet-debug
missing=""
for package in mono-devel mariadb-server mono-fastcgi-server4 nginx-light; do
  dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing || exit 1
fi
data=$(mktemp -d)
mariadb-install-db --no-defaults --user=root --datadir="$data/db" >/dev/null || exit 1
mariadbd --no-defaults --user=root --datadir="$data/db" --socket="$data/socket" --bind-address=127.0.0.1 --port=3307 --log-error="$data/error.log" &
database=$!
for i in $(seq 60); do mariadb-admin --socket="$data/socket" ping >/dev/null 2>&1 && break; sleep 1; done
mariadb --socket="$data/socket" <<SQL
CREATE DATABASE velvemex_debug;
CREATE USER velvemex@'127.0.0.1' IDENTIFIED BY 'velvemex';
GRANT ALL ON velvemex_debug.* TO velvemex@'127.0.0.1';
USE velvemex_debug;
SOURCE $src/VelveMex.Debug/log_exceptions.sql;
SQL
dotnet build $src/VelveMex.Debug.Tests
example/start &
web=$!
dotnet test --no-build $src/VelveMex.Debug.Tests
status=$?
kill $web $database
wait
rm -rf "$data"
exit $status
