#!/bin/bash
# Builds and starts the program with every stand-in, on 127.0.0.1 only:
#   SQL Server stand-in (stubs/SqlServer), SMTP sink, LexisNexis and FSSO key stand-ins (stubs/Services),
#   fastcgi-mono-server4 running the web root, nginx in front of it (the stand-in for IIS).
# PORT_BASE (default 8080) is nginx's port; the others follow it. RUN_DIR (default run/) holds the web root's
# copy with its data, the databases, the mail and the logs; a second start on the same RUN_DIR keeps them.
# DATA_SERVICE overrides the data-service setting.
# Stops everything on Ctrl-C or TERM.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
PB=${PORT_BASE:-8080}
RUN=$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)
WEB=$RUN/www
if [ -z "$NO_BUILD" ]; then
  for p in stubs/SqlServer stubs/Services src/AlertViewerApi; do
    dotnet build "$p" -nologo -v q -clp:ErrorsOnly >/dev/null || { dotnet build "$p" -nologo -v q -clp:ErrorsOnly; exit 1; }
  done
fi

# The web root: Web.config, Global.asax and bin/ anew; App_Data only where this run folder has none yet.
mkdir -p "$WEB/logs" "$RUN/sql" "$RUN/mail" "$RUN/nginx"
rm -rf "$WEB/bin"
cp -r src/AlertViewerApi/bin src/AlertViewerApi/Web.config src/AlertViewerApi/Global.asax "$WEB/"
[ -d "$WEB/App_Data" ] || cp -r src/AlertViewerApi/App_Data "$WEB/"
# Settings name the ports of PORT_BASE 8080 (808x); another base moves them all.
PRE=${PB%?}
sed -i "s/808\([0-9]\)/$PRE\1/g" "$WEB/Web.config"
# DATA_SERVICE (for example "file") replaces the data-service setting: anything but "db" selects FileDataService.
[ -z "$DATA_SERVICE" ] || sed -i "s|key=\"data-service\" value=\"db\"|key=\"data-service\" value=\"$DATA_SERVICE\"|" "$WEB/Web.config"
find "$WEB/App_Data" -maxdepth 1 -name '*.json' -exec sed -i "s/127\.0\.0\.1:808\([0-9]\)/127.0.0.1:$PRE\1/g" {} +
sed -e "s|@RUN@|$RUN|g" -e "s|@WEB@|$WEB|g" -e "s|@PORT@|$PB|g" -e "s|@FCGI@|$((PB+1))|g" scripts/nginx.conf > "$RUN/nginx/nginx.conf"

PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null; wait; exit 0' INT TERM EXIT
dotnet stubs/SqlServer/bin/SqlServer.dll --port $((PB+2)) --data "$RUN/sql" --init src/AlertViewerApi/App_Data/sql >"$RUN/sql.log" 2>&1 &
PIDS+=($!)
dotnet stubs/Services/bin/Services.dll smtp --port $((PB+3)) --dir "$RUN/mail" >"$RUN/smtp.log" 2>&1 &
PIDS+=($!)
dotnet stubs/Services/bin/Services.dll lexisnexis --port $((PB+4)) --names stubs/Services/names.txt >"$RUN/lexisnexis.log" 2>&1 &
PIDS+=($!)
dotnet stubs/Services/bin/Services.dll fsso-keys --port $((PB+5)) --key stubs/Services/fsso-public.pem >"$RUN/fsso.log" 2>&1 &
PIDS+=($!)
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:$((PB+1)) >"$RUN/fastcgi.log" 2>&1 &
PIDS+=($!)
nginx -c "$RUN/nginx/nginx.conf" >"$RUN/nginx.log" 2>&1 &
PIDS+=($!)

# The first request compiles Global.asax and starts the application: wait for it.
for i in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PB/api/v1/files/ping" || true)
  [ "$code" != "000" ] && [ "$code" != "502" ] && [ "$code" != "503" ] && break
  sleep 1
done
echo "AlertViewerApi: http://127.0.0.1:$PB/api/v1/"
wait
