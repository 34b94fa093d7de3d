#!/usr/bin/env python3
# Stand-in for the control's WinPanel service (a device, not available here): the WinPanel byte
# protocol on 127.0.0.1:666 (reached directly over TCP, or through the control's sshd as a
# direct-tcpip channel to localhost:666). It keeps a parameter set (one value of each type the
# WinPanel value builders handle, tunable-list parameters, arrays, a logic manager, an analog
# manager structure, a constant, a lookup table), serves that set as its SID through "__SID"
# (gzip-compressed XML, read by stubs/Obtanix.Sid), answers reads from its state, honours writes,
# logins and security levels. Frames: channel u8 | length u16 | payload, big-endian values;
# replies in request order. With --no-login it is a control whose firmware lacks the Login request
# (97 answers 255 as an unknown request does), where a user logs in by security level instead.
import argparse
import copy
import gzip
import os
import socketserver
import struct
import sys
import threading
from xml.sax.saxutils import quoteattr

APPLICATION_ID = "WPDEMO 2024-05-17"      # = SID Identifier; WinPanel caches the SID under this name,
                                           # so a changed parameter set needs a new one
SCHEMA_VERSION = 21                        # > 20: string parameters are also polled by hash
BUFFER_SIZE = 4096                         # device input and output buffer sizes
SID_HANDLE = 0x7FFF0001
STRING_HASH_FLAG = 0x04000000

# Parameter set: name, handle, kind, value, access, read level, write level, initial, minimum, maximum.
# Access: TunableListParameter (retrieved into tunable lists), Default (tunable), ReadOnly (monitor).
P = dict
PARAMETERS = [
    P(name="Tuning.Boiler.Enable", handle=0x100, kind="bool", value=True, init="TRUE"),
    P(name="Tuning.Boiler.Mode", handle=0x101, kind="boolenum", value=False, init="1"),
    P(name="Tuning.Boiler.Flags", handle=0x102, kind="bits16", value=0x00A5, init="165"),
    P(name="Tuning.Pump.Offset", handle=0x103, kind="int8", value=-12, init="0", min="-100", max="100"),
    P(name="Tuning.Pump.Count", handle=0x104, kind="int16", value=-1234, init="0", min="-30000", max="30000"),
    P(name="Tuning.Pump.Total", handle=0x105, kind="int32", value=-123456, init="0"),
    P(name="Tuning.Pump.Level", handle=0x106, kind="uint8", value=200, init="100", min="0", max="250"),
    P(name="Tuning.Pump.Speed", handle=0x107, kind="uint16", value=54321, init="1000"),
    P(name="Tuning.Pump.Hours", handle=0x108, kind="uint32", value=3000000, init="0"),
    P(name="Tuning.Valve.Gain", handle=0x109, kind="float32", value=1.25, init="1", min="0", max="10"),
    P(name="Tuning.Valve.Bias", handle=0x10A, kind="fixed8x8", value=-1.5, init="0", min="-10", max="10"),
    P(name="Tuning.Valve.Ratio", handle=0x10B, kind="fixed16x16", value=12.625, init="1", min="0", max="100"),
    P(name="Tuning.Valve.Calibrated", handle=0x10C, kind="wgtime", value=(3723, 500000), init="00:00:00"),
    P(name="Tuning.Valve.Delay", handle=0x10D, kind="timer", value=1500, init="1000", min="0", max="60000"),
    P(name="Tuning.Text.Label", handle=0x10E, kind="ascii", value="Boiler 1", init="Boiler"),
    P(name="Tuning.Text.Site", handle=0x10F, kind="utf8", value="Zürich", init="Site"),
    P(name="Tuning.Curve.Points", handle=0x110, kind="array", size=8, monotonic=True,
      value=[0.0, 0.5, 1.0, 2.0, 4.0, 8.0, 16.0, 32.0]),
    P(name="Tuning.Curve.Samples", handle=0x111, kind="array", size=1100, monotonic=False,
      value=[float(i % 97) / 4 for i in range(1100)]),
    P(name="Tuning.Secure.Limit", handle=0x112, kind="float32", value=42.5, init="40", min="0", max="100",
      read=3, write=3),
    P(name="Tuning.Pump.Setpoint", handle=0x113, kind="float32", value=20.0, init="20", min="0", max="100",
      access="Default"),
    P(name="Status.Boiler.Temperature", handle=0x114, kind="float32", value=71.5, access="ReadOnly"),
    P(name="Tuning.Boiler.Flags.Bit0", handle=0x115, kind="bool", value=True, bitfield=True),
    P(name="Managers.Logic.Main", handle=0x200, kind="logicmanager", value=bytes(range(1, 15)), read=0, write=2),
    P(name="Managers.Analog.Inlet", handle=0x201, kind="analogmanager", value=bytes(range(20, 34)), read=0, write=2),
    P(name="Tables.Boiler.Curve", handle=0x300, kind="array", size=10, monotonic=True, table="Tables.Boiler",
      value=[float(i * 10) for i in range(10)]),
]
CONSTANTS = [("Constants.Boiler.MaxTemp", "float32", "95.5")]

