#!/usr/bin/env bash
# ./run.sh test: builds the client, the site stand-in and the tests, and runs the tests under Mono and Xvfb.
# ./run.sh start [dir]: builds, makes the WoW Forever stand-in in dir and starts the site stand-in and the client.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
command -v mono >/dev/null && command -v xvfb-run >/dev/null && command -v xauth >/dev/null ||
  { $sudo apt-get update && $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth; }
dotnet build tests/YelpyClient.Tests
case "${1:-}" in
  test)
    packages=$(dotnet msbuild tests/YelpyClient.Tests -getProperty:NuGetPackageRoot)
    # The tests' own HOME: Mono keeps the registry and the data protection keys there.
    HOME=$(mktemp -d) xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/YelpyClient.Tests/bin/Debug/net48/YelpyClient.Tests.dll ;;
  start)
    site=${YELPY_SITE:-http://127.0.0.1:8080/}
    bash stubs/wow-forever.sh "${2:-$HOME/World of Warcraft}"
    mono stubs/RunFeedbackSite/bin/Debug/net48/RunFeedbackSite.exe "$site" &
    trap "kill $!" EXIT
    YELPY_SITE=$site mono src/BurningCrusadeEchoClient/bin/Debug/net48/BurningCrusadeEchoClient.exe ;;
  *) echo "usage: ./run.sh test | ./run.sh start [dir]" >&2; exit 2 ;;
esac
