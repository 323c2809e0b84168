#!/bin/bash
# bash run.sh test           builds the driver and runs its tests
# bash run.sh example ARGS   builds the driver and runs the example with ARGS, in this directory
# Both first start the wheel's stand-in on the pseudo-terminal /tmp/ttyOblaRo and an echo on
# /tmp/ttyOblaRoEcho, and stop them at the end.
set -e
root=$(cd "$(dirname "$0")" && pwd)
packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth socat gcc"
dpkg -s $packages > /dev/null 2>&1 || { apt-get update && apt-get install -y $packages; }
export MSBUILDDISABLENODEREUSE=1

mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -o "$root/stubs/bin/modemlines.so" "$root/stubs/modemlines.c" -ldl
dotnet build -nologo -v q "$root/stubs/Wheel" -o "$root/stubs/bin/Wheel"
rm -f /tmp/ttyOblaRo /tmp/ttyOblaRoEcho
socat PTY,link=/tmp/ttyOblaRo,raw,echo=0 EXEC:"mono $root/stubs/bin/Wheel/Wheel.exe" > /dev/null 2>&1 &
wheel=$!
# A device that isn't the wheel: it answers each command with the command itself.
socat PTY,link=/tmp/ttyOblaRoEcho,raw,echo=0 EXEC:cat > /dev/null 2>&1 &
echo=$!
trap 'exec 3>&-; kill $wheel $echo' EXIT
until [ -e /tmp/ttyOblaRo ] && [ -e /tmp/ttyOblaRoEcho ]; do sleep 0.1; done
# Holds the pseudo-terminal open, so that socat outlives each disconnect of the driver.
exec 3<> /tmp/ttyOblaRo

preload="LD_PRELOAD=$root/stubs/bin/modemlines.so"
if [ "$1" = test ]; then
    xvfb-run -a env "$preload" dotnet test "$root/tests"
else
    dotnet build -nologo -v q "$root/example" -o "$root/example/bin/Example"
    run=(env "$preload" mono "$root/example/bin/Example/Example.exe" "${@:2}")
    [ -n "$DISPLAY" ] || run=(xvfb-run -a "${run[@]}")
    "${run[@]}"
fi
