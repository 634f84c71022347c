#!/usr/bin/env bash
# Buduje całe rozwiązanie i uruchamia wszystkie testy: net10.0 przez dotnet test, net48 pod Mono
# (xunit.console; same uruchamiają relay i agenta na :9500, więc ręcznie uruchomiony relay musi być wyłączony).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RdpRelay.slnx
dotnet test RdpRelay.slnx --no-build
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/RdpRelay.ConnectorTests/bin/Debug/net48/RdpRelay.ConnectorTests.dll
