#!/bin/bash
# Starts the local PostgreSQL (127.0.0.1:5432) and creates the database `dorrador` if it is missing
# (with --reset: drops and creates it anew): the SQL Server stand-in's functions, the schema and the data.
set -e
cd "$(dirname "$0")/.."
ver=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$ver" main status >/dev/null 2>&1 || pg_ctlcluster "$ver" main start
for i in $(seq 1 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
psu() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psu "-tc \"SELECT 1 FROM pg_roles WHERE rolname='dorrador'\"" | grep -q 1 || psu "-c \"CREATE ROLE dorrador LOGIN PASSWORD 'dorrador'\""
[ "$1" = "--reset" ] && psu "-c 'DROP DATABASE IF EXISTS dorrador WITH (FORCE)'"
if ! psu "-tc \"SELECT 1 FROM pg_database WHERE datname='dorrador'\"" | grep -q 1; then
  psu "-c 'CREATE DATABASE dorrador OWNER dorrador'"
  for f in stubs/SqlServer/functions.sql db/schema.sql db/schema-*.sql db/data.sql db/data-*.sql; do
    [ -f "$f" ] && PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=dorrador psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U dorrador -d dorrador -f "$f"
  done
fi
true
