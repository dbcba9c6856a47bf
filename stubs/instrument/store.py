"""Stand-in for the measuring instrument's base unit: its file store.

Holds the base unit's files (identity, firmware, probe state, probe settings, sessions,
measurements, layouts, icons) in a folder and reports every file that the unit pushes to its
host (probe state, probe settings, live measurement). The transports (http_front.py and the
USB/Bluetooth frame protocol, frame_front.py) serve this store and add no behaviour of their own.
"""
import datetime
import os
import shutil
import tempfile
import threading
import uuid
import xml.etree.ElementTree as ET

FILES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files")
# Files the unit pushes to its host when they change.
PUSHED = ("/probestate/probestate.xml", "/settings/probesettings.xml", "/measurement/measurement.xml")


def now():
    return datetime.datetime.now().replace(microsecond=0).isoformat()


class Store:
    def __init__(self, root=None):
        # Without a folder the unit works on a temporary copy of the shipped files.
        if root is None:
            root = os.path.join(tempfile.mkdtemp(prefix="instrument-"), "files")
            shutil.copytree(FILES, root)
        self.root = root
        self.started = now()
        self.cond = threading.Condition()
        self.pending = []   # pushed files nobody was waiting for
        self.waiters = []   # one list per waiting host request

    def path(self, name):
        full = os.path.normpath(os.path.join(self.root, name.lstrip("/")))
        if not full.startswith(os.path.normpath(self.root) + os.sep):
            raise KeyError(name)
        return full

    def read(self, name):
        """The file's bytes, or None when it does not exist."""
        try:
            with open(self.path(name), "rb") as f:
                return f.read()
        except (OSError, KeyError):
            return None

    def write(self, name, data):
        """Stores a file sent by the host. Writing /measurement/store stores the live measurement."""
        if name == "/measurement/store":
            return self.store_measurement()
        full = self.path(name)
        os.makedirs(os.path.dirname(full), exist_ok=True)
        with open(full, "wb") as f:
            f.write(data)
        if name in PUSHED:
            self.push(name, data)

    def push(self, name, data):
        with self.cond:
            if self.waiters:
                for w in self.waiters:
                    w.append((name, data))
            else:
                self.pending.append((name, data))
            self.cond.notify_all()

    def next_push(self, timeout):
        """The next pushed (name, data), or None when nothing changed within timeout seconds."""
        with self.cond:
            if self.pending:
                return self.pending.pop(0)
            mine = []
            self.waiters.append(mine)
            self.cond.wait_for(lambda: mine, timeout)
            self.waiters = [w for w in self.waiters if w is not mine]
            return mine.pop(0) if mine else None

    def xml(self, name):
        data = self.read(name)
        return None if data is None else ET.fromstring(data)

    def write_xml(self, name, root):
        self.write(name, ET.tostring(root, encoding="utf-8"))

    def name(self):
        return self.xml("/meta/BaseUnit/identity.xml").find("Identity").get("name")

    def set_probe_state(self, **attrs):
        """A probe is plugged, unplugged or changes state: updates and pushes the probe state."""
        state = self.xml("/probestate/probestate.xml")
        for k, v in attrs.items():
            state.set(k, v)
        self.write_xml("/probestate/probestate.xml", state)

    def measure(self, values):
        """The connected probe measures: values maps item key to "number unit". Pushes the result."""
        state = self.xml("/probestate/probestate.xml")
        identity = self.xml("/meta/BaseUnit/identity.xml").find("Identity")
        m = ET.Element("Measurement", id=uuid.uuid4().hex[:8], date=now(), type=state.get("type"),
                       sensorKey=state.get("key"), sensorName=state.get("name"))
        ET.SubElement(m, "BaseUnitContext", sessionId=identity.get("serialNumber"), sessionIndex="1",
                      startDate=self.started)
        meta = ET.SubElement(m, "Metadata", key="Measurement", name="Measurement", text="")
        ET.SubElement(meta, "Metadata", key="BaseUnit", name="Base unit", text=identity.get("name"))
        for s in self.xml("/settings/probesettings.xml"):
            if s.tag != "Key":
                text = next((e.get("name") for e in s if e.get("key") == s.get("value")), s.get("value"))
                ET.SubElement(m, "Setting", name=s.get("name"), text=text + (" " + s.get("unit") if s.get("unit") else ""))
        for key, text in values.items():
            number, _, unit = text.partition(" ")
            digits = str(len(number.partition(".")[2]))
            item = ET.SubElement(m, "Item", key=key, name=key)
            for tag in ("ScaledValue", "UnscaledValue"):
                ET.SubElement(item, tag, value=number, digits=digits, unit=unit)
            ET.SubElement(item, "Metadata", key=key, name=key, text="")
        self.write_xml("/measurement/measurement.xml", m)

    def store_measurement(self):
        """Stores the live measurement into the probe's current session, starting one if needed."""
        live = self.read("/measurement/measurement.xml")
        if live is None:
            raise KeyError("no measurement to store")
        m = ET.fromstring(live)
        sessions = self.xml("/sessions/list.xml")
        last = sessions.findall("Session")[-1:]
        session = self.xml("/sessions/%s/list.xml" % last[0].get("id")) if last else None
        if session is None or session.get("probeKey") != m.get("sensorKey"):
            sid = str(max([int(s.get("id")) for s in sessions] + [0]) + 1)
            ET.SubElement(sessions, "Session", id=sid, date=m.get("date"))
            self.write_xml("/sessions/list.xml", sessions)
            session = ET.Element("Session", id=sid, probeKey=m.get("sensorKey"), probeName=m.get("sensorName"),
                                 startDate=m.get("date"))
        sid = session.get("id")
        if m.get("id") not in [e.text for e in session.findall("Measurement")]:
            ET.SubElement(session, "Measurement").text = m.get("id")
        session.set("stopDate", m.get("date"))
        self.write("/sessions/%s/%s.xml" % (sid, m.get("id")), live)
        self.write_xml("/sessions/%s/list.xml" % sid, session)
