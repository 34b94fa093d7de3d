#!/usr/bin/env bash
# Stand-in control (a device that cannot be had here): stops what start.sh started, as root.
# The control account and the host keys stay, so a restart keeps the same host key fingerprint.
set -uo pipefail
RUN=/tmp/stand-in-control

# --- services (one block each, stopped before SSH) ---

# WinPanel service (127.0.0.1:666)
if [ -f "$RUN/winpanel.pid" ]; then
	pid="$(cat "$RUN/winpanel.pid")"
	kill "$pid" 2>/dev/null && echo "control: WinPanel service (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/winpanel.pid"
fi

# FTP server (127.0.0.1:21)
if [ -f "$RUN/ftp.pid" ]; then
	pid="$(cat "$RUN/ftp.pid")"
	kill "$pid" 2>/dev/null && echo "control: FTP server (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/ftp.pid"
fi

# RTN CPUs (NAT ports 127.0.0.1:4601/4701, 4602/4702)
if [ -f "$RUN/rtn.pid" ]; then
	pid="$(cat "$RUN/rtn.pid")"
	kill "$pid" 2>/dev/null && echo "control: RTN CPUs (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/rtn.pid"
fi

# AMService (127.0.0.1:667)
if [ -f "$RUN/amservice.pid" ]; then
	pid="$(cat "$RUN/amservice.pid")"
	kill "$pid" 2>/dev/null && echo "control: AMService (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/amservice.pid"
fi

# --- SSH (127.0.0.1:22) ---
if [ -f "$RUN/sshd.pid" ]; then
	pid="$(cat "$RUN/sshd.pid")"
	kill "$pid" 2>/dev/null && echo "control: sshd (pid $pid) stopped"
	for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	rm -f "$RUN/sshd.pid"
fi
exit 0
