#!/bin/bash
# Starts PostgreSQL and, in the background, the SQL Server stand-in of this folder, which hands it the installer's
# statements; waits until the stand-in listens. Settings: SQLSERVER_PORT (1433), SA_PASSWORD (Ixlelin-sa1), the
# password of login sa. PostgreSQL gets the role sa and the database master with the view dbo.sysdatabases.
set -e
cd "$(dirname "$0")"
SQLSERVER_PORT=${SQLSERVER_PORT:-1433}
SA_PASSWORD=${SA_PASSWORD:-Ixlelin-sa1}
RUN=$PWD/../../.run
mkdir -p "$RUN"

pg_ctlcluster 15 main status > /dev/null || pg_ctlcluster 15 main start
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
SELECT 'CREATE ROLE sa LOGIN CREATEDB' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'sa')\gexec
ALTER ROLE sa PASSWORD '$SA_PASSWORD';
SELECT 'CREATE DATABASE master OWNER sa' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'master')\gexec
\c master
CREATE SCHEMA IF NOT EXISTS dbo AUTHORIZATION sa;
CREATE OR REPLACE VIEW dbo.sysdatabases AS SELECT datname::text AS name FROM pg_database;
GRANT SELECT ON dbo.sysdatabases TO sa;
SQL

dotnet build -c Release -o bin/stand-in
[ -f "$RUN/sqlserver.pid" ] && kill "$(cat "$RUN/sqlserver.pid")" 2>/dev/null && sleep 1
SQLSERVER_PORT=$SQLSERVER_PORT setsid dotnet bin/stand-in/SqlServer.dll > "$RUN/sqlserver.log" 2>&1 < /dev/null &
echo $! > "$RUN/sqlserver.pid"

for _Try in $(seq 100); do
    (echo > /dev/tcp/127.0.0.1/$SQLSERVER_PORT) 2> /dev/null && exit 0
    sleep 0.2
done
echo "the SQL Server stand-in does not listen on $SQLSERVER_PORT: see $RUN/sqlserver.log" >&2
exit 1
