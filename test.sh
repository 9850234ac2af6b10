#!/usr/bin/env bash
# Builds, starts the program as start.sh does on a new database of its own, runs the tests, stops everything.
# Exits non-zero when a test fails.
ROOT=$(cd "$(dirname "$0")" && pwd)
source "$ROOT/scripts/common.sh"
install_packages
build
stop_all
export RUN=$ROOT/.run/test
rm -rf "$RUN"; mkdir -p "$RUN"
trap stop_all EXIT
start_db
start_backup
start_web
export SYRIVEL_URL=http://127.0.0.1:$WEB_PORT SYRIVEL_DB="Server=127.0.0.1;Port=$DB_PORT;Database=users;Uid=root;Pwd="
cd "$ROOT" && xvfb-run -a dotnet test tests/SyriVel.Tests/SyriVel.Tests.csproj --no-build -nologo -v q
