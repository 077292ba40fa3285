#!/usr/bin/env python3
# The hosts of the network lab (stubs/lab.sh): listens on each ADDRESS:PORT given. On port 445 of a
# peer PC of $FAKEPC/lan.json (read at each request, so a run or test may edit it) it stands in for
# that PC's file sharing, in the line protocol of stubs/bin/net: "INFO" -> "NAME <name>";
# "SHARES<TAB>user<TAB>password" -> "OK USER|GUEST" and one line per share (name, type, remark,
# flags), or "ERR <code>" (5: a login is needed, 1326: wrong user or password). On UDP port 53 it is
# the run's nameserver: A queries for the names of $FAKEPC/net/dns (hosts lines) get their address,
# other names "no such name". Every other address and TCP port (the internet host's 53 and 443,
# this PC's own 445) accepts and closes.
import json, os, socketserver, struct, sys, threading


def peer(addr):
    try:
        with open(os.path.join(os.environ["FAKEPC"], "lan.json"), encoding="utf-8") as f:
            return next((p for p in json.load(f)["Peers"] if p["Address"] == addr), None)
    except (OSError, ValueError, KeyError):
        return None


def answer(p, line):
    w = line.rstrip("\r\n").split("\t")
    if w[0] == "INFO":
        return ["NAME " + p["Name"]]
    if w[0] != "SHARES":
        return ["ERR 50"]
    user, password = (w + ["", ""])[1:3]
    users = {k.lower(): v for k, v in p.get("Users", {}).items()}
    if user.lower() in users and users[user.lower()] == password:
        auth = "USER"
    elif p.get("Guest") and not (user.lower() in users):
        auth = "GUEST"
    else:
        return ["ERR %d" % (5 if not user else 1326)]
    return ["OK " + auth] + ["%s\t%d\t%s\t%s" % (s["Name"], s["Type"], s.get("Remark", ""), "pipe" if s.get("NamedPipeRpc") else "")
                            for s in p["Shares"]]


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        addr, port = self.request.getsockname()[:2]
        p = peer(addr) if port == 445 else None
        if not p:
            return
        self.request.settimeout(5)
        try:
            line = self.rfile.readline().decode("utf-8")
        except OSError:
            return
        if line:
            self.wfile.write(("\n".join(answer(p, line)) + "\n").encode("utf-8"))


class Dns(socketserver.BaseRequestHandler):
    def handle(self):
        q, sock = self.request
        end = q.index(b"\0", 12) + 5
        qtype = struct.unpack(">H", q[end - 4:end - 2])[0]
        addr = names().get(label_name(q[12:end - 4]).lower())
        answer = struct.pack(">HHHIH4s", 0xC00C, 1, 1, 60, 4, bytes(map(int, addr.split(".")))) if addr and qtype == 1 else b""
        head = struct.pack(">HHHHHH", struct.unpack(">H", q[:2])[0], 0x8180 | (0 if addr else 3), 1, 1 if answer else 0, 0, 0)
        sock.sendto(head + q[12:end] + answer, self.client_address)


def label_name(b):
    out = []
    while b and b[0]:
        out.append(b[1:1 + b[0]].decode("ascii", "replace"))
        b = b[1 + b[0]:]
    return ".".join(out)


def names():
    try:
        with open(os.path.join(os.environ["FAKEPC"], "net", "dns"), encoding="utf-8") as f:
            return {n.lower(): w[0] for w in (l.split() for l in f) if w for n in w[1:]}
    except OSError:
        return {}


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


for a in sys.argv[1:]:
    host, port = a.rsplit(":", 1)
    threading.Thread(target=Server((host, int(port)), Handler).serve_forever, daemon=True).start()
    if port == "53":
        threading.Thread(target=socketserver.UDPServer((host, 53), Dns).serve_forever, daemon=True).start()
print("ready", flush=True)
threading.Event().wait()
