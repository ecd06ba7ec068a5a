#!/bin/bash
# Builds the installer, starts the SQL Server stand-in (stubs/SqlServer/setup.sh) and serves web/ on
# 127.0.0.1:$PORT (8080): nginx in front of mono-fastcgi-server4. The wizard is at /install/. Logs are in .run/.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
RUN=$PWD/.run
WEB=$PWD/web

dotnet build src/Install/Install.csproj
mkdir -p "$RUN"
for _Pid in "$RUN"/*.pid; do [ -f "$_Pid" ] && kill "$(cat "$_Pid")" 2>/dev/null || true; rm -f "$_Pid"; done
stubs/SqlServer/setup.sh

MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:$FASTCGI_PORT \
    > "$RUN/fastcgi.log" 2>&1 < /dev/null & echo $! > "$RUN/fastcgi.pid"

cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx.log;
events { }
http {
    access_log $RUN/access.log;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    proxy_temp_path $RUN/proxy;
    server {
        listen 127.0.0.1:$PORT;
        root $WEB;
        index Default.aspx;
        location ~ \.aspx$ {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf"
for _Try in $(seq 30); do (exec 3<> /dev/tcp/127.0.0.1/$FASTCGI_PORT) 2> /dev/null && break; sleep 1; done
echo "The wizard: http://127.0.0.1:$PORT/install/"
