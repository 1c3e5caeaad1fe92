#!/usr/bin/env bash
# cyrelor's one command:
#   ./run.sh test    build the solution and run the tests
#   ./run.sh start   start the program (http://127.0.0.1:5080)
# Both install and start PostgreSQL where it isn't running (Debian's package) and start the
# stand-ins of stubs/StandIns (storage, SMTP, Stripe, OpenAI chat) on loopback.
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
RUN="$ROOT/.run"
mkdir -p "$RUN"
export ConnectionStrings__Database="${ConnectionStrings__Database:-Host=127.0.0.1;Port=5432;Database=cyrelor;Username=cyrelor;Password=cyrelor}"
# One stand-in process serves every checkout on this machine, so its data has one place.
export STANDINS_DATA="${STANDINS_DATA:-/tmp/cyrelor-standins}"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

postgres() {
  if ! command -v pg_ctlcluster >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  fi
  if ! listening 5432; then
    service postgresql start >/dev/null
    for _ in $(seq 60); do listening 5432 && break; sleep 1; done
  fi
  su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='cyrelor'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE ROLE cyrelor LOGIN CREATEDB PASSWORD 'cyrelor'\""
}

standins() {
  if ! listening 5280; then
    dotnet build stubs/StandIns/cyrelor.StandIns.csproj -nologo -v q >/dev/null
    nohup dotnet stubs/StandIns/bin/Debug/net10.0/cyrelor.StandIns.dll --data "$STANDINS_DATA" \
      >"$RUN/standins.log" 2>&1 &
    for _ in $(seq 60); do listening 5280 && listening 2525 && break; sleep 1; done
  fi
}

postgres
standins
case "${1:-}" in
  test)
    dotnet build cyrelor.sln -nologo
    dotnet test tests/cyrelor.Tests --no-build -nologo
    ;;
  start)
    dotnet run --project cyrelor.Api
    ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
