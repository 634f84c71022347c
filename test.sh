#!/usr/bin/env bash
# Buduje całe rozwiązanie i uruchamia wszystkie testy (net10.0 przez dotnet test).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RdpRelay.slnx
dotnet test RdpRelay.slnx --no-build
