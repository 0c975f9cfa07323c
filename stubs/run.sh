#!/usr/bin/env bash
# Starts the stand-in server (stubs/PanelServer) on 127.0.0.1 and DalnoRex pointed at it.
# Usage: bash stubs/run.sh [data folder]   (DalnoRex keeps its files in <data folder>/DalnoRex)
set -euo pipefail
cd "$(dirname "$0")/.."
port=${DALNOREX_PORT:-8787}
dotnet build DalnoRex.sln -nologo -v q
bash stubs/make-media.sh
mono stubs/PanelServer/bin/Debug/net48/PanelServer.exe "$port" "$PWD/stubs" &
server=$!
trap 'kill $server' EXIT
sleep 1
export DALNOREX_SERVER=http://127.0.0.1:$port DALNOREX_PANEL=http://127.0.0.1:$port
export XDG_DATA_HOME="${1:-$PWD/.run-data}"
mono DalnoRex.App/bin/Debug/net48/DalnoRex.App.exe
