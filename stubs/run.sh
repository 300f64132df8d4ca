#!/usr/bin/env bash
# The start command: stubs/run.sh [host-data.json]. Builds when needed, starts Xvfb and a system
# tray (trayer, at the top right) when there is no display, and starts the CQI service stand-in,
# which runs NetHealth.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
hostdata="$(realpath "${1:-$root/stubs/hostdata/desktop.json}")"
[ -f "$root/stubs/out/CQIService/CQIService.exe" ] && [ -f "$root/stubs/out/mono.config" ] || "$root/build.sh"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap 'exit 1' INT TERM
if [ -z "${DISPLAY:-}" ]; then
    displayfile="$(mktemp)"
    Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$displayfile" 2>/dev/null &
    while [ ! -s "$displayfile" ]; do sleep 0.1; done
    export DISPLAY=":$(cat "$displayfile")"
    # Mono does not start a form minimized, and with no window manager minimized is unmapped:
    # NetHealth's hidden host form is unmapped once it shows.
    xdotool search --sync --name '^Form1$' windowunmap >/dev/null 2>&1 &
    trayer --edge top --align right --widthtype request --height 24 --transparent false --tint 0x333333 &
    echo "Started Xvfb on $DISPLAY with a system tray"
fi

source "$root/stubs/env.sh"
echo "Log: $TEMP/Obrotro/CQI/NetHealth.log"
mono "$root/stubs/out/CQIService/CQIService.exe" "$hostdata" &
wait $!
