#!/usr/bin/env bash
# Builds every part and runs the tests under Mono. The serial-port tests need socat, and the pty
# ioctl stand-in (built beside the tests) preloaded into the test process.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ALDETIX.slnx
LD_PRELOAD="$PWD/tests/ALDETIX.Tests/bin/Debug/net48/libptyshim.so" dotnet test ALDETIX.slnx --no-build
