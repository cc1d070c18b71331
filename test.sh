#!/bin/bash
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
bash build.sh
MONO_IOMAP=all xvfb-run -a dotnet test tests --no-build -nologo
