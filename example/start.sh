#!/usr/bin/env bash
# Starts the example as SharePoint would host the web part: builds, lays the assemblies into the site's bin/,
# starts the Exchange stand-in, fastcgi-mono-server4 and nginx on 127.0.0.1, prints the address; Ctrl-C stops all.
# Settings: SITE (this folder), STORE (store.xml here), WEB_PORT (8090), EWS_PORT (8091, as Default.aspx's Domain),
# FCGI_PORT (8092), NO_BUILD=1 to use the last build.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
site=${SITE:-$here}
store=${STORE:-$here/store.xml}
web=${WEB_PORT:-8090}
ews=${EWS_PORT:-8091}
fcgi=${FCGI_PORT:-8092}
[ -n "$NO_BUILD" ] || dotnet build "$root/BelsaNex.sln" -v q -nologo
mkdir -p "$site/bin"
cp "$root"/src/bin/Debug/net48/*.dll "$site/bin/"
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  server {
    listen 127.0.0.1:$web;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
CONF
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
mono "$root/stubs/ExchangeServer/bin/Debug/net48/ExchangeServer.exe" "$ews" "$store" & pids+=($!)
TZDIR="$root/stubs/TimeZones" fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi & pids+=($!)
nginx -c "$run/nginx.conf" -p "$run" & pids+=($!)
echo "Open http://127.0.0.1:$web/Default.aspx?CalendarDate=2026-12-14"
wait
