#!/usr/bin/env bash
# Builds every project in FrontEnd.sln and runs every test, on a clean checkout of a fresh machine.
# It installs what the build and the tests need, starts the stand-in control (stubs/control) for
# the tests that talk to a control, and stops it again at the end.
set -euo pipefail
cd "$(dirname "$0")"

# Debian packages the build, the stubs and the stand-in control need.
packages=(make gcc libssl-dev openssl python3 python3-pyftpdlib util-linux)
missing=()
for p in "${packages[@]}"; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if ((${#missing[@]})); then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# A control that already runs (a developer's) is used and left running.
pid=/tmp/stand-in-control/sshd.pid
if ! { [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null; }; then
    trap 'stubs/control/stop.sh || true' EXIT
fi
stubs/control/start.sh

# The test projects share the control, its host-key cache and /home/Obtanix: one at a time.
dotnet build FrontEnd.sln
dotnet test FrontEnd.sln --no-build -m:1
