# Shared by start.sh and test.sh: install what a new machine lacks, build, start and stop the services.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=${RUN:-$ROOT/.run}
DB_PORT=${DB_PORT:-3307}
BACKUP_PORT=${BACKUP_PORT:-8091}
FCGI_PORT=${FCGI_PORT:-9001}
WEB_PORT=${WEB_PORT:-8088}
export MONO_IOMAP=all
mkdir -p "$RUN"

install_packages() {
  local missing=()
  for p in mono-complete mono-fastcgi-server4 nginx-light mariadb-server libgdiplus xvfb; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  (cd "$ROOT" && dotnet build SyriVel.slnx -nologo -v q)
}

wait_port() {
  for _ in $(seq 1 120); do
    (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "nothing answers on port $1" >&2; return 1
}

start_db() {
  local fresh=0
  if [ ! -d "$RUN/db/mysql" ]; then
    mariadb-install-db --user=root --datadir="$RUN/db" --lower-case-table-names=1 \
      --auth-root-authentication-method=normal >"$RUN/db-install.log" 2>&1
    fresh=1
  fi
  mariadbd --user=root --datadir="$RUN/db" --port="$DB_PORT" --bind-address=127.0.0.1 \
    --socket="$RUN/db.sock" --pid-file="$RUN/db.pid" --lower-case-table-names=1 >"$RUN/db.log" 2>&1 &
  wait_port "$DB_PORT"
  if [ $fresh = 1 ]; then
    mariadb -h127.0.0.1 -P"$DB_PORT" -uroot <"$ROOT/src/SyriVel/App_Data/schema.sql"
  fi
}

start_backup() {
  python3 "$ROOT/stubs/dbbackup.py" --port "$BACKUP_PORT" --mysql-port "$DB_PORT" --out "$RUN/backups" \
    >"$RUN/backup.log" 2>&1 &
  echo $! >"$RUN/backup.pid"
  wait_port "$BACKUP_PORT"
}

start_web() {
  fastcgi-mono-server4 /applications=/:"$ROOT/src/SyriVel" /socket=tcp:127.0.0.1:"$FCGI_PORT" \
    >"$RUN/fastcgi.log" 2>&1 &
  echo $! >"$RUN/fastcgi.pid"
  mkdir -p "$RUN/nginx"
  cat >"$RUN/nginx.conf" <<CONF
daemon on;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/nginx; fastcgi_temp_path $RUN/nginx; proxy_temp_path $RUN/nginx;
  uwsgi_temp_path $RUN/nginx; scgi_temp_path $RUN/nginx;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $ROOT/src/SyriVel;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      fastcgi_read_timeout 120s;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
  nginx -c "$RUN/nginx.conf"
  wait_port "$FCGI_PORT"
  wait_port "$WEB_PORT"
  # The first request starts the application; wait until it answers.
  for _ in $(seq 1 120); do
    curl -sf "http://127.0.0.1:$WEB_PORT/version" >/dev/null && return 0
    sleep 1
  done
  echo "the application does not answer; see $RUN/fastcgi.log" >&2; return 1
}

stop_all() {
  [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true
  for f in fastcgi backup; do
    [ -f "$RUN/$f.pid" ] && kill "$(cat "$RUN/$f.pid")" 2>/dev/null || true
    rm -f "$RUN/$f.pid"
  done
  pkill -f "fastcgi-mono-server4.exe /applications=/:$ROOT/src/SyriVel" 2>/dev/null || true
  if [ -f "$RUN/db.pid" ]; then kill "$(cat "$RUN/db.pid")" 2>/dev/null || true; fi
  for _ in $(seq 1 60); do [ -f "$RUN/db.pid" ] || break; sleep 0.5; done
}
