#!/usr/bin/env bash
# Stand-in control (a device that cannot be had here): starts it on this machine, as root.
# Its SSH side is Debian's openssh-server on 127.0.0.1:22 with the configuration beside this script
# (sshd_config), host keys, pid file and log in /tmp/stand-in-control, and one control account
# (CONTROL_ACCOUNT / CONTROL_PASSWORD below) that logs in by password and may forward ports.
# Running it again while the control runs changes nothing. stop.sh stops it.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
RUN=/tmp/stand-in-control
CONTROL_ACCOUNT=obtanix
CONTROL_PASSWORD=control

mkdir -p "$RUN"

# --- SSH (127.0.0.1:22) ---
if [ ! -x /usr/sbin/sshd ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi
if ! id "$CONTROL_ACCOUNT" >/dev/null 2>&1; then
	useradd --create-home --shell /bin/bash "$CONTROL_ACCOUNT"
fi
echo "$CONTROL_ACCOUNT:$CONTROL_PASSWORD" | chpasswd
for type in ed25519 rsa; do
	[ -f "$RUN/ssh_host_${type}_key" ] || ssh-keygen -q -t "$type" -N "" -f "$RUN/ssh_host_${type}_key"
done
mkdir -p /run/sshd /OS   # /OS: mount point of the control's /OS for its SFTP side (sftp-server.sh)
install -m 0755 "$HERE/sftp-server.sh" "$RUN/sftp-server"
chmod 0755 /run/sshd
if [ -f "$RUN/sshd.pid" ] && kill -0 "$(cat "$RUN/sshd.pid")" 2>/dev/null; then
	echo "control: sshd already runs (pid $(cat "$RUN/sshd.pid"))"
else
	/usr/sbin/sshd -t -f "$HERE/sshd_config"
	/usr/sbin/sshd -f "$HERE/sshd_config" -E "$RUN/sshd.log"
	for _ in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break
		sleep 0.1
	done
	(exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null || { echo "control: sshd did not start, see $RUN/sshd.log" >&2; exit 1; }
	echo "control: sshd on 127.0.0.1:22 (pid $(cat "$RUN/sshd.pid")), account $CONTROL_ACCOUNT"
fi

# --- services (one block each, started after SSH; keep each idempotent) ---

# WinPanel service (127.0.0.1:666): winpanel_service.py; the control account has access level 3,
# security levels 1-3 have the passwords service/configure/secure (SetSecurityLevel).
if [ -f "$RUN/winpanel.pid" ] && kill -0 "$(cat "$RUN/winpanel.pid")" 2>/dev/null; then
	echo "control: WinPanel service already runs (pid $(cat "$RUN/winpanel.pid"))"
else
	setsid python3 "$HERE/winpanel_service.py" --account "$CONTROL_ACCOUNT:$CONTROL_PASSWORD:3" \
		--level 1:service --level 2:configure --level 3:secure --pidfile "$RUN/winpanel.pid" \
		</dev/null >"$RUN/winpanel.log" 2>&1 &
	for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/666) 2>/dev/null && break; sleep 0.1; done
	(exec 3<>/dev/tcp/127.0.0.1/666) 2>/dev/null || { echo "control: WinPanel service did not start, see $RUN/winpanel.log" >&2; exit 1; }
	echo "control: WinPanel service on 127.0.0.1:666 (pid $(cat "$RUN/winpanel.pid"))"
fi

# AMService (127.0.0.1:667): amservice.py; the control account is its administrator (level 15),
# operator/Operate#11 (level 11) and viewer/Viewer#01 (level 1) are AMService accounts only. The
# control's files: device paths below /home/$CONTROL_ACCOUNT/control. Beacon on.
if [ -f "$RUN/amservice.pid" ] && kill -0 "$(cat "$RUN/amservice.pid")" 2>/dev/null; then
	echo "control: AMService already runs (pid $(cat "$RUN/amservice.pid"))"
else
	setsid python3 "$HERE/amservice.py" --account "$CONTROL_ACCOUNT:$CONTROL_PASSWORD:15" --system-account "$CONTROL_ACCOUNT" \
		--account "operator:Operate#11:11" --account "viewer:Viewer#01:1" --root "/home/$CONTROL_ACCOUNT/control" \
		--rtn 1:0:1 --rtn 1:1:2 \
		--pidfile "$RUN/amservice.pid" </dev/null >"$RUN/amservice.log" 2>&1 &
	for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/667) 2>/dev/null && break; sleep 0.1; done
	(exec 3<>/dev/tcp/127.0.0.1/667) 2>/dev/null || { echo "control: AMService did not start, see $RUN/amservice.log" >&2; exit 1; }
	echo "control: AMService on 127.0.0.1:667 (pid $(cat "$RUN/amservice.pid")), files under /home/$CONTROL_ACCOUNT/control"
