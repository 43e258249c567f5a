#!/bin/sh
# Builds the program, starts the device stand-in (TCP 127.0.0.1:65000, direct serial line
# /dev/ttyUSB8, modem line /dev/ttyUSB9 answering number 0612345678), then the program with the
# pty ioctl stand-in preloaded. Needs a display (else run it under xvfb-run) and root for /dev.
# Options given here go to the stand-in as well, e.g. ./run.sh --locked-port
set -e
cd "$(dirname "$0")"
dotnet build DeviceTerminal.csproj -v q -nologo
mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe --direct /dev/ttyUSB8 --modem /dev/ttyUSB9 \
    --number 0612345678 --state device-state.txt --firmware-out firmware-received.bin "$@" &
STANDIN=$!
trap 'kill $STANDIN' EXIT
sleep 2
LD_PRELOAD=$PWD/bin/Debug/net48/libptyioctl.so mono bin/Debug/net48/DeviceTerminal.exe
