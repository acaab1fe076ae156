#!/usr/bin/env bash
# Builds the service and starts it with its stand-ins, all on 127.0.0.1; Ctrl+C stops all.
# Ports: service 8000, SQL Server stand-in 14330 (databases in ./data), fiscal service stand-in 5618,
# MongoDB stand-in 27017, as Service/App.config names them.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
dotnet build BrameTia.slnx
(cd stubs/mongodb && npm ci --no-audit --no-fund)
mkdir -p data
trap 'kill $(jobs -p) 2>/dev/null' EXIT
(cd stubs/SqlServer/bin/Debug/net10.0 && exec dotnet SqlServerStandIn.dll 14330 "$root/data") &
(cd stubs/FiscalService/bin/Debug/net10.0 && exec dotnet FiscalService.dll 5618) &
(cd stubs/mongodb && exec node start.mjs 27017) &
sleep 2
cd Service/bin/Debug/net10.0
dotnet BrameTiaService.dll
