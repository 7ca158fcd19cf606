#!/usr/bin/env bash
# Starts MariaDB (installing it when missing), loads db/, builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
bash db/start.sh
dotnet test Tests/BL.Tests.csproj
