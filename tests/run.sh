#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs the tests under Mono and Xvfb with
# the settings that a run here uses.
set -e
. "$(dirname "$0")/../stubs/env.sh"
dotnet build -nologo -v q "$root/tests/Tests.csproj"
results=$root/tests/bin/results.xml
status=0
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$root/tests/bin/Debug/net48/Tests.dll" -xml "$results" || status=$?
sed -n 's/.*<assembly .* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' "$results"
exit $status
