#!/usr/bin/env bash
# Stand-in control (a device that cannot be had here): stops what start.sh started, as root.
# The control account and the host keys stay, so a restart keeps the same host key fingerprint.
set -uo pipefail
RUN=/tmp/stand-in-control

# Stops the process of $RUN/<name>.pid, waits up to 5 s for it to end, and drops the pid file.
stop() {
	local name="$1" label="$2" pid
	[ -f "$RUN/$name.pid" ] || return 0
	pid="$(cat "$RUN/$name.pid")"
	kill "$pid" 2>/dev/null && echo "control: $label (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/$name.pid"
}

# --- services, stopped before SSH ---
stop winpanel "WinPanel service"   # 127.0.0.1:666
stop ftp "FTP server"              # 127.0.0.1:21
stop rtn "RTN CPUs"                # NAT ports 127.0.0.1:4601/4701, 4602/4702
stop amservice "AMService"         # 127.0.0.1:667

# --- SSH (127.0.0.1:22) ---
stop sshd "sshd"
exit 0
