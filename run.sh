#!/bin/sh
# Builds the program and starts it (needs a display; else run it under xvfb-run).
set -e
cd "$(dirname "$0")"
dotnet build DeviceTerminal.csproj -v q -nologo
exec mono bin/Debug/net48/DeviceTerminal.exe
