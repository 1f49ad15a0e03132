#!/usr/bin/env bash
# Builds TinyShell and runs its tests under Mono and Xvfb, installing what a clean machine lacks.
set -uo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb xauth libgdiplus espeak-ng sox pocketsphinx pocketsphinx-en-us rclone syncthing; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
# The programs the build and tests run (gcc for the native stand-in, npm ci, python3 for the Ollama
# stand-in), wherever they come from: a nodejs from elsewhere brings its own npm.
for p in gcc node:nodejs npm python3; do
  command -v "${p%%:*}" >/dev/null 2>&1 || need+=("${p#*:}")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}" || exit 1
fi
[ -f node_modules/@mozilla/readability/Readability.js ] || npm ci --no-audit --no-fund || exit 1
dotnet build tests/TinyShell.Tests/TinyShell.Tests.csproj -v q -nologo || exit 1
export MONO_IOMAP=all
# Each run keeps its data roots (ShellPaths.DataRoot) in a fresh folder.
export XDG_DATA_HOME=$(mktemp -d)
log=$(mktemp)
timeout 2400 xvfb-run -a dotnet test tests/TinyShell.Tests/TinyShell.Tests.csproj --no-build -nologo -v q "$@" 2>&1 | tee "$log"
code=${PIPESTATUS[0]}
# The plain closing line: N passed, N failed.
line=$(grep -E "(Passed|Failed)!" "$log" | tail -1)
passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$line"); failed=$(sed -nE 's/.*Failed: *([0-9]+).*/\1/p' <<<"$line")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$code" -eq 0 ] && [ -n "$passed" ] && [ "${passed}" -gt 0 ]
