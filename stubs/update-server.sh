#!/bin/sh
# Stand-in for FlowText's update server: serves version-win.json and the update files
# from a temp folder on 127.0.0.1:8765.
# Use: stubs/update-server.sh VERSION [setup]   (after a Release build)
set -e
build="$(cd "$(dirname "$0")/.." && pwd)/src/bin/Release/net48"
root=$(mktemp -d)
mkdir "$root/flowtext"
python3 -m zipfile -c "$root/flowtext/FlowText.zip" "$build"
url=http://127.0.0.1:8765/flowtext
setup=
if [ "$2" = setup ]; then
  cp "$build/FlowText.exe" "$root/flowtext/FlowText-Setup.exe"
  setup=", \"setupUrl\": \"$url/FlowText-Setup.exe\""
fi
echo "{ \"version\": \"$1\", \"url\": \"$url/FlowText.zip\"$setup }" > "$root/flowtext/version-win.json"
cd "$root"
exec python3 -m http.server 8765 --bind 127.0.0.1
