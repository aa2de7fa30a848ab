#!/usr/bin/env bash
# SQL Server stand-in: installs and starts a local PostgreSQL, creates the login and the test
# and example databases, and applies setup.sql (the T-SQL functions and views) to template1
# and to them.
# Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v pg_lsclusters >/dev/null 2>&1 || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main >/dev/null
fi
read -r ver name _ status _ < <(pg_lsclusters -h | head -1)
[ "$status" = online ] || pg_ctlcluster "$ver" "$name" start
psql_su() { PGOPTIONS=--client-min-messages=warning runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
for i in $(seq 1 30); do psql_su -c 'select 1' >/dev/null 2>&1 && break; sleep 1; done
[ -n "$(psql_su -c "select 1 from pg_roles where rolname='dal'")" ] ||
  psql_su -c "create role dal login superuser password 'dal'"
[ -n "$(psql_su -c "select 1 from pg_roles where rolname='$(id -un)'")" ] ||
  psql_su -c "create role \"$(id -un)\" login superuser"
psql_su -d template1 -f "$here/setup.sql" >/dev/null
for db in dal_test dal_example; do
  [ -n "$(psql_su -c "select 1 from pg_database where datname='$db'")" ] ||
    psql_su -c "create database $db owner dal"
  psql_su -d "$db" -f "$here/setup.sql" >/dev/null
done
echo "SQL Server stand-in: PostgreSQL $ver on localhost:$(pg_lsclusters -h | awk 'NR==1{print $3}'), databases dal_test and dal_example"
