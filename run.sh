#!/bin/bash
# Builds MSE and starts it on 127.0.0.1: PostgreSQL with the schema, the SQL Server stand-in (port 1433),
# fastcgi-mono-server4 (port 9000) and nginx (port 8080).
# ./run.sh serves http://127.0.0.1:8080/Default.aspx until stopped; ./run.sh test runs the tests and exits with their status.
set -e
cd "$(dirname "$0")"
site=$PWD/src/MSE

missing=$(for package in mono-complete mono-fastcgi-server4 nginx-light postgresql; do dpkg -s $package >/dev/null 2>&1 || echo $package; done)
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

pg_ctlcluster $(pg_lsclusters -h | head -n 1 | cut -d ' ' -f 1,2) start 2>/dev/null || true
runuser -u postgres -- psql -q -c "DO \$\$ BEGIN CREATE ROLE mse LOGIN PASSWORD 'mse'; EXCEPTION WHEN duplicate_object THEN END \$\$"
runuser -u postgres -- createdb -O mse mse 2>/dev/null || true
PGPASSWORD=mse PGOPTIONS='-c client_min_messages=warning' psql -h 127.0.0.1 -U mse -d mse -q -v ON_ERROR_STOP=1 -f src/Reporting/MSE.sql

dotnet build src/MSE/MSE.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
mcs -target:library -r:System.Web -out:$site/bin/SignIn.dll stubs/SignIn.cs

nginx=$(mktemp -d)
cat > $nginx/nginx.conf <<CONF
pid $nginx/nginx.pid;
error_log $nginx/error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $site;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "Host=127.0.0.1;Username=mse;Password=mse;Database=mse" &
fastcgi-mono-server4 /applications=/:$site /socket=tcp:127.0.0.1:9000 </dev/null &
nginx -p $nginx -c $nginx/nginx.conf -g 'daemon off;' &
for second in $(seq 60); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/Default.aspx)" = 401 ] && break
    sleep 1
done

if [ "$1" = test ]; then
    dotnet test tests/MSE.Tests -nologo
else
    echo "Serving http://127.0.0.1:8080/Default.aspx (Ctrl-C stops)"
    wait
fi
