# Stands in for the database backup service behind the DbBackup setting (POST /dbbackupurl).
# python3 dbbackup.py --port N --mysql-port M --out DIR
# POST /dbbackupurl {"Database": name} -> mysqldump of name into DIR/<name>-<timestamp>.sql; answers that path,
# or "API:" and the reason. Both as 200 text/plain.
import argparse
import datetime
import json
import os
import re
import subprocess
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--mysql-port", type=int, required=True)
parser.add_argument("--out", required=True)
args = parser.parse_args()
out_dir = os.path.abspath(args.out)


def backup(body):
    try:
        name = json.loads(body).get("Database")
    except (ValueError, AttributeError):
        return "API:Invalid request"
    if not isinstance(name, str) or not re.fullmatch(r"[A-Za-z0-9_$]+", name):
        return "API:Invalid database name"
    os.makedirs(out_dir, exist_ok=True)
    path = os.path.join(out_dir, "%s-%s.sql" % (name, datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f")))
    with open(path, "wb") as f:
        done = subprocess.run(["mysqldump", "-h", "127.0.0.1", "-P", str(args.mysql_port), "-u", "root", name],
                              stdout=f, stderr=subprocess.PIPE)
    if done.returncode != 0:
        os.remove(path)
        lines = done.stderr.decode("utf-8", "replace").strip().splitlines()
        return "API:" + (lines[-1] if lines else "mysqldump failed (%d)" % done.returncode)
    return path


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.split("?")[0] != "/dbbackupurl":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        reply = backup(body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
