#!/usr/bin/env bash
# Starts the stub servers and the app's launcher with the settings pointing at them; the servers
# stop when the launcher ends. Usage: bash examples/Launcher/run.sh [data folder] [command ...]
set -euo pipefail
cd "$(dirname "$0")/../.."
port=${TALLALIO_PORT:-8765}
dotnet build -v q --nologo stubs/Servers >/dev/null
dotnet build -v q --nologo examples/Launcher >/dev/null
dotnet stubs/Servers/bin/Debug/net10.0/Servers.dll "$port" &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
until (echo > /dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
export TALLALIO_PROVISIONING_URL="http://127.0.0.1:$port/ma/ca_provisioning.php"
export TALLALIO_SENTRY_DSN="http://publickey@127.0.0.1:$port/1"
dotnet examples/Launcher/bin/Debug/net10.0/Launcher.dll "${1:-$HOME/.tallalio}" "${@:2}"
