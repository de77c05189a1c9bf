#!/usr/bin/env python3
"""REPLACEMENT for the Hedge web server's API, for running Hedge Setup without the real server.

    python3 stubs/server.py PORT [FOLDER]

serves on 127.0.0.1:PORT until stopped; point Hedge Setup at it with --server http://127.0.0.1:PORT.
Only what Setup calls, with the records kept in memory:
  GET    /api/v1/releases/latest?flavor=F  the newest hedge-F-CODE.apk in FOLDER, 404 when none
  GET    /releases/NAME                    that file
  POST   /api/v1/enrol                     registers a phone: 201, 422 for a bad request, 429 past 10 an hour
  DELETE /api/v1/enrol                     deletes the record of the Bearer token: 204, 401, 404
"""
import hashlib
import json
import os
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

FOLDER = None
RECORDS = {}            # device token -> record
ENROLMENTS = {}         # client address -> times of its enrolments
LOCK = threading.Lock()
EMAIL = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")
FULL = ("location", "call_log", "messages_meta", "messages_text")


def releases(flavor):
    found = []
    for name in os.listdir(FOLDER) if FOLDER else []:
        match = re.fullmatch(r"hedge-%s-(\d+)\.apk" % re.escape(flavor), name)
        if match:
            found.append((int(match.group(1)), name))
    return sorted(found)


def problems(body):
    errors = {}
    if not isinstance(body, dict):
        return {"body": ["The request must be a JSON object."]}
    for field in ("device", "settings", "monitoring_consent", "manager"):
        if not isinstance(body.get(field), dict):
            errors[field] = ["The %s field is required." % field]
    manager = body.get("manager") if isinstance(body.get("manager"), dict) else {}
    if "manager" not in errors:
        if manager.get("mode") not in ("self", "partner"):
            errors["manager.mode"] = ["The manager mode must be self or partner."]
        if not isinstance(manager.get("email"), str) or not EMAIL.match(manager["email"]):
            errors["manager.email"] = ["The manager email must be a valid email address."]
    return errors


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None, content_type="application/json"):
        data = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def base(self):
        return "http://%s:%d" % self.server.server_address[:2]

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/v1/releases/latest":
            flavor = parse_qs(url.query).get("flavor", ["core"])[0]
            found = releases(flavor)
            if not found:
                return self.answer(404, {"message": "No %s release." % flavor})
            code, name = found[-1]
            with open(os.path.join(FOLDER, name), "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            return self.answer(200, {"version_code": code, "version_name": "1.0.%d" % code, "flavor": flavor,
                                     "url": self.base() + "/releases/" + name, "sha256": digest})
        match = re.fullmatch(r"/releases/(hedge-(?:core|full)-\d+\.apk)", url.path)
        if match and FOLDER and os.path.isfile(os.path.join(FOLDER, match.group(1))):
            with open(os.path.join(FOLDER, match.group(1)), "rb") as f:
                return self.answer(200, f.read(), "application/vnd.android.package-archive")
        self.answer(404, {"message": "Not found."})

    def do_POST(self):
        if urlparse(self.path).path != "/api/v1/enrol":
            return self.answer(404, {"message": "Not found."})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
        except ValueError:
            body = None
        errors = problems(body)
        if errors:
            return self.answer(422, {"message": "The given data was invalid.", "errors": errors})
        client, now = self.client_address[0], time.time()
        with LOCK:
            recent = [t for t in ENROLMENTS.get(client, []) if now - t < 3600]
            if len(recent) >= 10:
                ENROLMENTS[client] = recent
                return self.answer(429, {"message": "Too many enrolments from this address."})
            ENROLMENTS[client] = recent + [now]
            token = secrets.token_hex(20)
            consent = body["monitoring_consent"]
            record = {"device_id": secrets.token_hex(13).upper(), "device_token": token,
                      "device_secret": secrets.token_urlsafe(32),
                      "claim_url": self.base() + "/claim/" + secrets.token_hex(16),
                      "settings": dict(body["settings"], version=1),
                      "flavor": "full" if any(consent.get(k) is True for k in FULL) else "core"}
            RECORDS[token] = dict(record, device=body["device"], manager=body["manager"])
        self.answer(201, record)

    def do_DELETE(self):
        if urlparse(self.path).path != "/api/v1/enrol":
            return self.answer(404, {"message": "Not found."})
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.answer(401, {"message": "Unauthenticated."})
        with LOCK:
            if RECORDS.pop(auth[7:].strip(), None) is None:
                return self.answer(404, {"message": "No such device."})
        self.answer(204)


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    FOLDER = sys.argv[2] if len(sys.argv) > 2 else None
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("Hedge server stand-in on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
