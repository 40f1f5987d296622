#!/usr/bin/env python3
"""Stand-in, on one 127.0.0.1 port, for the outside services of the two programs:
- the sign-in service: POST */oauth2/v2.0/token, common/oauth2/token and the RVW token path hand out a
  token for a client id/secret (and, for the password grant, a user) that services.json names;
- Microsoft Graph mail: POST /v1.0/users/{user}/sendMail writes each message to the outbox folder;
- the RVW back end: GET coreapiops/... answered from services.json ("rvw"), 404 when absent;
  POST/PUT coreapiops/... recorded to the outbox and answered from what was sent (a list for a list);
  any other path is 404 with a description.
Every request but the token ones needs a token it issued.
Usage: python3 stubs/services.py PORT OUTBOX_DIR [DATA_JSON]
"""
import itertools, json, os, secrets, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, outbox = int(sys.argv[1]), sys.argv[2]
with open(sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(__file__), "services.json")) as f:
    data = json.load(f)
os.makedirs(outbox, exist_ok=True)
tokens, counter, lock = set(), itertools.count(1), threading.Lock()


def form(content_type, body):
    """Fields of a form-urlencoded body, the only form that a token endpoint reads; names are case-sensitive."""
    if not content_type.startswith("application/x-www-form-urlencoded"):
        return {}
    return dict(urllib.parse.parse_qsl(body.decode()))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: HttpClient reuses its connections

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            chunks = []
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunks.append(self.rfile.read(size))
                self.rfile.readline()
                if size == 0:
                    return b"".join(chunks)
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def answer(self, status, obj=None):
        raw = json.dumps(obj).encode() if obj is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def record(self, name, obj):
        with lock:
            n = next(counter)
        with open(os.path.join(outbox, f"{n:05d}-{name}.json"), "w") as f:
            json.dump(obj, f, indent=1)
        return n

    def authorized(self):
        scheme, _, token = self.headers.get("Authorization", "").partition(" ")
        return scheme.lower() == "bearer" and token in tokens

    def token(self, body):
        fields = form(self.headers.get("Content-Type", ""), body)
        ok = data["clients"].get(fields.get("client_id")) == fields.get("client_secret") is not None
        if fields.get("grant_type") == "password":
            ok = ok and data["users"].get(fields.get("username")) == fields.get("password") is not None
        if not ok:
            return self.answer(401, {"error": "invalid_client"})
        token = secrets.token_hex(16)
        tokens.add(token)
        self.answer(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600})

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path.lstrip("/")
        if not self.authorized():
            return self.answer(401, {"error": "no token"})
        if path in data["rvw"]:
            return self.answer(200, data["rvw"][path])
        self.answer(404, {"error": "not found: " + path})

    def do_POST(self):
        path, body = urllib.parse.urlsplit(self.path).path.lstrip("/"), self.body()
        if path.endswith("oauth2/v2.0/token") or path == "common/oauth2/token" or path == data["tokenPath"]:
            return self.token(body)
        if not self.authorized():
            return self.answer(401, {"error": "no token"})
        parts = path.split("/")
        if parts[:2] == ["v1.0", "users"] and parts[3:] == ["sendMail"]:
            self.record("mail", {"from": parts[2], **json.loads(body)})
            return self.answer(202)
        if parts[0] == "coreapiops":
            sent = json.loads(body or b"null")
            headers = {k: v for k, v in self.headers.items() if k.lower().startswith("context-")}
            n = self.record("rvw", {"method": self.command, "path": path, "headers": headers, "body": sent})
            reply = {"requestNo": str(n), "Message": f"Request {n} received for {path}"}
            return self.answer(200, [reply] if isinstance(sent, list) else {"data": [reply]})
        self.answer(404, {"description": "not found: " + path})

    do_PUT = do_POST


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
