#!/usr/bin/env python3
"""Stand-in, on 127.0.0.1, for the speed-test download server (?bytes=N) and the update feed (/latest.json)."""
import os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

RECORD = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "latest.json")
CHUNK = b"\0" * 65536


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        size = parse_qs(url.query).get("bytes", [""])[0]
        try:
            if url.path == "/latest.json":
                with open(RECORD, "rb") as f: body = f.read()
                self.head(200, "application/json", len(body)); self.wfile.write(body)
            elif size.isdigit():
                n = int(size)
                self.head(200, "application/octet-stream", n)
                while n > 0: self.wfile.write(CHUNK[:n]); n -= len(CHUNK)
            else:
                self.head(404, "text/plain", 0)
        except (OSError, ConnectionError):
            self.close_connection = True

    def head(self, code, kind, length):
        self.send_response(code); self.send_header("Content-Type", kind); self.send_header("Content-Length", str(length)); self.end_headers()

    def log_message(self, *args): pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
