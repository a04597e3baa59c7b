#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests with xunit's console runner under Mono,
# in a virtual X display, and closes with a line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RallanexAddon.Tests/RallanexAddon.Tests.csproj
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe)
status=0
xvfb-run -a mono "$runner" tests/RallanexAddon.Tests/bin/Debug/net48/RallanexAddon.Tests.dll | tee test-output.txt || status=$?
summary=$(grep -E "Total: [0-9]+" test-output.txt | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"
