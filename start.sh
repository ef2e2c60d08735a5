#!/bin/bash
# Builds the back end, lays fresh sample data into run/data and serves web/ through
# fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT until Ctrl-C or TERM.
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${PORT:-8080}"
FCGI_PORT="${FCGI_PORT:-$((PORT + 1000))}"
RUN="$ROOT/run"
WEB="$ROOT/web"

dotnet build "$ROOT/src/CornerstoneServer.csproj"

rm -rf "$RUN/data"
mkdir -p "$RUN/tmp"
cp -r "$ROOT/stubs/sample" "$RUN/data"

cat > "$RUN/nginx.conf" <<EOF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/tmp/body;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    proxy_temp_path $RUN/tmp/proxy;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    client_max_body_size 0;
    server {
        listen 127.0.0.1:$PORT;
        root $WEB;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
EOF

stop()
{
    trap - INT TERM EXIT
    kill $NGINX_PID $FCGI_PID 2>/dev/null || true
    wait $NGINX_PID $FCGI_PID 2>/dev/null || true
    echo "Stopped."
}
trap 'stop; exit 0' INT TERM
trap stop EXIT

fastcgi-mono-server4 /applications=/:"$WEB"/ /socket=tcp:127.0.0.1:"$FCGI_PORT" < /dev/null > "$RUN/fastcgi.log" 2>&1 &
FCGI_PID=$!
nginx -p "$RUN" -e "$RUN/nginx-error.log" -c "$RUN/nginx.conf" < /dev/null &
NGINX_PID=$!

# The first call starts the application, which compiles App_GlobalResources.
URL="http://127.0.0.1:$PORT"
DEADLINE=$((SECONDS + 90))
until curl -sf --max-time 60 -o /dev/null "$URL/api.ashx?call=CornerstoneCookies.IsSecureConnection"
do
    if [ $SECONDS -ge $DEADLINE ]; then echo "No answer from $URL (see $RUN/fastcgi.log)"; exit 1; fi
    sleep 1
done
echo "Serving $URL/api.ashx (Ctrl-C stops)"
wait -n $NGINX_PID $FCGI_PID
