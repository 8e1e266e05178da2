#!/usr/bin/env python3
"""Stand-in for the vendor's licence server, for local runs and tests.

It always refuses: every POST is answered with {"ok": false, "message": ...} naming the action and
the key it refused. Usage: license-server.py PORT (binds 127.0.0.1)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = {k: v[0] for k, v in parse_qs(body).items()}
        message = f"Licence refused: action {form.get('action', '?')}, key {form.get('license_key', '')}"
        data = json.dumps({"ok": False, "message": message}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
