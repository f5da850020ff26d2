#!/usr/bin/env bash
# Builds every part, the native device stand-in included, and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Parts.sln -c Release -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll -noshadow
