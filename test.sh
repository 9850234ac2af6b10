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
# -noreset: Windows Forms opens and closes one X connection before its own; a reset then can refuse the next.
cd "$ROOT" && xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" \
  dotnet test tests/SyriVel.Tests/SyriVel.Tests.csproj --no-build -nologo -v q --logger "console;verbosity=minimal"
