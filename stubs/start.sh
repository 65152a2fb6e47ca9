#!/usr/bin/env bash
# Starts what the library needs here: a private PostgreSQL cluster on 127.0.0.1:5439 with the database
# ixrovel, and stubs/SqlServer, the stand-in for SQL Server, on 127.0.0.1:1433. It can be run again.
set -e
cd "$(dirname "$0")"
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || { apt-get update && apt-get install -y postgresql; }
pg=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
data=/tmp/ixrovel-pg
if [ ! -f $data/PG_VERSION ]; then
  install -d -o postgres $data
  runuser -u postgres -- $pg/initdb -A trust -U postgres $data >/dev/null
fi
$pg/pg_isready -q -h 127.0.0.1 -p 5439 || { rm -f $data/postmaster.pid $data/.s.PGSQL.5439.lock
  runuser -u postgres -- $pg/pg_ctl start -w -D $data -l $data/log -o "-p 5439 -k $data -c listen_addresses=127.0.0.1"; }
psql -h 127.0.0.1 -p 5439 -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'ixrovel'" | grep -q 1 ||
  psql -h 127.0.0.1 -p 5439 -U postgres -c "CREATE DATABASE ixrovel"
if ! (echo >/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  dotnet build SqlServer -v q -nologo
  nohup dotnet SqlServer/bin/Debug/net10.0/SqlServer.dll "Host=127.0.0.1;Port=5439;Username=postgres;Pooling=false" >/tmp/ixrovel-sqlserver.log 2>&1 &
  until (echo >/dev/tcp/127.0.0.1/1433) 2>/dev/null; do kill -0 $!; sleep 1; done
fi
