#!/bin/bash
# ./run.sh start: installs what is missing, starts MariaDB and the site, serves http://127.0.0.1:$WEB_PORT until stopped.
# ./run.sh test:  the same, then runs the tests and stops what it started.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN=$ROOT/.run
DB_PORT=${DB_PORT:-3307}
FCGI_PORT=${FCGI_PORT:-9000}
WEB_PORT=${WEB_PORT:-8080}
export DB_PORT WEB_PORT MONO_IOMAP=all

install_packages() {
  local missing=""
  for p in mono-devel mono-fastcgi-server4 nginx-light mariadb-server libgdiplus fonts-dejavu-core; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
  done
  if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
  fi
}

start_db() {
  mkdir -p "$RUN"
  local fresh=0
  if [ ! -d "$RUN/db" ]; then
    mariadb-install-db --user=root --datadir="$RUN/db" --lower-case-table-names=1 >"$RUN/install-db.log"
    fresh=1
  fi
  mariadbd --user=root --datadir="$RUN/db" --port="$DB_PORT" --bind-address=127.0.0.1 --socket="$RUN/db.sock" \
    --pid-file="$RUN/db.pid" --log-error="$RUN/db.err" --lower-case-table-names=1 &
  for i in $(seq 60); do mariadb-admin --socket="$RUN/db.sock" ping >/dev/null 2>&1 && break; sleep 1; done
  if [ $fresh = 1 ]; then
    mariadb --socket="$RUN/db.sock" -e "CREATE DATABASE elvirix CHARACTER SET utf8mb4;
      CREATE USER 'elvirix'@'127.0.0.1' IDENTIFIED BY 'elvirix'; GRANT ALL ON elvirix.* TO 'elvirix'@'127.0.0.1';
      CREATE USER 'elvirix'@'localhost' IDENTIFIED BY 'elvirix'; GRANT ALL ON elvirix.* TO 'elvirix'@'localhost';"
    mariadb --socket="$RUN/db.sock" elvirix < db/schema.sql
  fi
}

build() {
  sed -i "s/Port=[0-9]*;Database=elvirix/Port=$DB_PORT;Database=elvirix/" web/web.config
  dotnet build Elvirix.slnx -nologo -v q
  dotnet build examples/UpperPlugin/UpperPlugin.csproj -nologo -v q -o web/plugins
  mkdir -p web/Affix/file
  ln -sfn Affix web/affix
}

start_site() {
  fastcgi-mono-server4 /applications=/:"$ROOT/web/" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1 &
  echo $! >"$RUN/fastcgi.pid"
  mkdir -p "$RUN/nginx"
  cat >"$RUN/nginx.conf" <<CONF
user $(id -un) $(id -gn);
pid $RUN/nginx.pid;
error_log $RUN/nginx.err;
events {}
http {
  access_log off;
  client_max_body_size 200m;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $ROOT/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 300;
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
  nginx -c "$RUN/nginx.conf"
  for i in $(seq 120); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$WEB_PORT/login.html")" = 200 ] && return 0
    sleep 1
  done
  echo "the site did not start; see $RUN/fastcgi.log" >&2
  return 1
}

stop_all() {
  [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
  [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
  [ -f "$RUN/db.pid" ] && kill "$(cat "$RUN/db.pid")" 2>/dev/null || true
  wait 2>/dev/null || true
}

case "$1" in
  start)
    install_packages
    trap stop_all EXIT INT TERM
    build
    start_db
    start_site
    echo "serving http://127.0.0.1:$WEB_PORT (login admin / admin); Ctrl-C stops"
    wait
    ;;
  test)
    install_packages
    trap stop_all EXIT
    build
    start_db
    start_site
    dotnet test tests/Tests.csproj -nologo --no-build
    ;;
  *)
    echo "usage: ./run.sh start|test" >&2
    exit 2
    ;;
esac
