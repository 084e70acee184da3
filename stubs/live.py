#!/usr/bin/env python3
"""Stand-in for the FM2 Live online server and for the GitHub releases API, on 127.0.0.1.
Usage: live.py PORT [DATA_DIR]. Players come from players.txt beside this file; reports and logs
are kept in DATA_DIR (a temporary folder when none is given). The latest release is release.json
beside this file."""
import http.server, json, os, sys, tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1])
DATA = sys.argv[2] if len(sys.argv) > 2 else tempfile.mkdtemp(prefix="fm2-live-")


def players():
    found = []
    with open(os.path.join(HERE, "players.txt"), encoding="utf-8") as f:
        for line in f:
            parts = line.strip().split(" ", 2)
            if len(parts) == 3 and not line.startswith("#"):
                found.append((parts[0].upper(), parts[1] == "1", parts[2]))
    return found


def keep(kind, text):
    folder = os.path.join(DATA, kind)
    os.makedirs(folder, exist_ok=True)
    n = len(os.listdir(folder)) + 1
    with open(os.path.join(folder, "%d.json" % n), "w", encoding="utf-8") as f:
        f.write(text)
    return n


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, text, status=200, kind="text/plain"):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if self.path == "/":
            self.answer("FM2 Live (stand-in server)\n")
        elif len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            with open(os.path.join(HERE, "release.json"), encoding="utf-8") as f:
                self.answer(f.read(), kind="application/json")
        elif len(parts) == 2 and parts[0] == "reports" and os.path.isfile(os.path.join(DATA, "reports", parts[1] + ".json")):
            with open(os.path.join(DATA, "reports", parts[1] + ".json"), encoding="utf-8") as f:
                self.answer(f.read(), kind="application/json")
        else:
            self.answer("not found\n", 404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        lines = [l.strip() for l in body.split("\n") if l.strip()]
        if self.path == "/players/check":
            name, xuid = (lines + ["", ""])[:2]
            taken = any(p[2].lower() == name.lower() and p[0] != xuid.upper() for p in players())
            self.answer("taken" if taken else "free")
        elif self.path == "/players/online":
            wanted = {l.upper() for l in lines}
            self.answer("\n".join(p[0] for p in players() if p[1] and p[0] in wanted))
        elif self.path == "/players/find":
            match = [p for p in players() if p[2].lower() == body.strip().lower()]
            self.answer("player %s name %s" % (match[0][0], match[0][2]) if match else "unknown")
        elif self.path == "/reports":
            n = keep("reports", body)
            self.answer("http://127.0.0.1:%d/reports/%d" % (PORT, n))
        elif self.path == "/logs":
            keep("logs", body)
            self.answer("kept")
        else:
            self.answer("not found\n", 404)


print("FM2 Live stand-in on 127.0.0.1:%d, data in %s" % (PORT, DATA), flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
