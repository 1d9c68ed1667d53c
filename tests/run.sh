#!/usr/bin/env bash
# Builds both programs and runs every test under Xvfb, with HOME in a fresh temporary folder, so
# that no test touches the real user's config, state, logs or registry. The cloud and browser
# stand-ins are started first (stubs/start.sh, as root).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ZALTEREL.slnx
# A Companion release for the self-update test, built apart in the Release configuration.
dotnet build ZALTEREL.Companion/ZALTEREL.Companion.csproj -c Release -p:Version=1.1.0 -o tests/ZALTEREL.Tests/bin/release
bash stubs/start.sh
PATH="$PWD/stubs/run/bin:$PATH" xvfb-run -a dotnet test ZALTEREL.slnx --no-build --blame-hang-timeout 5m -e HOME="$(mktemp -d)"
