#!/bin/sh
# Builds and runs the tests. Restore and build run here; the tests run in a private network
# namespace whose loopback carries multicast, so OSCQuery discovery (mDNS) stays on this machine,
# with HOME in a temporary folder. Extra arguments go to dotnet test.
set -e
cd "$(dirname "$0")"
dotnet build tests/FakeDilation.Tests
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" HOME="$(mktemp -d)" XDG_DATA_HOME= XDG_CONFIG_HOME=
exec unshare -n sh -c 'ip link set lo up; ip link set lo multicast on; ip route add 224.0.0.0/4 dev lo; exec "$@"' \
    sh dotnet test tests/FakeDilation.Tests --no-build "$@"
