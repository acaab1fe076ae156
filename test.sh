#!/usr/bin/env bash
# Builds everything and runs all tests; the tests start the stand-ins that they need.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BrameTia.slnx
dotnet test BrameTia.slnx --no-build
