#!/usr/bin/env bash
# Builds everything, runs the tests under Mono and ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build EasyVoice.sln -nologo -v q || exit 1
out=tests/EasyVoice.Tests/bin/Debug/net48
# The user32 stand-in: Mono resolves user32.dll to libuser32.so beside the tests.
gcc -shared -fPIC -o "$out/libuser32.so" stubs/user32.c || exit 1
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
log=$(mktemp)
mono "$runner" "$out/EasyVoice.Tests.dll" -noshadow 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -E 'Total: [0-9]+' "$log" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
rm -f "$log"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${total:-0}" -gt 0 ] && [ "${failed:-1}" -eq 0 ]
