#!/usr/bin/env bash
# Stand-in for Microsoft Word: Word itself and its COM automation cannot be had here.
# It starts a process whose executable is named winword (a copy of the system's sleep),
# which is what CAModule looks for, prints its process id and leaves it running.
# The caller ends it by that id: kill <id>. A shell stays behind it to reap it, so that
# once ended it leaves the process list, as Word does when it closes.
set -e
dir="${TMPDIR:-/tmp}/winword-standin"
mkdir -p "$dir"
cp "$(command -v sleep)" "$dir/winword"
(
  "$dir/winword" infinity </dev/null >/dev/null 2>&1 &
  echo $!
  exec >/dev/null 2>&1
  wait
) &
