#!/usr/bin/env bash
# Builds the solution, brings up the serial line and the device stand-in (stubs/device.sh) and
# runs the tests under Mono (Windows Forms needs a display: Xvfb), then takes the line down.
set -e
cd "$(dirname "$0")"
dotnet build RtmFitter.slnx
stubs/device.sh start
trap 'stubs/device.sh stop' EXIT
MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/bin/ptyserial.so xvfb-run -a dotnet test RtmFitter.slnx --no-build
