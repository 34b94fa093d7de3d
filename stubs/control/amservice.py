#!/usr/bin/env python3
# Stand-in for the control's AMService (a device, not available here): the AMService request
# protocol on 127.0.0.1:667, reached through the control's sshd as a direct-tcpip channel to
# localhost:667 (SecureShell.SSH) or directly over TCP (SecureShell.TCP, TCP_FTP controls).
# Framing: a request is NUL-terminated ASCII fields "<code>\0<param>\0...", a reply is
# "<code>\0<result>\0<value>\0..." in one write. It keeps the control's state: its name, accounts
# with levels, passwords, expiry and lockout, the applications in its program folder with their
# states and autostart (one application runs at a time), GUI applications, folders, disk space,
# network settings, modules, the beacon, and answers every request of the catalogue from that
# state and the request (levels: start/stop 11, accounts and beacon 15). While its
# beacon is on it announces itself ("AMService ADD:<name>:<ip>:<protocol>:<description>") to
# 224.25.25.50:5134 through the loopback interface only (TTL 0). Its files live in a folder tree
# of its own (--root): each device path it reports (e.g. /mnt/ramdrive/public/progfiles/) is that
# folder below the root, owned by the control's SSH account; the control's SFTP and FTP sides
# (start.sh, sshd_config) serve the tree under the device paths.
import argparse
import datetime
import os
import pwd
import signal
import socket
import socketserver
import struct
import subprocess
import sys
import threading
import time

# RequestResult
SUCCESS, ACCESS_DENIED, INPUT_UNDERFLOW, CMD_NOT_SUPPORTED, CMD_FAILED = 0, 122, 125, 126, 127
# ApplicationState
INITIALIZING, RUNNING, STOPPED = 8, 9, 10
INITIALIZING_SECONDS = 1.5
# Security levels (ControlInterface.SecurityLevels)
START_STOP_LEVEL, WRITE_LEVEL, ADMINISTRATOR_LEVEL = 11, 11, 15
DISK_CAPACITY = 256 * 1024 * 1024          # the control's storage; replies are Int32 values
APP_EXTENSIONS = (".prog", ".out", ".out.enc")
LINUX_APP, LINUX_MANIFEST = ".prog", ".wtoc"
GUI_EXTENSIONS = (".wgui",)
MULTICAST_GROUP, MULTICAST_PORT = "224.25.25.50", 5134
MASKED_PASSWORD = "********"

# Device folders (ControlInterface.cs XT constants), each created below --root.
FOLDERS = {
    3: "/mnt/ramdrive/public/progfiles/",          # REQ_GetAppDir
    13: "/mnt/ramdrive/public/progfiles/",         # REQ_GetServicePackDirectory
    29: "/etc/license/",                           # REQ_GetLicenseDir
    63: "/var/log/",                               # REQ_GetLogFilesDirectory
    71: "/mnt/ramdrive/public/applications/",      # REQ_GetApplicationLogFilesDir
    72: "/mnt/ramdrive/public/applications/ramlog/",  # REQ_GetApplicationRAMLogFilesDir
    73: "/OS/System/",                             # REQ_GetOSSystemDirectory
    91: "/etc/owner-certs/",                       # REQ_GetOwnerCertDirectory
    92: "/etc/owner-keys/public/",                 # REQ_GetOwnerPublicKeyDirectory
    93: "/etc/owner-keys/private/",                # REQ_GetOwnerPrivateKeyDirectory
    1000: "/mnt/ramdrive/public/gui/",             # UserREQ_GetGuiAppDir
}
OTHER_FOLDERS = ["/etc/ww-keys/", "/etc/ssl/certs/"]

# Parameter field counts per request code: (fewest, most). Codes not listed take no parameter.
PARAMETERS = {
    4: (1, 1), 5: (1, 1), 6: (1, 1), 9: (1, 1), 10: (0, 1), 12: (1, 1), 20: (1, 1), 21: (2, 2),
    22: (1, 1), 23: (2, 2), 26: (1, 1), 27: (1, 2), 32: (2, 2), 36: (1, 1), 37: (2, 2),
    38: (1, 1), 39: (1, 2), 41: (1, 1), 43: (1, 1), 44: (1, 1), 45: (2, 2), 46: (1, 1), 47: (1, 1),
    48: (1, 1), 49: (1, 1), 54: (2, 2), 56: (5, 5), 57: (1, 1), 58: (1, 1), 75: (1, 1), 76: (0, 1),
    86: (1, 1), 88: (1, 1), 90: (4, 4), 94: (1, 1), 95: (3, 3), 96: (5, 5),
    1004: (1, 1), 1005: (1, 1), 1100: (1, 1), 1101: (1, 1),
    1106: (1, 1), 1107: (1, 1), 1111: (1, 1), 1112: (1, 1), 1113: (2, 2), 1114: (2, 2),
    1115: (2, 2), 1116: (2, 2), 1117: (2, 2), 1118: (2, 2), 1119: (2, 2), 1120: (1, 1), 6001: (1, 1),
}
DYNAMIC_LIST = 89                          # REQ_AreFunctionsSupported: count, then that many codes


class Refused(Exception):
    """A request the control refuses: result code and reason."""
    def __init__(self, result, reason):
        super().__init__(reason)
        self.result = result
        self.reason = reason


def log(message):
    print(f"{datetime.datetime.now():%H:%M:%S.%f} {message}", flush=True)


