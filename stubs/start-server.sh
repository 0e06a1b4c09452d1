#!/usr/bin/env bash
# Starts the SAPI server against the gateway stand-in (GatewayStub.cs): builds both and the pty
# shim (ptyshim.c), serves the stand-in on /dev/ttyUSB0 through socat, and runs the server until
# it is stopped (Ctrl-C). Needs root (for /dev/ttyUSB0) and what ./test.sh installs.
# Usage: stubs/start-server.sh [gateway id]
set -e
cd "$(dirname "$0")/.."
dotnet build -v q SAPI_Server -o out/server
dotnet build -v q stubs -o out/stub
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
socat PTY,link=/dev/ttyUSB0,raw,echo=0 "EXEC:mono out/stub/GatewayStub.exe ${1:-305419896}" &
trap "kill $!" EXIT
sleep 2
LD_PRELOAD="$PWD/stubs/ptyshim.so" mono out/server/SAPIServer.exe
