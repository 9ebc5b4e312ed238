#!/usr/bin/env bash
# xvfb-run -a stubs/run.sh Windows   (or MacOS): runs the app against the OS-command stand-ins and a local HTTP server.
set -euo pipefail
cd "$(dirname "$(realpath "$0")")/.."
platform=${1:-Windows}
[[ $platform == Windows || $platform == MacOS ]] || { echo "usage: stubs/run.sh [Windows|MacOS]" >&2; exit 2; }
tmp=$(mktemp -d)
export PATH="$PWD/stubs/bin:$PATH" JALVITEC_PLATFORM=$platform XDG_CONFIG_HOME="$tmp/config"
export JALVITEC_STUB_STATE=${JALVITEC_STUB_STATE:-$tmp/state.json}
port=${JALVITEC_STUB_PORT:-$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')}
mkdir -p "$XDG_CONFIG_HOME/Jalvitec"
cat > "$XDG_CONFIG_HOME/Jalvitec/settings.json" <<JSON
{"SpeedTestUrl": "http://127.0.0.1:$port/download?bytes=5000000", "PingTarget": "127.0.0.1", "UpdateCheckUrl": "http://127.0.0.1:$port/latest.json"}
JSON
python3 stubs/http_server.py "$port" &
server=$!
trap 'kill "$server" 2>/dev/null; rm -rf "$tmp"' EXIT
dotnet run --project src