def utc_stamp(seconds):
    return datetime.datetime.fromtimestamp(seconds, datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")


class Account:
    def __init__(self, name, password, level, duration=0, fixed=False):
        self.name, self.password, self.level = name, password, int(level)
        self.duration = int(duration)      # days; 0 = no expiration
        self.fixed = fixed                 # a fixed password cannot be changed by its owner
        self.created = time.time()
        self.failures = []                 # times of failed logins
        self.locked_until = 0.0

    def days_left(self):
        if self.duration == 0:
            return 0
        return max(0, self.duration - int((time.time() - self.created) // 86400))

    def expired(self):
        return self.duration != 0 and self.days_left() == 0


class Control:
    """The control's state, shared by every session."""

    def __init__(self, args):
        self.lock = threading.RLock()
        self.name = args.name
        self.address = args.host
        self.protocol = args.protocol
        # A Linux control lists each program file x.prog as its application manifest x.wtoc,
        # whose running program is its child; other controls list their program files.
        self.linux = "linux" in args.protocol.lower()
        self.description = args.description
        self.cpu = args.cpu
        self.root = os.path.abspath(args.root)
        self.system_account = args.system_account
        self.accounts = {}
        for spec in args.account:
            name, password, level = spec.rsplit(":", 2)
            self.accounts[name] = Account(name, password, level)
        self.min_length, self.min_digits, self.min_lower, self.min_upper, self.min_symbols = 8, 1, 1, 1, 0
        self.fail_interval, self.lock_time, self.max_attempts = 300, 600, 5
        self.apps = {}                     # (gui, file name) -> {"state", "since"}
        self.autostart = {False: "", True: ""}
        self.state_identifier = 1
        self.beacon = args.beacon == "on"
        self.sam = args.sam == "on"
        self.nat = False
        self.root_writable = False
        self.rebooting_until = 0.0
        self.boot_time = time.time()
        self.app_manager_version = ""
        self.adapters = [dict(ip=self.address, mask="255.0.0.0", gateway="0.0.0.0", dhcp=0, enabled=1),
                         dict(ip="0.0.0.0", mask="0.0.0.0", gateway="0.0.0.0", dhcp=0, enabled=0)]
        self.ntp_enabled, self.ntp_poll, self.ntp_address = 0, 300, "0.0.0.0"   # NTP off: no server
        # One XT chassis: its controller (module class Control 4), the CPU (CP 9, slot 1, whose
        # description is the control's CPU information) and two IO modules (IO 3), one with an update.
        self.chassis = ["1"]
        self.modules = [[dict(kind=4, name="XT-SC", status=1), dict(kind=9, name="XT-CPU-LX", status=1),
                         dict(kind=3, name="XT-DI-16", status=1), dict(kind=3, name="XT-DO-16", status=2)]]
        self.updates = {}                  # (chassis, slot) -> start time of an update
        make_modules(self, args)
        self.sessions = set()
        self.make_tree()

    # --- files -------------------------------------------------------------------------------
    def path(self, device_path):
        return self.root + device_path

    def make_tree(self):
        owner = pwd.getpwnam(self.system_account) if self.system_account else None
        for folder in list(FOLDERS.values()) + OTHER_FOLDERS:
            os.makedirs(self.path(folder), exist_ok=True)
        program = LINUX_APP if self.linux else ".out"
        seeds = {FOLDERS[3] + "Conveyor" + program: "conveyor program\n", FOLDERS[3] + "Mixer" + program: "mixer program\n",
                 FOLDERS[1000] + "Panel.wgui": "operator panel\n",
                 FOLDERS[63] + "messages.log": "control started\n"}
        empty = {f for f in {os.path.dirname(self.path(d)) for d in seeds} if not os.listdir(f)}
        for device_path, text in seeds.items():
            if os.path.dirname(self.path(device_path)) in empty:
                with open(self.path(device_path), "w") as f:
                    f.write(text)
        if owner and os.geteuid() == 0:
            for top, dirs, files in os.walk(self.root):
                for n in [top] + [os.path.join(top, d) for d in dirs] + [os.path.join(top, f) for f in files]:
                    os.chown(n, owner.pw_uid, owner.pw_gid)

    def folder(self, code):
        return self.path(FOLDERS[code])

    def app_key(self, gui, name):
        name = os.path.basename(name)
        if not gui and self.linux and name.endswith(LINUX_APP):
            return name[:-len(LINUX_APP)] + LINUX_MANIFEST
        return name

    def app_file(self, gui, name):
        key = self.app_key(gui, name)
        if not gui and self.linux and key.endswith(LINUX_MANIFEST):
            key = key[:-len(LINUX_MANIFEST)] + LINUX_APP
        return os.path.join(self.folder(1000 if gui else 3), key)

    def file_entry(self, path, name, state):
        st = os.stat(path)
        return (name, st.st_size, utc_stamp(st.st_mtime), state)

    def list_apps(self, gui):
        folder = self.folder(1000 if gui else 3)
        extensions = GUI_EXTENSIONS if gui else (LINUX_APP,) if self.linux else APP_EXTENSIONS
        names = sorted(n for n in os.listdir(folder) if n.endswith(extensions) and os.path.isfile(os.path.join(folder, n)))
        keys = [self.app_key(gui, n) for n in names]
        return [self.file_entry(self.app_file(gui, k), k, self.app_state(gui, k)) for k in keys]

    def list_children(self, name):
        key = self.app_key(False, name)
        if not self.linux or not self.app_exists(False, key) or self.app_state(False, key) == STOPPED:
            return []
        path = self.app_file(False, key)
        return [self.file_entry(path, os.path.basename(path), self.app_state(False, key))]

    def app_state(self, gui, name):
        name = self.app_key(gui, name)
        entry = self.apps.get((gui, name))
        if not entry:
            return STOPPED
        if entry["state"] == INITIALIZING and time.time() - entry["since"] >= INITIALIZING_SECONDS:
            entry["state"] = RUNNING
            self.changed()
        return entry["state"]

    def app_exists(self, gui, name):
        return bool(name) and os.path.isfile(self.app_file(gui, name))

    def changed(self):
        self.state_identifier = (self.state_identifier + 1) % 0xFFFFFFFF or 1

    def used_bytes(self):
        total = 0
        for top, _, files in os.walk(self.root):
            for f in files:
                try:
                    total += os.lstat(os.path.join(top, f)).st_size
                except OSError:
                    pass
        return total

    # --- applications ------------------------------------------------------------------------
    def start_app(self, gui, name):
        name = self.app_key(gui, name)
        if not self.app_exists(gui, name):
            raise Refused(CMD_FAILED, f"No application \"{name}\"")
        if self.app_state(gui, name) != STOPPED:
            raise Refused(CMD_FAILED, f"\"{name}\" is already running")
        self.check_only_one(gui, name)
        self.apps[(gui, name)] = dict(state=INITIALIZING, since=time.time())
        self.autostart[gui] = name
        self.changed()

    def stop_app(self, gui, name):
        name = self.app_key(gui, name)
        if not self.app_exists(gui, name):
            raise Refused(CMD_FAILED, f"No application \"{name}\"")
        if self.app_state(gui, name) == STOPPED:
            raise Refused(CMD_FAILED, f"\"{name}\" is not running")
        self.apps[(gui, name)] = dict(state=STOPPED, since=time.time())
        self.changed()

    def check_only_one(self, gui, name):
        # One (non-GUI) application runs at a time; GUI applications run side by side.
        active = [n for g, n in list(self.apps) if not g and n != name and self.app_state(g, n) != STOPPED]
        if not gui and active:
            raise Refused(CMD_FAILED, f"\"{active[0]}\" is running")

    def restart_app(self, name):
        name = self.app_key(False, name)
        if not self.app_exists(False, name):
            raise Refused(CMD_FAILED, f"No application \"{name}\"")
        self.check_only_one(False, name)
        self.apps[(False, name)] = dict(state=INITIALIZING, since=time.time())
        self.autostart[False] = name
        self.changed()

    def reboot(self):
        self.rebooting_until = time.time() + 3.0
        self.boot_time = self.rebooting_until
        for key in list(self.apps):
            self.apps[key] = dict(state=STOPPED, since=time.time())
        for gui, name in self.autostart.items():
            if name and self.app_exists(gui, name):
                self.apps[(gui, name)] = dict(state=INITIALIZING, since=self.rebooting_until)
        self.changed()
        sessions = list(self.sessions)
        threading.Timer(0.3, lambda: [s.close() for s in sessions]).start()

    # --- accounts ----------------------------------------------------------------------------
    def check_strength(self, password):
        problems = []
        if len(password) < self.min_length:
            problems.append(f"at least {self.min_length} characters")
        for count, test, what in ((self.min_digits, str.isdigit, "digits"), (self.min_lower, str.islower, "lower case"),
                                  (self.min_upper, str.isupper, "upper case"),
                                  (self.min_symbols, lambda c: not c.isalnum(), "symbols")):
            if sum(1 for c in password if test(c)) < count:
                problems.append(f"{count} {what}")
        if problems:
            raise Refused(CMD_FAILED, "Password needs " + ", ".join(problems))

    def set_system_password(self, name, password):
        # The SSH account's password is the control's own: keep sshd's copy the same.
        if name == self.system_account and os.geteuid() == 0:
            subprocess.run(["chpasswd"], input=f"{name}:{password}\n", text=True, check=False)


class Session(socketserver.BaseRequestHandler):
    """One AMService conversation (one SSH channel or TCP connection)."""

    def setup(self):
        self.control = self.server.control
        self.account = None
        self.iterators = {}
        self.closed = False
        with self.control.lock:
            if time.time() < self.control.rebooting_until:
                self.closed = True
                return
            self.control.sessions.add(self)
        log(f"session {self.client_address} opened")

    def close(self):
        self.closed = True
        try:
            self.request.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass

    def finish(self):
        with self.control.lock:
            self.control.sessions.discard(self)
        log(f"session {self.client_address} closed")

    @property
    def level(self):
        return self.account.level if self.account else 0

    def handle(self):
        buffer = b""
        self.request.settimeout(0.2)
        while not self.closed:
            try:
                data = self.request.recv(65536)
                if not data:
                    return
                buffer += data
            except socket.timeout:
                if not buffer:
                    continue
                waited = True
            except OSError:
                return
            else:
                waited = False
            while buffer:
                fields = buffer.split(b"\0")
                complete = fields[:-1]          # the part after the last NUL is not yet a field
                if not complete:
                    break
                code_text = complete[0].decode("ascii", "replace")
                try:
                    code = int(code_text)
                except ValueError:
                    code = None
                if code == DYNAMIC_LIST:
                    count = int(complete[1]) if len(complete) > 1 and complete[1].isdigit() else 0
                    fewest = most = 1 + count
                else:
                    fewest, most = PARAMETERS.get(code, (0, 0))
                if len(complete) - 1 < fewest and not waited:
                    break                        # the rest of this request is still on its way
                take = min(len(complete), 1 + most)
                params = [f.decode("utf-8", "replace") for f in complete[1:take]]
                buffer = b"\0".join(fields[take:])
                self.answer(code, code_text, params)
                if self.closed:
                    return

    def answer(self, code, code_text, params):
        try:
            with self.control.lock:
                result, values = self.perform(code, params)
        except Refused as e:
            result, values = e.result, [f"1:{e.reason}"]
        except IndexError as e:                 # fewer parameters than the request takes
            result, values = INPUT_UNDERFLOW, [f"1:{e}"]
        except (ValueError, OSError) as e:      # a parameter that does not parse, a file it cannot touch
            result, values = CMD_FAILED, [f"1:{e}"]
        shown = ["*" * len(p) for p in params] if code in (54, 56, 57) else params
        log(f"{self.client_address[1]} {code_text}{shown} -> {result} {values}")
        reply = f"{code_text}\0{result}\0".encode("ascii") + b"".join(v.encode("ascii", "replace") + b"\0" for v in values)
        try:
            self.request.sendall(reply)    # one reply in one write
        except OSError:
            self.closed = True
        if code == 18:
            self.close()

    def require(self, level, what):
        if self.level < level:
            raise Refused(ACCESS_DENIED, f"{what} needs level {level} (session level {self.level})")

    def next_app(self, key, gui, first, parent=None):
        if first:
            self.iterators[key] = self.control.list_children(parent) if parent else self.control.list_apps(gui)
        items = self.iterators.get(key) or []
        if not items:
            return SUCCESS, ["0"]
        name, size, stamp, state = items.pop(0)
        return SUCCESS, ["1", name, str(size), stamp, str(state)]

    def perform(self, code, p):
        c = self.control
        if code is None:
            raise Refused(CMD_NOT_SUPPORTED, "Not a request number")
        handler = HANDLERS.get(code)
        if handler is None:
            return CMD_NOT_SUPPORTED, []
        return handler(self, c, p)


# --- request handlers: (session, control, parameters) -> (result, values) ----------------------
def h_connection_response(s, c, p):
    return SUCCESS, [f"AMService:{c.name}:{c.address}:{c.protocol}:{c.description}:{c.cpu}"]


def h_login(s, c, p):
    name, password = p[0], p[1]
    account = c.accounts.get(name)
    now = time.time()
    if account is None:
        raise Refused(ACCESS_DENIED, f"Unknown account \"{name}\"")
    if now < account.locked_until:
        raise Refused(ACCESS_DENIED, f"Account \"{name}\" is locked")
    if account.password != password:
        account.failures = [t for t in account.failures if now - t < c.fail_interval] + [now]
        if len(account.failures) >= c.max_attempts:
            account.locked_until = now + c.lock_time
            account.failures = []
        raise Refused(ACCESS_DENIED, "Wrong password")
    if account.expired():
        raise Refused(ACCESS_DENIED, f"Account \"{name}\" has expired")
    account.failures = []
    s.account = account
    return SUCCESS, []


def h_logout(s, c, p):
    if s.account is None:
        raise Refused(CMD_FAILED, "Not logged in")
    s.account = None
    return SUCCESS, []


def h_account_info(s, c, p):
    if s.account is None:
        raise Refused(CMD_FAILED, "Not logged in")
    a = s.account
    return SUCCESS, [f"{a.name}:{a.level}:{a.duration}:{a.days_left()}:{0 if a.fixed else 1}"]


def h_account_level(s, c, p):
    return SUCCESS, [str(s.level)]


def h_accounts(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Listing accounts")
    return SUCCESS, ["".join(f"{a.name}:{a.level}:{a.duration}:{a.password}:{0 if a.fixed else 1};"
                             for a in c.accounts.values())]


def h_add_account(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Adding an account")
    name, password, level, duration, fixed = p
    if not name or ":" in name or ";" in name:
        raise Refused(CMD_FAILED, f"Invalid account name \"{name}\"")
    if name in c.accounts:
        raise Refused(CMD_FAILED, f"Account \"{name}\" exists")
    if not 1 <= int(level) <= 15:
        raise Refused(CMD_FAILED, f"Invalid level {level}")
    c.check_strength(password)
    c.accounts[name] = Account(name, password, level, int(duration or 0), fixed == "0")
    c.set_system_password(name, password)
    return SUCCESS, []


def h_remove_account(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Removing an account")
    if p[0] not in c.accounts:
        raise Refused(CMD_FAILED, f"No account \"{p[0]}\"")
    if s.account is not None and p[0] == s.account.name:
        raise Refused(CMD_FAILED, "The session's own account cannot be removed")
    del c.accounts[p[0]]
    return SUCCESS, []


def h_change_password(s, c, p):
    if s.account is None:
        raise Refused(ACCESS_DENIED, "Not logged in")
    if s.account.fixed:
        raise Refused(ACCESS_DENIED, f"Account \"{s.account.name}\" has a fixed password")
    c.check_strength(p[0])
    s.account.password = p[0]
    s.account.created = time.time()
    c.set_system_password(s.account.name, p[0])
    return SUCCESS, []


def h_unlock_account(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Unlocking an account")
    account = c.accounts.get(p[0])
    if account is None:
        raise Refused(CMD_FAILED, f"No account \"{p[0]}\"")
    account.locked_until, account.failures = 0.0, []
    return SUCCESS, []


def h_password_strength(s, c, p):            # the five values, then the control's "0:Success"
    return SUCCESS, [str(v) for v in (c.min_length, c.min_digits, c.min_lower, c.min_upper, c.min_symbols)] + ["0:Success"]


def h_set_password_strength(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Setting password strength")
    c.min_length, c.min_digits, c.min_lower, c.min_upper, c.min_symbols = (int(v) for v in p)
    return SUCCESS, []


def h_lockout(s, c, p):                      # lock time, fail interval, count (as [95] takes them), then "0:Success"
    return SUCCESS, [str(c.lock_time), str(c.fail_interval), str(c.max_attempts), "0:Success"]


def h_set_lockout(s, c, p):
    s.require(ADMINISTRATOR_LEVEL, "Setting account lockout")
    c.lock_time, c.fail_interval, c.max_attempts = (int(v) for v in p)
    return SUCCESS, []


SUPPORTED = set()                          # filled below from HANDLERS


def h_functions_supported(s, c, p):
    return SUCCESS, ["1" if int(code) in SUPPORTED else "0" for code in p[1:]]


def h_function_supported(s, c, p):
    return (SUCCESS, []) if int(p[0]) in SUPPORTED else (CMD_NOT_SUPPORTED, [])


def control_info(c, kind):
    running = [n for (gui, n), e in sorted(c.apps.items()) if c.app_state(gui, n) != STOPPED]
    if kind == 1:
        return "SIC-0667"
    if kind == 2:
        return "A"
    if kind == 3:
        return f"XT-CPU-LX\r\nStand-in control CPU ({c.protocol})\r\n"
    if kind == 4:
        return f"CPU temperature: 41 C\r\nUptime: {int(time.time() - c.boot_time)} s\r\n"
    return (f"Control: {c.name}\r\nService version: AMService stand-in 1.0\r\n"
            f"Autostart application: {c.autostart[False] or '<none>'}\r\n"
            f"Running applications: {', '.join(running) or '<none>'}\r\n"
            f"Uptime: {int(time.time() - c.boot_time)} s\r\n")


def h_control_info(s, c, p):
    kind = int(p[0]) if p else 0
    if not 0 <= kind <= 4:
        raise Refused(CMD_FAILED, f"Unknown control information type {kind}")
    return SUCCESS, [control_info(c, kind)]


def h_is_connected(s, c, p):
    return SUCCESS, ["1"]


def h_folder(s, c, p, code=None):
    return SUCCESS, [FOLDERS[code]]         # the device path; its files are below --root


def h_aef_path(s, c, p):
    if not c.sam:
        raise Refused(CMD_FAILED, "SAM is not enabled")
    return SUCCESS, [FOLDERS[71] + c.name + ".aef"]


def h_disk_space(s, c, p):
    return SUCCESS, [str(max(0, DISK_CAPACITY - c.used_bytes())), str(DISK_CAPACITY)]


def apps_handler(key, gui, first):
    return lambda s, c, p: s.next_app(key, gui, first)


def h_child_apps(first):
    return lambda s, c, p: s.next_app("children", False, first, p[0])


def h_app_status(s, c, p):
    if not c.app_exists(False, p[0]):
        raise Refused(CMD_FAILED, f"No application \"{p[0]}\"")
    return SUCCESS, [str(c.app_state(False, p[0]))]


def h_app_state_identifier(s, c, p):
    for gui, n in list(c.apps):
        c.app_state(gui, n)                # a finished start counts as a change
    return SUCCESS, [str(c.state_identifier)]


def h_start(s, c, p, gui=False):
    s.require(START_STOP_LEVEL, "Starting an application")
    c.start_app(gui, p[0])
    return SUCCESS, []


def h_stop(s, c, p, gui=False):
    s.require(START_STOP_LEVEL, "Stopping an application")
    c.stop_app(gui, p[0])
    return SUCCESS, []


def h_restart(s, c, p):
    s.require(START_STOP_LEVEL, "Restarting an application")
    c.restart_app(p[0])
    return SUCCESS, []


def h_clear_autostart(s, c, p, gui=False):
    s.require(START_STOP_LEVEL, "Clearing autostart")
    c.autostart[gui] = ""
    c.changed()
    return SUCCESS, []


def h_reboot(s, c, p):
    s.require(START_STOP_LEVEL, "Rebooting")
    c.reboot()
    return SUCCESS, []


def h_terminate(s, c, p):
    return SUCCESS, []


def device_file(c, path):
    full = c.path(path) if not path.startswith(c.root) else path
    if not os.path.isfile(full):
        raise Refused(CMD_FAILED, f"No file \"{path}\"")
    return full


def h_new_application(s, c, p):
    s.require(WRITE_LEVEL, "Registering an application")
    name = os.path.basename(p[0])
    gui = name.endswith(GUI_EXTENSIONS)
    if not name.endswith(APP_EXTENSIONS + GUI_EXTENSIONS) or not c.app_exists(gui, name):
        raise Refused(CMD_FAILED, f"No application file \"{name}\"")
    c.apps.setdefault((gui, c.app_key(gui, name)), dict(state=STOPPED, since=time.time()))
    c.changed()
    return SUCCESS, []


def h_delete_application(s, c, p):
    s.require(WRITE_LEVEL, "Deleting an application")
    gui = p[0].endswith(GUI_EXTENSIONS)
    name = c.app_key(gui, p[0])
    if not c.app_exists(gui, name):
        raise Refused(CMD_FAILED, f"No application \"{name}\"")
    if c.app_state(gui, name) != STOPPED:
        raise Refused(CMD_FAILED, f"\"{name}\" is running")
    os.remove(c.app_file(gui, name))
    c.apps.pop((gui, name), None)
    if c.autostart[gui] == name:
        c.autostart[gui] = ""
    c.changed()
    return SUCCESS, []


def h_load_master(s, c, p):
    s.require(WRITE_LEVEL, "Loading a master image")
    device_file(c, FOLDERS[13] + os.path.basename(p[0]))
    return SUCCESS, []


def h_service_pack(s, c, p):
    s.require(WRITE_LEVEL, "Executing a service pack")
    device_file(c, FOLDERS[13] + os.path.basename(p[0]))
    return SUCCESS, []


def h_attribute_normal(s, c, p):
    s.require(WRITE_LEVEL, "Setting file attributes")
    os.chmod(device_file(c, p[0]), 0o644)
    return SUCCESS, []


def h_file_time(s, c, p):
    s.require(WRITE_LEVEL, "Setting a file time")
    full = device_file(c, p[0])
    stamp = datetime.datetime.strptime(p[1].replace("/", "-").replace("T", " ")[:19], "%Y-%m-%d %H:%M:%S")
    seconds = stamp.replace(tzinfo=datetime.timezone.utc).timestamp()
    os.utime(full, (seconds, seconds))
    return SUCCESS, []


def adapter(c, p):
    index = int(p[0])
    if not 0 <= index < len(c.adapters):
        raise Refused(CMD_FAILED, f"No adapter {index}")
    return c.adapters[index]


def getter(field):
    return lambda s, c, p: (SUCCESS, [str(adapter(c, p)[field])])


def setter(field, value=None):
    def handle(s, c, p):
        s.require(WRITE_LEVEL, "Changing network settings")
        if field == "gateway" and len(p) == 1:
            p = ["0"] + p                  # the interface gateway alone is that of the first adapter
        if field == "dhcp":
            adapter(c, p)["dhcp"] = int(p[1]) if len(p) > 1 else 1
        else:
            adapter(c, p)[field] = value if value is not None else p[1]
        return SUCCESS, []
    return handle


def h_set_interface(s, c, p):
    s.require(WRITE_LEVEL, "Changing network settings")
    a = adapter(c, p)                      # [adapter], [ip, mask, gateway]
    a["dhcp"], a["enabled"], a["ip"], a["mask"], a["gateway"] = 0, 1, p[1], p[2], p[3]
    return SUCCESS, []


def h_set_sntp(s, c, p):
    s.require(WRITE_LEVEL, "Changing network settings")
    c.ntp_poll, c.ntp_address = int(p[0]), p[1] or "0.0.0.0"     # DisableNTP sends (0, "")
    c.ntp_enabled = 1 if c.ntp_poll > 0 else 0
    return SUCCESS, []


def h_beacon(s, c, p):
    command = int(p[0]) if p else 3        # BeaconCommand: TOGGLE 0, START 1, STOP 2, ASK 3
    if command != 3:
        s.require(ADMINISTRATOR_LEVEL, "Changing the beacon")
        c.beacon = (not c.beacon) if command == 0 else command == 1
    return SUCCESS, ["1" if c.beacon else "0"]


def h_set_root(writable):
    def handle(s, c, p):
        s.require(12, "Changing root access")       # SecurityLevels.RootWriteLevel
        c.root_writable = writable
        return SUCCESS, []
    return handle


def h_rtn_info(s, c, p):
    return rtn_info(c)


def h_nat(enable):
    def handle(s, c, p):
        s.require(START_STOP_LEVEL, "Changing NAT")
        c.nat = enable
        return SUCCESS, []
    return handle


def h_browse_count(s, c, p):
    return SUCCESS, [str(len(BROWSE_FOLDERS))]


BROWSE_FOLDERS = [("Applications", 71), ("Programs", 3), ("Logs", 63)]


def h_browse_info(s, c, p):
    index = int(p[0])
    if not 0 <= index < len(BROWSE_FOLDERS):
        raise Refused(CMD_FAILED, f"No browse folder {index}")
    label, code = BROWSE_FOLDERS[index]
    return SUCCESS, [f"{label}:{FOLDERS[code]}"]


def module(c, p, slot_field=1):
    chassis, slot = int(p[0]), int(p[slot_field])
    if not 0 <= chassis < len(c.modules) or not 0 <= slot < len(c.modules[chassis]):
        raise Refused(CMD_FAILED, f"No module at chassis {chassis}, slot {slot}")
    return chassis, slot, c.modules[chassis][slot]


def h_chassis(s, c, p):
    return SUCCESS, [":".join(c.chassis) + ":"]


def h_modules(s, c, p):
    chassis = int(p[0])
    if not 0 <= chassis < len(c.modules):
        raise Refused(CMD_FAILED, f"No chassis {chassis}")
    return SUCCESS, [":".join(str(m["kind"]) for m in c.modules[chassis]) + ":"]


def h_module_name(s, c, p):
    return SUCCESS, [module(c, p)[2]["name"]]


def update_progress(c, chassis, slot):
    started = c.updates.get((chassis, slot))
    if started is None:
        return None
    percent = min(100, int((time.time() - started) * 50))
    if percent >= 100:
        c.modules[chassis][slot]["status"] = 1
    return percent


def h_modules_up_to_date(s, c, p):
    chassis = int(p[0])
    if not 0 <= chassis < len(c.modules):
        raise Refused(CMD_FAILED, f"No chassis {chassis}")
    for slot in range(len(c.modules[chassis])):
        update_progress(c, chassis, slot)
    return SUCCESS, [":".join(str(m["status"]) for m in c.modules[chassis]) + ":"]


def h_module_description(full):
    def handle(s, c, p):
        chassis, slot, m = module(c, p)
        return SUCCESS, [module_description(chassis, slot, m, full, "|")]
    return handle


def h_module_status(s, c, p):
    return SUCCESS, [str(module(c, p)[2]["status"])]


def h_update_module(s, c, p):
    s.require(START_STOP_LEVEL, "Updating a module")
    chassis, slot, m = module(c, p)
    if m["status"] not in (2, 3):          # an update available or required
        raise Refused(CMD_FAILED, f"{m['name']} is up to date")
    c.updates[(chassis, slot)] = time.time()
    return SUCCESS, []


def h_update_status(s, c, p):
    chassis, slot, m = module(c, p)
    percent = update_progress(c, chassis, slot)
    if percent is None:
        return SUCCESS, ["0:0:No update"]
    return SUCCESS, [f"{3 if percent >= 100 else 2}:{percent}:{'Completed' if percent >= 100 else 'Programming'}"]


# --- module explorer (XT chassis and VxWorks I/O modules) and RTN CPUs -------------------------
def make_modules(c, args):
    """The control's modules. XT (Linux), two chassis ([1110] "1:1:"), each with a named module in
    slot 0 (the explorer opens a chassis by it; class CG 6): chassis 0 holds the CPU (CP 9) and
    two IO modules (IO 3), one with an update available, then the control module (class Control
    4, which carries no name); expansion chassis 1 holds an RTN remote CPU (CP 9, update
    available) and two IO modules, one whose update is required. VxWorks: the I/O modules of its
    VME chassis ([42], from I/O module 0; classes Smart_IO 2 and Old_IO 1)."""
    c.chassis = ["1", "1"]
    c.modules = [[dict(kind=6, name="XT-CG", status=1), dict(kind=9, name="XT-CPU-LX", status=1),
                  dict(kind=3, name="XT-DI-16", status=1), dict(kind=3, name="XT-DO-16", status=2),
                  dict(kind=4, name="XT-SC", status=1)],
                 [dict(kind=6, name="XT-CG", status=1), dict(kind=9, name="XT-D16 RTN remote CPU", status=2),
                  dict(kind=3, name="XT-AI-8", status=3), dict(kind=3, name="XT-AO-4", status=1)]]
    c.io_modules = [dict(kind=2, name="Smart I/O 16 DI"), dict(kind=2, name="Smart I/O 16 DO"),
                    dict(kind=1, name="Analog I/O 8 AI")]
    c.rtn = list(args.rtn)


def rtn_info(c):
    """[50]: "count:chassis:leftRight:portIndex..." of the RTN CPUs behind this control (--rtn);
    their NAT ports are the bases ([51] 4600, [68] 4700) plus the port index (stubs/control/rtn.py)."""
    if not c.rtn:
        return SUCCESS, ["0:"]
    return SUCCESS, [f"{len(c.rtn)}:" + ":".join(c.rtn)]


def module_description(chassis, slot, m, full, separator):
    """A module's description as the module explorer renders it: text lines, tables ("|<columns>
    [T][B][G] W=<width>" ... "||", fields split on '|') and, in the details, the temperature
    histogram (XT: "Temperature (low, high)C|hours" rows between the range rows; VxWorks:
    "low C to high C : hours" rows, ':' separated)."""
    update = {1: "up to date", 2: "available", 3: "REQUIRED"}.get(m.get("status", 1), "unknown")
    lines = [m["name"], f"Chassis {chassis + 1}, slot {slot}",
             "|2TB W=150", "Property|Value", "Serial number|SIC-%d%02d" % (chassis, slot),
             "Firmware|1.%d" % (0 if m.get("status", 1) == 1 else 1), f"Update|{update}", "||"]
    hours = [0, 15, 220, 1480, 2650, 930, 44, 0]
    if full:
        lines += ["|3TB W=110", "Channel|Value|State"] + [f"{n}|{(n * 37 + slot) % 100}|\\Gok\\" for n in range(1, 5)] + ["||"]
        if separator == "|":
            lines += ["Temperature Histogram", "|2T W=160", "Temperature range : number of hours|Hours",
                      f"Temperature below range|{hours[0]}"]
            lines += [f"Temperature ({t}, {t + 10})C|{h}" for t, h in zip(range(0, 60, 10), hours[1:-1])]
            lines += [f"Temperature above range|{hours[-1]}", "||"]
        else:
            lines += ["Temperature Histogram", "Temperature range : number of hours", f"Below 0C : {hours[0]}"]
            lines += [f"{t}C to {t + 10}C : {h}" for t, h in zip(range(0, 60, 10), hours[1:-1])]
            lines += [f"Above 60C : {hours[-1]}", ""]
    return "\r\n".join(lines) + "\r\n"


def vx_module(s, c, p):
    if c.linux:
        raise Refused(CMD_NOT_SUPPORTED, "A Linux control reports its modules by chassis (1110-1119)")
    index = int(p[0])
    if not 0 <= index < len(c.io_modules):
        raise Refused(CMD_FAILED, f"No I/O module {index}")   # an empty VME slot
    return index, c.io_modules[index]


def h_vx_modules(s, c, p):
    if c.linux:
        raise Refused(CMD_NOT_SUPPORTED, "A Linux control reports its modules by chassis (1110-1119)")
    return SUCCESS, [":".join(str(m["kind"]) for m in c.io_modules) + ":"]


def h_vx_module_name(s, c, p):
    return SUCCESS, [vx_module(s, c, p)[1]["name"]]


def h_vx_module_description(full):
    def handle(s, c, p):
        index, m = vx_module(s, c, p)
        return SUCCESS, [module_description(0, index, m, full, ":")]
    return handle


VX_MODULE_HANDLERS = {42: h_vx_modules, 49: h_vx_module_name, 43: h_vx_module_description(False),
                      44: h_vx_module_description(True)}


def value(v):
    return lambda s, c, p: (SUCCESS, [v(c) if callable(v) else v])


def h_version(s, c, p):
    c.app_manager_version = p[0]
    return SUCCESS, []


HANDLERS = {
    2: h_is_connected, 10: h_control_info, 11: h_reboot, 18: h_terminate,
    35: h_connection_response, 54: h_login, 55: h_logout, 56: h_add_account, 57: h_change_password,
    58: h_remove_account, 59: h_account_level, 60: h_accounts, 61: h_account_info, 94: h_unlock_account,
    95: h_set_lockout, 96: h_set_password_strength, 97: h_lockout, 98: h_password_strength,
    41: h_function_supported, 89: h_functions_supported,
    7: apps_handler("apps", False, True), 8: apps_handler("apps", False, False),
    1001: apps_handler("gui", True, True), 1002: apps_handler("gui", True, False),
    1100: h_child_apps(True), 1101: h_child_apps(False),
    9: h_app_status, 1102: h_app_state_identifier,
    4: h_start, 5: h_stop, 6: h_restart, 40: h_clear_autostart,
    1004: lambda s, c, p: h_start(s, c, p, True), 1005: lambda s, c, p: h_stop(s, c, p, True),
    1006: lambda s, c, p: h_clear_autostart(s, c, p, True),
    1106: h_new_application, 1107: h_delete_application, 1120: h_load_master, 12: h_service_pack,
    36: h_attribute_normal, 37: h_file_time,
    28: h_disk_space, 70: h_aef_path, 69: value(lambda c: "1" if c.sam else "0"),
    19: value(lambda c: str(len(c.adapters))), 20: getter("ip"), 22: getter("mask"), 38: getter("gateway"),
    26: getter("dhcp"), 88: getter("enabled"), 21: setter("ip"), 23: setter("mask"), 39: setter("gateway"),
    27: setter("dhcp"), 86: setter("enabled", value=0), 90: h_set_interface,
    30: value(lambda c: str(c.ntp_enabled)), 31: lambda s, c, p: (SUCCESS, [str(c.ntp_poll), c.ntp_address]),
    32: h_set_sntp, 33: h_set_root(True), 34: h_set_root(False),
    50: h_rtn_info, 51: value("4600"), 68: value("4700"), 52: h_nat(True), 53: h_nat(False),
    66: value("1"), 75: h_version,
    76: h_beacon, 85: value("1"), 1108: lambda s, c, p: (SUCCESS, []),
    6000: h_browse_count, 6001: h_browse_info,
    1110: h_chassis, 1111: h_modules, 1112: h_modules_up_to_date, 1113: h_module_description(False),
    1114: h_module_description(True), 1115: h_module_status, 1116: h_update_module, 1117: h_update_status,
    1119: h_module_name,
}
HANDLERS.update(VX_MODULE_HANDLERS)
for _code in FOLDERS:
    HANDLERS[_code] = (lambda code: lambda s, c, p: h_folder(s, c, p, code))(_code)
SUPPORTED.update(HANDLERS)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def beacon_loop(control, interval, stop):
    sender = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    loopback = socket.inet_aton("127.0.0.1")
    sender.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_IF, loopback)
    sender.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_TTL, 0)     # never leaves this machine
    sender.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_LOOP, 1)
    # The loopback interface joins the group, so the kernel hands the announcement to the local
    # listeners (which join on their default interface and receive all groups they hold).
    sender.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                      struct.pack("4s4s", socket.inet_aton(MULTICAST_GROUP), loopback))
    while not stop.wait(interval):
        with control.lock:
            on = control.beacon and time.time() >= control.rebooting_until
            message = f"AMService ADD:{control.name}:{control.address}:{control.protocol}:{control.description}"
        if on:
            try:
                sender.sendto(message.encode("ascii", "replace"), (MULTICAST_GROUP, MULTICAST_PORT))
            except OSError as e:
                log(f"beacon: {e}")


def main():
    parser = argparse.ArgumentParser(description="Stand-in control's AMService")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=667)
    parser.add_argument("--name", default="StandInControl")
    parser.add_argument("--protocol", default="Linux SSH", help="connect type text of [35] and the beacon")
    parser.add_argument("--description", default="Stand-in control")
    parser.add_argument("--cpu", default="Syscon1", help="CPU of [35]: Syscon1 (system controller), Syscon0 (backup), Gateway")
    parser.add_argument("--account", action="append", default=[], help="name:password:level (repeatable)")
    parser.add_argument("--system-account", default="", help="the SSH account whose password the control keeps")
    parser.add_argument("--root", required=True, help="folder holding the control's device paths")
    parser.add_argument("--beacon", choices=("on", "off"), default="on")
    parser.add_argument("--sam", choices=("on", "off"), default="off", help="SAM (secure applications): [69], the AEF file path [70]")
    parser.add_argument("--beacon-interval", type=float, default=2.0)
    parser.add_argument("--rtn", action="append", default=[],
                        help="chassis:leftRight:portIndex of an RTN CPU behind this control (repeatable; [50])")
    parser.add_argument("--pidfile")
    args = parser.parse_args()

    control = Control(args)
    server = Server((args.host, args.port), Session)
    server.control = control
    stop = threading.Event()
    threading.Thread(target=beacon_loop, args=(control, args.beacon_interval, stop), daemon=True).start()
    if args.pidfile:
        with open(args.pidfile, "w") as f:
            f.write(f"{os.getpid()}\n")
    signal.signal(signal.SIGTERM, lambda *_: threading.Thread(target=server.shutdown).start())
    log(f"AMService \"{control.name}\" on {args.host}:{args.port}, files under {control.root}")
    try:
        server.serve_forever()
    finally:
        stop.set()
        server.server_close()


if __name__ == "__main__":
    main()
