#!/usr/bin/env bash
# Builds every project in FrontEnd.sln and runs every test, on a clean checkout of a fresh machine.
# It installs what the build and the tests need, starts the stand-in control (stubs/control) for
# the tests that talk to a control, and stops it again at the end.
set -euo pipefail
cd "$(dirname "$0")"

# Debian packages the build, the stubs and the stand-in control need.
packages=(make gcc libssl-dev openssl)
missing=()
for p in "${packages[@]}"; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if ((${#missing[@]})); then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

if [ -x stubs/control/start.sh ]; then
    stubs/control/start.sh
    trap 'stubs/control/stop.sh || true' EXIT
fi

dotnet test FrontEnd.sln