# type ids of WinPanel's Value classes
TYPE_IDS = {"bool": 1, "boolenum": 1, "uint8": 2, "int16": 3, "int32": 4, "float32": 32, "fixed16x16": 48,
            "fixed8x8": 50, "wgtime": 64, "timer": 66, "logicmanager": 68, "analogmanager": 68, "ascii": 80,
            "utf8": 80, "int8": 130, "uint16": 131, "bits16": 131, "uint32": 132}
FORMATS = {"uint8": ">B", "int8": ">b", "int16": ">h", "uint16": ">H", "bits16": ">H", "int32": ">i",
           "uint32": ">I", "float32": ">f", "timer": ">I"}

SID_TYPES = {
    "bool": "<Boolean/>",
    "boolenum": '<Enumeration ByteCount="1" TypeId="1"><Item Value="0" Name="FALSE"/><Item Value="1" Name="TRUE"/></Enumeration>',
    "bits16": '<BitFields Size="16"/>',
    "int8": '<Integer Size="8" Signed="true"/>', "int16": '<Integer Size="16" Signed="true"/>',
    "int32": '<Integer Size="32" Signed="true"/>', "uint8": '<Integer Size="8" Signed="false"/>',
    "uint16": '<Integer Size="16" Signed="false"/>', "uint32": '<Integer Size="32" Signed="false"/>',
    "float32": '<Float Precision="SINGLE"/>', "fixed8x8": '<FixedReal Whole="8" Fraction="8"/>',
    "fixed16x16": '<FixedReal Whole="16" Fraction="16"/>', "wgtime": "<WgTime/>", "timer": "<Timer/>",
    "ascii": '<String Encoding="ASCII"/>', "utf8": '<String Encoding="UTF-8"/>',
}


def sid_xml():
    """The parameter set as the control's SID (XML, before compression)."""
    lines = [f'<Sid Identifier={quoteattr(APPLICATION_ID)} SchemaVersion="{SCHEMA_VERSION}">']

    def parameter(p):
        attrs = f'Name={quoteattr(p["name"])} Handle="{p["handle"]}" Access="{p.get("access", "TunableListParameter")}"'
        attrs += f' ReadLevel="{p.get("read", 0)}" WriteLevel="{p.get("write", 1)}"'
        for key, attr in (("init", "Initial"), ("min", "Minimum"), ("max", "Maximum")):
            if key in p:
                attrs += f" {attr}={quoteattr(p[key])}"
        if p.get("bitfield"):
            attrs += ' BitField="true"'
        if p["kind"] == "array":
            kind = f'<Array Size="{p["size"]}" Monotonic="{str(p["monotonic"]).lower()}"/>'
        else:
            kind = SID_TYPES[p["kind"]]
        return f"<Parameter {attrs}>{kind}</Parameter>"

    tables = {}
    for p in PARAMETERS:
        if p["kind"] == "logicmanager":
            lines.append(f'<LogicManager Name={quoteattr(p["name"])} Handle="{p["handle"]}" '
                         f'ReadLevel="{p["read"]}" WriteLevel="{p["write"]}"/>')
        elif p["kind"] == "analogmanager":
            lines.append(f'<StructureParameter Name={quoteattr(p["name"])} Handle="{p["handle"]}" '
                         f'DataType="AnalogManagerType1" ByteCount="14" ReadLevel="{p["read"]}" WriteLevel="{p["write"]}"/>')
        elif "table" in p:
            tables.setdefault(p["table"], []).append(parameter(p))
        else:
            lines.append(parameter(p))
    for name, kind, value in CONSTANTS:
        lines.append(f"<Constant Name={quoteattr(name)} Value={quoteattr(value)}>{SID_TYPES[kind]}</Constant>")
    for name, entries in tables.items():
        lines.append(f"<LookupTable Name={quoteattr(name)}>{''.join(entries)}</LookupTable>")
    lines.append("</Sid>")
    return "\n".join(lines)


