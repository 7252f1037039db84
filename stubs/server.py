#!/usr/bin/env python3
"""Stand-in for the maker's server and its file mirror (the real one can't be had here).

Python 3 standard library only, 127.0.0.1 only: python3 stubs/server.py PORT INSTALLER.exe
Accounts come from accounts.json and the bundle from bundle.json beside this file; everything
else (tokens, access requests, password changes, installs and their logs) lives in memory and is
printed as it happens. Every file the bundle lists is served from INSTALLER.exe (the stand-in
installer), whole or with Range. It holds no key the program trusts and signs nothing, so the
program refuses its bundle. GET /api/_state shows testers what it holds.
"""
import base64, hashlib, json, os, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
PORT, INSTALLER = int(sys.argv[1]), sys.argv[2]

def load(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return json.load(f)

accounts = {a["email"].lower(): a for a in load("accounts.json")}
tokens, requests, installs = {}, [], {}
lock = threading.Lock()
with open(INSTALLER, "rb") as f:
    BLOB = f.read()
SHA = hashlib.sha256(BLOB).hexdigest()


def bundle_payload():
    data = load("bundle.json")
    files = {key: {"name": name, "url": "/files/" + name, "size": len(BLOB), "sha256": SHA}
             for key, name in data["files"].items()}
    body = {"kind": "nashlyakvachat.bundle", "recipe": data["recipe"], "products": data["products"],
            "files": files, "profiles": data["profiles"]}
    return base64.b64encode(json.dumps(body, ensure_ascii=False).encode("utf-8")).decode("ascii")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=b"", ctype="application/json; charset=utf-8", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def refuse(self, status, message):
        self.send(status, {"error": message})

    def user(self):
        auth = self.headers.get("Authorization", "")
        return tokens.get(auth[7:]) if auth.startswith("Bearer ") else None

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(n).decode("utf-8")) if n else {}

    def do_GET(self):
        if self.path.startswith("/files/"):
            return self.file()
        if self.path == "/api/_state":
            with lock:
                return self.send(200, {"requests": requests, "installs": installs})
        if self.path == "/api/bundle":
            if not self.user():
                return self.refuse(401, "Влез отново.")
            return self.send(200, {"key_id": "stand-in", "payload": bundle_payload(), "sig": ""})
        self.refuse(404, "Няма такова нещо.")

    def file(self):
        name = self.path[len("/files/"):]
        if name not in load("bundle.json")["files"].values():
            return self.refuse(404, "Няма такъв файл.")
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if not m:
            return self.send(200, BLOB, "application/octet-stream")
        start = int(m.group(1))
        end = min(int(m.group(2)) if m.group(2) else len(BLOB) - 1, len(BLOB) - 1)
        if start > end:
            return self.send(416, b"", "application/octet-stream", [("Content-Range", "bytes */%d" % len(BLOB))])
        self.send(206, BLOB[start:end + 1], "application/octet-stream",
                  [("Content-Range", "bytes %d-%d/%d" % (start, end, len(BLOB)))])

    def do_POST(self):
        j = self.body()
        with lock:
            if self.path == "/api/login":
                a = accounts.get(str(j.get("email", "")).lower())
                if not a or a["password"] != j.get("password"):
                    return self.refuse(401, "Грешен имейл или парола.")
                token = secrets.token_hex(16)
                tokens[token] = a
                print("вход:", a["email"], j.get("machine"), j.get("app"), flush=True)
                return self.send(200, {"token": token, "user": {"name": a["name"], "email": a["email"]}})
            if self.path == "/api/register":
                if not j.get("email") or not j.get("name"):
                    return self.refuse(400, "Имейлът и името са задължителни.")
                if str(j["email"]).lower() in accounts:
                    return self.refuse(409, "Този имейл вече има достъп.")
                requests.append(j)
                print("заявка за достъп:", json.dumps(j, ensure_ascii=False), flush=True)
                return self.send(200, {"message": "Заявката е приета. Ще получиш писмо, когато бъде одобрена."})
            a = self.user()
            if not a:
                return self.refuse(401, "Влез отново.")
            if self.path == "/api/logout":
                tokens.pop(self.headers["Authorization"][7:], None)
                return self.send(200, {})
            if self.path == "/api/password":
                if a["password"] != j.get("old"):
                    return self.refuse(403, "Старата парола е грешна.")
                if len(j.get("new") or "") < 8:
                    return self.refuse(400, "Новата парола трябва да е поне 8 знака.")
                a["password"] = j["new"]
                return self.send(200, {"message": "Паролата е сменена."})
            if self.path == "/api/installs":
                n = len(installs) + 1
                installs[str(n)] = {"user": a["email"], "machine": j.get("machine"), "client": j.get("client"),
                                    "answers": j.get("answers"), "log": None, "result": None}
                print("инсталация", n, json.dumps(j, ensure_ascii=False), flush=True)
                return self.send(200, {"id": n})
            m = re.fullmatch(r"/api/installs/(\d+)", self.path)
            if m and m.group(1) in installs:
                installs[m.group(1)].update(log=j.get("text"), result=j.get("result"))
                print("лог на инсталация", m.group(1), j.get("result"), "\n" + (j.get("text") or ""), flush=True)
                return self.send(200, {})
        self.refuse(404, "Няма такова нещо.")

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    print("stand-in server on 127.0.0.1:%d" % PORT, flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
