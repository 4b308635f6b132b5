#!/bin/sh
# Installs what is missing, builds the program, its stand-ins and the tests, and runs the tests
# on a display (Xvfb of its own when DISPLAY is not set).
set -e
cd "$(dirname "$0")"
PACKAGES="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil
  libgdiplus xvfb xdotool xterm x11-utils libx11-dev libxtst-dev gcc tesseract-ocr imagemagick"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACKAGES >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXtst -lpthread
dotnet build -nologo -v q stubs/server/Server.csproj
dotnet build -nologo -v q tests/FillOnce.Tests.csproj
RUNNER=$(find "$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
if [ -z "$DISPLAY" ]; then
    Xvfb :98 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    XVFB=$!
    export DISPLAY=:98
    sleep 1
fi
# The tests run in a home of their own, so settings, logs, registry and desktop start empty.
TESTHOME="$(mktemp -d)"
trap "rm -rf '$TESTHOME'; ${XVFB:+kill $XVFB}" EXIT
export HOME="$TESTHOME" LD_LIBRARY_PATH="$PWD/stubs/user32" PATH="$PWD/stubs/bin:$PATH"
export UIA_FOCUS_FEED="$HOME/focus.feed"
mono "$RUNNER" tests/bin/Debug/net48/FillOnce.Tests.dll -noshadow
