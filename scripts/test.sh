#!/bin/bash
# Builds everything, starts the program with its stand-ins in a fresh run folder, runs the tests against it over HTTP,
# and stops it again. PORT_BASE (default 8080) and RUN_DIR (default run/test) as for scripts/start.sh.
set -e
cd "$(dirname "$0")/.."
export PORT_BASE=${PORT_BASE:-8080}
export RUN_DIR=${RUN_DIR:-$PWD/run/test}
rm -rf "$RUN_DIR"
mkdir -p "$RUN_DIR"
for p in stubs/SqlServer stubs/Services tests/AlertViewerApi.Tests; do
  dotnet build "$p" -nologo -v q -clp:ErrorsOnly
done
# Two instances: data-service "db" as Web.config has it, and FileDataService (data-service "file") on PORT_BASE+10.
NO_BUILD=1 scripts/start.sh > "$RUN_DIR/start.log" 2>&1 &
START=$!
mkdir -p "$RUN_DIR/files"
PORT_BASE=$((PORT_BASE+10)) RUN_DIR=$RUN_DIR/files DATA_SERVICE=file NO_BUILD=1 scripts/start.sh > "$RUN_DIR/files/start.log" 2>&1 &
START_FILES=$!
trap 'kill $START $START_FILES 2>/dev/null; wait $START $START_FILES 2>/dev/null || true' EXIT
for log in "$RUN_DIR/start.log" "$RUN_DIR/files/start.log"; do
  for i in $(seq 1 240); do
    grep -q "^AlertViewerApi: " "$log" && break
    kill -0 $START 2>/dev/null && kill -0 $START_FILES 2>/dev/null || { cat "$log"; exit 1; }
    sleep 1
  done
done
AV_URL=http://127.0.0.1:$PORT_BASE AV_FILES_URL=http://127.0.0.1:$((PORT_BASE+10)) dotnet test tests/AlertViewerApi.Tests --no-build -nologo
