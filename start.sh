#!/bin/bash
# Builds, starts the site's stand-in on 127.0.0.1 with the sample data, and runs the program
# through it; the stand-in stops when the program exits.
set -e
cd "$(dirname "$0")"
bash build.sh
port=${SITE_PORT:-8765}
python3 stubs/site.py $port stubs/site.xml 2> /dev/null &
trap "kill $!" EXIT
export http_proxy=http://127.0.0.1:$port MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/Nico2RSSReader.exe
else
    xvfb-run -a mono src/bin/Debug/net48/Nico2RSSReader.exe
fi
