#!/usr/bin/env bash
# Runs the example twice against the stand-in server (stubs/Server): first while the server is
# down, so every event waits on disk, then with it up, so events go out at once and the batch job
# sends what the first run left. Prints what the server received.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary"
dotnet build stubs/Server/Server.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary"
out=$(mktemp -d)
cp -r example/bin/Debug/net48/. "$out"
cd "$out"

echo "== run 1: server down"
mono Example.exe
echo "events waiting on disk: $(find example-data -path '*/[0-9]*/*.txt' | wc -l)"

echo "== run 2: server up"
mono "$OLDPWD/stubs/Server/bin/Debug/net48/Server.exe" 5080 example-key example-secret received.txt &
server=$!
trap 'kill $server' EXIT
sleep 2
mono Example.exe
waiting=$(find example-data -path '*/[0-9]*/*.txt' | wc -l)
echo "events waiting on disk: $waiting"
echo "== the server received $(wc -l < received.txt) events:"
cat received.txt
test "$waiting" -eq 0
