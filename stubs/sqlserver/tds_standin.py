#!/usr/bin/env python3
"""Stand-in for the central SQL Server, for tests (Python 3 standard library only).

Start:  python3 stubs/sqlserver/tds_standin.py PORT LOGFILE
It listens on 127.0.0.1:PORT (PORT 0 picks a free port) and prints
"listening on 127.0.0.1:PORT" to stdout once it is ready. Each connection gets
its own thread. It speaks just enough TDS 7.4 for System.Data.SqlClient:
  PRELOGIN      -> no encryption (ENCRYPT_NOT_SUP)
  LOGIN7        -> any login is accepted: ENVCHANGE database/collation/packet size, LOGINACK, DONE
  SQL batch     -> DONE, no rows (a query that expects rows gets none); SqlBulkCopy's
                   query for its target table gets the transaction count, the table's
                   columns and their collations, or error 208 "Invalid object name" for a
                   table that no CREATE TABLE received has described
  RPC           -> DONEPROC per procedure call, no rows
  bulk load     -> each row is logged; DONE with the row count
  Attention     -> DONE with the attention flag
  anything else -> an error and DONE
The columns of each CREATE TABLE [dbo].[name](...) in a batch or RPC are kept in
memory, per database. LOGFILE gets one JSON object per line for every SQL batch,
RPC and bulk-copied row received, flushed at once, e.g.
  {"time": "...", "conn": 1, "kind": "batch", "text": "SELECT 1"}
  {"time": "...", "conn": 1, "kind": "rpc", "proc": "sp_executesql", "text": "INSERT ...",
   "declare": "@FileServer nvarchar(9)", "params": {"@FileServer": "localhost"}}
  {"time": "...", "conn": 1, "kind": "bulk", "table": "tblErrorInfo", "row": {"FilePath": "..."}}
For sp_executesql "text" is the statement and "declare" its parameter list; for
other procedures "text" is the procedure name. Parameter and row values are
decoded for the types the library sends (strings, integers, bit, datetime);
another type is logged as "<type 0x..>". Columns are described for the types of
the library's tables: int, bigint, nvarchar and datetime.
"""
import datetime, json, re, socketserver, struct, sys, threading

LOCK = threading.Lock()
LOG = None
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
PROCS = {10: "sp_executesql"}
TABLES = {}  # (database, table), lower case -> [(column, type, size, flags)]
INT = bytes([0x26, 4])
NVARCHAR = b"\xE7" + struct.pack("<H", 512) + COLLATION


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


def done(status=0, token=0xFD, count=0):
    return struct.pack("<BHHQ", token, status, 0, count)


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


def read_type(r):
    """Reads a TYPE_INFO; returns the type and its length."""
    t = r.u("B")
    if t in (0x26, 0x68, 0x6F):  # INTN BITN DATETIMN
        return t, r.u("B")
    if t in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR NCHAR VARCHAR CHAR
        maxlen = r.u("H")
        r.take(5)  # collation
        return t, maxlen
    raise LookupError("<type 0x%02X>" % t)


def read_data(r, t, maxlen):
    """Reads one value of the type; returns a JSON-friendly value."""
    if t in (0x26, 0x68, 0x6F):
        data = r.take(r.u("B"))
        if not data:
            return None
        if t == 0x6F:  # days since 1900-01-01 and 1/300 seconds
            days, ticks = struct.unpack("<iI", data)
            return (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))).isoformat()
        return bool(data[0]) if t == 0x68 else int.from_bytes(data, "little", signed=True)
    if maxlen == 0xFFFF:
        data = r.plp()
    else:
        n = r.u("H")
        data = None if n == 0xFFFF else r.take(n)
    if data is None:
        return None
    return data.decode("utf-16-le" if t in (0xE7, 0xEF) else "cp1252", "replace")


def read_value(r):
    """Reads TYPE_INFO and the value of one RPC parameter."""
    return read_data(r, *read_type(r))


def learn(database, text):
    """Keeps the columns of each CREATE TABLE [dbo].[name](...) in the text."""
    for m in re.finditer(r"CREATE\s+TABLE\s*\[dbo\]\.\[(\w+)\]\s*\(", text, re.I):
        parts, part, depth = [], "", 0
        for ch in text[m.end():]:
            depth += {"(": 1, ")": -1}.get(ch, 0)
            if depth < 0 or (ch == "," and depth == 0):
                parts.append(part)
                part = ""
                if depth < 0:
                    break
            else:
                part += ch
        columns = []
        for part in parts:
            c = re.match(r"\s*\[?(\w+)\]?\s*\[?(\w+)\]?\s*(?:\(\s*(\w+)\s*\))?", part)
            if c and c.group(1).upper() != "CONSTRAINT":
                # Every column is described as nullable, so that integers and dates keep their
                # nullable types; an identity column is left out of bulk copies.
                flags = 0x11 if "IDENTITY" in part.upper() else 0x09
                columns.append((c.group(1), c.group(2).lower(), c.group(3), flags))
        with LOCK:
            TABLES[(database.lower(), m.group(1).lower())] = columns


