#!/usr/bin/env bash
# Starts MariaDB (loading the schema the first time), the database backup stand-in, fastcgi-mono-server4
# and nginx on 127.0.0.1, then prints the URL. `./start.sh stop` stops them.
source "$(dirname "$0")/scripts/common.sh"
if [ "${1:-}" = stop ]; then stop_all; exit 0; fi
install_packages
build
stop_all
start_db
start_backup
start_web
echo "SyriVel answers on http://127.0.0.1:$WEB_PORT/ (hub: http://127.0.0.1:$WEB_PORT/signalr)"
