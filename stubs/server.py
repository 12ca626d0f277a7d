#!/usr/bin/env python3
"""Stand-in for the central PrintBridge server (replaces the real ticket sync
API and the update feed). Python 3 standard library only.
  POST <any path>            ticket JSON from CloudSyncService.BuildJson
  GET  /update.json          update manifest for --installer
  GET  /PrintBridgeSetup.exe the installer bytes
  GET  <anything else>       ping answer
"""
import argparse, hashlib, json, os, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

p = argparse.ArgumentParser()
p.add_argument("--port", type=int, default=8765)
p.add_argument("--data", default="server_data.json")
p.add_argument("--token", required=True)
p.add_argument("--installer")
p.add_argument("--version", default="0.0.0")
p.add_argument("--sha256-override", help="announce this hash instead of the real one")
args = p.parse_args()

lock = threading.Lock()
installer = open(args.installer, "rb").read() if args.installer else b""
sha = args.sha256_override or hashlib.sha256(installer).hexdigest()


def load():
    if os.path.exists(args.data):
        with open(args.data, encoding="utf-8") as f:
            return json.load(f)
    return {}


def save(data):
    tmp = args.data + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)
    os.replace(tmp, args.data)


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/update.json":
            self.send(200, {"Version": args.version,
                            "Notes": "Version " + args.version + " del servidor de prueba.",
                            "Url": "http://127.0.0.1:%d/PrintBridgeSetup.exe" % args.port,
                            "Sha256": sha})
        elif self.path == "/PrintBridgeSetup.exe" and args.installer:
            self.send(200, installer, "application/octet-stream")
        else:
            self.send(200, {"status": "ok", "server": "PrintBridge stand-in"})

    def do_POST(self):
        try:
            t = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
            key = (t["agencia_nombre"], t["sistema"], t["serial"])
        except (ValueError, KeyError, TypeError):
            return self.send(400, {"status": "error", "message": "JSON invalido"})
        if t.get("token") != args.token:
            return self.send(401, {"status": "error", "message": "Token invalido"})
        t.pop("token")
        with lock:
            data = load()
            tickets = data.setdefault(key[0], {}).setdefault(key[1], {})
            old = tickets.get(key[2])
            if old is not None and old.get("anulado") == t.get("anulado"):
                return self.send(200, {"status": "error", "message": "Ticket ya existe"})
            if old is not None:
                old["anulado"] = t.get("anulado")
            else:
                tickets[key[2]] = t
            save(data)
        self.send(200, {"status": "success"})


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
