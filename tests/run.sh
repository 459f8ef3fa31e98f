#!/usr/bin/env bash
# Builds the whole solution and runs the xunit tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MinoTec.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
data=$(mktemp -d)
set +e
XDG_DATA_HOME="$data" XDG_CONFIG_HOME="$data" MONO_IOMAP=all \
  timeout 600 xvfb-run -a mono "$runner" tests/bin/Debug/net48/MinoTec.Tests.dll -noshadow "$@" | tee "$data/out.txt"
code=${PIPESTATUS[0]}
set -e
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$data/out.txt" | tail -n 1)
if [ -n "$summary" ]; then
  read -r total errors failed skipped <<<"$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
  echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit "$code"
