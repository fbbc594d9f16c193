"""Stand-ins for the cloud service and the release service (not this project's code).

One HTTPS server on 127.0.0.1:443 for https://service.example and https://ai.workbench.example
(sign-in: users from users.json beside this file, tokens kept in memory) and for
https://updates.example and https://downloads.example (the releases that release.py lays in www/).
"""
import json
import os
import secrets
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
WWW = os.path.join(HERE, "www")
CLOUD = ("service.example", "ai.workbench.example")
USERS = json.load(open(os.path.join(HERE, "users.json"), encoding="utf-8"))
TOKENS = {}
LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def send(self, status, data, kind="application/json; charset=utf-8"):
        if isinstance(data, str):
            data = data.encode("utf-8")
        elif not isinstance(data, bytes):
            data = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def host(self):
        return (self.headers.get("Host") or "").split(":")[0]

    def do_GET(self):
        path = self.path.split("?")[0]
        if self.host() in CLOUD and path == "/":
            self.send(200, "<!doctype html><meta charset=utf-8><title>AI 工作台</title><h1>AI 工作台云端</h1>"
                           "<p>已连接的电脑：%d</p>" % len(TOKENS), "text/html; charset=utf-8")
            return
        parts = path.strip("/").split("/")
        served = (self.host() == "updates.example" and parts == ["downloads", "updates", "latest.json"]) or \
                 (self.host() == "downloads.example" and len(parts) == 4 and parts[:2] == ["downloads", "updates"])
        file = os.path.join(WWW, *parts[2:])
        if served and ".." not in parts and os.path.isfile(file):
            with open(file, "rb") as f:
                self.send(200, f.read(), "application/octet-stream")
        else:
            self.send(404, {"error": "not found"})

    def do_POST(self):
        if self.host() not in CLOUD:
            return self.send(404, {"error": "not found"})
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        known = body.get("username") in USERS and USERS[body["username"]] == body.get("password")
        if self.path == "/api/login":
            self.send(200, {"ok": True}) if known else self.send(401, {"error": "用户名或密码错误"})
        elif self.path == "/api/agent/enroll":
            if not known:
                return self.send(401, {"error": "用户名或密码错误"})
            token = secrets.token_urlsafe(32)
            with LOCK:
                TOKENS[token] = body["username"]
            self.send(200, {"server": "https://ai.workbench.example", "username": body["username"], "token": token})
        elif self.path == "/api/agent/revoke":
            token = (self.headers.get("Authorization") or "")[len("Bearer "):]
            with LOCK:
                live = TOKENS.pop(token, None)
            self.send(200, {"ok": True}) if live else self.send(401, {"error": "设备令牌无效"})
        else:
            self.send(404, {"error": "not found"})

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "tls", "server.crt"), os.path.join(HERE, "tls", "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
