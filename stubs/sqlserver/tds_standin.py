#!/usr/bin/env python3
"""Stand-in for the central SQL Server, for tests (Python 3 standard library only).

Start:  python3 stubs/sqlserver/tds_standin.py PORT LOGFILE
It listens on 127.0.0.1:PORT (PORT 0 picks a free port) and prints
"listening on 127.0.0.1:PORT" to stdout once it is ready. Each connection gets
its own thread. It speaks just enough TDS 7.4 for System.Data.SqlClient:
  PRELOGIN      -> no encryption (ENCRYPT_NOT_SUP)
  LOGIN7        -> any login is accepted: ENVCHANGE database/collation/packet size, LOGINACK, DONE
  SQL batch     -> DONE, no rows (a query that expects rows gets none); SqlBulkCopy's
                   query for its target table gets error 208 "Invalid object name"
  RPC           -> DONEPROC per procedure call, no rows
  Attention     -> DONE with the attention flag
  bulk load and anything else -> an error and DONE
LOGFILE gets one JSON object per line for every SQL batch and RPC received,
flushed at once, e.g.
  {"time": "...", "conn": 1, "kind": "batch", "text": "SELECT 1"}
  {"time": "...", "conn": 1, "kind": "rpc", "proc": "sp_executesql", "text": "INSERT ...",
   "declare": "@FileServer nvarchar(9)", "params": {"@FileServer": "localhost"}}
For sp_executesql "text" is the statement and "declare" its parameter list; for
other procedures "text" is the procedure name. Parameter values are decoded for
the types the library sends (strings, integers, bit); another type is logged as
"<type 0x..>".
"""
import datetime, json, re, socketserver, struct, sys, threading

LOCK = threading.Lock()
LOG = None
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
PROCS = {10: "sp_executesql"}


def log(conn, kind, **fields):
    entry = {"time": datetime.datetime.now().isoformat(timespec="milliseconds"), "conn": conn, "kind": kind}
    entry.update(fields)
    with LOCK:
        LOG.write(json.dumps(entry, ensure_ascii=False, default=str) + "\n")
        LOG.flush()


def bvarchar(s):  # B_VARCHAR: length in characters (1 byte), UTF-16LE
    return bytes([len(s)]) + s.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(status=0, token=0xFD):
    return struct.pack("<BHHQ", token, status, 0, 0)


def error(number, text):
    body = (struct.pack("<iBB", number, 1, 16) + struct.pack("<H", len(text)) + text.encode("utf-16-le")
            + bvarchar("standin") + bvarchar("") + struct.pack("<i", 1))
    return b"\xAA" + struct.pack("<H", len(body)) + body + done(0x02)  # DONE_ERROR


