#!/bin/bash
# Installs what is missing, builds the program and its tests, and puts the sound API's stand-ins
# (stubs/winmm.c, stubs/msacm32.c) beside both.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-complete xvfb xauth fonts-ipafont-gothic libmpg123-dev gcc; do
    dpkg -s $package > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing > /dev/null
fi
dotnet build tests -nologo -v q
for out in src/bin/Debug/net48 tests/bin/Debug/net48; do
    gcc -shared -fPIC -o $out/libwinmm.so stubs/winmm.c
    gcc -shared -fPIC -o $out/libmsacm32.so stubs/msacm32.c -lmpg123
    cp $out/libmsacm32.so $out/libMsacm32.so
done
