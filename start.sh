#!/bin/sh
# Builds and starts Fake Dilation on Linux, in a private network namespace whose loopback carries
# multicast, so that OSCQuery discovery (mDNS) stays on this machine; under Xvfb when there is no
# display. With --vrchat [avatar.json] the VRChat stand-in runs beside it in the same namespace.
set -e
cd "$(dirname "$0")"
dotnet build FakeDilation.csproj
program="dotnet bin/Debug/net10.0-desktop/FakeDilation.dll"
if [ "$1" = "--vrchat" ]; then
    dotnet build stubs/VRChat/VRChat.csproj
    program="dotnet stubs/VRChat/bin/Debug/net10.0/VRChat.dll $2 & vrchat=\$!; $program; kill \$vrchat"
fi
# A desktop session has these folders; the program keeps its settings there.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}" "${XDG_CONFIG_HOME:-$HOME/.config}"
set -- unshare -n sh -c 'ip link set lo up; ip link set lo multicast on; ip route add 224.0.0.0/4 dev lo; eval "$1"' \
    sh "$program"
[ -n "$DISPLAY" ] || set -- xvfb-run -a -s "-screen 0 1280x800x24" "$@"
exec "$@"
