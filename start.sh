#!/usr/bin/env bash
# Starts the document service on this machine: the stand-ins in stubs/, then Mono's ASP.NET host
# (fastcgi-mono-server4) with the web root as working directory, then nginx on 127.0.0.1 in front
# of it. Build first (dotnet build OnDoc.sln). Ctrl-C stops everything it started.
set -u
root=$(cd "$(dirname "$0")" && pwd)
web=$root/src/OnDocAPI_NetFramework
port=${ONDOC_PORT:-8080}
run=${ONDOC_RUN:-/tmp/ondoc-run}
mkdir -p "$run/tmp"
pids=()
stop() { kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; exit 0; }
trap stop INT TERM EXIT

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $run/tmp;
  fastcgi_temp_path $run/tmp;
  proxy_temp_path $run/tmp;
  fastcgi_read_timeout 300;
  server {
    listen 127.0.0.1:$port;
    root $web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF

# PDFViewer.aspx checks its Windows path as one file name in the web root, then streams it with
# the backslashes read as folders: D:/apps/ondoc/admintemp/vp.pdf links back to that file.
mkdir -p "$web/D:/apps/ondoc/admintemp"
ln -sfn '../../../../D:\apps\ondoc\admintemp\vp.pdf' "$web/D:/apps/ondoc/admintemp/vp.pdf"

# SQL Server stand-in (stubs/SqlServer): a fresh database from the schema and seed at every start.
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" 14330 "$run/ondoc.db" "$root/stubs/SqlServer/sql" >"$run/sqlserver.log" 2>&1 &
pids+=($!)
for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done

# Archive upload stand-in (stubs/OnBaseIL): the IL* settings point at it.
rm -rf "$run/archiv"
dotnet "$root/stubs/OnBaseIL/bin/Debug/net10.0/OnBaseIL.dll" 8091 "$run/archiv" >"$run/onbaseil.log" 2>&1 &
pids+=($!)

# Mail server stand-in (stubs/Smtp) on port 25; the code's host name smtp.mail.example points here.
grep -q "smtp.mail.example" /etc/hosts || echo "127.0.0.1 smtp.mail.example" >>/etc/hosts
rm -rf "$run/mail"
dotnet "$root/stubs/Smtp/bin/Debug/net10.0/Smtp.dll" 25 "$run/mail" >"$run/smtp.log" 2>&1 &
pids+=($!)

(cd "$web" && LANG=de_CH.UTF-8 MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:9000 /printlog=False >"$run/mono.log" 2>&1) &
pids+=($!)
nginx -c "$run/nginx.conf" &
pids+=($!)
echo "OnDoc API: http://127.0.0.1:$port/"
wait
