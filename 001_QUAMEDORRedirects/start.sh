#!/usr/bin/env bash
# Starts the Redirects site: fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
# PORT (default 8080) is nginx's port, FCGI_PORT (default 9000) fastcgi-mono-server4's,
# SITE (default src beside this file) the built site's folder.
# The database App_Data/Redirects.db is made from Redirects.sql when there is none.
set -e
here=$(cd "$(dirname "$0")" && pwd)
site=${SITE:-$here/src}
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
mkdir -p "$site/App_Data"
[ -f "$site/App_Data/Redirects.db" ] || sqlite3 "$site/App_Data/Redirects.db" < "$site/Redirects.sql"
run=$(mktemp -d)
mkdir "$run/tmp"
sed -e "s/127.0.0.1:8080/127.0.0.1:$PORT/" -e "s/127.0.0.1:9000/127.0.0.1:$FCGI_PORT/" -e "s|root src;|root $site;|" "$here/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$FCGI_PORT &
trap 'kill $! 2>/dev/null; rm -rf "$run"' EXIT
echo "Redirects site on http://localhost:$PORT/admin.aspx"
nginx -p "$run" -c "$run/nginx.conf"
