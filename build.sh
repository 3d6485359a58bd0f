#!/usr/bin/env bash
# Builds the native DSP core, the app and the stand-in backend, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
cmake -S native/draderex_core -B native/draderex_core/build -DCMAKE_BUILD_TYPE=Release
cmake --build native/draderex_core/build --config Release
cmake -S stubs/VirtualCamera -B stubs/VirtualCamera/build -DCMAKE_BUILD_TYPE=Release
cmake --build stubs/VirtualCamera/build --config Release
dotnet build stubs/Backend
dotnet test tests/BrariNia.Tests
