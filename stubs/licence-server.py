#!/usr/bin/env python3
"""Stand-in for the SilenceCut licence server, not the real one: it listens on 127.0.0.1 at the port given
on its command line, takes the POSTs of License.Post (/v1/check, /v1/activate, /v1/release: JSON with
device and key) and always refuses. It makes no key, token or signature.
Usage: python3 stubs/licence-server.py 8765"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path not in ("/v1/check", "/v1/activate", "/v1/release"):
            self.send_error(404)
            return
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        print(self.path, "device", request["device"], "key", request["key"], flush=True)
        body = json.dumps({"ok": False, "message": "Clé inconnue ou abonnement expiré."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
