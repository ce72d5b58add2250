#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: a small TDS 7.x listener that hands each batch to SQLite.

The catalog named in a login (Initial Catalog) is the SQLite file DIR/<catalog>.db. Only what the services'
SqlClient calls send is served: PRELOGIN (no encryption), LOGIN7 (any login), SQL batches, RPC
sp_executesql, the transaction-manager requests, attention. The T-SQL forms the services write are turned
into SQLite by tsql.py beside this file.

python3 stubs/sqlserver/tds_sqlite.py --port 1433 --data DIR
"""
import argparse
import datetime
import os
import re
import socket
import socketserver
import sqlite3
import struct
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tsql  # noqa: E402

PRELOGIN, LOGIN7, BATCH, RPC, TRANSACTION, ATTENTION, REPLY = 0x12, 0x10, 0x01, 0x03, 0x0E, 0x06, 0x04
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
EPOCH = datetime.datetime(1900, 1, 1)
ISO_DATE = re.compile(r"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d+)?)?$")


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def envchange(kind, new, old=b""):
    return token(0xE3, bytes([kind]) + new + old)


def done(status, count=0, kind=0xFD, cmd=0xC1):
    return bytes([kind]) + struct.pack("<HHQ", status, cmd, count)


def error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message[:4000]) + b_varchar("SQLITE") + b_varchar("") \
        + struct.pack("<i", 1)
    return token(0xAA, body)


def is_date(value):
    return isinstance(value, str) and ISO_DATE.match(value) is not None


def column_type(values):
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        return "bigint" if any(abs(v) > 2**31 - 1 for v in present) else "int"
    if present and all(isinstance(v, (int, float)) for v in present):
        return "float"
    if present and all(is_date(v) for v in present):
        return "datetime"
    return "nvarchar"


def colmetadata(names, types):
    body = struct.pack("<H", len(names))
    for name, kind in zip(names, types):
        body += struct.pack("<IH", 0, 0x0009)  # user type, flags: nullable, updatable unknown
        if kind == "int":
            body += bytes([0x26, 4])
        elif kind == "bigint":
            body += bytes([0x26, 8])
        elif kind == "float":
            body += bytes([0x6D, 8])
        elif kind == "datetime":
            body += bytes([0x6F, 8])
        else:
            body += bytes([0xE7]) + struct.pack("<H", 8000) + COLLATION
        body += b_varchar(name or "")
    return b"\x81" + body


def value_bytes(kind, value):
    if value is None:
        return b"\xff\xff" if kind == "nvarchar" else b"\x00"
    if kind == "int":
        return b"\x04" + struct.pack("<i", value)
    if kind == "bigint":
        return b"\x08" + struct.pack("<q", value)
    if kind == "float":
        return b"\x08" + struct.pack("<d", float(value))
    if kind == "datetime":
        moment = tsql.parse_date(value)
        delta = moment - EPOCH
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b"\x08" + struct.pack("<iI", delta.days, ticks)
    data = str(value if not isinstance(value, bytes) else value.decode("latin-1")).encode("utf-16-le")[:8000]
    return struct.pack("<H", len(data)) + data


def result_set(cursor, rows):
    # SQL Server names an unaliased column after the column alone; SQLite may keep its table or add :n
    names = [re.sub(r"^[\w\"]+\.|:\d+$", "", d[0]) for d in cursor.description]
    types = [column_type([row[i] for row in rows]) for i in range(len(names))]
    out = bytearray(colmetadata(names, types))
    for row in rows:
        out += b"\xd1" + b"".join(value_bytes(kind, value) for kind, value in zip(types, row))
    return bytes(out)


class Reader:
    """Reads values from a TDS request body."""

    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def b_varchar(self):
        return self.take(self.unpack("<B") * 2).decode("utf-16-le")

    def typed_value(self):
        """Reads TYPE_INFO and the value after it: SqlClient sends the services' string parameters as NVARCHAR."""
        kind = self.unpack("<B")
        if kind != 0xE7:
            raise ValueError("parameter type 0x%02x is not served by this stand-in" % kind)
        self.take(7)  # maximum length, collation
        size = self.unpack("<H")
        return None if size == 0xFFFF else self.take(size).decode("utf-16-le")


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = None
        self.packet_size = 4096

    def read_message(self):
        kind, data = None, b""
        while True:
            head = self.recv_exact(8)
            if head is None:
                return None, None
            kind, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload, kind=REPLY):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0)
                                 + chunk)

    def handle(self):
        try:
            while True:
                kind, data = self.read_message()
                if kind is None:
                    return
                if kind == PRELOGIN:
                    self.prelogin()
                elif kind == LOGIN7:
                    self.login(data)
                elif kind == BATCH:
                    self.send(self.run(skip_headers(data).decode("utf-16-le"), []))
                elif kind == RPC:
                    self.send(self.rpc(skip_headers(data)))
                elif kind == TRANSACTION:
                    self.send(self.transaction(skip_headers(data)))
                elif kind == ATTENTION:
                    self.send(done(DONE_ATTN))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.db is not None:
                self.db.close()

    def prelogin(self):
        options = [(0, bytes([14, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for kind, value in options:
            head += struct.pack(">BHH", kind, offset + len(body), len(value))
            body += value
        self.send(head + b"\xff" + body)

    def login(self, data):
        version = data[4:8]
        self.packet_size = max(512, min(struct.unpack("<I", data[8:12])[0] or 4096, 32767))
        offset, length = struct.unpack("<HH", data[68:72])
        catalog = data[offset:offset + length * 2].decode("utf-16-le") or "master"
        path = os.path.join(self.server.data_dir, catalog + ".db")
        if not os.path.exists(path):
            self.send(error("Cannot open database \"%s\" requested by the login. The login failed." % catalog, 4060)
                      + done(DONE_ERROR, kind=0xFD, cmd=0))
            return
        self.db = tsql.connect(path)
        ack = bytes([1]) + version[::-1] + b_varchar("Microsoft SQL Server") + bytes([14, 0, 0, 0])
        self.send(token(0xAD, ack)
                  + envchange(1, b_varchar(catalog), b_varchar("master"))
                  + envchange(7, bytes([5]) + COLLATION, b"\x00")
                  + envchange(4, b_varchar(str(self.packet_size)), b_varchar("4096"))
                  + done(0, cmd=0))

    def rpc(self, data):
        reader = Reader(data)
        name_length = reader.unpack("<H")
        if name_length == 0xFFFF:
            proc = reader.unpack("<H")
        else:
            proc = reader.take(name_length * 2).decode("utf-16-le")
        if proc not in (10, "sp_executesql"):
            return error("procedure %s is not served by this stand-in" % proc) + done(DONE_ERROR, kind=0xFE)
        reader.take(2)
        params = []
        while reader.pos < len(data):
            name = reader.b_varchar()
            reader.take(1)
            params.append((name, reader.typed_value()))
        statement = params[0][1]
        values = {name.lstrip("@"): value for name, value in params[2:]}
        out = self.run(statement, values, in_proc=True)
        return out + token_return_status() + done(0, kind=0xFE, cmd=0xE0)

    def transaction(self, data):
        request = struct.unpack("<H", data[:2])[0]
        if request == 5:
            self.db.execute("BEGIN")
            return envchange(8, bytes([8]) + struct.pack("<Q", 1), b"\x00") + done(0, cmd=0)
        if request in (7, 8):
            self.db.execute("COMMIT" if request == 7 else "ROLLBACK")
            return envchange(9 if request == 7 else 10, b"\x00", bytes([8]) + struct.pack("<Q", 1)) + done(0, cmd=0)
        return error("transaction request %d is not served by this stand-in" % request) + done(DONE_ERROR, cmd=0)

    def run(self, text, params, in_proc=False):
        """Runs each statement of a batch; returns the tokens of its results."""
        kind = 0xFF if in_proc else 0xFD
        out = b""
        statements = tsql.split(text)
        for i, statement in enumerate(statements):
            more = DONE_MORE if in_proc or i < len(statements) - 1 else 0
            try:
                sql = tsql.translate(statement)
                names = re.findall(r"@(\w+)", sql)
                sql = re.sub(r"@(\w+)", r":\1", sql)
                cursor = self.db.execute(sql, {n: params.get(n) for n in names} if names else ())
                if cursor.description:
                    rows = cursor.fetchall()
                    out += result_set(cursor, rows) + done(more | DONE_COUNT, len(rows), kind)
                else:
                    out += done(more | DONE_COUNT, max(cursor.rowcount, 0), kind, cmd=0xC3)
            except (sqlite3.Error, ValueError) as e:
                sys.stderr.write("sqlserver: %s\n  in: %s\n" % (e, statement.strip()))
                return out + error(str(e)) + done(DONE_ERROR | (DONE_MORE if in_proc else 0), 0, kind)
        return out or done(DONE_MORE if in_proc else 0, 0, kind)


def token_return_status():
    return b"\x79" + struct.pack("<i", 0)


def skip_headers(data):
    return data[struct.unpack("<I", data[:4])[0]:]


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Session)
    server.data_dir = args.data
    server.serve_forever()


if __name__ == "__main__":
    main()
