"""Stand-in for the measuring instrument's base unit over the network: its HTTP API and its UDP
discovery answer, serving the file store of store.py.

HTTP (all of this machine's addresses, port from --port or INSTRUMENT_HTTP_PORT, default 8080):
  GET /any/file          the stored file, 404 when missing
  POST /any/file         stores the body (e.g. /keepalive.xml, /settings/probesettings.xml);
                         POST /measurement/store stores the live measurement into the current session
  GET /events            poll: a pushed file (body, Location header = its path), or an empty
                         body when nothing was pushed within 10 ms
  POST /_control/probe?status=Ready          changes the probe state (any attribute) and pushes it
  POST /_control/measure?Dose=1.25%20mGy     the probe measures these values; pushes the measurement
Discovery (UDP, port from --udp-port or INSTRUMENT_UDP_PORT, default 2014, 0 = off): answers "*" sent
to any of this machine's addresses (broadcast included) with the unit's name from identity.xml.
Frames (TCP, port from --frame-port or INSTRUMENT_FRAME_PORT, default 0 = off): the USB/Bluetooth frame
protocol of frame_front.py from the same store.
--files DIR serves that folder in place; without it a temporary copy of files/ is served.
Prints "ready" once listening.
"""
import argparse
import os
import socket
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from frame_front import FrameFront
from store import Store


class Handler(BaseHTTPRequestHandler):
    store = None

    def answer(self, code, body=b"", location=None):
        self.send_response(code)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/events":
            pushed = self.store.next_push(0.01)
            return self.answer(200, pushed[1], pushed[0]) if pushed else self.answer(200)
        data = self.store.read(self.path)
        self.answer(404) if data is None else self.answer(200, data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urllib.parse.urlsplit(self.path)
        args = dict(urllib.parse.parse_qsl(url.query))
        try:
            if url.path == "/_control/probe":
                self.store.set_probe_state(**args)
            elif url.path == "/_control/measure":
                self.store.measure(args)
            else:
                self.store.write(url.path, body)
        except KeyError as e:
            return self.answer(409, str(e).encode())
        self.answer(200)

    def log_message(self, *args):
        pass


def discovery(store, sock):
    while True:
        data, sender = sock.recvfrom(64)
        if data == b"*":
            sock.sendto(store.name().encode("utf-8"), sender)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=int(os.environ.get("INSTRUMENT_HTTP_PORT", 8080)))
    p.add_argument("--udp-port", type=int, default=int(os.environ.get("INSTRUMENT_UDP_PORT", 2014)))
    p.add_argument("--frame-port", type=int, default=int(os.environ.get("INSTRUMENT_FRAME_PORT", 0)))
    p.add_argument("--files")
    a = p.parse_args()
    Handler.store = Store(a.files)
    server = ThreadingHTTPServer(("0.0.0.0", a.port), Handler)
    if a.udp_port:
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.bind(("0.0.0.0", a.udp_port))
        threading.Thread(target=discovery, args=(Handler.store, sock), daemon=True).start()
    if a.frame_port:
        FrameFront(Handler.store, a.frame_port)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
