#!/usr/bin/env bash
# Starts the stand-in for Microsoft SQL Server: PostgreSQL behind it, then the TDS server on localhost.
# Running it twice does no harm. Settings: SQLSERVER_PASSWORD (the login sa), SQLSERVER_PORT (1433).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
password=${SQLSERVER_PASSWORD:-StandIn.Pa55}
port=${SQLSERVER_PORT:-1433}

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main .*online" || pg_ctlcluster "$version" main start
as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
if [ -z "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'sa'")" ]; then
  as_postgres -v password="$password" <<< "CREATE ROLE sa LOGIN SUPERUSER PASSWORD :'password'"
fi
if [ -z "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'sqlserver'")" ]; then
  as_postgres -c "CREATE DATABASE sqlserver OWNER sa"
fi
PGPASSWORD=$password psql -h localhost -U sa -d sqlserver -v ON_ERROR_STOP=1 -q -f "$here/setup.sql"

pidfile=$here/standin.pid
if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
  echo "stand-in already running (pid $(cat "$pidfile"))"
else
  dotnet build "$here/SqlServerStandIn.csproj" -c Release -o "$here/bin/out" -v q -nologo
  SQLSERVER_PORT=$port nohup dotnet "$here/bin/out/SqlServerStandIn.dll" > "$here/standin.log" 2>&1 &
  echo $! > "$pidfile"
fi
for _ in $(seq 1 60); do
  if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "stand-in listening on localhost:$port"; exit 0; fi
  sleep 1
done
echo "stand-in did not start; see $here/standin.log" >&2
exit 1
