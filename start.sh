#!/usr/bin/env bash
# Builds the service and starts it with its stand-ins, on 127.0.0.1; Ctrl+C stops all.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Service/BrameTiaService.csproj
cd Service/bin/Debug/net10.0
exec dotnet BrameTiaService.dll
