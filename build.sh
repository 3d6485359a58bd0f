#!/usr/bin/env bash
# Builds the app and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/BrariNia.Tests
