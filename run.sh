#!/bin/bash
# ./run.sh        builds and serves the program on http://127.0.0.1:8080 until stopped (Ctrl-C)
# ./run.sh test   builds, starts the same, runs the tests in tests/ and stops what it started
set -e
cd "$(dirname "$0")"
ROOT=$PWD RUN=$PWD/.run
missing=$(for p in mono-fastcgi-server4 nginx-light mariadb-server mariadb-client curl; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing; fi
dotnet build src/dalteVo.csproj -nologo -v q
dotnet build stubs/platform/platform.csproj -nologo -v q -o "$RUN/platform"

PIDS=()
stop() { kill "${PIDS[@]}" 2>/dev/null; wait "${PIDS[@]}" 2>/dev/null; }
trap stop EXIT
trap 'exit 130' INT TERM
rm -rf "$RUN/db" && mkdir -p "$RUN/nginx"

# MariaDB in .run/db on 127.0.0.1:3307, its clock in UTC+8 as the program's dates are
mariadb-install-db --user=root --datadir="$RUN/db" --auth-root-authentication-method=socket >"$RUN/db-install.log"
mariadbd --user=root --datadir="$RUN/db" --socket="$RUN/db.sock" --port=3307 --bind-address=127.0.0.1 \
  --skip-name-resolve --default-time-zone=+08:00 --log-error="$RUN/db.log" --pid-file="$RUN/db.pid" &
PIDS+=($!)
until mariadb-admin -S "$RUN/db.sock" -u root ping >/dev/null 2>&1; do sleep 0.5; done
mariadb -S "$RUN/db.sock" -u root -e "CREATE DATABASE dalteVo CHARACTER SET utf8mb4;
  CREATE USER 'dalteVo'@'127.0.0.1' IDENTIFIED BY 'dalteVo'; GRANT ALL ON dalteVo.* TO 'dalteVo'@'127.0.0.1';"
mariadb -S "$RUN/db.sock" -u root dalteVo < db/schema.sql

# the platform's API stand-in, the program under Mono's FastCGI server, and nginx in front
dotnet "$RUN/platform/platform.dll" --urls http://127.0.0.1:8081 >"$RUN/platform.log" 2>&1 &
PIDS+=($!)
fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9000 >"$RUN/app.log" 2>&1 &
PIDS+=($!)
cat >"$RUN/nginx/nginx.conf" <<CONF
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx/body; fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy; uwsgi_temp_path $RUN/nginx/uwsgi; scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -c "$RUN/nginx/nginx.conf" -g 'daemon off;' &
PIDS+=($!)
for i in $(seq 120); do
  curl -sf -X POST -H 'Content-Type: application/json' -d '{}' http://127.0.0.1:8080/User/getBGO >/dev/null && break; sleep 1
done
echo "serving http://127.0.0.1:8080 (logs in .run/)"

if [ "$1" = test ]; then
  dotnet test tests/tests.csproj -nologo
else
  wait
fi
