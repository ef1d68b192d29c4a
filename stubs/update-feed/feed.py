#!/usr/bin/env python3
# Stand-in for the release feed Explorer Native checks for updates (GitHub's "latest release" API
# for github.com/example-user/explorer-native) and for the download of the release's installer.
#
# It serves releases from a folder on disk: each subfolder named by a version ("1.2.0" or
# "v1.2.0") is a release, its notes.txt is the release notes, and every other file in it is one of
# the release's files. On 127.0.0.1 only:
#   GET /repos/<owner>/<name>/releases/latest   the highest version, in GitHub's shape (404 if none)
#   GET /download/<version>/<file>             the file's bytes
#
# Start: python3 stubs/update-feed/feed.py RELEASES_FOLDER [PORT [SECONDS]]
# PORT 0 or none takes any free port. It stops by itself when the releases folder is removed, and
# after SECONDS when given. It prints "listening on http://127.0.0.1:PORT" once it answers. Point the program at it with
#   Program.exe --do setting update-feed http://127.0.0.1:PORT/repos/example-user/explorer-native/releases/latest
import json
import os
import re
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = re.compile(r"^v?(\d+(?:\.\d+){1,3})$", re.IGNORECASE)


def releases(root):
    """(version tuple, folder name) for every release folder."""
    found = []
    for name in os.listdir(root):
        match = VERSION.match(name)
        if match and os.path.isdir(os.path.join(root, name)):
            found.append((tuple(int(n) for n in match.group(1).split(".")), name))
    return found


class Feed(BaseHTTPRequestHandler):
    root = "."

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlparse(self.path).path)
        parts = [p for p in path.split("/") if p]
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            return self.latest()
        if len(parts) == 3 and parts[0] == "download":
            return self.download(parts[1], parts[2])
        self.answer(404, {"message": "Not Found"})

    def latest(self):
        found = releases(self.root)
        if not found:
            return self.answer(404, {"message": "Not Found"})
        _, tag = max(found)
        folder = os.path.join(self.root, tag)
        notes_path = os.path.join(folder, "notes.txt")
        notes = ""
        if os.path.isfile(notes_path):
            with open(notes_path, encoding="utf-8") as f:
                notes = f.read()
        host = "http://%s:%d" % self.server.server_address[:2]
        assets = []
        for name in sorted(os.listdir(folder)):
            full = os.path.join(folder, name)
            if name == "notes.txt" or not os.path.isfile(full):
                continue
            assets.append({
                "name": name,
                "size": os.path.getsize(full),
                "browser_download_url": "%s/download/%s/%s" % (host, urllib.parse.quote(tag), urllib.parse.quote(name)),
            })
        self.answer(200, {"tag_name": tag, "name": tag, "body": notes, "draft": False, "prerelease": False, "assets": assets})

    def download(self, tag, name):
        full = os.path.join(self.root, tag, name)
        if not VERSION.match(tag) or os.path.basename(name) != name or not os.path.isfile(full):
            return self.answer(404, {"message": "Not Found"})
        with open(full, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("feed: " + (format % args) + "\n")


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: feed.py RELEASES_FOLDER [PORT [SECONDS]]")
    Feed.root = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Feed)
    if len(sys.argv) > 3:
        timer = threading.Timer(float(sys.argv[3]), server.shutdown)
        timer.daemon = True
        timer.start()

    def watch():
        while os.path.isdir(Feed.root):
            time.sleep(0.5)
        server.shutdown()
    threading.Thread(target=watch, daemon=True).start()
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
