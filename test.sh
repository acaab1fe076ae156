#!/usr/bin/env bash
# Builds everything, installs the MongoDB stand-in and runs all tests; the tests start the
# stand-ins that they need.
set -euo pipefail
cd "$(dirname "$0")"
(cd stubs/mongodb && npm ci --no-audit --no-fund)
dotnet build BrameTia.slnx
dotnet test BrameTia.slnx --no-build
