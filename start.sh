#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:8080/JSGrid.aspx: the SQL Server stand-in stubs/sqlserver.py
# with the App_Data script, fastcgi-mono-server4 for the site root and nginx in front of it.
# Builds nothing (see the README). Stays in the foreground; Ctrl+C or SIGTERM stops all three.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
site=$root/JSCustomPaging
temp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$temp"' EXIT
trap 'exit 130' INT
trap 'exit 143' TERM
python3 "$root/stubs/sqlserver.py" --init "$site/App_Data/JSCustomPaging.sql" &
fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:9000 &
nginx -p "$temp" -e stderr -c "$root/nginx.conf" &
echo "http://127.0.0.1:8080/JSGrid.aspx"
wait -n
