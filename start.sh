#!/usr/bin/env bash
# Builds and serves the site at http://127.0.0.1:8080: nginx in front of fastcgi-mono-server4.
# Stays in the foreground; ending it ends both.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
mkdir -p App_Data
[ -f App_Data/backend.db ] || sqlite3 App_Data/backend.db < stubs/schema.sql
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c nginx.conf &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
wait -n
