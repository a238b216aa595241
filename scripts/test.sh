#!/usr/bin/env bash
# Builds the program and runs the xunit tests under Mono on a display.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
source scripts/display.sh
dotnet test tests "$@"
