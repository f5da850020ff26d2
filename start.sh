#!/usr/bin/env bash
# Builds IxdeTix with the simulated device beside it and runs it under Mono until Enter is pressed.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build IxdeTix/IxdeTix.csproj -c Release -nologo >&2
exec mono IxdeTix/bin/Release/net48/IxdeTix.exe
