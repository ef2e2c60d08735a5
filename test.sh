#!/bin/bash
# Builds, starts the program with ./start.sh on free local ports with fresh sample data, runs the
# xunit tests against it over HTTP, and stops it. Exits non-zero when a test fails.
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
export PORT="$(free_port)" FCGI_PORT="$(free_port)"
mkdir -p "$ROOT/run"

"$ROOT/start.sh" > "$ROOT/run/start.log" 2>&1 &
START_PID=$!
trap 'kill $START_PID 2>/dev/null; wait $START_PID 2>/dev/null || true' EXIT
until grep -q "^Serving" "$ROOT/run/start.log"
do
    if ! kill -0 $START_PID 2>/dev/null; then cat "$ROOT/run/start.log"; exit 1; fi
    sleep 1
done

export API_URL="http://127.0.0.1:$PORT/api.ashx"
status=0
dotnet test "$ROOT/tests/Tests.csproj" 2>&1 | tee "$ROOT/run/test.log" || status=1
grep -q "Passed!" "$ROOT/run/test.log" || status=1
# The plain closing line: "N passed, N failed".
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$ROOT/run/test.log" | tail -1
exit $status
