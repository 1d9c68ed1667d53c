#!/usr/bin/env bash
# Builds both programs and runs every test under Xvfb, with HOME in a fresh temporary folder, so
# that no test touches the real user's config, state, logs or registry.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ZALTEREL.slnx
xvfb-run -a dotnet test ZALTEREL.slnx --no-build --blame-hang-timeout 5m -e HOME="$(mktemp -d)"