class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        if self.p + n > len(self.d):
            raise ValueError("truncated")
        b = self.d[self.p:self.p + n]
        self.p += n
        return b

    def u(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def plp(self):
        total = self.u("Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.u("I")
            if n == 0:
                return out
            out += self.take(n)


def read_value(r):
    """Reads TYPE_INFO and the value of one RPC parameter; returns a JSON-friendly value."""
    t = r.u("B")
    if t in (0x26, 0x68):  # INTN BITN
        r.u("B")
        data = r.take(r.u("B"))
        if not data:
            return None
        return bool(data[0]) if t == 0x68 else int.from_bytes(data, "little", signed=True)
    if t in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR NCHAR VARCHAR CHAR
        maxlen = r.u("H")
        r.take(5)  # collation
        if maxlen == 0xFFFF:
            data = r.plp()
        else:
            n = r.u("H")
            data = None if n == 0xFFFF else r.take(n)
        if data is None:
            return None
        return data.decode("utf-16-le" if t in (0xE7, 0xEF) else "cp1252", "replace")
    raise LookupError("<type 0x%02X>" % t)


def skip_headers(data):
    return struct.unpack("<I", data[:4])[0] if len(data) >= 4 else 0


def rpc(conn, data):
    """Logs each procedure call of an RPC request; returns how many calls it held."""
    r, calls = Reader(data, skip_headers(data)), 0
    while r.p < len(r.d):
        calls += 1
        n = r.u("H")
        proc = PROCS.get(r.u("H"), "proc#?") if n == 0xFFFF else r.take(n * 2).decode("utf-16-le")
        r.u("H")  # option flags
        params, undecoded = [], None
        while r.p < len(r.d) and r.d[r.p] not in (0x80, 0xFE, 0xFF):
            name = r.take(r.u("B") * 2).decode("utf-16-le")
            r.u("B")  # status flags
            try:
                params.append((name, read_value(r)))
            except (LookupError, ValueError, struct.error) as e:
                undecoded = str(e)
                params.append((name, undecoded))
                break
        entry = {"proc": proc, "text": proc}
        if proc == "sp_executesql" and params and not params[0][0]:
            entry["text"] = params.pop(0)[1]
            if params and not params[0][0]:
                entry["declare"] = params.pop(0)[1]
        entry["params"] = {name or "@%d" % (i + 1): v for i, (name, v) in enumerate(params)}
        log(conn, "rpc", **entry)
        if undecoded:
            break
        if r.p < len(r.d):
            r.p += 1  # batch separator
    return max(calls, 1)


class Handler(socketserver.BaseRequestHandler):
    count = 0

    def handle(self):
        with LOCK:
            Handler.count += 1
            self.conn = Handler.count
        try:
            while True:
                kind, status, data = self.read_message()
                if kind is None:
                    return
                self.dispatch(kind, status, data)
        except (ConnectionError, OSError):
            return

    def recv(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise ConnectionResetError()
            buf += chunk
        return buf

    def read_message(self):
        """Reads packets up to the one with the EOM bit set; returns (type, status, payload)."""
        data = b""
        while True:
            try:
                header = self.recv(8)
            except ConnectionResetError:
                return None, 0, b""
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.recv(length - 8)
            if status & 0x01 or kind == 6:
                return kind, status, data

    def send(self, payload, size=4096):
        chunks = [payload[i:i + size - 8] for i in range(0, len(payload), size - 8)] or [b""]
        for i, c in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", 4, last, len(c) + 8, 0, (i + 1) % 256, 0) + c)

    def dispatch(self, kind, status, data):
        if kind == 18:  # PRELOGIN: VERSION, ENCRYPTION=NOT_SUP, INSTOPT, THREADID, MARS
            opts = [(0, bytes([14, 0, 0x03, 0xE8, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
            pos, head, body = 5 * len(opts) + 1, b"", b""
            for tok, val in opts:
                head += struct.pack(">BHH", tok, pos + len(body), len(val))
                body += val
            self.send(head + b"\xFF" + body)
        elif kind == 16:  # LOGIN7
            packet_size = struct.unpack("<I", data[8:12])[0] or 4096
            ib, cch = struct.unpack("<HH", data[68:72])
            database = data[ib:ib + cch * 2].decode("utf-16-le") or "master"
            name = "Microsoft SQL Server"
            ack = struct.pack("<B", 1) + bytes([0x74, 0, 0, 4]) + bvarchar(name) + bytes([14, 0, 0x03, 0xE8])
            self.send(envchange(1, bvarchar(database), bvarchar("master"))
                      + envchange(7, bytes([5]) + COLLATION, b"\x00")
                      + envchange(4, bvarchar(str(packet_size)), bvarchar("4096"))
                      + b"\xAD" + struct.pack("<H", len(ack)) + ack + done())
        elif kind == 1:  # SQL batch
            text = data[skip_headers(data):].decode("utf-16-le", "replace")
            log(self.conn, "batch", text=text)
            table = re.search(r"SET FMTONLY ON select \* from (.*?) SET FMTONLY OFF", text, re.I)
            if table:  # SqlBulkCopy's look at its target table: answer as a server without it
                self.send(error(208, "Invalid object name '%s'." % table.group(1)))
            else:
                self.send(done())
        elif kind == 3:  # RPC: one DONEPROC per call, DONE_MORE on all but the last
            try:
                calls = rpc(self.conn, data)
            except (ValueError, struct.error, UnicodeDecodeError) as e:
                log(self.conn, "rpc", text="<unparsed RPC: %s>" % e, params={})
                calls = 1
            self.send(b"".join(done(1 if i < calls - 1 else 0, 0xFE) for i in range(calls)))
        elif kind == 6:  # Attention
            self.send(done(0x20))
        else:  # bulk load (7), transaction requests and anything else
            self.send(error(50000, "The stand-in does not support TDS message type %d." % kind))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global LOG
    if len(sys.argv) != 3:
        sys.exit("usage: tds_standin.py PORT LOGFILE")
    LOG = open(sys.argv[2], "a", encoding="utf-8")
    with Server(("127.0.0.1", int(sys.argv[1])), Handler) as server:
        print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    main()