def type_info(kind, size):
    if kind in ("int", "bigint"):
        return bytes([0x26, 4 if kind == "int" else 8])
    if kind == "datetime":
        return bytes([0x6F, 8])
    if kind == "nvarchar":
        return b"\xE7" + struct.pack("<H", 0xFFFF if size.lower() == "max" else int(size) * 2) + COLLATION
    raise LookupError("column type %s" % kind)


def colmetadata(columns):
    """COLMETADATA of (name, flags, TYPE_INFO) columns."""
    out = b"\x81" + struct.pack("<H", len(columns))
    for name, flags, info in columns:
        out += struct.pack("<IH", 0, flags) + info + bvarchar(name)
    return out


def nvarchar(s):
    return b"\xFF\xFF" if s is None else struct.pack("<H", len(s) * 2) + s.encode("utf-16-le")


def bulk_target(columns):
    """The three result sets of SqlBulkCopy's look at its table: the transaction count, the
    columns with no rows, and a collation row per column (colid, name, tds_collation_100,
    collation_100)."""
    out = colmetadata([("", 1, INT)]) + b"\xD1\x04" + struct.pack("<i", 0) + done(0x11, count=1)
    out += colmetadata([(name, flags, type_info(kind, size)) for name, kind, size, flags in columns]) + done(0x01)
    out += colmetadata([("colid", 1, INT), ("name", 1, NVARCHAR), ("tds_collation_100", 1, b"\xA5\x05\x00"), ("collation_100", 1, NVARCHAR)])
    for colid, (name, kind, size, flags) in enumerate(columns, 1):
        text = kind == "nvarchar"
        out += (b"\xD1\x04" + struct.pack("<i", colid) + nvarchar(name) + (b"\x05\x00" + COLLATION if text else b"\xFF\xFF")
                + nvarchar("SQL_Latin1_General_CP1_CI_AS" if text else None))
    return out + done(0x10, count=len(columns))


def bulk(conn, table, data):
    """Logs each row of a bulk load message; returns how many rows it held."""
    r, columns, rows = Reader(data), [], 0
    while r.p < len(r.d):
        token = r.u("B")
        if token == 0x81:  # COLMETADATA
            columns = []
            for _ in range(r.u("H")):
                r.take(6)  # user type, flags
                kind = read_type(r)
                columns.append((r.take(r.u("B") * 2).decode("utf-16-le"), kind))
        elif token == 0xD1:  # ROW
            log(conn, "bulk", table=table, row={name: read_data(r, *kind) for name, kind in columns})
            rows += 1
        else:  # DONE
            break
    return rows


def table_name(name):  # "[dbo].[t]" or "t" -> "t"
    return name.split(".")[-1].strip("[]")


def skip_headers(data):
    return struct.unpack("<I", data[:4])[0] if len(data) >= 4 else 0


def rpc(conn, database, data):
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
        if isinstance(entry["text"], str):
            learn(database, entry["text"])
        if undecoded:
            break
        if r.p < len(r.d):
            r.p += 1  # batch separator
    return max(calls, 1)


class Handler(socketserver.BaseRequestHandler):
    count = 0
    database = "master"
    bulk_table = ""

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
            database = self.database = data[ib:ib + cch * 2].decode("utf-16-le") or "master"
            name = "Microsoft SQL Server"
            ack = struct.pack("<B", 1) + bytes([0x74, 0, 0, 4]) + bvarchar(name) + bytes([14, 0, 0x03, 0xE8])
            self.send(envchange(1, bvarchar(database), bvarchar("master"))
                      + envchange(7, bytes([5]) + COLLATION, b"\x00")
                      + envchange(4, bvarchar(str(packet_size)), bvarchar("4096"))
                      + b"\xAD" + struct.pack("<H", len(ack)) + ack + done())
        elif kind == 1:  # SQL batch
            text = data[skip_headers(data):].decode("utf-16-le", "replace")
            log(self.conn, "batch", text=text)
            learn(self.database, text)
            table = re.search(r"SET FMTONLY ON select \* from (.*?) SET FMTONLY OFF", text, re.I)
            if table:  # SqlBulkCopy's look at its target table
                columns = TABLES.get((self.database.lower(), table_name(table.group(1)).lower()))
                if columns is None:
                    self.send(error(208, "Invalid object name '%s'." % table.group(1)))
                else:
                    self.send(bulk_target(columns))
            else:
                insert = re.match(r"insert bulk (\S+)", text, re.I)
                if insert:
                    self.bulk_table = table_name(insert.group(1))
                self.send(done())
        elif kind == 3:  # RPC: one DONEPROC per call, DONE_MORE on all but the last
            try:
                calls = rpc(self.conn, self.database, data)
            except (ValueError, struct.error, UnicodeDecodeError) as e:
                log(self.conn, "rpc", text="<unparsed RPC: %s>" % e, params={})
                calls = 1
            self.send(b"".join(done(1 if i < calls - 1 else 0, 0xFE) for i in range(calls)))
        elif kind == 7:  # bulk load: COLMETADATA, the rows, DONE
            self.send(done(0x10, count=bulk(self.conn, self.bulk_table, data)))
        elif kind == 6:  # Attention
            self.send(done(0x20))
        else:  # transaction requests and anything else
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
