#!/bin/bash
# Stand-in for the Yukarinette host: a copy of sleep named Yukarinette (or the name given, e.g. YNC_Neo) that runs until it is killed.
dir=${TMPDIR:-/tmp}/PlayEngine-stubs
mkdir -p "$dir"
[ -x "$dir/${1:-Yukarinette}" ] || cp "$(command -v sleep)" "$dir/${1:-Yukarinette}"
exec "$dir/${1:-Yukarinette}" infinity
