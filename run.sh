#!/usr/bin/env bash
# Builds, starts the account service stand-in on 127.0.0.1 (unless it already runs; it is left
# running so that a restart of the app finds its sessions), and starts the app pointed at it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build InstanceControl.slnx -v quiet -nologo
export ACCOUNT_STUB_PORT="${ACCOUNT_STUB_PORT:-5080}"
export ACCOUNT_STUB_ACCOUNTS="${ACCOUNT_STUB_ACCOUNTS-demo@example.com:correct-horse-battery-staple}"
export INSTANCE_CONTROL_ACCOUNT_API_URL="http://127.0.0.1:${ACCOUNT_STUB_PORT}/"
export INSTANCE_CONTROL_AGENT_COMMAND="${INSTANCE_CONTROL_AGENT_COMMAND:-dotnet $PWD/stubs/DiscoveryAgent/bin/Debug/net10.0/DiscoveryAgent.dll}"
export DISCOVERY_AGENT_STUB_ROOT="${DISCOVERY_AGENT_STUB_ROOT:-$PWD/stubs/DiscoveryAgent/instances}"
mkdir -p "$DISCOVERY_AGENT_STUB_ROOT"
export INSTANCE_CONTROL_CLONE_WORKER_COMMAND="${INSTANCE_CONTROL_CLONE_WORKER_COMMAND:-dotnet $PWD/stubs/CloneWorker/bin/Debug/net10.0/CloneWorker.dll}"
export CLONE_WORKER_STUB_DATA="${CLONE_WORKER_STUB_DATA:-${XDG_DATA_HOME:-$HOME/.local/share}/InstanceControl/clone-worker}"
if ! curl -sf "${INSTANCE_CONTROL_ACCOUNT_API_URL}v1/legal/documents" >/dev/null; then
  nohup dotnet stubs/AccountApi/bin/Debug/net10.0/AccountApi.dll >stubs/AccountApi/stub.log 2>&1 &
  echo "account service stand-in: pid $!, mail and log in stubs/AccountApi/stub.log"
  for _ in $(seq 1 50); do
    curl -sf "${INSTANCE_CONTROL_ACCOUNT_API_URL}v1/legal/documents" >/dev/null && break
    sleep 0.2
  done
fi
exec dotnet InstanceControl.Windows.App/bin/Debug/net10.0/InstanceControl.Windows.App.dll "$@"
