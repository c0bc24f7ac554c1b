#!/bin/bash
# Builds the program and starts it with the Tally and cloud API stand-ins from stubs/ on 127.0.0.1
# (Tally on 9000, the code's default; the cloud API on 8090, as src/App.config names it).
# State of the stand-ins is kept in ./state; extra arguments go to the program (e.g. AUTO).
set -e
cd "$(dirname "$0")"
dotnet build src/BrariVia.csproj -v q -nologo -o out/app
# Mono keeps the registry in files; Windows has this key already (AddApplicationToStartup opens it).
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run state
python3 stubs/tally_stub.py --port 9000 --state state/tally &
python3 stubs/cloud_stub.py --port 8090 --state state/cloud &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 1
cd out/app
if [ -n "$DISPLAY" ]; then mono BrariVia.exe "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" mono BrariVia.exe "$@"; fi
