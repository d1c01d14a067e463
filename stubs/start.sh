#!/usr/bin/env bash
# Starts PelvoLin under Mono with the stand-ins for Windows. Standard input carries the events, one a line
# (see README). Without DISPLAY it runs on its own Xvfb with trayer as the system tray.
cd "$(dirname "$0")/.."
out=src/bin/Debug/net48
[ -f $out/PelvoLin.exe ] || dotnet build src/PelvoLin.csproj -nologo -v q >&2 || exit 1
bash stubs/build.sh $out || exit 1
[ -z "$LAYER_FRAMES" ] || mkdir -p "$LAYER_FRAMES"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
trap 'exit 143' TERM INT
if [ -z "$DISPLAY" ]; then
    n=99; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    Xvfb :$n -screen 0 1280x800x24 -nolisten tcp </dev/null >/dev/null 2>&1 & pids+=($!)
    export DISPLAY=:$n
    for i in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
    trayer --edge bottom --align right --widthtype request --height 24 </dev/null >/dev/null 2>&1 & pids+=($!)
fi
mono $out/PelvoLin.exe <&0 & pids+=($!)
wait $!
