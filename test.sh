#!/usr/bin/env bash
# Builds everything, installs the MongoDB stand-in and runs all tests; the tests start the
# stand-ins that they need.
set -euo pipefail
cd "$(dirname "$0")"
# pcscd and its vsmartcard-vpcd driver for the ACS reader tests (CI runs as root)
if [ ! -x /usr/sbin/pcscd ] || [ ! -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y pcscd vsmartcard-vpcd
fi
(cd stubs/mongodb && npm ci --no-audit --no-fund)
dotnet build BrameTia.slnx
dotnet test BrameTia.slnx --no-build
