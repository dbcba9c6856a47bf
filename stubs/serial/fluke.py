"""Stand-in for the Fluke dosimetry meter ("Tracker") that FlukeHandler talks to over RS-232.

Starts `socat pty,raw,echo=0,link=DIR/COM<n> pty,raw,echo=0,link=DIR/fluke` and plays the meter on
the "fluke" end; the program opens DIR/COM<n> (run it with DIR as working folder and
LD_PRELOAD=ptyshim.so). Prints every command it receives. Commands, as FlukeHandler writes them:
  R<reg>\\r      read a register: answers its value and "\\r". Register 169 is the displayed
                 reading: the next value of readings[<register 167>] from the data file.
  W<reg> <v>\\r  write a register (167 = measurement mode: 1 constancy, 2 percent of center).
  Z              reset: the display starts again at the first reading.
  A T U G M + ?  front-panel keys ("Ä" arrives as "?"): logged, no answer.
Data file (JSON): {"registers": {"<reg>": value, ...}, "readings": {"<mode>": [value, ...]}}.
Usage: python3 fluke.py DIR [--port 7] [--data fluke.json]
"""
import argparse, json, os, signal, subprocess, sys, time

ap = argparse.ArgumentParser()
ap.add_argument("dir")
ap.add_argument("--port", default="7")
ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "fluke.json"))
args = ap.parse_args()
with open(args.data) as f:
    data = json.load(f)
registers = {k: str(v) for k, v in data["registers"].items()}
readings = {k: [str(x) for x in v] for k, v in data["readings"].items()}
shown = 0  # how many readings the display has shown since the last reset

link, port = os.path.join(args.dir, "fluke"), os.path.join(args.dir, "COM" + args.port)
for p in (link, port):
    if os.path.lexists(p):
        os.remove(p)
socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + port, "pty,raw,echo=0,link=" + link])
while not (os.path.exists(link) and os.path.exists(port)):
    time.sleep(0.05)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # so the finally below ends socat
fd = os.open(link, os.O_RDWR | os.O_NOCTTY)
print("ready", port, flush=True)


def answer(command):
    global shown
    print("received", repr(command), flush=True)
    if command == "Z":
        shown = 0
    elif command.startswith("W"):
        reg, _, value = command[1:].partition(" ")
        registers[reg] = value
    elif command.startswith("R"):
        reg = command[1:]
        if reg == "169":
            values = readings.get(registers.get("167", "1"), [])
            value = values[shown % len(values)] if values else ""
            shown += 1
        else:
            value = registers.get(reg, "")
        os.write(fd, (value + "\r").encode("latin-1"))
        print("sent", repr(value), flush=True)


try:
    pending = ""
    while True:
        chunk = os.read(fd, 256).decode("latin-1")
        for c in chunk:
            if pending or c in "RW":
                pending += c
                if c == "\r":
                    answer(pending[:-1])
                    pending = ""
            else:
                answer(c)
finally:
    socat.terminate()
