#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono (Windows Forms needs a display: Xvfb).
set -e
cd "$(dirname "$0")"
dotnet build RtmFitter.slnx
MONO_IOMAP=all xvfb-run -a dotnet test RtmFitter.slnx --no-build