def string_hash(text):
    """h = 31*h + c over the UTF-16 code units, as unsigned 32 bits (WinPanel's SlString.HashValue)."""
    h = 0
    data = text.encode("utf-16-le")
    for i in range(0, len(data), 2):
        h = (31 * h + int.from_bytes(data[i:i + 2], "little")) & 0xFFFFFFFF
    return h


def signed_hash(text):
    h = string_hash(text)
    return h - 0x100000000 if h & 0x80000000 else h


def encode(kind, value):
    if kind in ("bool", "boolenum"):
        return bytes([1 if value else 0])
    if kind in FORMATS:
        return struct.pack(FORMATS[kind], value)
    if kind == "fixed8x8":
        whole = int(value // 1)
        return struct.pack(">bB", whole, int(round((value - whole) * 256)))
    if kind == "fixed16x16":
        whole = int(value // 1)
        return struct.pack(">hH", whole, int(round((value - whole) * 65536)))
    if kind == "wgtime":
        return struct.pack(">II", *value)
    if kind in ("ascii", "utf8"):
        return value.encode("utf-8") + b"\0"
    if kind in ("logicmanager", "analogmanager"):
        return bytes(value)
    raise ValueError(kind)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        if self.pos + n > len(self.data):
            raise EOFError("request too short")
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def string(self):
        end = self.data.index(b"\0", self.pos)
        text = self.data[self.pos:end].decode("utf-8")
        self.pos = end + 1
        return text

    def more(self):
        return self.pos < len(self.data)


def decode(kind, reader):
    if kind in ("bool", "boolenum"):
        return reader.take(1)[0] != 0
    if kind in FORMATS:
        return reader.unpack(FORMATS[kind])
    if kind == "fixed8x8":
        whole, frac = struct.unpack(">bB", reader.take(2))
        return whole + frac / 256
    if kind == "fixed16x16":
        whole, frac = struct.unpack(">hH", reader.take(4))
        return whole + frac / 65536
    if kind == "wgtime":
        return struct.unpack(">II", reader.take(8))
    if kind in ("ascii", "utf8"):
        return reader.string()
    if kind in ("logicmanager", "analogmanager"):
        return reader.take(14)
    raise ValueError(kind)


def numeric(kind, text):
    return float(text) if kind in ("float32", "fixed8x8", "fixed16x16") else int(text)


class Control:
    """The device's state, shared by all connections."""

    def __init__(self, accounts, levels):
        self.lock = threading.Lock()
        self.params = {p["handle"]: copy.deepcopy(p) for p in PARAMETERS}
        self.by_name = {p["name"]: p["handle"] for p in PARAMETERS}
        self.saved = {h: copy.deepcopy(p["value"]) for h, p in self.params.items()}
        self.accounts = accounts          # user -> (password, access level)
        self.levels = levels              # security level -> password
        self.io_locked = False
        self.control_id = "CTRL-01"
        self.config_id = "CFG-1"
        self.sid = gzip.compress(sid_xml().encode("utf-8"), mtime=0)


class Handler(socketserver.BaseRequestHandler):
    def setup(self):
        self.level = 0                    # access level of this connection
        self.control = self.server.control

    def handle(self):
        sock = self.request
        buf = b""
        while True:
            try:
                data = sock.recv(65536)
            except OSError:
                return
            if not data:
                return
            buf += data
            while len(buf) >= 3:
                channel, length = buf[0], int.from_bytes(buf[1:3], "big")
                if channel not in (0, 1):
                    buf = buf[1:]         # resynchronise byte by byte
                    continue
                if len(buf) < 3 + length:
                    break
                payload, buf = buf[3:3 + length], buf[3 + length:]
                if channel == 0:
                    reply = struct.pack(">BHHH", 0, 4, BUFFER_SIZE, BUFFER_SIZE)
                else:
                    with self.control.lock:
                        body = self.answer(payload)
                    reply = struct.pack(">BH", 1, len(body)) + body
                sock.sendall(reply)

    def answer(self, payload):
        if not payload:
            return bytes([255])
        request, reader = payload[0], Reader(payload[1:])
        method = getattr(self, f"request_{request}", None)
        if method is None or (request == 97 and self.server.no_login):
            return bytes([255])   # Unsupported function
        try:
            return method(reader)
        except (EOFError, ValueError, struct.error):
            return bytes([255])

    # 0 Ping, 16 Reset, 17 ShutDown (Lock IO), 18 GetRunStatus, 38 SaveValues
    def request_0(self, r):
        return b"\0"

    def request_16(self, r):
        c = self.control
        for handle, value in c.saved.items():
            c.params[handle]["value"] = copy.deepcopy(value)
        c.io_locked = False
        return b"\0"

    def request_17(self, r):
        self.control.io_locked = True
        return b"\0"

    def request_18(self, r):
        return bytes([0, 1 if self.control.io_locked else 0])

    def request_38(self, r):
        c = self.control
        c.saved = {h: copy.deepcopy(p["value"]) for h, p in c.params.items()}
        return b"\0"

    # 32 GetValueHandle
    def request_32(self, r):
        name = r.string()
        if name == "__SID":
            return struct.pack(">BI", 0, SID_HANDLE)
        handle = self.control.by_name.get(name)
        return struct.pack(">BI", 0, handle) if handle else b"\1"

    # 43 ReadBytes (the SID)
    def request_43(self, r):
        handle, offset, count = r.unpack(">I"), r.unpack(">I"), r.unpack(">I")
        sid = self.control.sid
        if handle != SID_HANDLE:
            return b"\1"
        if count == 0:
            return struct.pack(">BI", 0, len(sid))
        if offset >= len(sid):
            return b"\2"
        count = min(count, len(sid) - offset, BUFFER_SIZE - 4)
        return b"\0" + sid[offset:offset + count]

    def readable(self, p):
        return self.level >= p.get("read", 0)

    def writable(self, p):
        return self.level >= p.get("write", 1)

    # 40 ReadMultiple
    def request_40(self, r):
        out = bytearray(b"\0")
        while r.more():
            handle = r.unpack(">I")
            hashed = handle & STRING_HASH_FLAG and handle & ~STRING_HASH_FLAG in self.control.params
            p = self.control.params.get(handle & ~STRING_HASH_FLAG if hashed else handle)
            if p is None or p["kind"] == "array" or (hashed and p["kind"] not in ("ascii", "utf8")):
                out.append(1)
            elif not self.readable(p):
                out.append(254)
            elif hashed:
                out += struct.pack(">BI", 0, string_hash(p["value"]))
            else:
                out += b"\0" + encode(p["kind"], p["value"])
        return bytes(out)

    # 36 ReadArray
    def request_36(self, r):
        handle, first, count = r.unpack(">I"), r.unpack(">H"), r.unpack(">H")
        p = self.control.params.get(handle)
        if p is None or p["kind"] != "array":
            return b"\1"
        if not self.readable(p):
            return bytes([254])
        if first >= p["size"]:
            return b"\2"
        n = min(count, p["size"] - first, (BUFFER_SIZE - 4) // 4)
        return b"\0" + struct.pack(f">{n}f", *p["value"][first:first + n])

    def write(self, handle, type_id, r):
        """Checks and applies one WriteValue; returns its status code."""
        p = self.control.params.get(handle)
        if p is None or p["kind"] == "array":
            return 1, None
        if type_id != TYPE_IDS[p["kind"]]:
            return 5, None
        value = decode(p["kind"], r)
        if p.get("access") == "ReadOnly":
            return 6, None
        if not self.writable(p):
            return 254, None
        if "min" in p and (value < numeric(p["kind"], p["min"]) or value > numeric(p["kind"], p["max"])):
            return 2, None
        return 0, (p, value)

    # 37 WriteValue
    def request_37(self, r):
        handle, type_id = r.unpack(">I"), r.unpack(">B")
        status, change = self.write(handle, type_id, r)
        if change:
            change[0]["value"] = change[1]
        return bytes([status])

    # 41 WriteMultiple
    def request_41(self, r):
        statuses = bytearray(b"\0")
        while r.more():
            handle, type_id = r.unpack(">I"), r.unpack(">B")
            p = self.control.params.get(handle)
            if p is None and type_id not in TYPE_IDS.values():
                return bytes([255])
            if p is None:
                statuses.append(1)
                # skip the value by its type's size, so the following items stay aligned
                kind = next(k for k, t in TYPE_IDS.items() if t == type_id)
                decode(kind, r)
                continue
            status, change = self.write(handle, type_id, r)
            if change:
                change[0]["value"] = change[1]
            statuses.append(status)
        return bytes(statuses)

    # 39 WriteArray
    def request_39(self, r):
        handle, first = r.unpack(">I"), r.unpack(">H")
        p = self.control.params.get(handle)
        if p is None or p["kind"] != "array":
            return b"\1"
        if first >= p["size"]:
            return b"\2"
        values = []
        while r.more():
            values.append(r.unpack(">f"))
        if not values or first + len(values) > p["size"]:
            return b"\3"
        if p.get("access") == "ReadOnly":
            return b"\4"
        if not self.writable(p):
            return bytes([254])
        new = p["value"][:first] + values + p["value"][first + len(values):]
        if p["monotonic"] and any(a > b for a, b in zip(new, new[1:])):
            return b"\3"
        p["value"] = new
        return b"\0"

    # 80 Protocol, 81 System, 82 Control, 85 Configuration, 87 Product identifier; 84 application id
    def request_80(self, r):
        return b"\0WinPanel protocol 1.0\0"

    def request_81(self, r):
        return b"\0Stand-in control\0"

    def request_82(self, r):
        return b"\0" + self.control.control_id.encode("utf-8") + b"\0"

    def request_85(self, r):
        return b"\0" + self.control.config_id.encode("utf-8") + b"\0"

    def request_87(self, r):
        return b"\0WinPanel stand-in\0"

    def request_84(self, r):
        return b"\0" + APPLICATION_ID.encode("cp1252") + b"\0"

    # 83 SetControlID, 86 SetConfigID
    def request_83(self, r):
        value = r.string()
        if not value or value == self.control.control_id:
            return b"\1"              # Identifier already set
        self.control.control_id = value
        return b"\0"

    def request_86(self, r):
        value = r.string()
        if not value:
            return b"\1"              # Invalid identifier
        self.control.config_id = value
        return b"\0"

    # 96 SetSecurityLevel: level and hash of that level's password
    def request_96(self, r):
        level, hashed = r.unpack(">B"), r.unpack(">i")
        password = self.control.levels.get(level)
        if password is None:
            return b"\1"              # Invalid level
        if signed_hash(password) != hashed:
            return bytes([254])
        self.level = level
        return struct.pack(">BI", 0, level)

    # 97 Login: user name and password
    def request_97(self, r):
        user, password = r.string(), r.string()
        account = self.control.accounts.get(user)
        if account is None or account[0] != password:
            self.level = 0
            return b"\1"              # Unsupported credentials
        self.level = account[1]
        return bytes([0, self.level])


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=666)
    parser.add_argument("--account", action="append", default=[],
                        help="user:password:level, a control account (repeatable)")
    parser.add_argument("--level", action="append", default=[],
                        help="level:password, a security level password for SetSecurityLevel (repeatable)")
    parser.add_argument("--no-login", action="store_true",
                        help="a control without the Login request (97 answers 255, Unsupported function)")
    parser.add_argument("--pidfile")
    args = parser.parse_args()
    accounts = {}
    for a in args.account:
        user, password, level = a.rsplit(":", 2)
        accounts[user] = (password, int(level))
    levels = {}
    for a in args.level:
        level, password = a.split(":", 1)
        levels[int(level)] = password
    server = Server((args.host, args.port), Handler)
    server.control = Control(accounts, levels)
    server.no_login = args.no_login
    if args.pidfile:
        with open(args.pidfile, "w") as f:
            f.write(f"{os.getpid()}\n")
    print(f"WinPanel service stand-in on {args.host}:{args.port}", file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
