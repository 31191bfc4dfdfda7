#!/bin/bash
# Starts the example: builds the library into Site/bin, starts the SQL Server stand-in on the
# port that Site/Web.config names (catalog shop: src/schema.sql, then seed.sql), then serves
# Site on http://127.0.0.1:${PORT:-8080}/ with Debian's Mono ASP.NET host fastcgi-mono-server4
# behind nginx, until stopped.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q -o examples/Site/bin
dotnet build stubs/SqlServer -nologo -v q
site=$PWD/examples/Site
sqlport=$(sed -n 's/.*key="DbServer" value="127.0.0.1,\([0-9]*\)".*/\1/p' "$site/Web.config")
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$sqlport" "$run/data" shop=src/schema.sql shop=examples/seed.sql &
fastcgi-mono-server4 --applications=/:"$site" --socket=unix:"$run/fastcgi.sock" &
cat > "$run/nginx.conf" <<CONF
user root;
daemon off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $run;
    fastcgi_temp_path $run;
    server {
        listen 127.0.0.1:${PORT:-8080};
        root $site;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass unix:$run/fastcgi.sock;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" &
wait
