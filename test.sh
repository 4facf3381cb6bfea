#!/bin/bash
# Builds the demo and runs it as a user would, against the scale stand-in and without a scale.
cd "$(dirname "$0")"
set -o pipefail
dotnet build -v q -nologo || exit 1
passed=0 failed=0
check() { if [ "$1" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $2"; fi; }
run() { echo | script -qec "dotnet bin/Debug/net10.0/Weighting.demo.pritenix.dll" /dev/null | tr -d '\r'; }
serve() { rm -f COM3; "$@" & pid=$!; for i in $(seq 100); do [ -e COM3 ] && break; sleep 0.1; done; }

serve python3 stubs/scale.py 1234.5678
out=$(run); kill $pid
echo "$out" | grep -qx '重量:1234.5678 g'; check $? "weight read from the scale: $out"

serve python3 -c "import os, time; m, s = os.openpty(); os.symlink(os.ttyname(s), 'COM3'); time.sleep(60)"
out=$(run); kill $pid
[ "$(echo "$out" | grep -c 'TX:')" = 4 ] && echo "$out" | grep -qx 'The operation has timed out.'; check $? "three retries, then the timeout: $out"

rm -f COM3
out=$(run); code=$?
echo "$out" | grep -q "'COM3'" && ! echo "$out" | grep -q ' at ' && [ $code = 0 ]; check $? "no scale: $out"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
