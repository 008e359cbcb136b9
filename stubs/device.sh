#!/usr/bin/env bash
# Brings up the serial line (a socat pty pair: /dev/ttyUSB_RTM for RtmFitter, /tmp/rtm-device
# for the device stand-in) and the stand-in on it: `stubs/device.sh start [NN=value ...]`.
# `stubs/device.sh stop` takes both down. Run RtmFitter or the tests with
# LD_PRELOAD=stubs/bin/ptyserial.so so that Mono's SerialPort opens the pty.
set -e
cd "$(dirname "$0")"
if [ "$1" = stop ]; then
    kill $(cat bin/device.pid bin/socat.pid) 2>/dev/null || true
    exit 0
fi
shift || true
mkdir -p bin
gcc -shared -fPIC -o bin/ptyserial.so ptyserial.c -ldl
[ -f RtmDevice/bin/Debug/net48/RtmDevice.exe ] || dotnet build RtmDevice
socat pty,raw,echo=0,link=/dev/ttyUSB_RTM pty,raw,echo=0,link=/tmp/rtm-device &
echo $! > bin/socat.pid
while [ ! -e /tmp/rtm-device ] || [ ! -e /dev/ttyUSB_RTM ]; do sleep 0.1; done
LD_PRELOAD=$PWD/bin/ptyserial.so mono RtmDevice/bin/Debug/net48/RtmDevice.exe /tmp/rtm-device "$@" &
echo $! > bin/device.pid
