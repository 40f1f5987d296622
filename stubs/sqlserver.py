#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here. Speaks enough TDS on 127.0.0.1 for
System.Data.SqlClient with Encrypt=False (no TLS: it answers that encryption is not supported) and runs
the statements on an SQLite file, initialised anew from the given .sql files. Any login is accepted.
Handles SQL batches, RPC sp_executesql with nvarchar/varchar/int/bit/float/NULL parameters, result sets
sent as nvarchar columns, rows affected, and an ERROR token for what SQLite refuses.
Usage: python3 stubs/sqlserver.py PORT DB_FILE SCRIPT.sql [SCRIPT.sql ...]
"""
import os, socket, sqlite3, struct, sys, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
SQL_BATCH, RPC, TABULAR, ATTENTION, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x10, 0x12
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20


def ucs2(text):
    return text.encode("utf-16-le")


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count=0, command=0xC1):
    return struct.pack("<BHHQ", kind, status, command, count)


class Connection(threading.Thread):
    def __init__(self, sock, db, lock):
        super().__init__(daemon=True)
        self.sock, self.db, self.lock, self.packet_size, self.packet_id = sock, db, lock, 4096, 0

    def exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.sock.recv(n - len(data))
            if not chunk:
                raise ConnectionError
            data += chunk
        return data

    def receive(self):
        payload = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.exact(8)[:4])
            payload += self.exact(length - 8)
            if status & 1:
                return kind, payload

    def send(self, data, kind=TABULAR):
        size = self.packet_size - 8
        for start in range(0, max(len(data), 1), size):
            chunk, last = data[start:start + size], start + size >= len(data)
            self.packet_id = (self.packet_id + 1) % 256
            self.sock.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 51, self.packet_id, 0) + chunk)

    def run(self):
        try:
            while True:
                kind, payload = self.receive()
                if kind == PRELOGIN:
                    self.send(self.prelogin())
                elif kind == LOGIN7:
                    self.send(self.login(payload))
                elif kind == SQL_BATCH:
                    self.send(self.execute(payload[struct.unpack_from("<I", payload)[0]:].decode("utf-16-le"), {}, False))
                elif kind == RPC:
                    self.send(self.rpc(payload[struct.unpack_from("<I", payload)[0]:]))
                elif kind == ATTENTION:
                    self.send(done(DONE, DONE_ATTN))
        except (ConnectionError, OSError):
            pass
        finally:
            self.sock.close()

    def prelogin(self):
        # VERSION 16.0.1000, ENCRYPTION not supported, INSTOPT ok, THREADID, MARS off
        options = [(0, bytes([16, 0, 0x03, 0xE8, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        head, body, offset = b"", b"", 5 * len(options) + 1
        for number, value in options:
            head += struct.pack(">BHH", number, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, payload):
        version, self.packet_size = struct.unpack_from("<II", payload, 4)
        size = b_varchar(str(self.packet_size))
        ack = b"\x01" + struct.pack(">I", version) + b_varchar("sqlserver.py") + bytes([16, 0, 0x03, 0xE8])
        return (token(0xE3, b"\x07" + bytes([len(COLLATION)]) + COLLATION + b"\x00")
                + token(0xE3, b"\x04" + size + size) + token(0xAD, ack) + done(DONE, 0, command=0))

    def rpc(self, data):
        pos = 2 + (2 if struct.unpack_from("<H", data)[0] == 0xFFFF else 2 * data[0])
        pos += 2  # option flags
        values, named = [], {}
        while pos < len(data):
            name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le")
            pos += 1 + 2 * data[pos] + 1  # name, status flags
            value, pos = self.parameter(data, pos)
            values.append(value)
            if name:
                named[name.lstrip("@")] = value
        return self.execute(values[0], named, True)

    def parameter(self, data, pos):
        kind = data[pos]
        pos += 1
        if kind in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
            length = data[pos + 1]
            raw, pos = data[pos + 2:pos + 2 + length], pos + 2 + length
            if not length:
                return None, pos
            if kind == 0x6D:
                return struct.unpack("<d" if length == 8 else "<f", raw)[0], pos
            return int.from_bytes(raw, "little", signed=kind == 0x26), pos
        maxlen = struct.unpack_from("<H", data, pos)[0]
        pos += 2 + (5 if kind in (0xE7, 0xEF, 0xA7, 0xAF) else 0)  # collation of character types
        if maxlen == 0xFFFF:  # PLP: total length, then chunks up to a zero-length one
            if struct.unpack_from("<Q", data, pos)[0] == 0xFFFFFFFFFFFFFFFF:
                return None, pos + 8
            raw, pos = b"", pos + 8
            while (length := struct.unpack_from("<I", data, pos)[0]):
                raw, pos = raw + data[pos + 4:pos + 4 + length], pos + 4 + length
            pos += 4
        else:
            length = struct.unpack_from("<H", data, pos)[0]
            if length == 0xFFFF:
                return None, pos + 2
            raw, pos = data[pos + 2:pos + 2 + length], pos + 2 + length
        if kind in (0xE7, 0xEF):
            return raw.decode("utf-16-le"), pos
        return (raw.decode("cp1252") if kind in (0xA7, 0xAF) else raw), pos

    def execute(self, sql, parameters, in_proc):
        kind = DONEINPROC if in_proc else DONE
        try:
            with self.lock:
                cursor = self.db.execute(sql, parameters)
                columns = [column[0] for column in cursor.description or []]
                rows = cursor.fetchall()
            if columns:
                out = b"\x81" + struct.pack("<H", len(columns)) + b"".join(
                    struct.pack("<IHBH", 0, 1, 0xE7, 8000) + COLLATION + b_varchar(name) for name in columns)
                for row in rows:
                    out += b"\xd1" + b"".join(b"\xff\xff" if value is None else
                                              struct.pack("<H", len(ucs2(str(value))[:8000])) + ucs2(str(value))[:8000]
                                              for value in row)
                out += done(kind, DONE_COUNT, len(rows))
            else:
                out = done(kind, DONE_COUNT if cursor.rowcount >= 0 else 0, max(cursor.rowcount, 0), 0xC5)
        except sqlite3.Error as error:
            message = str(error)
            out = token(0xAA, struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(message)) + ucs2(message)
                        + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1)) + done(kind, DONE_ERROR)
        if in_proc:
            out += b"\x79" + struct.pack("<i", 0) + done(DONEPROC, 0)
        return out


def main():
    port, path, scripts = int(sys.argv[1]), sys.argv[2], sys.argv[3:]
    if os.path.exists(path):
        os.remove(path)
    db = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
    for script in scripts:
        with open(script) as f:
            db.executescript(f.read())
    lock = threading.Lock()
    server = socket.create_server(("127.0.0.1", port))
    while True:
        Connection(server.accept()[0], db, lock).start()


if __name__ == "__main__":
    main()