fi

# RTN CPUs behind the control (rtn.py; [50] of the AMService above lists them): RTN-1L (system
# controller) and RTN-1R (backup) of expansion chassis 1, reached through the NAT ports
# 127.0.0.1:4601/4701 and 127.0.0.1:4602/4702 (port bases 4600/4700 plus port index). Each is its own
# sshd and AMService in a network namespace of its own, with the RTN account the programs log in
# with (RTNAdmin, level 1) and the control account (level 15); files under /home/$CONTROL_ACCOUNT/rtn/<name>.
RTN_ACCOUNT=RTNAdmin
RTN_PASSWORD='<RTN_PASSWORD>'
if [ -f "$RUN/rtn.pid" ] && kill -0 "$(cat "$RUN/rtn.pid")" 2>/dev/null; then
	echo "control: RTN CPUs already run (pid $(cat "$RUN/rtn.pid"))"
else
	id "$RTN_ACCOUNT" >/dev/null 2>&1 || useradd --badname --create-home --shell /bin/bash "$RTN_ACCOUNT"
	echo "$RTN_ACCOUNT:$RTN_PASSWORD" | chpasswd
	setsid python3 "$HERE/rtn.py" --cpu RTN-1L:Syscon1:1 --cpu RTN-1R:Syscon0:2 --account "$RTN_ACCOUNT:$RTN_PASSWORD:1" \
		--account "$CONTROL_ACCOUNT:$CONTROL_PASSWORD:15" --system-account "$CONTROL_ACCOUNT" --rtn-account "$RTN_ACCOUNT" \
		--root-base "/home/$CONTROL_ACCOUNT/rtn" --run "$RUN" --pidfile "$RUN/rtn.pid" </dev/null >"$RUN/rtn.log" 2>&1 &
	for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/4602) 2>/dev/null && break; sleep 0.1; done
	# Without network namespaces the control runs on without its RTN CPUs.
	if (exec 3<>/dev/tcp/127.0.0.1/4602) 2>/dev/null; then
		echo "control: RTN CPUs RTN-1L on 127.0.0.1:4601/4701, RTN-1R on 127.0.0.1:4602/4702 (pid $(cat "$RUN/rtn.pid"))"
	else
		echo "control: RTN CPUs did not start, see $RUN/rtn.log" >&2
	fi
fi

# FTP (127.0.0.1:21), the file side of TCP_FTP controls: Debian's python3-pyftpdlib serves the same
# folder tree as AMService (the device paths below /home/$CONTROL_ACCOUNT/control) to the control
# account, with write access.
if [ -f "$RUN/ftp.pid" ] && kill -0 "$(cat "$RUN/ftp.pid")" 2>/dev/null; then
	echo "control: FTP server already runs (pid $(cat "$RUN/ftp.pid"))"
else
	if ! /usr/bin/python3 -c "import pyftpdlib" 2>/dev/null; then
		apt-get update
		DEBIAN_FRONTEND=noninteractive apt-get install -y python3-pyftpdlib
	fi
	setsid /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -d "/home/$CONTROL_ACCOUNT/control" \
		-u "$CONTROL_ACCOUNT" -P "$CONTROL_PASSWORD" </dev/null >"$RUN/ftp.log" 2>&1 &
	echo $! >"$RUN/ftp.pid"
	for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/21) 2>/dev/null && break; sleep 0.1; done
	(exec 3<>/dev/tcp/127.0.0.1/21) 2>/dev/null || { echo "control: FTP server did not start, see $RUN/ftp.log" >&2; exit 1; }
	echo "control: FTP server on 127.0.0.1:21 (pid $(cat "$RUN/ftp.pid")), account $CONTROL_ACCOUNT"
fi
