#!/usr/bin/env bash
# Builds the solution and runs every test: the .NET tests with dotnet test, then the tray's net48
# tests with Mono under Xvfb (Windows Forms runs on Linux only that way).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalveVik.slnx
dotnet test GalveVik.slnx --no-build
# Xvfb takes the first free display and names it on its stdout once it accepts connections.
exec 3< <(exec Xvfb -displayfd 1 -screen 0 1280x1024x24 -nolisten tcp)
xvfb=$!
trap 'kill $xvfb || true' EXIT
read -r display <&3
DISPLAY=":$display" MONO_IOMAP=all mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/GalveVik.ClientTray.Tests/bin/Debug/net48/GalveVik.ClientTray.Tests.dll
