#!/usr/bin/env python3
"""Stand-in for the hosts the two programs talk to (they can't be had here).

- Web server on 127.0.0.1:80, for update.example (ft.ini and the updater's package),
  cdn.game-portal.example (/bf/patch/download<N>.zip, bflauncher<N>.zip) and
  www.game-portal.example (news page): static files from stubs/www, with Range requests.
- Patch server on 127.0.0.1:18889 (the launcher's ClientSocket peer): reads a line
  "<launcherVer> <gameVer>", answers "LAUNCHER <newest>" (highest N of bflauncher<N>.zip)
  and, when the client's launcher is the newest, "PATCH <v> ..." (each download<N>.zip above gameVer).
"""
import http.server, os, re, socketserver, threading

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
PATCH = os.path.join(ROOT, "bf", "patch")


class Web(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kw):
        super().__init__(*args, directory=ROOT, **kw)

    def do_GET(self):
        path = self.translate_path(self.path)
        m = re.match(r"bytes=(\d+)-$", self.headers.get("Range", ""))
        if not m or not os.path.isfile(path):
            return super().do_GET()
        with open(path, "rb") as f:
            data = f.read()
        start = int(m.group(1))
        self.send_response(206)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])


def versions(prefix):
    names = os.listdir(PATCH) if os.path.isdir(PATCH) else []
    return sorted(int(m.group(1)) for m in (re.match(prefix + r"(\d+)\.zip$", n) for n in names) if m)


class Patch(socketserver.StreamRequestHandler):
    def handle(self):
        launcher, game = (int(x) for x in self.rfile.readline().split())
        newest = max(versions("bflauncher") or [0])
        self.wfile.write(b"LAUNCHER %d\n" % newest)
        if launcher >= newest:
            missing = [v for v in versions("download") if v > game]
            self.wfile.write(("PATCH " + " ".join(map(str, missing)) + "\n").encode())


socketserver.ThreadingTCPServer.allow_reuse_address = True
patch = socketserver.ThreadingTCPServer(("127.0.0.1", 18889), Patch)
threading.Thread(target=patch.serve_forever, daemon=True).start()
http.server.ThreadingHTTPServer.allow_reuse_address = True
http.server.ThreadingHTTPServer(("127.0.0.1", 80), Web).serve_forever()
