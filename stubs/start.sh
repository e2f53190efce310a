#!/bin/sh
# Builds the updater, puts it with updater.json and the launch target stand-in into a folder
# (the one named, or a new one), serves the feed on loopback and runs the updater there.
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$repo/src" -nologo -v q
folder=${1:-$(mktemp -d)}
mkdir -p "$folder"
cp "$repo/src/bin/Debug/net48/Updater.exe" "$repo/stubs/updater.json" "$repo/stubs/launch-target.sh" "$folder"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$repo/stubs/feed" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
cd "$folder"
if [ -n "$DISPLAY" ]; then mono Updater.exe; else xvfb-run -a mono Updater.exe; fi
echo "The updater ran in $folder."
