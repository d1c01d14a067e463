#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, and runs the tests under Mono (on Xvfb when DISPLAY is unset).
set -e
cd "$(dirname "$0")"
dotnet build tests/PelvoLin.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
bash stubs/build.sh $out
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir "$tmp/frames"
# Mono puts ApplicationData under XDG_CONFIG_HOME: the tests never touch the real settings file.
export XDG_CONFIG_HOME=$tmp LAYER_FRAMES=$tmp/frames
run=(mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" $out/PelvoLin.Tests.dll -noappdomain)
[ -n "$DISPLAY" ] || run=(xvfb-run -a "${run[@]}")
"${run[@]}" </dev/null 2>&1 | tee "$tmp/log"
# The closing line in the plain form: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$tmp/log" | tail -1 |
    { read -r total errors failed skipped && echo "xunit: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped" && [ "$failed$errors" = 00 ]; }
