"""Stand-in for the BeamChecker Pro vendor server that BeamCheckerProHandler (the current EquipmentHub) calls over HTTP.

Listens on 127.0.0.1:PORT and answers one URL path (--path, default "/"; the program's
databasePath is http://127.0.0.1:PORT/PATH). Every request must carry the header
X-SI-CIS-API-KEY equal to --key (the program's databasePassword), else 401.
  GET  -> 405 (the handler's connection check counts that as "Yes").
  PUT {"startDate", "endDate", "serial"} -> JSON array of the measurements in the data file whose
       serial equals "serial" (an empty serial matches all) and whose measurementDate lies in
       [startDate, endDate]; a date without a time ends at the end of that day. The handler
       forwards this body for a download and groups its "baselines" for the baseline list.
The data file is read on every request. Usage: python3 server.py PORT KEY [--data F] [--path P]
"""
import argparse, json, os
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("port", type=int)
ap.add_argument("key")
ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
ap.add_argument("--path", default="/")
args = ap.parse_args()


def parse_date(text, end):
    d = datetime.fromisoformat(text)
    if d.tzinfo:
        d = d.astimezone(timezone.utc).replace(tzinfo=None)
    if end and len(text) == 10:
        d += timedelta(days=1, microseconds=-1)
    return d


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=""):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json" if status == 200 else "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def allowed(self):
        if self.path.rstrip("/") != args.path.rstrip("/"):
            self.reply(404, "No route for " + self.path)
        elif self.headers.get("X-SI-CIS-API-KEY") != args.key:
            self.reply(401, "Invalid API key")
        else:
            return True
        return False

    def do_GET(self):
        if self.allowed():
            self.reply(405, "Use PUT")

    def do_PUT(self):
        if not self.allowed():
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print("PUT", body.decode(errors="replace"), flush=True)
        try:
            req = json.loads(body)
            start, end = parse_date(req["startDate"], False), parse_date(req["endDate"], True)
            serial = req.get("serial") or ""
        except (ValueError, KeyError, TypeError) as e:
            return self.reply(400, "Bad request: " + repr(e))
        with open(args.data) as f:
            measurements = json.load(f)
        found = [m for m in measurements if (not serial or m["serial"] == serial)
                 and start <= parse_date(m["measurementDate"], False) <= end]
        self.reply(200, json.dumps(found))


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
