#!/usr/bin/env python3
# Stands in for Microsoft SQL Server, speaking enough TDS 7.4 for Mono's SqlClient: PRELOGIN (no TLS),
# LOGIN7 with a SQL login, SQL batches and RPC sp_executesql with parameters, result sets and errors.
# The statements run on SQLite files, one set per database name, in a data folder:
#
#   python3 tds_server.py PORT DATA_FOLDER USER PASSWORD      (PORT 0 picks a free port)
#
# It prints "tds_server listening on 127.0.0.1:<port>" once it accepts connections.
# Data folder layout (names match case-insensitively; a zero-byte file is an empty SQLite database):
#   <Database>.sqlite            tables without a schema or in dbo (DQA3_TEMPLATE, [dbo].[Linacs], ...)
#   <Database>.<schema>.sqlite   tables of that schema, ATTACHed as <schema> (measurement.Integrals, ...)
# A login whose Initial Catalog has no <Database>.sqlite fails with error 4060; wrong user or password
# fails with error 18456. Tables may be created and filled through the server itself (CREATE TABLE,
# parameterised INSERT) or with any SQLite tool. The declared column type picks the type sent back:
# BIT -> bit, BIGINT -> bigint, INT/INTEGER -> int, REAL/FLOAT -> float, DATETIME/DATETIME2/DATE ->
# datetime2, UNIQUEIDENTIFIER -> uniqueidentifier; other columns and expressions go by the value.
# Parameters are bound as SQLite values: DateTime as text 'YYYY-MM-DD HH:MM:SS[.ffffff]', Date as
# 'YYYY-MM-DD', Guid as lowercase text, bool as 0/1; store dates and GUIDs in that form so that
# comparisons with parameters match.
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys
import uuid

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS


class Big(int):
    pass


def to_datetime(raw):
    value = datetime.datetime.fromisoformat(raw.decode().strip())
    return value.replace(tzinfo=None)


for _name in ('DATETIME', 'DATETIME2', 'DATE', 'SMALLDATETIME'):
    sqlite3.register_converter(_name, to_datetime)
for _name in ('FLOAT', 'REAL', 'DOUBLE'):
    sqlite3.register_converter(_name, float)
sqlite3.register_converter('BIT', lambda raw: raw.strip().lower() not in (b'0', b'0.0', b'false', b''))
sqlite3.register_converter('BIGINT', lambda raw: Big(int(raw)))
sqlite3.register_converter('UNIQUEIDENTIFIER',
                           lambda raw: uuid.UUID(bytes_le=raw) if len(raw) == 16 else uuid.UUID(raw.decode()))


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.severity = number, severity


# ---- token builders ------------------------------------------------------------------------------

def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(data) // 2) + data


def env_change(kind, new, old=b'\x00'):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def error_token(number, message, severity=16):
    body = (struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar('tds_server')
            + b_varchar('') + struct.pack('<i', 1))
    return b'\xaa' + struct.pack('<H', len(body)) + body


def done(token=0xFD, status=0, command=0xC1, count=0):
    return struct.pack('<BHHQ', token, status, command, count)


TYPE_INFO = {'int4': b'\x26\x04', 'int8': b'\x26\x08', 'flt': b'\x6d\x08', 'bit': b'\x68\x01',
             'dt2': b'\x2a\x07', 'guid': b'\x24\x10', 'str': b'\xe7\x40\x1f' + COLLATION}


def column_kind(values):
    values = [v for v in values if v is not None]
    if not values:
        return 'str'
    first = values[0]
    if isinstance(first, bool):
        return 'bit'
    if isinstance(first, (int, float)):
        if any(isinstance(v, float) for v in values):
            return 'flt'
        if isinstance(first, Big) or any(not -2 ** 31 <= v < 2 ** 31 for v in values):
            return 'int8'
        return 'int4'
    if isinstance(first, datetime.datetime):
        return 'dt2'
    if isinstance(first, uuid.UUID):
        return 'guid'
    return 'str'


