#!/usr/bin/env python3
"""Stand-in for the MCCS SQL Server database, which can't be had on this machine.

A small TDS server on 127.0.0.1:1433 (the port src/App.config names) that speaks
just enough of the protocol for System.Data.SqlClient: PRELOGIN (no encryption),
LOGIN7 (any login is taken) and SQL batches. Each batch runs on one sqlite3
database loaded from the .sql files named on the command line, and its real rows
come back with every column as NVARCHAR; a sqlite error comes back as a TDS error.

    python3 stubs/mssql.py src/MCCS.sql stubs/sample.sql
"""
import socketserver
import sqlite3
import struct
import sys
import threading

PORT = 1433
PACKET_SIZE = 4096
COLLATION = bytes.fromhex("0904d00034")  # Latin1_General_CI_AS

db = sqlite3.connect(":memory:", check_same_thread=False, isolation_level=None)
db_lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


def prelogin_reply():
    # VERSION, ENCRYPTION = 0x02 (not supported), INSTOPT, MARS off
    options = [(0x00, struct.pack(">IH", 0x0F000000, 0)), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
    head, body = b"", b""
    for token, value in options:
        head += struct.pack(">BHH", token, 5 * len(options) + 1 + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login_reply():
    ack = b"\x01" + struct.pack(">I", 0x74000004) + b_varchar("mssql stand-in") + struct.pack(">I", 0x0F000000)
    return struct.pack("<BH", 0xAD, len(ack)) + ack + done(0)


def error_reply(text):
    body = struct.pack("<IBBH", 50000, 1, 16, len(text)) + text.encode("utf-16-le")
    body += b_varchar("mssql stand-in") + b_varchar("") + struct.pack("<I", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body + done(0x02)


def run_batch(sql):
    try:
        with db_lock:
            cursor = db.execute(sql)
            rows = cursor.fetchall()
    except sqlite3.Error as e:
        return error_reply(str(e))
    if cursor.description is None:
        return done(0x10, max(cursor.rowcount, 0))
    out = struct.pack("<BH", 0x81, len(cursor.description))
    for column in cursor.description:
        out += struct.pack("<IHBH", 0, 0x0001, 0xE7, 8000) + COLLATION + b_varchar(column[0])
    for row in rows:
        out += b"\xd1"
        for value in row:
            if value is None:
                out += b"\xff\xff"
            else:
                data = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(data)) + data
    return out + done(0x10, len(rows))


class Session(socketserver.StreamRequestHandler):
    def read_message(self):
        kind, data = None, b""
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", head[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, payload):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)]
        for n, chunk in enumerate(chunks):
            last = 1 if n == len(chunks) - 1 else 0
            self.wfile.write(struct.pack(">BBHHBB", 0x04, last, len(chunk) + 8, 0, (n + 1) & 0xFF, 0) + chunk)
        self.wfile.flush()

    def handle(self):
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin_reply())
            elif kind == 0x10:
                self.send(login_reply())
            elif kind == 0x01:
                headers = struct.unpack("<I", data[:4])[0]
                sql = data[headers:].decode("utf-16-le")
                print("batch:", sql.strip(), flush=True)
                self.send(run_batch(sql))


if __name__ == "__main__":
    for path in sys.argv[1:]:
        with open(path, encoding="utf-8") as f:
            db.executescript(f.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Session) as server:
        print("mssql stand-in listening on 127.0.0.1:%d" % PORT, flush=True)
        server.serve_forever()
