#!/bin/bash
# Runs the built launcher under Mono, each time in a new folder with an app/app.ps1 of the test's
# own, and checks its exit code, what the script printed and whether a message box was shown.
# Needs a display (xvfb-run -a), xdotool, and pwsh on PATH behind the stand-in in stubs/.
cd "$(dirname "$0")/.." || exit 2
exe=$PWD/bin/Debug/net48/Launcher.exe
title=$(sed -n 's/.*string title = "\(.*\)";/\1/p' src/Launcher.cs)
export WINDIR=$PWD/stubs MONO_IOMAP=all
unset PS2APP_DISC
passed=0 failed=0

# launch SCRIPT [ARGS...]: starts the launcher from / with SCRIPT as app/app.ps1 (none when empty),
# presses Return on any message box it shows; sets code, out, and box to 1 when one was shown.
launch() {
  dir=$(mktemp -d)
  cp "$exe" "$dir/"
  if [ -n "$1" ]; then mkdir "$dir/app"; printf '%s\n' "$1" >"$dir/app/app.ps1"; fi
  shift
  (cd / && timeout 60 mono "$dir/Launcher.exe" "$@" >"$dir/out"; echo $? >"$dir/code") &
  box=0
  while [ ! -s "$dir/code" ]; do
    w=$(xdotool search --onlyvisible --name "^$title\$" 2>/dev/null | head -1)
    if [ -n "$w" ]; then box=1; xdotool windowfocus "$w" key Return 2>/dev/null; fi
    sleep 0.5
  done
  code=$(cat "$dir/code") out=$(cat "$dir/out")
}

check() {
  if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: got '$2', wanted '$3'"; fi
}

# start: the script runs in the launcher's folder, and its exit code 0 comes back with no box.
launch 'Write-Output (Get-Location).Path; exit 0'
check start "$code $box $out" "0 0 $dir"

# disc: both forms reach the script, a later one overwriting an earlier; none leaves it unset.
disc='Write-Output "$(Test-Path env:PS2APP_DISC) $env:PS2APP_DISC"'
launch "$disc" --disc A --disc=B
check disc "$out" "True B"
launch "$disc" --disc=B --disc A
check disc "$out" "True A"
launch "$disc"
check disc "$out" "False "

# failure: a script that writes errors and exits 7 makes a box, and 7 comes back.
launch '[Console]::Error.WriteLine("first"); [Console]::Error.WriteLine("second"); exit 7'
check failure "$code $box" "7 1"
# and the box waits for error lines still coming when the script has exited.
launch "[Diagnostics.Process]::Start('sh', '-c \"sleep 2; echo late >&2; touch late\"'); exit 1"
check failure "$code $(ls "$dir" | grep -c late)" "1 1"

# no app/app.ps1 beside the launcher: a box, and 1.
launch ''
check no-script "$code $box" "1 1"

# PowerShell not where WINDIR points: a box, and 1.
WINDIR=/nonexistent launch 'exit 0'
check no-powershell "$code $box" "1 1"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
