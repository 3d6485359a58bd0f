#!/usr/bin/env bash
# Builds the app and the stand-in backend, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Backend
dotnet test tests/BrariNia.Tests
