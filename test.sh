#!/usr/bin/env bash
# Builds both programs and the tests, then runs the tests under Mono in a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow
