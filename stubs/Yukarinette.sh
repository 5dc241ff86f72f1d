#!/bin/bash
# Stand-in for the Yukarinette host: a copy of sleep named Yukarinette (or the name given, e.g. YNC_Neo) that runs until it is killed.
dir=${TMPDIR:-/tmp}/PlayEngine-stubs
host=$dir/${1:-Yukarinette}
mkdir -p "$dir"
[ -x "$host" ] || cp "$(command -v sleep)" "$host"
exec "$host" infinity
