#!/usr/bin/env bash
# Builds the app, the stubs and the tests, then runs the tests inside a private network namespace
# with only loopback, so that mDNS discovery never leaves this machine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/BluOSWindowsTools.Tests
unshare -n sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo &&
  dotnet test tests/BluOSWindowsTools.Tests --no-build'
