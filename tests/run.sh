#!/usr/bin/env bash
# The one test command: starts the local test servers (as root), then runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers/start.sh
dotnet test tests/SyncMirror.Core.Tests/SyncMirror.Core.Tests.csproj
