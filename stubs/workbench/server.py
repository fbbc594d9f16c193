"""Stand-in for the local workbench backend (not this project's code).

HTTP on 127.0.0.1, port AI_WORKBENCH_PORT or 19180. State (machine id, jobs) in sqlite at
AI_WORKBENCH_STATE_PATH or data/state.db under the install folder. A new state takes its machine id
from AI_WORKBENCH_EXPECTED_MACHINE_ID; a start whose expected id differs from the kept one is refused.
Errors go to data/service-error.log.
"""
import html
import json
import os
import secrets
import sqlite3
import sys
import threading
import traceback
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DATA = os.path.join(ROOT, "data")
ACTIVE = ("queued", "running", "planning")


def log_error(text):
    os.makedirs(DATA, exist_ok=True)
    with open(os.path.join(DATA, "service-error.log"), "a", encoding="utf-8") as log:
        log.write(text.rstrip() + "\n")


def open_state():
    path = os.environ.get("AI_WORKBENCH_STATE_PATH") or os.path.join(DATA, "state.db")
    os.makedirs(os.path.dirname(path), exist_ok=True)
    db = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
    db.execute("CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL)")
    db.execute("CREATE TABLE IF NOT EXISTS jobs (id INTEGER PRIMARY KEY, title TEXT NOT NULL, status TEXT NOT NULL)")
    expected = os.environ.get("AI_WORKBENCH_EXPECTED_MACHINE_ID")
    row = db.execute("SELECT value FROM meta WHERE key = ?", ("machine_id",)).fetchone()
    if row is None:
        db.execute("INSERT INTO meta (key, value) VALUES (?, ?)", ("machine_id", expected or uuid.uuid4().hex))
        row = db.execute("SELECT value FROM meta WHERE key = ?", ("machine_id",)).fetchone()
    if expected and row[0] != expected:
        raise SystemExit("machine id %s does not match the expected %s" % (row[0], expected))
    return db, row[0]


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json"):
        data = (json.dumps(body) if kind == "application/json" else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def jobs(self):
        with self.server.lock:
            rows = self.server.db.execute("SELECT id, title, status FROM jobs ORDER BY id").fetchall()
        return [{"id": r[0], "title": r[1], "status": r[2]} for r in rows]

    def do_GET(self):
        if self.path == "/api/bootstrap":
            self.send(200, {"app_id": "local-ai-workbench", "machine": {"id": self.server.machine}, "token": self.server.token})
        elif self.path == "/api/update-status":
            self.send(200, {"busy": any(j["status"] in ACTIVE for j in self.jobs())})
        elif self.path == "/api/jobs":
            self.send(200, {"jobs": self.jobs()})
        elif self.path == "/":
            items = "".join("<li>#%d %s: %s</li>" % (j["id"], html.escape(j["title"]), j["status"]) for j in self.jobs())
            self.send(200, "<!doctype html><meta charset=utf-8><title>本地工作台</title><h1>本地工作台</h1>"
                           "<ul>%s</ul>" % (items or "<li>暂无任务</li>"), "text/html")
        else:
            self.send(404, {"error": "not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        parts = self.path.strip("/").split("/")
        if self.path == "/api/shutdown":
            if self.headers.get("X-Workbench-Token") != self.server.token:
                return self.send(403, {"error": "forbidden"})
            self.send(200, {"ok": True})
            threading.Thread(target=self.server.shutdown).start()
        elif self.path == "/api/jobs":
            with self.server.lock:
                cursor = self.server.db.execute("INSERT INTO jobs (title, status) VALUES (?, ?)",
                                                (body.get("title") or "AI 任务", "running"))
            self.send(200, {"id": cursor.lastrowid, "status": "running"})
        elif len(parts) == 4 and parts[:2] == ["api", "jobs"] and parts[3] == "finish" and parts[2].isdigit():
            with self.server.lock:
                self.server.db.execute("UPDATE jobs SET status = ? WHERE id = ?", ("done", int(parts[2])))
            self.send(200, {"id": int(parts[2]), "status": "done"})
        else:
            self.send(404, {"error": "not found"})

    def log_message(self, format, *args):
        pass


def main():
    try:
        db, machine = open_state()
        server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("AI_WORKBENCH_PORT") or 19180)), Handler)
    except BaseException:
        log_error(traceback.format_exc())
        sys.exit(1)
    server.db, server.machine, server.token, server.lock = db, machine, secrets.token_hex(16), threading.Lock()
    server.serve_forever()


if __name__ == "__main__":
    main()
