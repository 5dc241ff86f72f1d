#!/bin/bash
# Stand-in for the launcher that names the process PlayEngine: runs bin/PlayEngine.exe in a copy of Mono's runtime named PlayEngine,
# with the stand-in sound card (asound.conf), and runs the stand-in host (Yukarinette.sh) meanwhile when no Yukarinette or YNC_Neo runs.
here=$(cd "$(dirname "$0")" && pwd)
dir=${TMPDIR:-/tmp}/PlayEngine-stubs
mkdir -p "$dir"
[ -x "$dir/PlayEngine" ] || cp "$(readlink -f "$(command -v mono)")" "$dir/PlayEngine"
pgrep -x Yukarinette >/dev/null || pgrep -x YNC_Neo >/dev/null || { bash "$here/Yukarinette.sh" & host=$!; }
export ALSA_CONFIG_PATH=/usr/share/alsa/alsa.conf:$here/asound.conf LANG=C.UTF-8
"$dir/PlayEngine" "$here/../bin/PlayEngine.exe" "$@"
rc=$?
[ -z "$host" ] || { kill $host; wait $host; }
exit $rc
