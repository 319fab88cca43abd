#!/usr/bin/env bash
# Serves the portal on http://127.0.0.1:PORT/ (default 8080): nginx in front of Debian's
# fastcgi-mono-server4, which runs the site in SITE (default VAP_Portal/src). Stops both on exit.
# Usage: serve.sh [PORT [SITE]]
set -eu
port=${1:-8080}
fcgi=$((port + 1000))
top=$(cd "$(dirname "$0")" && pwd)
site=${2:-$top/VAP_Portal/src}
run=$(mktemp -d)
chmod 755 "$run"
sed -e "s#@RUN@#$run#g" -e "s#@SITE@#$site#g" -e "s#@PORT@#$port#g" -e "s#@FCGI@#$fcgi#g" \
    "$top/nginx.conf.in" > "$run/nginx.conf"
export MONO_IOMAP=all
# The native stand-ins in bin, for the dllmaps of bin/VAP_Portal.dll.config (ASP.NET runs a shadow copy of the assembly).
export LD_LIBRARY_PATH=$site/bin
nginx -c "$run/nginx.conf" &
nginx_pid=$!
mono_pid=
trap 'kill $mono_pid $nginx_pid 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$port/"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi /printlog=false >> "$run/mono.log" 2>&1 &
mono_pid=$!
# IIS restarts an application whenever its web.config changes, also when the application saved it
# itself (settings, bulletins setup); Mono's ASP.NET holds that reload back, but restarts the
# application when Global.asax changes. So once web.config has stopped changing, Global.asax is touched.
stamp=$(stat -c '%y %s' "$site/web.config")
seen=$stamp
while kill -0 $nginx_pid 2>/dev/null; do
    sleep 0.5
    now=$(stat -c '%y %s' "$site/web.config")
    if [ "$now" != "$stamp" ] && [ "$now" = "$seen" ] && [ "${now##* }" != 0 ]; then
        touch "$site/Global.asax"
        stamp=$now
    fi
    seen=$now
done
