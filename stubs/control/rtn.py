#!/usr/bin/env python3
# Stand-in control (a device that cannot be had here): the RTN CPUs behind it. A real control
# reaches the CPUs of its expansion chassis through NAT ports: SSH port base ([51] 4600) and file
# transfer port base ([68] 4700) plus each CPU's port index ([50], amservice.py --rtn). Here each
# RTN CPU is a control of its own in a network namespace of its own: Debian's sshd (the control's
# sshd_config, run with -D; accounts RTNAdmin, the RTN account ControlInterface logs in with, and
# the control account) on that namespace's 127.0.0.1:22 and an AMService (amservice.py, its own
# name, CPU and folder tree) on its 127.0.0.1:667, so the programs' direct-tcpip channel to
# localhost:667 reaches that CPU's AMService. Both NAT ports, 127.0.0.1:<base + index> of this
# machine, are bound before the namespace is entered and forwarded to the CPU's sshd.
# Run as root (start.sh); SIGTERM stops every CPU.
import argparse
import ctypes
import fcntl
import os
import signal
import socket
import struct
import subprocess
import sys
import threading

CLONE_NEWNET = 0x40000000
HERE = os.path.dirname(os.path.abspath(__file__))


def pump(source, target):
    try:
        while True:
            data = source.recv(65536)
            if not data:
                break
            target.sendall(data)
    except OSError:
        pass
    finally:
        for s in (source, target):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def forward(listener, port):
    """Each connection to a NAT port becomes a connection to the CPU's sshd."""
    while True:
        client, _ = listener.accept()
        try:
            cpu = socket.create_connection(("127.0.0.1", port), timeout=5)
            cpu.settimeout(None)
        except OSError:
            client.close()
            continue
        threading.Thread(target=pump, args=(client, cpu), daemon=True).start()
        threading.Thread(target=pump, args=(cpu, client), daemon=True).start()


def loopback_up():
    """A new network namespace starts with its loopback interface down (ip link set lo up)."""
    SIOCGIFFLAGS, SIOCSIFFLAGS, IFF_UP = 0x8913, 0x8914, 0x1
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        flags = struct.unpack("16sh", fcntl.ioctl(s, SIOCGIFFLAGS, struct.pack("16sh", b"lo", 0)))[1]
        fcntl.ioctl(s, SIOCSIFFLAGS, struct.pack("16sh", b"lo", flags | IFF_UP))


def run_cpu(name, cpu, listeners, args):
    """In a child process: enter a network namespace of its own, start the CPU's sshd and AMService
    there and forward the NAT ports (bound outside) to that sshd."""
    libc = ctypes.CDLL(None, use_errno=True)
    if libc.unshare(CLONE_NEWNET) != 0:
        sys.exit(f"rtn {name}: unshare: {os.strerror(ctypes.get_errno())}")
    loopback_up()
    root = os.path.join(args.root_base, name)
    # The SFTP side (sftp-server.sh) looks itself up in the tree's /etc/passwd, which it writes on
    # first use; the RTN account may not write in the tree (the control account owns it).
    os.makedirs(os.path.join(root, "etc"), exist_ok=True)
    if not os.path.exists(os.path.join(root, "etc", "passwd")):
        with open(os.path.join(root, "etc", "passwd"), "w") as f:
            f.write("root:x:0:0:root:/:/bin/sh\n")
    log = lambda what: open(os.path.join(args.run, f"rtn-{name}-{what}.log"), "w")
    amservice = [sys.executable, os.path.join(HERE, "amservice.py"), "--host", "127.0.0.1", "--name", name, "--cpu", cpu,
                 "--protocol", args.protocol, "--description", f"RTN CPU {name}", "--root", root, "--beacon", "off",
                 "--system-account", args.system_account]
    for account in args.account:
        amservice += ["--account", account]
    children = [subprocess.Popen(amservice, stdout=log("amservice"), stderr=subprocess.STDOUT),
                subprocess.Popen(["/usr/sbin/sshd", "-D", "-f", os.path.join(HERE, "sshd_config"),
                                  "-o", f"PidFile={os.path.join(args.run, f'rtn-{name}-sshd.pid')}",
                                  "-o", f"AllowUsers={args.rtn_account}",
                                  "-o", f"SetEnv=CONTROL_ROOT={root}",
                                  "-E", os.path.join(args.run, f"rtn-{name}-sshd.log")])]

    def stop(*_):
        for child in children:
            child.terminate()
        for child in children:
            child.wait()
        os._exit(0)

    signal.signal(signal.SIGTERM, stop)
    for listener in listeners:
        threading.Thread(target=forward, args=(listener, 22), daemon=True).start()
    while True:
        signal.pause()


def main():
    parser = argparse.ArgumentParser(description="Stand-in control's RTN CPUs")
    parser.add_argument("--cpu", action="append", default=[], required=True,
                        help="name:cpu:portIndex, cpu as in [35] (Syscon1, Syscon0, Gateway); repeatable")
    parser.add_argument("--ssh-base", type=int, default=4600)
    parser.add_argument("--ftp-base", type=int, default=4700)
    parser.add_argument("--protocol", default="Linux SSH")
    parser.add_argument("--account", action="append", default=[], help="AMService account name:password:level (repeatable)")
    parser.add_argument("--rtn-account", default="RTNAdmin", help="SSH accounts the CPUs' sshd admits besides the control's")
    parser.add_argument("--system-account", default="obtanix")
    parser.add_argument("--root-base", required=True, help="each CPU's folder tree is <root-base>/<name>")
    parser.add_argument("--run", default="/tmp/stand-in-control")
    parser.add_argument("--pidfile")
    args = parser.parse_args()

    pids = []
    for spec in args.cpu:
        name, cpu, index = spec.rsplit(":", 2)
        listeners = []
        for base in sorted({args.ssh_base, args.ftp_base}):
            listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
            listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
            listener.bind(("127.0.0.1", base + int(index)))
            listener.listen(16)
            listeners.append(listener)
        pid = os.fork()
        if pid == 0:
            run_cpu(name, cpu, listeners, args)
        for listener in listeners:
            listener.close()
        pids.append(pid)
        print(f"rtn: CPU {name} ({cpu}) on 127.0.0.1:{args.ssh_base + int(index)} and :{args.ftp_base + int(index)}", flush=True)

    def stop(*_):
        for pid in pids:
            try:
                os.kill(pid, signal.SIGTERM)
                os.waitpid(pid, 0)
            except OSError:
                pass
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    if args.pidfile:
        with open(args.pidfile, "w") as f:
            f.write(f"{os.getpid()}\n")
    while True:
        signal.pause()


if __name__ == "__main__":
    main()
