#!/bin/bash
# The README's test command: builds the tests (and with them the program) and runs them with
# xunit's console runner under mono, in a display of its own when none is set. Arguments go to
# the runner (e.g. -method "BrariVia.Tests.JobTests.FirstSyncReachesTheCloud").
set -euo pipefail
cd "$(dirname "$0")/.."
out="$PWD/out/tests"
dotnet build tests/BrariVia.Tests/BrariVia.Tests.csproj -v q -nologo -o "$out"
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

# A throwaway home: mono keeps its registry in ~/.mono and ApplicationData in ~/.config, and the
# tests must not touch the user's own BrariVia settings or Run key.
home="$(mktemp -d)"
trap 'rm -rf "$home"' EXIT
# Windows has this key; AddApplicationToStartup opens it.
mkdir -p "$home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
export HOME="$home" XDG_CONFIG_HOME="$home/.config" TMPDIR="$home"

cmd=(timeout -k 10 600 mono "$runner" "$out/BrariVia.Tests.dll" -parallel none -noshadow "$@")
if [ -z "${DISPLAY:-}" ]; then
    # A display number apart from other runs' (-a alone starts each at 99), and no server reset
    # when a client disconnects: mono's first connection to a resetting server can fail.
    cmd=(xvfb-run -a -n $((200 + RANDOM % 600)) -s "-screen 0 1280x900x24 -noreset" "${cmd[@]}")
fi
set +e
"${cmd[@]}" 2>&1 | tee "$home/xunit.log"
rc=${PIPESTATUS[0]}
set -e
# xunit's summary as the plain closing line.
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$home/xunit.log" | tail -1 || true)
if [ -n "$summary" ]; then
    read -r total errors failed skipped <<< "$(grep -o '[0-9]*' <<< "$summary" | tr '\n' ' ')"
    echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit "$rc"
