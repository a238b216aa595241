#!/usr/bin/env bash
# Builds LorraVex, puts the stand-ins of stubs/ in place and starts it under Mono on a display
# (an Xvfb of its own when DISPLAY is unset). Arguments go to mono after the exe.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build src -v q -nologo
bin=src/bin/Debug/net48
# Stand-ins for the Windows Shell (stubs/, named in the README)
dotnet build stubs/WScriptShell -v q -nologo -o "$bin"
cc -shared -fPIC -o "$bin/libshell32.so" stubs/shell32.c
export LD_LIBRARY_PATH="$PWD/$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs:$PATH"
source scripts/display.sh
cd "$bin"
mono LorraVex.exe "$@"