def encode_value(kind, value):
    if kind == 'str':
        data = None if value is None else str(value).encode('utf-16-le')
        return b'\xff\xff' if data is None else struct.pack('<H', len(data)) + data
    if value is None:
        return b'\x00'
    if kind == 'int4':
        return b'\x04' + struct.pack('<i', int(value))
    if kind == 'int8':
        return b'\x08' + struct.pack('<q', int(value))
    if kind == 'flt':
        return b'\x08' + struct.pack('<d', float(value))
    if kind == 'bit':
        return b'\x01' + (b'\x01' if value else b'\x00')
    if kind == 'guid':
        return b'\x10' + value.bytes_le
    ticks = (value.hour * 3600 + value.minute * 60 + value.second) * 10 ** 7 + value.microsecond * 10
    return b'\x08' + ticks.to_bytes(5, 'little') + (value.toordinal() - 1).to_bytes(3, 'little')


def result_set(names, rows):
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(names))]
    meta = b'\x81' + struct.pack('<H', len(names)) + b''.join(
        struct.pack('<IH', 0, 1) + TYPE_INFO[kind] + b_varchar(name) for kind, name in zip(kinds, names))
    return meta + b''.join(b'\xd1' + b''.join(encode_value(k, v) for k, v in zip(kinds, row)) for row in rows)


# ---- parameter decoding (RPC) ----------------------------------------------------------------------

def read_value(p, pos):
    """Reads TYPE_INFO and value of one RPC parameter; returns a value sqlite can bind and the new pos."""
    kind = p[pos]
    if kind in (0x26, 0x68, 0x6D, 0x6F, 0x24):  # INTN BITN FLTN DATETIMN GUID
        size = p[pos + 2]
        raw, pos = p[pos + 3:pos + 3 + size], pos + 3 + size
        if size == 0:
            return None, pos
        if kind == 0x26:
            return int.from_bytes(raw, 'little', signed=True), pos
        if kind == 0x68:
            return int(raw[0] != 0), pos
        if kind == 0x6D:
            return struct.unpack('<d' if size == 8 else '<f', raw)[0], pos
        if kind == 0x24:
            return str(uuid.UUID(bytes_le=raw)), pos
        if size == 8:
            days, ticks = struct.unpack('<iI', raw)
            moment = datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        else:
            days, minutes = struct.unpack('<HH', raw)
            moment = datetime.timedelta(days=days, minutes=minutes)
        return str(datetime.datetime(1900, 1, 1) + moment), pos
    if kind == 0x28:  # DATEN
        size = p[pos + 1]
        raw, pos = p[pos + 2:pos + 2 + size], pos + 2 + size
        days = datetime.timedelta(days=int.from_bytes(raw, 'little'))
        return (datetime.date(1, 1, 1) + days).isoformat() if size else None, pos
    if kind == 0x63:  # NTEXT (SqlClient sends a long statement as NTEXT)
        pos += 10
        size = struct.unpack_from('<i', p, pos)[0]
        raw, pos = (None, pos + 4) if size < 0 else (p[pos + 4:pos + 4 + size], pos + 4 + size)
    elif kind == 0xE7:  # NVARCHAR
        pos += 8
        size = struct.unpack_from('<H', p, pos)[0]
        raw, pos = (None, pos + 2) if size == 0xFFFF else (p[pos + 2:pos + 2 + size], pos + 2 + size)
    else:
        raise SqlError(8016, 'tds_server: parameter type 0x%02X is not supported' % kind)
    if raw is None:
        return raw, pos
    return raw.decode('utf-16-le'), pos


# ---- T-SQL to SQLite ---------------------------------------------------------------------------------

