#!/bin/bash
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
bash build.sh
MONO_IOMAP=all dotnet test tests --no-build -nologo
