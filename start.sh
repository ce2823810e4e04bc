#!/usr/bin/env bash
# Builds the app, starts the API stand-in, then the Electron host stand-in, which starts the app.
# Type at the host's console: `channel {json}` sends renderer IPC; `help` lists the commands.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SyncClient.slnx -v q -nologo -clp:ErrorsOnly
npm ci --prefix stubs/electron-host --silent --no-audit --no-fund
node stubs/api-server/server.js </dev/null & API_PID=$!
trap 'kill $API_PID 2>/dev/null' EXIT
sleep 1
node stubs/electron-host/host.js "$@"
