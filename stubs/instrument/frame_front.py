"""Stand-in for the measuring instrument's base unit over USB and Bluetooth: its frame protocol,
serving the file store of store.py. Started by `http_front.py --frame-port N` (one process, one
store for HTTP and frames) or alone: `frame_front.py --frame-port N [--files DIR]`.

Link socket (TCP 127.0.0.1, port from --frame-port or INSTRUMENT_FRAME_PORT): each connection is one
link, i.e. one host connected to the unit; the USB and Bluetooth link stand-ins open them. Both
directions carry records: 2-byte big-endian length, then the bytes.
  host -> unit  one block as the host's link device wrote it, without a HID report id, padding
                included: [counter][0][lenHi][lenLo][cmdHi][cmdLo][params, big-endian]
  unit -> host  one frame, unpadded: [info: bits 0-3 counter, bit 6 ack requested][0][lenHi][lenLo]
                [payload]; never longer than the longest block the host sent on the link (64 over
                USB, 1024 over Bluetooth), so the link stand-in pads it to its report length.
A reply payload is [cmdHi][cmdLo][error][params], an event payload [evtHi][evtLo][params].
  HostReady 521         -> event DeviceReady 772; from then on the link gets the unit's pushes
  SetAck 538 (ushort s) -> reply; then the unit asks for an ack (info bit 6) at most once per s
                           seconds and drops the link if no Ack 541 frame answers within s seconds
  SetAccessMode 756     -> reply
  ReadFile 514 (UTF-8 name) -> reply (error 5: no such file), then events StartOfFile 769 (uint32
                           length), FileData 770 (data)..., EndOfFile 771 (uint32 CRC-32)
  OpenWrite 518 (name + uint32 length) -> reply (error 3: busy, a file is already open)
  WriteNext 519 (data)  -> no reply
  CloseFile 520 (uint32 CRC-32) -> reply (error 1: length or CRC wrong, or refused by the store);
                           the file is written to the store
  any other command     -> reply with error 1
Pushed files (probe state, probe settings, measurement) go to every ready link as AsyncStartOfFile
773 (name + uint32 length), AsyncFileData 774 (data)..., AsyncEndOfFile 775 (uint32 CRC-32).
"""
import argparse
import os
import socket
import struct
import threading
import time
import zlib

from store import Store

READ_FILE, OPEN_WRITE, WRITE_NEXT, CLOSE_FILE, HOST_READY, SET_ACK, ACK, SET_ACCESS_MODE = (
    514, 518, 519, 520, 521, 538, 541, 756)
START_OF_FILE, FILE_DATA, END_OF_FILE, DEVICE_READY, ASYNC_START, ASYNC_DATA, ASYNC_END = range(769, 776)
OK, FAILED, BUSY, NOT_FOUND = 0, 1, 3, 5


def recv_exact(sock, n):
    data = b""
    while len(data) < n:
        part = sock.recv(n - len(data))
        if not part:
            raise EOFError
        data += part
    return data


