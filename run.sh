#!/usr/bin/env bash
# Builds, starts the stand-in gateway server (stubs/server) unless one is already listening, then
# the program; under Xvfb (240x320, the device's screen) when there is no display.
set -e
cd "$(dirname "$0")"
bash test.sh --install
dotnet build stubs/server -nologo -v q -clp:ErrorsOnly
mkdir -p stubs/server/icons
if ! (exec 3<>/dev/tcp/127.0.0.1/8380) 2>/dev/null; then
	mono stubs/server/bin/Debug/net48/server.exe --http 8380 --socket 8381 --icons stubs/server/icons \
		${JIVETALK_VERSION:+--version $JIVETALK_VERSION} >>stubs/server/server.log 2>&1 &
	trap "kill $! 2>/dev/null" EXIT
	sleep 1
fi
export MONO_IOMAP=all
start='matchbox-window-manager -use_titlebar no & mono src/bin/Debug/net48/JiveTalk.exe'
if [ -n "$DISPLAY" ]; then
	bash -c "$start"
else
	xvfb-run -a -s "-screen 0 240x320x24" bash -c 'echo "display $DISPLAY"; '"$start"
fi
