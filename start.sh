#!/bin/sh
# ./start.sh [-e | program.dpl | program.dplc]
set -e
root=$(dirname "$0")
dotnet build "$root/src" -nologo -v q >&2
"$root/stubs/windows.sh" "$root/src/bin/Debug/net48"
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$root/src/bin/Debug/net48/DPLVM.exe" "$@"
fi
exec mono "$root/src/bin/Debug/net48/DPLVM.exe" "$@"
