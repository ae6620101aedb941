#!/usr/bin/env bash
# bash run.sh test [xunit options]   installs what is missing, builds everything and runs the tests under Mono and Xvfb
# bash run.sh example                 the same install and build, then starts the example host
set -euo pipefail
cd "$(dirname "$0")"
sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo
missing=""
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    $sudo apt-get update
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build MELDADEX20.slnx >&2
xvfb=""
[ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
case "${1:-test}" in
    example)
        exec $xvfb mono example/bin/Debug/net48/ExampleHost.exe
        ;;
    test)
        shift || true
        runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
        $xvfb mono "$runner" tests/bin/Debug/net48/MELDADEX20.Tests.dll -noshadow -parallel none "$@"
        ;;
    *)
        echo "usage: bash run.sh test [xunit options] | bash run.sh example" >&2
        exit 2
        ;;
esac
