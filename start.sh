#!/usr/bin/env bash
# Starts DrataVan with its stand-ins from stubs/: an update source made by make-source.py and
# served over http on 127.0.0.1:8471, the game server's listener on 127.0.0.1:2593, the UO
# folder stubs/uo and the browser stand-in. The launcher's data stays in .run/data.
set -e
cd "$(dirname "$0")"
run=$PWD/.run
dotnet build src/DrataVan.csproj -nologo -v q
dotnet build stubs/ClassicUO/ClassicUO.csproj -nologo -v q -o "$run/client"
python3 stubs/make-source.py "$run/source" "$run/client/ClassicUO.exe" 2593
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 -m http.server 8471 --bind 127.0.0.1 -d "$run/source" > "$run/http.log" 2>&1 &
python3 stubs/gameserver.py 2593 &
exe=src/bin/Debug/net48
printf '{"updateUrl":"http://127.0.0.1:8471/","uoPath":"%s"}' "$PWD/stubs/uo" > $exe/launcher.json
# XDG_DATA_DIRS names no installed browser, so xdg-open hands links to $BROWSER
export XDG_DATA_HOME="$run/data" XDG_DATA_DIRS="$run" MONO_IOMAP=all BROWSER="$PWD/stubs/browser.sh"
if [ -n "$DISPLAY" ]; then mono $exe/DrataVan.exe "$@"; else xvfb-run -a mono $exe/DrataVan.exe "$@"; fi
