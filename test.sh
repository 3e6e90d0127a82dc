#!/usr/bin/env bash
# Builds the app, the stubs and the tests, then runs the tests inside a private network namespace
# with only loopback, so that mDNS discovery never leaves this machine. Inside it alone, a hosts file
# and a throwaway certificate point the Spotify and update host names at the tests' local server,
# and the browser is played by tests/BluOSWindowsTools.Tests/browser/xdg-open.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/BluOSWindowsTools.Tests
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=accounts.spotify.com \
  -addext subjectAltName=DNS:accounts.spotify.com,DNS:api.spotify.com,DNS:updates.example \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
{ cat /etc/hosts; echo "127.0.0.1 accounts.spotify.com api.spotify.com updates.example"; } > "$work/hosts"
HOSTS_FILE="$work/hosts" SSL_CERT_FILE="$work/cert.pem" TEST_SERVER_CERT="$work/cert.pem" TEST_SERVER_KEY="$work/key.pem" \
PATH="$PWD/tests/BluOSWindowsTools.Tests/browser:$PATH" \
unshare -n -m sh -c 'mount --bind "$HOSTS_FILE" /etc/hosts &&
  ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo &&
  dotnet test tests/BluOSWindowsTools.Tests --no-build'
