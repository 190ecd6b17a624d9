#!/usr/bin/env bash
# ./run.sh test: builds the client, the site stand-in and the tests, and runs the tests under Mono and Xvfb.
# ./run.sh start: builds and starts the client.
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
    mono src/BurningCrusadeEchoClient/bin/Debug/net48/BurningCrusadeEchoClient.exe ;;
  *) echo "usage: ./run.sh test | ./run.sh start" >&2; exit 2 ;;
esac
