#!/usr/bin/env bash
# Installs what is missing, builds both programs and runs the tests under Xvfb, each run with a
# temporary HOME and temp folder so that nothing of the real user's is touched.
set -uo pipefail
cd "$(dirname "$0")"
sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
dpkg -s mono-devel xvfb xdotool fonts-nanum >/dev/null 2>&1 ||
    { $sudo apt-get update && $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xdotool fonts-nanum; } || exit 1
dotnet build tests/PetPetWalk.Tests.csproj || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
sandbox=$(mktemp -d)
trap 'rm -rf "$sandbox"' EXIT
HOME=$sandbox TMPDIR=$sandbox xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/PetPetWalk.Tests.dll -noappdomain 2>&1 | tee "$sandbox/log"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$sandbox/log" |
    { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit "$status"
