#!/usr/bin/env bash
# Builds LorraVex, puts the stand-ins of stubs/ in place and starts it under Mono on a display
# (an Xvfb of its own when DISPLAY is unset). Arguments go to mono after the exe.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build src -v q -nologo
bin=src/bin/Debug/net48
source scripts/display.sh
cd "$bin"
mono LorraVex.exe "$@"
