#!/usr/bin/env bash
# Builds LinkShell and starts it under Mono with the stand-ins of stubs/ (libuser32.so found through
# LD_LIBRARY_PATH, mstsc.exe on PATH), on a private Xvfb display when DISPLAY is unset.
# Arguments are passed on, e.g. `bash start.sh --smoke`.
set -e
cd "$(dirname "$0")"
bash .ci/deps
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
dotnet build src/LinkShell.csproj -c Release -nologo -v quiet
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "$DISPLAY" ]; then
    display=80
    while [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
    Xvfb ":$display" -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
    trap "kill $!" EXIT
    export DISPLAY=":$display"
    sleep 1
fi
mono src/bin/Release/net48/LinkShell.exe "$@"