def to_sqlite(sql, database):
    sql = re.sub(r'\[([^\]]*)\]', r'"\1"', sql)
    # three-part names of the current database and the dbo schema both mean SQLite's main database
    sql = re.sub(r'(?:"?%s"?\s*\.\s*)?"?\bdbo\b"?\s*\.\s*' % re.escape(database), '', sql, flags=re.I)
    return sql


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.packet_size, self.db, self.database = 4096, None, ''
        while True:
            message = self.read_message()
            if message is None:
                break
            kind, data = message
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                reply, ok = self.login(data)
                self.send(reply)
                if not ok:
                    break
            elif kind in (0x01, 0x03):
                self.send(self.answer(kind, data[struct.unpack_from('<I', data)[0]:]))
        if self.db is not None:
            self.db.close()

    def read_message(self):
        kind, payload = None, b''
        while True:
            header = self.read_exact(8)
            if header is None:
                return None
            kind, status, length = struct.unpack('>BBH', header[:4])
            body = self.read_exact(length - 8)
            if body is None:
                return None
            payload += body
            if status & 0x01:
                return kind, payload

    def read_exact(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data):
        step, packet = self.packet_size - 8, 1
        for start in range(0, max(len(data), 1), step):
            part = data[start:start + step]
            last = start + step >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(part) + 8, 0, packet % 256, 0) + part)
            packet += 1

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, p):
        def field(index):
            offset, count = struct.unpack_from('<HH', p, 36 + 4 * index)
            return p[offset:offset + 2 * count]
        user = field(1).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(2)).decode('utf-16-le')
        database = field(8).decode('utf-16-le') or 'master'
        self.packet_size = min(max(struct.unpack_from('<I', p, 8)[0] or 4096, 512), 32767)
        if (user, password) != (LOGIN_USER, LOGIN_PASSWORD):
            return error_token(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x02, 0), False
        files = {name.lower(): name for name in os.listdir(DATA_FOLDER) if name.lower().endswith('.sqlite')}
        main = files.get(database.lower() + '.sqlite')
        if main is None and database.lower() != 'master':
            message = 'Cannot open database "%s" requested by the login. The login failed.' % database
            return error_token(4060, message, 11) + done(0xFD, 0x02, 0), False
        self.database = database
        self.db = sqlite3.connect(os.path.join(DATA_FOLDER, main) if main else ':memory:', isolation_level=None,
                                  detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
        prefix = database.lower() + '.'
        for lower, name in sorted(files.items()):
            if lower.startswith(prefix) and lower.count('.') == 2:
                self.db.execute('ATTACH DATABASE ? AS "%s"' % name[len(prefix):-7], (os.path.join(DATA_FOLDER, name),))
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0x07, 0xD0])
        return (env_change(1, b_varchar(database), b_varchar('master'))
                + env_change(7, bytes([5]) + COLLATION)
                + env_change(4, b_varchar(str(self.packet_size)), b_varchar('4096'))
                + b'\xad' + struct.pack('<H', len(ack)) + ack + done(0xFD, 0, 0)), True

    def answer(self, kind, p):
        rpc = kind == 0x03
        try:
            if not rpc:
                return self.execute(p.decode('utf-16-le'), {}, 0xFD)
            name_len = struct.unpack_from('<H', p)[0]
            if name_len == 0xFFFF:
                proc, pos = struct.unpack_from('<H', p, 2)[0], 6
            else:
                proc, pos = p[2:2 + 2 * name_len].decode('utf-16-le').lower(), 4 + 2 * name_len
            if proc not in (10, 'sp_executesql'):
                raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
            values = []
            while pos < len(p) and p[pos] not in (0x80, 0xFF):
                param_name = p[pos + 1:pos + 1 + 2 * p[pos]].decode('utf-16-le')
                value, pos = read_value(p, pos + 2 + 2 * p[pos])
                values.append((param_name, value))
            params = {name.lstrip('@'): value for name, value in values[2:]}
            return self.execute(values[0][1], params, 0xFF) + b'\x79' + struct.pack('<i', 0) + done(0xFE, 0, 0xE0)
        except SqlError as e:
            return error_token(e.number, str(e), e.severity) + done(0xFE if rpc else 0xFD, 0x02)
        except Exception as e:  # SQLite errors, and values that do not fit the column's type
            text = str(e)
            number = 208 if 'no such table' in text else 207 if 'no such column' in text else 102
            return error_token(number, 'tds_server (SQLite): ' + text) + done(0xFE if rpc else 0xFD, 0x02)

    def execute(self, sql, params, done_token):
        more = 0x01 if done_token == 0xFF else 0
        cursor = self.db.execute(to_sqlite(sql, self.database), params)
        if cursor.description is None:
            count = max(cursor.rowcount, 0)
            return done(done_token, more | (0x10 if cursor.rowcount >= 0 else 0), 0xC3, count)
        rows = cursor.fetchall()
        return result_set([d[0] for d in cursor.description], rows) + done(done_token, more | 0x10, 0xC1, len(rows))


if __name__ == '__main__':
    if len(sys.argv) != 5:
        sys.exit('usage: tds_server.py PORT DATA_FOLDER USER PASSWORD')
    DATA_FOLDER, LOGIN_USER, LOGIN_PASSWORD = sys.argv[2], sys.argv[3], sys.argv[4]
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session) as server:
        print('tds_server listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
        server.serve_forever()
