#!/usr/bin/env bash
# Serves the portal on http://127.0.0.1:PORT/ (default 8080): nginx in front of Debian's
# fastcgi-mono-server4, which runs the site in SITE (default 002_VAPPortal/src). Stops both on exit.
# Usage: serve.sh [PORT [SITE]]
set -eu
port=${1:-8080}
fcgi=$((port + 1000))
top=$(cd "$(dirname "$0")" && pwd)
site=${2:-$top/002_VAPPortal/src}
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
# IIS restarts an application whenever its web.config changes, also when the application saved it
# itself (settings, bulletins setup); Mono's ASP.NET holds that reload back, so the server restarts here.
stamp=
while kill -0 $nginx_pid 2>/dev/null; do
    now=$(stat -c %y "$site/web.config")
    if [ "$now" != "$stamp" ]; then
        if [ -n "$mono_pid" ]; then kill $mono_pid; wait $mono_pid || true; fi
        fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi /printlog=false >> "$run/mono.log" 2>&1 &
        mono_pid=$!
        stamp=$now
    fi
    sleep 1
done
