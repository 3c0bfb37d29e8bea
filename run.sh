#!/usr/bin/env bash
# Shared by the README's test and start commands. Installs what is missing, builds the solution,
# starts a throwaway PostgreSQL and the SQL Server replacement (stubs/SqlServer) on 127.0.0.1,
# creates the databases from the schema scripts, runs the command, and stops what it started.
#   ./run.sh test                 builds and runs the tests
#   ./run.sh start MANDATE USER   loads the example data and starts the example
cd "$(dirname "$0")"
PGPORT=54329
TDSPORT=14330
PG="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=postgres"

missing=$(for p in mono-complete xvfb xauth postgresql; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null || exit 1
fi
dotnet build Salary.sln -nologo -v q || exit 1

SQLSERVER=stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll
sqlcmd() { dotnet $SQLSERVER --pg "$PG" "$@"; }
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
PGDATA=$(mktemp -d)
chown postgres "$PGDATA"
stop()
{
  [ -n "$SERVER" ] && kill $SERVER 2>/dev/null
  runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDATA" -m fast stop >/dev/null 2>&1
  rm -rf "$PGDATA"
}
SERVER=
trap stop EXIT
runuser -u postgres -- "$PGBIN/initdb" -D "$PGDATA" -A trust -U postgres >/dev/null || exit 1
runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/log" -w \
  -o "-p $PGPORT -k $PGDATA -c listen_addresses=127.0.0.1" start >/dev/null || exit 1
dotnet $SQLSERVER --pg "$PG" --port $TDSPORT > "$PGDATA/server.log" 2>&1 &
SERVER=$!
until grep -q listening "$PGDATA/server.log"; do kill -0 $SERVER || exit 1; sleep 0.2; done

for db in CALLARELSystem:CALLAREL.Data.Salary/sql/System.sql CALLAREL0001:CALLAREL.Data.Salary/sql/Salary.sql \
          CALLARELDemo:CALLAREL.Data.Salary/sql/Salary.sql SBOCompany:stubs/B1/Company.sql; do
  sqlcmd -d master -Q "CREATE DATABASE ${db%%:*}" && sqlcmd -d ${db%%:*} -i ${db#*:} || exit 1
done

export MONO_IOMAP=all
case "$1" in
  test) xvfb-run -a dotnet test Salary.sln --no-build ;;
  start) shift; sqlcmd -d master -i example/ExampleData.sql >/dev/null && xvfb-run -a mono example/bin/Debug/net48/Example.exe "$@" ;;
  *) echo "usage: ./run.sh test | ./run.sh start MANDATE USER"; exit 2 ;;
esac
