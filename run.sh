#!/usr/bin/env bash
# Installs what the page needs, builds it, starts PostgreSQL (with dbWebLex), the SQL Server stand-in
# and the site at http://127.0.0.1:8080/WebForm1.aspx, and keeps them up until Ctrl-C.
# "bash run.sh test" runs the tests instead, then stops what it started.
set -eu
cd "$(dirname "$0")"
packages="mono-devel mono-fastcgi-server4 nginx-light postgresql curl"
if ! dpkg -s $packages > /dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
dotnet build src -nologo -v q
dotnet build stubs/SqlServer -nologo -v q -o stubs/SqlServer/bin/run
mkdir -p .run
pids=()
read -r pgversion pgcluster pgstatus < <(pg_lsclusters -h | awk '{ print $1, $2, $4 }')
stop() {
	nginx -p "$PWD" -c nginx.conf -s stop 2> /dev/null || true
	kill "${pids[@]}" 2> /dev/null || true
	[ "$pgstatus" = online ] || pg_ctlcluster "$pgversion" "$pgcluster" stop
}
trap stop EXIT
[ "$pgstatus" = online ] || pg_ctlcluster "$pgversion" "$pgcluster" start
admin() { runuser -u postgres -- psql -qtAX -c "$1"; }
[ -n "$(admin "SELECT 1 FROM pg_roles WHERE rolname = 'busca'")" ] || admin "CREATE ROLE busca LOGIN PASSWORD 'busca'"
[ -n "$(admin "SELECT 1 FROM pg_database WHERE datname = 'dbweblex'")" ] || admin "CREATE DATABASE dbweblex OWNER busca"
export PGHOST=127.0.0.1 PGUSER=busca PGPASSWORD=busca PGDATABASE=dbweblex PGOPTIONS=--client-min-messages=warning
psql -q -v ON_ERROR_STOP=1 -f db/dbWebLex.sql
dotnet stubs/SqlServer/bin/run/SqlServer.dll "Host=$PGHOST;Username=$PGUSER;Password=$PGPASSWORD;Database=$PGDATABASE" 2> .run/SqlServer.log &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$PWD" -c nginx.conf
# The first request compiles the page, which takes seconds
for i in $(seq 60); do
	curl -sf -o /dev/null http://127.0.0.1:8080/WebForm1.aspx && break
	sleep 2
done
if [ "${1:-}" = test ]; then
	bash tests/search.sh
else
	echo "Busca is at http://127.0.0.1:8080/WebForm1.aspx; Ctrl-C stops it"
	wait
fi
