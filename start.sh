#!/bin/bash
# Runs the site on http://127.0.0.1:$WLE_PORT/ (8080 unless set): nginx in front of fastcgi-mono-server4, on the
# report engine stand-in's data folder $WLE_DATA (stubs/WLEReport/data unless set). Ctrl+C or SIGTERM stops both.
set -e
root=$(cd "$(dirname "$0")" && pwd)
port=${WLE_PORT:-8080}
fastcgi_port=${WLE_FASTCGI_PORT:-$((port + 1))}
export WLE_DATA=$(cd "${WLE_DATA:-$root/stubs/WLEReport/data}" && pwd)
run=$(mktemp -d)
mkdir -p "$root/src/TempFiles"

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
daemon off;
events { worker_connections 256; }
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:$port;
        root $root/src;
        charset utf-8;
        # "/" and the index page that Mono's FormsAuthentication.GetRedirectUrl names serve the profile list
        location ~ ^/(index\.aspx)?$ { rewrite ^ /ProfileListWebForm.aspx last; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF

stop() {
    kill $fastcgi $nginx 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$run"
}
trap 'stop; exit 0' INT TERM
LD_LIBRARY_PATH="$root/src/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fastcgi_port /printlog=false &
fastcgi=$!
nginx -c "$run/nginx.conf" -p "$run" &
nginx=$!
echo "WebLog Expert reports: http://127.0.0.1:$port/"
wait -n $fastcgi $nginx || true
stop
