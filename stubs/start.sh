#!/usr/bin/env bash
# Stand-in für Microsoft SQL Server: startet PostgreSQL 15, legt beim ersten Lauf den Login sa und die
# Datenbanken master und eazybusiness an (eazybusiness.dbo.tMandant nennt eazybusiness selbst),
# spielt wawi.sql in eazybusiness ein und startet dann den TDS-Server (Port 1433, STANDIN_PORT).
set -euo pipefail
cd "$(dirname "$0")"
passwort="WawiSa2026"

pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
als_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }

if [ -z "$(als_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'sa'")" ]; then
    als_postgres -c "CREATE ROLE sa LOGIN SUPERUSER PASSWORD '$passwort'"
fi
for datenbank in master eazybusiness; do
    if [ -z "$(als_postgres -c "SELECT 1 FROM pg_database WHERE datname = '$datenbank'")" ]; then
        als_postgres -c "CREATE DATABASE $datenbank OWNER sa"
        if [ "$datenbank" = eazybusiness ]; then
            als_postgres -d eazybusiness -f wawi.sql
            als_postgres -d eazybusiness -c "INSERT INTO dbo.tmandant VALUES ('Standard', 'eazybusiness')"
        fi
    fi
done

exec dotnet run --project SqlServerStandIn -c Release