class Link:
    def __init__(self, front, sock):
        self.front, self.sock = front, sock
        self.lock = threading.Lock()
        self.counter = 0
        self.frame_len = 64      # the longest block the host has sent
        self.ready = False       # the host sent HostReady
        self.ack_interval = 0    # seconds, from SetAck
        self.ack_asked = None    # when the unanswered ack request went out
        self.ack_next = 0
        self.writing = None      # [name, length, data] between OpenWrite and CloseFile

    def send(self, payload):
        with self.lock:
            info = self.counter
            now = time.monotonic()
            if self.ack_interval and self.ack_asked is None and now >= self.ack_next:
                info |= 0x40
                self.ack_asked, self.ack_next = now, now + self.ack_interval
            frame = bytes([info, 0]) + struct.pack(">H", len(payload)) + payload
            self.sock.sendall(struct.pack(">H", len(frame)) + frame)
            self.counter = (self.counter + 1) % 16

    def reply(self, cmd, error):
        self.send(struct.pack(">HB", cmd, error))

    def event(self, evt, params=b""):
        self.send(struct.pack(">H", evt) + params)

    def transfer(self, data, start, chunk, end, name=b""):
        self.event(start, name + struct.pack(">I", len(data)))
        size = self.frame_len - 6
        for i in range(0, len(data), size):
            self.event(chunk, data[i:i + size])
        self.event(end, struct.pack(">I", zlib.crc32(data)))

    def run(self):
        try:
            while True:
                block = recv_exact(self.sock, struct.unpack(">H", recv_exact(self.sock, 2))[0])
                self.frame_len = max(self.frame_len, len(block))
                msg = block[4:4 + struct.unpack(">H", block[2:4])[0]]
                if len(msg) >= 2:
                    self.command(struct.unpack(">H", msg[:2])[0], msg[2:])
        except (OSError, EOFError, struct.error):
            pass
        finally:
            self.front.drop(self)

    def command(self, cmd, params):
        store = self.front.store
        if cmd == ACK:
            self.ack_asked = None
        elif cmd == HOST_READY:
            self.ready = True
            self.event(DEVICE_READY)
        elif cmd == SET_ACK:
            self.reply(cmd, OK)
            self.ack_interval = struct.unpack(">H", params[:2])[0]
        elif cmd == SET_ACCESS_MODE:
            self.reply(cmd, OK)
        elif cmd == READ_FILE:
            data = store.read(params.decode("utf-8"))
            self.reply(cmd, NOT_FOUND if data is None else OK)
            if data is not None:
                self.transfer(data, START_OF_FILE, FILE_DATA, END_OF_FILE)
        elif cmd == OPEN_WRITE:
            if self.writing:
                return self.reply(cmd, BUSY)
            self.writing = [params[:-4].decode("utf-8"), struct.unpack(">I", params[-4:])[0], bytearray()]
            self.reply(cmd, OK)
        elif cmd == WRITE_NEXT:
            if self.writing:
                self.writing[2] += params
        elif cmd == CLOSE_FILE:
            w, self.writing = self.writing, None
            if w is None or len(w[2]) != w[1] or zlib.crc32(w[2]) != struct.unpack(">I", params[:4])[0]:
                return self.reply(cmd, FAILED)
            try:
                store.write(w[0], bytes(w[2]))
            except KeyError:
                return self.reply(cmd, FAILED)
            self.reply(cmd, OK)
        else:
            self.reply(cmd, FAILED)


class FrameFront:
    def __init__(self, store, port):
        self.store = store
        self.links = []
        self.lock = threading.Lock()
        self.server = socket.create_server(("127.0.0.1", port))
        threading.Thread(target=self.accept, daemon=True).start()
        threading.Thread(target=self.push, daemon=True).start()

    def accept(self):
        while True:
            link = Link(self, self.server.accept()[0])
            with self.lock:
                self.links.append(link)
            threading.Thread(target=link.run, daemon=True).start()

    def drop(self, link):
        with self.lock:
            if link in self.links:
                self.links.remove(link)
        link.sock.close()

    def ready_links(self):
        """The links whose host sent HostReady; drops those that left an ack request unanswered."""
        now = time.monotonic()
        with self.lock:
            for link in self.links:
                if link.ack_asked is not None and now - link.ack_asked > link.ack_interval:
                    try:
                        link.sock.shutdown(socket.SHUT_RDWR)
                    except OSError:
                        pass
            return [link for link in self.links if link.ready]

    def push(self):
        # Takes pushed files from the store only while a host is ready to receive them.
        while True:
            if not self.ready_links():
                time.sleep(0.5)
                continue
            pushed = self.store.next_push(0.5)
            for link in self.ready_links() if pushed else []:
                try:
                    link.transfer(pushed[1], ASYNC_START, ASYNC_DATA, ASYNC_END, pushed[0].encode("utf-8"))
                except OSError:
                    pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--frame-port", type=int, default=int(os.environ.get("INSTRUMENT_FRAME_PORT", 0)))
    p.add_argument("--files")
    a = p.parse_args()
    FrameFront(Store(a.files), a.frame_port)
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
