#!/usr/bin/env bash
# Builds the program and runs the xunit tests under Mono on a display.
set -e -o pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
source scripts/display.sh
log=$(mktemp)
dotnet test tests "$@" | tee "$log"
# the plain closing line: "N passed, N failed"
sed -nE 's/.*Failed: *([0-9]+), Passed: *([0-9]+),.*/tests: \2 passed, \1 failed/p' "$log" | tail -1
