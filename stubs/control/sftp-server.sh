#!/bin/sh
# Stand-in control (a device that cannot be had here): its SFTP side, the sftp subsystem of its sshd
# (sshd_config; start.sh installs this file as /tmp/stand-in-control/sftp-server). It runs Debian's
# sftp-server in a mount namespace of its own in which the control's folder tree (AMService --root,
# /home/obtanix/control) is bound over /mnt, /etc, /var/log and /OS, so the control's files are
# reached under its device paths; other paths are this machine's. Without user namespaces it serves
# this machine's folders as they are.
ROOT=${CONTROL_ROOT:-/home/obtanix/control}   # CONTROL_ROOT: an RTN CPU's tree (rtn.py)
if unshare -r -m true 2>/dev/null; then
	# sftp-server, root in its namespace, looks itself up in the control's /etc/passwd.
	[ -f "$ROOT/etc/passwd" ] || echo "root:x:0:0:root:/:/bin/sh" >"$ROOT/etc/passwd"
	exec unshare -r -m /bin/sh -c 'for d in mnt etc var/log OS; do mount --bind "$0/$d" "/$d" || exit 1; done; exec /usr/lib/openssh/sftp-server' "$ROOT"
fi
exec /usr/lib/openssh/sftp-server
