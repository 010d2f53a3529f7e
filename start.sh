#!/usr/bin/env bash
# Starts the program here: builds the launcher (the phone stand-in, which runs the Android head's
# MainActivity) and the checklist server stand-in, starts the server on a free loopback port, points
# the app at it (CALSARO_SERVER), runs the launcher with this script's standard input and arguments
# (--fresh: start with empty app data), and stops the server when the launcher ends.
# Example: ./start.sh   or   ./start.sh --fresh < script.txt
set -euo pipefail
cd "$(dirname "$0")"
log=$(mktemp -t calsaro-start.XXXXXX)
for project in stubs/CalsaRoServer/CalsaRoServer.csproj stubs/Launcher/Launcher.csproj; do
    dotnet build "$project" -nologo -v q < /dev/null > "$log" 2>&1 || { cat "$log"; exit 1; }
done
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/CalsaRoServer/bin/Debug/net10.0/CalsaRoServer.dll --urls "http://127.0.0.1:$port" < /dev/null > "$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null; rm -f "$log"' EXIT
for try in $(seq 100); do
    (exec 3<> "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    kill -0 $server 2>/dev/null || { cat "$log"; exit 1; }
    sleep 0.2
done
(exec 3<> "/dev/tcp/127.0.0.1/$port") 2>/dev/null || { echo "the server stand-in did not start"; cat "$log"; exit 1; }
export CALSARO_SERVER="http://127.0.0.1:$port"
status=0
dotnet stubs/Launcher/bin/Debug/net10.0/Launcher.dll "$@" || status=$?
exit $status
