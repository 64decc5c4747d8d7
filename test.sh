#!/bin/sh
# Builds and runs every test under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
stubs/windows.sh tests/bin/Debug/net48
MONO_IOMAP=all timeout 600 xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll -noshadow
