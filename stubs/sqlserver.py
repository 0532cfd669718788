#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS 7.4 server that hands the SQL to SQLite.

It speaks the part of Microsoft's MS-TDS protocol that the SqlClient of Mono 6.8 sends for this
project's calls: PRELOGIN (no encryption), LOGIN7 (any login is accepted), SQL batches, RPC calls
of procedures created by CREATE PROCEDURE, and begin / commit / rollback of transactions.
Usage: python3 stubs/sqlserver.py [--port 1433] [--init FILE]   (FILE: batches split by GO)
"""
import argparse, os, re, signal, socketserver, sqlite3, struct, sys, tempfile

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
PACKET_SIZE = 4096
PROCEDURES = {}  # lower-case name -> body
CREATE_PROC = re.compile(r'^(?:\s|--[^\n]*\n)*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+).*?\bAS\b(.*)$', re.I | re.S)
ASSIGN = re.compile(r'^\s*(?:SET|SELECT)\s+@(\w+)\s*=\s*(.*)$', re.I | re.S)


def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(text)]) + data


def token(code, body):
    return bytes([code]) + struct.pack('<H', len(body)) + body


def b_varbyte(data):
    return bytes([len(data)]) + data


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(status=0, count=None, code=0xFD, cmd=0):
    if count is not None and count >= 0:
        status |= 0x10
    return struct.pack('<BHHQ', code, status, cmd, max(count or 0, 0))


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + struct.pack('<H', len(message)) + message.encode('utf-16-le')
    return token(0xAA, body + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1))


def split_statements(text):
    """Splits SQL text at the semicolons that end a complete SQLite statement."""
    statements, buffer = [], ''
    for piece in text.split(';'):
        buffer += piece + ';'
        if sqlite3.complete_statement(buffer):
            statements.append(buffer)
            buffer = ''
    if buffer[:-1].strip():
        statements.append(buffer[:-1])
    return [s for s in statements if s.strip(' \t\r\n;')]


def column_type(values):
    """TYPE_INFO of a result column, from the values SQLite gave."""
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        wide = any(not -2**31 <= v < 2**31 for v in present)
        return (0x26, 8 if wide else 4)
    if present and all(isinstance(v, (int, float)) for v in present):
        return (0x6D, 8)
    return (0xE7, 8000)


def type_info(kind):
    code, size = kind
    if code in (0xE7, 0xA7):
        return struct.pack('<BH', code, size) + COLLATION
    return bytes([code, size])


def encode(kind, value):
    """A value in the TDS form of its TYPE_INFO; nvarchar(max) goes as PLP."""
    code, size = kind
    if code in (0x26, 0x68, 0x6D):
        if value is None:
            return b'\0'
        if code == 0x6D:
            return bytes([size]) + struct.pack('<d' if size == 8 else '<f', float(value))
        return bytes([size]) + int(value).to_bytes(size, 'little', signed=True)
    data = None if value is None else str(value).encode('utf-16-le' if code == 0xE7 else 'cp1252', 'replace')
    if size == 0xFFFF:
        if data is None:
            return b'\xff' * 8
        return struct.pack('<QI', len(data), len(data)) + data + b'\0\0\0\0' if data else b'\0' * 12
    return b'\xff\xff' if data is None else struct.pack('<H', len(data)) + data


def result_set(cursor, rows):
    kinds = [column_type([row[i] for row in rows]) for i in range(len(cursor.description))]
    out = bytearray(struct.pack('<BH', 0x81, len(kinds)))
    for kind, column in zip(kinds, cursor.description):
        out += struct.pack('<IH', 0, 1) + type_info(kind) + b_varchar(column[0])
    for row in rows:
        out += b'\xd1' + b''.join(encode(kind, value) for kind, value in zip(kinds, row))
    return bytes(out)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def skip_all_headers(self):
        self.take(self.unpack('<I') - 4)

    def value(self):
        """Reads one RPC parameter's TYPE_INFO and value."""
        code = self.unpack('<B')
        if code in (0x26, 0x68, 0x6D):
            size = self.unpack('<B')
            length = self.unpack('<B')
            raw = self.take(length)
            if not length:
                return (code, size), None
            if code == 0x6D:
                return (code, size), struct.unpack('<d' if length == 8 else '<f', raw)[0]
            return (code, size), int.from_bytes(raw, 'little', signed=code == 0x26)
        if code not in (0xE7, 0xA7):
            raise ValueError('parameter type 0x%02X is not supported' % code)
        size = self.unpack('<H')
        self.take(5)
        encoding = 'utf-16-le' if code == 0xE7 else 'cp1252'
        if size == 0xFFFF:
            total = self.unpack('<Q')
            if total == 0xFFFFFFFFFFFFFFFF:
                return (code, size), None
            data = b''
            while True:
                chunk = self.unpack('<I')
                if not chunk:
                    return (code, size), data.decode(encoding)
                data += self.take(chunk)
        length = self.unpack('<H')
        return (code, size), None if length == 0xFFFF else self.take(length).decode(encoding)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(self.server.path, timeout=30, isolation_level=None)
        self.transaction = 0
        try:
            while True:
                kind, status, payload = self.receive()
                if kind is None:
                    return
                if status & 0x18 and self.db.in_transaction:
                    self.db.execute('ROLLBACK')  # a pooled connection's reset ends its transaction
                handler = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch,
                           0x03: self.rpc, 0x0E: self.transaction_request}.get(kind)
                self.send(handler(Reader(payload)) if handler else error('packet type %d' % kind) + done(2))
        except (ConnectionError, OSError):
            pass
        finally:
            self.db.close()

    def receive(self):
        payload, kind, status = b'', None, 0
        while True:
            header = self.read(8)
            if header is None:
                return None, 0, b''
            kind, flags, length = struct.unpack('>BBH', header[:4])
            status |= flags
            payload += self.read(length - 8) or b''
            if flags & 0x01:
                return kind, status, payload

    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data):
        size = PACKET_SIZE - 8
        for packet_id, start in enumerate(range(0, max(len(data), 1), size), 1):
            chunk = data[start:start + size]
            last = start + size >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 51, packet_id % 256, 0) + chunk)

    def prelogin(self, reader):
        options = [(0, b'\x0e\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        offset = 5 * len(options) + 1
        head, body = b'', b''
        for option, data in options:
            head += struct.pack('>BHH', option, offset + len(body), len(data))
            body += data
        return head + b'\xff' + body

    def login(self, reader):
        ack = token(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('sqlserver.py') + bytes([14, 0, 0, 0]))
        size = b_varchar(str(PACKET_SIZE))
        return (ack + env_change(1, b_varchar('master'), b_varchar('master'))
                + env_change(7, b_varbyte(COLLATION), b'\0') + env_change(4, size, size) + done())

    def batch(self, reader):
        reader.skip_all_headers()
        try:
            return run_batch(self.db, reader.data[reader.pos:].decode('utf-16-le'))
        except (sqlite3.Error, ValueError) as e:
            return error(str(e)) + done(0x02)

    def rpc(self, reader):
        reader.skip_all_headers()
        length = reader.unpack('<H')
        name = reader.take(2 * length).decode('utf-16-le') if length != 0xFFFF else ''
        reader.take(2)
        params, outputs = {}, []
        try:
            while reader.pos < len(reader.data):
                param = reader.take(reader.unpack('<B') * 2).decode('utf-16-le')
                flags = reader.unpack('<B')
                kind, value = reader.value()
                params[param.lstrip('@')] = value
                if flags & 0x01:
                    outputs.append((len(params) - 1, param, kind))
            body = PROCEDURES.get(procedure_key(name))
            if body is None:
                raise ValueError("Could not find stored procedure '%s'." % name)
            out = run(self.db, body, params, True)
        except (sqlite3.Error, ValueError) as e:
            return error(str(e)) + done(0x02, code=0xFE)
        out += struct.pack('<Bi', 0x79, 0)
        for ordinal, param, kind in outputs:
            out += (struct.pack('<BH', 0xAC, ordinal) + b_varchar(param) + struct.pack('<BIH', 1, 0, 1)
                    + type_info(kind) + encode(kind, params.get(param.lstrip('@'))))
        return out + done(code=0xFE)

    def transaction_request(self, reader):
        reader.skip_all_headers()
        request = reader.unpack('<H')
        descriptor = struct.pack('<Q', self.transaction)
        if request == 5:
            self.db.execute('BEGIN')
            self.transaction += 1
            return env_change(8, b_varbyte(struct.pack('<Q', self.transaction)), b'\0') + done()
        if request in (7, 8):
            if self.db.in_transaction:
                self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
            return env_change(9 if request == 7 else 10, b'\0', b_varbyte(descriptor)) + done()
        return error('transaction request %d' % request) + done(0x02)


def procedure_key(name):
    return name.split('.')[-1].strip('[]').lower()


def run(db, text, params, in_proc=False):
    """Runs statements in SQLite; gives the tokens of their results, and raises on an error."""
    out = b''
    for statement in split_statements(text):
        assign = ASSIGN.match(statement)
        if assign:
            row = db.execute('SELECT ' + assign.group(2), params).fetchone()
            params[assign.group(1)] = row[0] if row else None
            continue
        cursor = db.execute(statement, params)
        if cursor.description:
            rows = cursor.fetchall()
            out += result_set(cursor, rows) + done(0x01, len(rows), 0xFF if in_proc else 0xFD, 0xC1)
        else:
            out += done(0x01, cursor.rowcount, 0xFF if in_proc else 0xFD)
    return out


def run_batch(db, text):
    """Keeps a CREATE PROCEDURE by name, or runs the batch; the last DONE token loses its MORE bit."""
    procedure = CREATE_PROC.match(text)
    if procedure:
        PROCEDURES[procedure_key(procedure.group(1))] = procedure.group(2)
        return done()
    tokens = run(db, text, {})
    if not tokens:
        return done()
    status = struct.unpack('<H', tokens[-12:-10])[0] & ~0x01
    return tokens[:-12] + struct.pack('<H', status) + tokens[-10:]


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in backed by SQLite')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--init', help='SQL file whose batches, split by GO, set up the database')
    args = parser.parse_args()
    folder = tempfile.TemporaryDirectory()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # so that the folder is removed
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Session, bind_and_activate=False)
    server.allow_reuse_address = server.daemon_threads = True
    server.path = os.path.join(folder.name, 'database.sqlite')
    db = sqlite3.connect(server.path, isolation_level=None)
    db.execute('PRAGMA journal_mode=WAL')
    if args.init:
        with open(args.init, encoding='utf-8-sig') as f:
            for text in re.split(r'^\s*GO\s*$', f.read(), flags=re.M | re.I):
                run_batch(db, text)
    db.close()
    server.server_bind()
    server.server_activate()
    print('sqlserver.py listening on 127.0.0.1:%d' % args.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
