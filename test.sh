#!/usr/bin/env bash
# Installs the Debian packages that are missing, builds the program, its stand-ins and the tests,
# and runs the tests under Xvfb with mono. Ends with "N passed, N failed".
set -e
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libgdiplus libxss1 xvfb xauth matchbox-window-manager; do
	dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
	$sudo apt-get update -qq
	DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq $need >/dev/null
fi
[ "$1" = --install ] && exit 0
dotnet build tests -nologo -v q -clp:ErrorsOnly
dotnet build stubs/server -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
log=$(mktemp)
set +e
xvfb-run -a -s "-screen 0 240x320x24" bash -c "matchbox-window-manager -use_titlebar no & mono $runner tests/bin/Debug/net48/JiveTalk.Tests.dll -noshadow -parallel none" | tee "$log"
set -e
pkill -f "server.exe --http $(grep -o "127.0.0.1:[0-9]*" tests/App.config | head -1 | cut -d: -f2)" || true
line=$(grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" "$log" | tail -1)
read total errors failed skipped <<<"$(echo "$line" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed"
[ -n "$line" ] && [ "$((failed + errors))" = 0 ]
