#!/usr/bin/env bash
# Starts the stub game server with its seed parties, then the app on the console platform head.
set -e
cd "$(dirname "$0")/.."
dotnet build DrabeFen.slnx -v q -nologo >/dev/null
export DRABEFEN_TIME_API_KEY="${DRABEFEN_TIME_API_KEY:-stub-time-key}"
export DRABEFEN_APPLE_ID="${DRABEFEN_APPLE_ID-apple-user-1}"
export DRABEFEN_FACEBOOK_USER="${DRABEFEN_FACEBOOK_USER-1000001}"
export DRABEFEN_CAMERA_PICTURE="${DRABEFEN_CAMERA_PICTURE-$PWD/stubs/party-qr.png}"
export DRABEFEN_PREFERENCES="${DRABEFEN_PREFERENCES-$PWD/stubs/preferences.json}"
port="${PROXY_PORT:-8888}"
rm -f stubs/gameserver.crt
dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll --proxy-port "$port" --cert stubs/gameserver.crt --seed stubs/seed.json >stubs/gameserver.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
while ! grep -q "Game server" stubs/gameserver.log; do kill -0 $server || { cat stubs/gameserver.log; exit 1; }; sleep 0.2; done
export HTTPS_PROXY="http://127.0.0.1:$port" SSL_CERT_FILE="$PWD/stubs/gameserver.crt"
dotnet stubs/ConsoleHost/bin/Debug/net10.0/ConsoleHost.dll
