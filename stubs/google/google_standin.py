#!/usr/bin/env python3
"""Stand-in for Google's sign-in service and the Google Drive v3 API, for runs and tests here.

Google's servers can't be reached from this machine, so this small server answers on 127.0.0.1
the calls Explorer Native's Google Drive client makes, computing every answer from one folder on
disk (it plays "My Drive") and a state file beside it. Nothing is canned:

- OAuth: GET /o/oauth2/v2/auth (302 back to the loopback redirect with a code and the state),
  POST /token (authorization_code with PKCE S256, refresh_token), POST /revoke.
- Drive: GET /drive/v3/about, GET/POST /drive/v3/files (q, pageSize, pageToken, orderBy),
  GET/PATCH/DELETE /drive/v3/files/{id} (alt=media with Range), POST /drive/v3/files/{id}/copy,
  POST /drive/v3/files/{id}/permissions, DELETE /drive/v3/files/trash, GET /drive/v3/changes,
  GET /drive/v3/changes/startPageToken, GET /drive/v3/drives.
- Uploads: POST /upload/drive/v3/files?uploadType=resumable (PATCH .../{id} to replace a file's
  bytes) gives a session address; PUT pieces with Content-Range, 308 with Range until the last.
- Errors in Google's form, {"error": {"code", "message", "errors": [{"reason"}]}}: notFound,
  authError, storageQuotaExceeded (over --quota bytes), rateLimitExceeded (429 with Retry-After,
  over --rate requests a second) and dailyLimitExceeded (403, over --daily requests a day).

The folder is laid out as the Drive letter shows Drive: My Drive's items where they are, and the
trashed items in a folder called "Trash" at its top (the letter's trash folder). Items are given
ids as they are first seen, so files put in the folder by hand join Drive too. Google documents
are files ending .gdoc, .gsheet or .gslides, holding no bytes.

Start: python3 google_standin.py --folder DIR [--port N] [--state FILE] [--quota BYTES]
       [--rate N] [--daily N] [--quit-when-gone FILE] [--accounts FILE]
It prints "listening on http://127.0.0.1:PORT" once it answers (port 0 picks a free one). With
--quit-when-gone it ends once that file is deleted (a test under Wine starts it that way, since
Wine gives a Windows program no handle on a Linux process it starts).
"""

import argparse
import base64
import datetime
import hashlib
import json
import mimetypes
import os
import re
import secrets
import shutil
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = "application/vnd.google-apps.folder"
TRASH = "Trash"
DOCS = {
    ".gdoc": "application/vnd.google-apps.document",
    ".gsheet": "application/vnd.google-apps.spreadsheet",
    ".gslides": "application/vnd.google-apps.presentation",
}
DOC_EXT = {v: k for k, v in DOCS.items()}


def now_text(ts=None):
    t = datetime.datetime.fromtimestamp(time.time() if ts is None else ts, datetime.timezone.utc)
    return t.strftime("%Y-%m-%dT%H:%M:%S.") + "%03dZ" % (t.microsecond // 1000)


def parse_time(text):
    text = text.strip().replace("Z", "+00:00")
    return datetime.datetime.fromisoformat(text).timestamp()


class DriveError(Exception):
    def __init__(self, code, reason, message, retry_after=None):
        super().__init__(message)
        self.code, self.reason, self.message, self.retry_after = code, reason, message, retry_after


def not_found(file_id):
    return DriveError(404, "notFound", "File not found: %s." % file_id)


class Store:
    """My Drive, as the folder and the state file hold it."""

    def __init__(self, folder, state_path, quota, accounts_path=None):
        self.folder = os.path.abspath(folder)
        self.state_path = state_path
        self.accounts_path = accounts_path
        self.quota = quota
        self.lock = threading.RLock()
        self.md5_cache = {}
        os.makedirs(self.folder, exist_ok=True)
        self.uploads_dir = state_path + ".uploads"
        os.makedirs(self.uploads_dir, exist_ok=True)
        if os.path.exists(state_path):
            with open(state_path, encoding="utf-8") as f:
                self.state = json.load(f)
        else:
            self.state = {"root": self.new_id(), "items": {}, "changes": [], "codes": {},
                          "refresh": {}, "access": {}, "uploads": {}}
        self.items = self.state["items"]
        os.makedirs(os.path.join(self.folder, TRASH), exist_ok=True)
        self.rescan()
        self.save()

    # ---------------------------------------------------------------- state

    @staticmethod
    def new_id():
        return "1" + secrets.token_urlsafe(24).replace("-", "x").replace("_", "y")[:27]

    def save(self):
        tmp = self.state_path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.state, f)
        os.replace(tmp, self.state_path)

    def accounts(self):
        """The sign-in state: codes, refresh tokens and access tokens; another stand-in may share it."""
        if not self.accounts_path:
            return self.state
        try:
            with open(self.accounts_path, encoding="utf-8") as f:
                return json.load(f)
        except (FileNotFoundError, json.JSONDecodeError):
            return {"codes": {}, "refresh": {}, "access": {}}

    def save_accounts(self, accounts):
        if not self.accounts_path:
            return self.save()
        tmp = self.accounts_path + ".%d.tmp" % os.getpid()
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(accounts, f)
        os.replace(tmp, self.accounts_path)

    def change(self, file_id, removed=False):
        self.state["changes"].append({"fileId": file_id, "removed": removed, "time": now_text()})

    # ---------------------------------------------------------------- where items are

    def path_of(self, file_id):
        if file_id == self.state["root"]:
            return self.folder
        item = self.items.get(file_id)
        if item is None:
            raise not_found(file_id)
        if item.get("explicit"):
            return os.path.join(self.folder, TRASH, item["phys"])
        return os.path.join(self.path_of(item["parent"]), item["phys"])

    def children(self, file_id, in_trash_dir=False):
        if in_trash_dir:
            return [i for i, it in self.items.items() if it.get("explicit")]
        return [i for i, it in self.items.items() if it["parent"] == file_id and not it.get("explicit")]

    def is_trashed(self, file_id):
        while file_id and file_id != self.state["root"]:
            item = self.items.get(file_id)
            if item is None:
                return False
            if item.get("explicit"):
                return True
            file_id = item["parent"]
        return False

    def taken_phys(self, dir_path):
        try:
            names = {n.lower() for n in os.listdir(dir_path)}
        except FileNotFoundError:
            names = set()
        if os.path.abspath(dir_path) == self.folder:
            names.add(TRASH.lower())
        return names

    @staticmethod
    def unique(name, taken, folder):
        if name.lower() not in taken:
            return name
        stem, ext = name, ""
        if not folder:
            dot = name.rfind(".")
            if dot > 0:
                stem, ext = name[:dot], name[dot:]
        n = 2
        while True:
            candidate = "%s (%d)%s" % (stem, n, ext)
            if candidate.lower() not in taken:
                return candidate
            n += 1

    def phys_for(self, name, mime):
        """A Drive name as a name on disk: a document gets its link extension."""
        name = name.replace("/", "_").replace("\0", "_") or "Untitled"
        if mime in DOC_EXT:
            name += DOC_EXT[mime]
        return name

    # ---------------------------------------------------------------- keeping up with the disk

    def rescan(self):
        seen = set()
        self.scan_dir(self.state["root"], self.folder, False, seen)
        trash_dir = os.path.join(self.folder, TRASH)
        self.scan_dir(None, trash_dir, True, seen)
        gone = [i for i in self.items if i not in seen]
        for i in gone:
            del self.items[i]
            self.change(i, removed=True)

    def scan_dir(self, dir_id, dir_path, trash_dir, seen):
        try:
            entries = list(os.scandir(dir_path))
        except (FileNotFoundError, NotADirectoryError):
            return
        known = {}
        for i in self.children(dir_id, trash_dir):
            known[self.items[i]["phys"]] = i
        for entry in entries:
            if dir_id == self.state["root"] and not trash_dir and entry.name == TRASH:
                continue
            is_dir = entry.is_dir(follow_symlinks=False)
            st = entry.stat(follow_symlinks=False)
            file_id = known.get(entry.name)
            if file_id is None or (self.items[file_id]["mime"] == FOLDER) != is_dir:
                file_id = self.new_id()
                name, ext = entry.name, os.path.splitext(entry.name)[1].lower()
                mime = FOLDER if is_dir else DOCS.get(ext) or mimetypes.guess_type(entry.name)[0] \
                    or "application/octet-stream"
                if mime in DOC_EXT:
                    name = entry.name[: -len(ext)]
                self.items[file_id] = {
                    "name": name, "phys": entry.name, "parent": dir_id or self.state["root"],
                    "mime": mime, "explicit": trash_dir, "created": now_text(st.st_mtime),
                    "size": st.st_size, "mtime": st.st_mtime_ns, "public": False,
                }
                self.change(file_id)
            else:
                item = self.items[file_id]
                if not is_dir and (item["size"] != st.st_size or item["mtime"] != st.st_mtime_ns):
                    item["size"], item["mtime"] = st.st_size, st.st_mtime_ns
                    self.change(file_id)
            seen.add(file_id)
            if is_dir:
                self.scan_dir(file_id, entry.path, False, seen)

    # ---------------------------------------------------------------- answers

    def md5(self, file_id, path):
        item = self.items[file_id]
        key = (file_id, item["size"], item["mtime"])
        if key not in self.md5_cache:
            h = hashlib.md5()
            with open(path, "rb") as f:
                for block in iter(lambda: f.read(1 << 20), b""):
                    h.update(block)
            self.md5_cache[key] = h.hexdigest()
        return self.md5_cache[key]

    def resource(self, file_id):
        if file_id == self.state["root"]:
            return {"kind": "drive#file", "id": file_id, "name": "My Drive", "mimeType": FOLDER,
                    "trashed": False, "explicitlyTrashed": False, "parents": [],
                    "modifiedTime": now_text(os.stat(self.folder).st_mtime),
                    "capabilities": self.capabilities(True, root=True)}
        item = self.items[file_id]
        path = self.path_of(file_id)
        st = os.stat(path)
        folder = item["mime"] == FOLDER
        trashed = self.is_trashed(file_id)
        res = {
            "kind": "drive#file", "id": file_id, "name": item["name"], "mimeType": item["mime"],
            "parents": [item["parent"]], "trashed": trashed,
            "explicitlyTrashed": bool(item.get("explicit")),
            "modifiedTime": now_text(st.st_mtime), "createdTime": item["created"],
            "ownedByMe": True,
            "webViewLink": ("https://drive.google.com/drive/folders/%s" if folder
                            else "https://drive.google.com/file/d/%s/view?usp=drivesdk") % file_id,
            "capabilities": self.capabilities(folder),
        }
        if item.get("public"):
            res["permissions"] = [{"id": "anyoneWithLink", "type": "anyone", "role": "reader"}]
        if not folder and item["mime"] not in DOC_EXT:
            res["size"] = str(st.st_size)
            res["quotaBytesUsed"] = str(st.st_size)
            res["md5Checksum"] = self.md5(file_id, path)
        return res

    @staticmethod
    def capabilities(folder, root=False):
        return {"canCopy": not folder, "canTrash": not root, "canDelete": not root,
                "canRename": not root, "canUntrash": True, "canMoveItemWithinDrive": not root,
                "canMoveItemOutOfDrive": not root, "canAddChildren": folder,
                "canDownload": not folder}

    def usage(self):
        total = 0
        for i, item in self.items.items():
            if item["mime"] != FOLDER and item["mime"] not in DOC_EXT:
                total += item["size"]
        return total

    # ---------------------------------------------------------------- queries

    def query(self, q, order_by):
        cond = QueryParser(q, self.state["root"]).parse() if q else (lambda r: not r["trashed"])
        results = []
        for i in self.items:
            res = self.resource(i)
            if cond(res):
                results.append(res)
        keys = [k.strip() for k in (order_by or "folder,name").split(",") if k.strip()]
        for key in reversed(keys):
            desc = key.endswith(" desc")
            field = key.split()[0]
            if field == "folder":
                results.sort(key=lambda r: r["mimeType"] != FOLDER, reverse=desc)
            elif field in ("name", "name_natural"):
                results.sort(key=lambda r: (r["name"].lower(), r["id"]), reverse=desc)
            elif field in ("modifiedTime", "createdTime"):
                results.sort(key=lambda r: r.get(field, ""), reverse=desc)
        return results

    def resolve(self, file_id):
        if file_id == "root":
            return self.state["root"]
        if file_id != self.state["root"] and file_id not in self.items:
            raise not_found(file_id)
        return file_id

    # ---------------------------------------------------------------- changes made through the API

    def place(self, file_id, parent_id, name, explicit):
        """Moves the item's bytes to where its parent, name and trash state say."""
        item = self.items[file_id]
        old = self.path_of(file_id)
        item["parent"], item["name"], item["explicit"] = parent_id, name, explicit
        target_dir = os.path.join(self.folder, TRASH) if explicit else self.path_of(parent_id)
        taken = self.taken_phys(target_dir)
        if os.path.dirname(old) == target_dir:
            taken.discard(item["phys"].lower())
        phys = self.unique(self.phys_for(name, item["mime"]), taken, item["mime"] == FOLDER)
        new = os.path.join(target_dir, phys)
        if new != old:
            os.rename(old, new)
        item["phys"] = phys
        st = os.stat(new)
        item["size"], item["mtime"] = (st.st_size if item["mime"] != FOLDER else 0), st.st_mtime_ns
        self.change(file_id)

    def create(self, parent_id, name, mime, modified=None, source=None):
        if self.is_trashed(parent_id):
            raise DriveError(400, "invalidParent", "The parent is in the trash.")
        parent_path = self.path_of(parent_id)
        if not os.path.isdir(parent_path):
            raise DriveError(400, "invalidParent", "The parent is not a folder.")
        phys = self.unique(self.phys_for(name, mime), self.taken_phys(parent_path), mime == FOLDER)
        path = os.path.join(parent_path, phys)
        if mime == FOLDER:
            os.mkdir(path)
        elif source is not None:
            shutil.move(source, path)
        else:
            open(path, "wb").close()
        if modified is not None:
            os.utime(path, (modified, modified))
        st = os.stat(path)
        file_id = self.new_id()
        self.items[file_id] = {"name": name, "phys": phys, "parent": parent_id, "mime": mime,
                               "explicit": False, "created": now_text(),
                               "size": 0 if mime == FOLDER else st.st_size,
                               "mtime": st.st_mtime_ns, "public": False}
        self.change(file_id)
        return file_id

    def delete(self, file_id):
        path = self.path_of(file_id)
        for child in self.children(file_id):
            self.delete(child)
        if os.path.isdir(path):
            shutil.rmtree(path)
        elif os.path.exists(path):
            os.remove(path)
        del self.items[file_id]
        self.change(file_id, removed=True)


class QueryParser:
    """The part of Drive's query language the client asks with."""

    TOKEN = re.compile(r"\s*(?:(\()|(\))|'((?:[^'\\]|\\.)*)'|(!=|<=|>=|=|<|>)|([A-Za-z_][A-Za-z0-9_.]*))")

    def __init__(self, text, root):
        self.root = root
        self.tokens = []
        pos = 0
        text = text.strip()
        while pos < len(text):
            m = self.TOKEN.match(text, pos)
            if not m or m.end() == pos:
                raise DriveError(400, "invalid", "Invalid Value")
            pos = m.end()
            if m.group(1):
                self.tokens.append(("(", None))
            elif m.group(2):
                self.tokens.append((")", None))
            elif m.group(3) is not None:
                self.tokens.append(("str", re.sub(r"\\(.)", r"\1", m.group(3))))
            elif m.group(4):
                self.tokens.append(("op", m.group(4)))
            else:
                self.tokens.append(("word", m.group(5)))
        self.at = 0

    def peek(self):
        return self.tokens[self.at] if self.at < len(self.tokens) else (None, None)

    def take(self):
        token = self.peek()
        self.at += 1
        return token

    def parse(self):
        cond = self.expr()
        if self.at != len(self.tokens):
            raise DriveError(400, "invalid", "Invalid Value")
        return cond

    def expr(self):
        left = self.term()
        while self.peek() == ("word", "or"):
            self.take()
            right = self.term()
            left = (lambda a, b: lambda r: a(r) or b(r))(left, right)
        return left

    def term(self):
        left = self.factor()
        while self.peek() == ("word", "and"):
            self.take()
            right = self.factor()
            left = (lambda a, b: lambda r: a(r) and b(r))(left, right)
        return left

    def factor(self):
        kind, value = self.peek()
        if (kind, value) == ("word", "not"):
            self.take()
            inner = self.factor()
            return lambda r: not inner(r)
        if kind == "(":
            self.take()
            inner = self.expr()
            if self.take()[0] != ")":
                raise DriveError(400, "invalid", "Invalid Value")
            return inner
        if kind == "str":
            self.take()
            if self.take() != ("word", "in"):
                raise DriveError(400, "invalid", "Invalid Value")
            field = self.take()[1]
            if field == "parents":
                parent = self.root if value == "root" else value
                return lambda r: parent in r.get("parents", [])
            if field in ("owners", "writers", "readers"):
                return lambda r: value == "me"
            raise DriveError(400, "invalid", "Invalid Value")
        if kind == "word":
            field = self.take()[1]
            op = self.take()
            if op == ("word", "contains"):
                op = ("op", "contains")
            target = self.take()
            if target[0] == "word" and target[1] in ("true", "false"):
                want = target[1] == "true"
                if field in ("trashed", "starred", "sharedWithMe"):
                    return lambda r: bool(r.get(field, False)) == want if op[1] == "=" \
                        else bool(r.get(field, False)) != want
            if target[0] != "str":
                raise DriveError(400, "invalid", "Invalid Value")
            text = target[1]
            if field == "fullText":
                field = "name"
            if field not in ("name", "mimeType", "modifiedTime", "createdTime"):
                raise DriveError(400, "invalid", "Invalid Value")
            if field in ("modifiedTime", "createdTime"):
                when = parse_time(text if text.endswith("Z") or "+" in text else text + "Z")
                compare = lambda r: parse_time(r.get(field, "1970-01-01T00:00:00Z"))
            else:
                when = text
                compare = lambda r: r.get(field, "")
            o = op[1]
            if o == "contains":
                return lambda r: when.lower() in compare(r).lower()
            if o == "=":
                return lambda r: compare(r) == when
            if o == "!=":
                return lambda r: compare(r) != when
            if o == "<":
                return lambda r: compare(r) < when
            if o == "<=":
                return lambda r: compare(r) <= when
            if o == ">":
                return lambda r: compare(r) > when
            if o == ">=":
                return lambda r: compare(r) >= when
        raise DriveError(400, "invalid", "Invalid Value")


class Limits:
    """Requests a second and a day, as the command line allows them."""

    def __init__(self, rate, daily):
        self.rate, self.daily = rate, daily
        self.recent = []
        self.day, self.today = None, 0
        self.lock = threading.Lock()

    def check(self):
        with self.lock:
            now = time.monotonic()
            if self.rate > 0:
                self.recent = [t for t in self.recent if now - t < 1.0]
                if len(self.recent) >= self.rate:
                    raise DriveError(429, "rateLimitExceeded", "Rate Limit Exceeded", retry_after=1)
                self.recent.append(now)
            if self.daily > 0:
                day = datetime.date.today()
                if day != self.day:
                    self.day, self.today = day, 0
                if self.today >= self.daily:
                    raise DriveError(403, "dailyLimitExceeded", "Daily Limit Exceeded")
                self.today += 1


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    store = None
    limits = None

    def log_message(self, fmt, *args):
        if os.environ.get("STANDIN_LOG"):
            sys.stderr.write("%s %s\n" % (self.command, self.path))

    # ---------------------------------------------------------------- plumbing

    def send(self, code, body=None, headers=None):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode())
        self.send_response(code)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None and not isinstance(body, bytes):
            self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def error(self, e):
        headers = {"Retry-After": str(e.retry_after)} if e.retry_after else None
        self.send(e.code, {"error": {"code": e.code, "message": e.message,
                                     "errors": [{"domain": "global", "reason": e.reason,
                                                 "message": e.message}]}}, headers)

    def body(self):
        return self.raw

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        data = b""
        while len(data) < length:
            piece = self.rfile.read(length - len(data))
            if not piece:
                break
            data += piece
        return data

    def json_body(self):
        data = self.body()
        return json.loads(data) if data.strip() else {}

    def form(self):
        return {k: v[0] for k, v in urllib.parse.parse_qs(self.body().decode()).items()}

    def handle_any(self):
        url = urllib.parse.urlsplit(self.path)
        self.query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path = url.path
        self.raw = self.read_body()  # read whole before any answer, so a kept-alive connection stays in step
        try:
            if path == "/o/oauth2/v2/auth":
                return self.auth()
            if path == "/token":
                return self.token()
            if path == "/revoke":
                return self.revoke()
            if path.startswith("/drive/v3/") or path.startswith("/upload/drive/v3/"):
                self.authorise()
                self.limits.check()
                with self.store.lock:
                    self.store.rescan()
                    try:
                        if path.startswith("/upload/"):
                            return self.upload(path[len("/upload/drive/v3/"):])
                        return self.drive(path[len("/drive/v3/"):])
                    finally:
                        self.store.save()
            raise DriveError(404, "notFound", "Not Found")
        except DriveError as e:
            self.error(e)
        except (ConnectionError, BrokenPipeError):
            pass

    do_GET = do_POST = do_PATCH = do_PUT = do_DELETE = handle_any

    # ---------------------------------------------------------------- sign-in

    def auth(self):
        q = self.query
        redirect = q.get("redirect_uri", "")
        if not redirect.startswith("http://127.0.0.1:") and not redirect.startswith("http://localhost:"):
            raise DriveError(400, "invalid_request", "redirect_uri must be a loopback address")
        code = secrets.token_urlsafe(16)
        with self.store.lock:
            accounts = self.store.accounts()
            accounts["codes"][code] = {"client": q.get("client_id", ""),
                                       "challenge": q.get("code_challenge", ""), "redirect": redirect}
            self.store.save_accounts(accounts)
        sep = "&" if "?" in redirect else "?"
        target = redirect + sep + urllib.parse.urlencode({"code": code, "state": q.get("state", ""),
                                                          "scope": q.get("scope", "")})
        self.send(302, b"", {"Location": target})

    def token_error(self, what):
        self.send(400, {"error": "invalid_grant", "error_description": what})

    @staticmethod
    def new_access(state, refresh):
        access = "ya29." + secrets.token_urlsafe(24)
        state["access"][access] = {"refresh": refresh, "until": time.time() + 3599}
        return access

    def token(self):
        f = self.form()
        with self.store.lock:
            state = self.store.accounts()
            if f.get("grant_type") == "authorization_code":
                code = state["codes"].pop(f.get("code", ""), None)
                if code is None or code["client"] != f.get("client_id"):
                    return self.token_error("Malformed auth code.")
                verifier = f.get("code_verifier", "")
                digest = base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).rstrip(b"=").decode()
                if digest != code["challenge"]:
                    return self.token_error("Invalid code verifier.")
                refresh = "1//" + secrets.token_urlsafe(24)
                state["refresh"][refresh] = {"client": code["client"]}
                access = self.new_access(state, refresh)
                self.store.save_accounts(state)
                return self.send(200, {"access_token": access, "expires_in": 3599, "refresh_token": refresh,
                                       "scope": "https://www.googleapis.com/auth/drive", "token_type": "Bearer"})
            if f.get("grant_type") == "refresh_token":
                refresh = f.get("refresh_token", "")
                if refresh not in state["refresh"]:
                    return self.token_error("Token has been expired or revoked.")
                access = self.new_access(state, refresh)
                self.store.save_accounts(state)
                return self.send(200, {"access_token": access, "expires_in": 3599,
                                       "scope": "https://www.googleapis.com/auth/drive", "token_type": "Bearer"})
        self.send(400, {"error": "unsupported_grant_type"})

    def revoke(self):
        token = self.query.get("token") or self.form().get("token", "")
        with self.store.lock:
            state = self.store.accounts()
            refresh = state["access"].get(token, {}).get("refresh", token)
            state["refresh"].pop(refresh, None)
            for access in [a for a, v in state["access"].items() if v["refresh"] == refresh]:
                del state["access"][access]
            self.store.save_accounts(state)
        self.send(200, {})

    def authorise(self):
        header = self.headers.get("Authorization", "")
        token = header[7:] if header.startswith("Bearer ") else ""
        with self.store.lock:
            access = self.store.accounts()["access"].get(token)
        if access is None or access["until"] < time.time():
            raise DriveError(401, "authError", "Request had invalid authentication credentials.")

    # ---------------------------------------------------------------- Drive

    def drive(self, path):
        s = self.store
        parts = path.strip("/").split("/")
        m = self.command
        if parts == ["about"]:
            return self.send(200, {"kind": "drive#about",
                                   "user": {"displayName": "Stand-in user", "emailAddress": "standin@example.com"},
                                   "storageQuota": {"limit": str(s.quota), "usage": str(s.usage()),
                                                    "usageInDrive": str(s.usage()), "usageInDriveTrash": "0"}})
        if parts == ["drives"]:
            return self.send(200, {"kind": "drive#driveList", "drives": []})
        if parts == ["changes", "startPageToken"]:
            return self.send(200, {"kind": "drive#startPageToken", "startPageToken": str(len(s.state["changes"]))})
        if parts == ["changes"]:
            return self.changes()
        if parts == ["files"] and m == "GET":
            return self.list_files()
        if parts == ["files"] and m == "POST":
            meta = self.json_body()
            parent = s.resolve((meta.get("parents") or ["root"])[0])
            modified = parse_time(meta["modifiedTime"]) if meta.get("modifiedTime") else None
            file_id = s.create(parent, meta.get("name") or "Untitled",
                               meta.get("mimeType") or mimetypes.guess_type(meta.get("name", ""))[0]
                               or "application/octet-stream", modified)
            return self.send(200, s.resource(file_id))
        if parts == ["files", "trash"] and m == "DELETE":
            for file_id in [i for i, it in s.items.items() if it.get("explicit")]:
                if file_id in s.items:
                    s.delete(file_id)
            return self.send(204)
        if len(parts) >= 2 and parts[0] == "files":
            file_id = s.resolve(parts[1])
            if len(parts) == 2:
                if m == "GET":
                    if self.query.get("alt") == "media":
                        return self.media(file_id)
                    return self.send(200, s.resource(file_id))
                if m == "PATCH":
                    return self.patch(file_id)
                if m == "DELETE":
                    if file_id == s.state["root"]:
                        raise DriveError(403, "insufficientFilePermissions", "The root cannot be deleted.")
                    s.delete(file_id)
                    return self.send(204)
            if len(parts) == 3 and parts[2] == "copy" and m == "POST":
                return self.copy(file_id)
            if len(parts) == 3 and parts[2] == "permissions" and m == "POST":
                meta = self.json_body()
                if meta.get("type") == "anyone":
                    s.items[file_id]["public"] = True
                    s.change(file_id)
                return self.send(200, {"kind": "drive#permission", "id": "anyoneWithLink",
                                       "type": meta.get("type"), "role": meta.get("role")})
        raise DriveError(404, "notFound", "Not Found")

    def list_files(self):
        s = self.store
        results = s.query(self.query.get("q", ""), self.query.get("orderBy"))
        size = max(1, min(1000, int(self.query.get("pageSize") or 100)))
        start = int(self.query.get("pageToken") or 0)
        page = results[start:start + size]
        answer = {"kind": "drive#fileList", "incompleteSearch": False, "files": page}
        if start + size < len(results):
            answer["nextPageToken"] = str(start + size)
        self.send(200, answer)

    def changes(self):
        s = self.store
        token = self.query.get("pageToken")
        if token is None or not token.isdigit():
            raise DriveError(400, "invalid", "Invalid Value")
        start = int(token)
        size = max(1, min(1000, int(self.query.get("pageSize") or 100)))
        everything = s.state["changes"]
        out = []
        for c in everything[start:start + size]:
            change = {"kind": "drive#change", "changeType": "file", "fileId": c["fileId"], "time": c["time"]}
            if c["fileId"] in s.items:
                change["removed"] = False
                change["file"] = s.resource(c["fileId"])
            else:
                change["removed"] = True
            out.append(change)
        answer = {"kind": "drive#changeList", "changes": out}
        if start + size < len(everything):
            answer["nextPageToken"] = str(start + size)
        else:
            answer["newStartPageToken"] = str(len(everything))
        self.send(200, answer)

    def media(self, file_id):
        s = self.store
        item = s.items.get(file_id)
        if item is None or item["mime"] == FOLDER or item["mime"] in DOC_EXT:
            raise DriveError(403, "fileNotDownloadable", "Only files with binary content can be downloaded.")
        path = s.path_of(file_id)
        total = os.path.getsize(path)
        rng = self.headers.get("Range")
        start, end = 0, total - 1
        code = 200
        if rng:
            m = re.match(r"bytes=(\d*)-(\d*)", rng)
            if not m:
                raise DriveError(416, "requestedRangeNotSatisfiable", "Requested range not satisfiable")
            if m.group(1):
                start = int(m.group(1))
                end = int(m.group(2)) if m.group(2) else total - 1
            else:
                start = max(0, total - int(m.group(2)))
            end = min(end, total - 1)
            if start >= total and total > 0:
                return self.send(416, b"", {"Content-Range": "bytes */%d" % total})
            code = 206
        with open(path, "rb") as f:
            f.seek(start)
            data = f.read(max(0, end - start + 1))
        headers = {"Content-Type": item["mime"]}
        if code == 206:
            headers["Content-Range"] = "bytes %d-%d/%d" % (start, start + len(data) - 1, total)
        self.send(code, data, headers)

    def patch(self, file_id):
        s = self.store
        meta = self.json_body()
        if file_id == s.state["root"]:
            raise DriveError(403, "insufficientFilePermissions", "The root cannot be changed.")
        item = s.items[file_id]
        parent = item["parent"]
        add, remove = self.query.get("addParents"), self.query.get("removeParents")
        if add:
            new_parent = s.resolve(add)
            if remove and s.resolve(remove) != parent:
                raise DriveError(400, "invalidParent", "The item is not in the parent to remove.")
            walk = new_parent
            while walk and walk != s.state["root"]:
                if walk == file_id:
                    raise DriveError(403, "cannotMoveToDescendant", "A folder cannot be moved into itself.")
                walk = s.items[walk]["parent"]
            parent = new_parent
        explicit = bool(item.get("explicit"))
        if "trashed" in meta:
            if meta["trashed"] and not s.is_trashed(file_id):
                explicit = True
            elif not meta["trashed"] and explicit:
                if s.is_trashed(parent):
                    raise DriveError(400, "invalidParent", "The folder it was in is in the trash.")
                explicit = False
            elif not meta["trashed"] and s.is_trashed(file_id):
                raise DriveError(403, "cannotUntrash", "The folder it is in is in the trash; restore that folder.")
        name = meta.get("name", item["name"])
        if parent != item["parent"] or name != item["name"] or explicit != bool(item.get("explicit")):
            s.place(file_id, parent, name, explicit)
        if meta.get("modifiedTime"):
            when = parse_time(meta["modifiedTime"])
            os.utime(s.path_of(file_id), (when, when))
            item["mtime"] = os.stat(s.path_of(file_id)).st_mtime_ns
            s.change(file_id)
        self.send(200, s.resource(file_id))

    def copy(self, file_id):
        s = self.store
        meta = self.json_body()
        item = s.items.get(file_id)
        if item is None:
            raise not_found(file_id)
        if item["mime"] == FOLDER:
            raise DriveError(403, "fileNotCopyable", "Folders cannot be copied.")
        parent = s.resolve((meta.get("parents") or [item["parent"]])[0])
        if item["mime"] not in DOC_EXT and s.usage() + item["size"] > s.quota:
            raise DriveError(403, "storageQuotaExceeded", "The user's Drive storage quota has been exceeded.")
        temp = os.path.join(s.uploads_dir, secrets.token_hex(8))
        shutil.copyfile(s.path_of(file_id), temp)
        new_id = s.create(parent, meta.get("name") or item["name"], item["mime"], source=temp)
        self.send(200, s.resource(new_id))

    # ---------------------------------------------------------------- uploads

    def upload(self, path):
        s = self.store
        parts = path.strip("/").split("/")
        uploads = s.state["uploads"]
        if self.command in ("POST", "PATCH") and self.query.get("uploadType") == "resumable":
            meta = self.json_body()
            replaces = s.resolve(parts[1]) if self.command == "PATCH" and len(parts) == 2 else None
            length = self.headers.get("X-Upload-Content-Length")
            if length is not None:
                old = s.items[replaces]["size"] if replaces else 0
                if s.usage() - old + int(length) > s.quota:
                    raise DriveError(403, "storageQuotaExceeded",
                                     "The user's Drive storage quota has been exceeded.")
            if replaces is None:
                parent = s.resolve((meta.get("parents") or ["root"])[0])
                if s.is_trashed(parent):
                    raise DriveError(400, "invalidParent", "The parent is in the trash.")
            upload_id = secrets.token_urlsafe(18)
            temp = os.path.join(s.uploads_dir, upload_id)
            open(temp, "wb").close()
            uploads[upload_id] = {"meta": meta, "replaces": replaces, "received": 0, "temp": temp}
            host = self.headers.get("Host", "127.0.0.1")
            location = "http://%s/upload/drive/v3/files?uploadType=resumable&upload_id=%s" % (host, upload_id)
            return self.send(200, b"", {"Location": location, "X-GUploader-UploadID": upload_id})
        if self.command == "PUT" and self.query.get("upload_id"):
            session = uploads.get(self.query["upload_id"])
            if session is None:
                raise DriveError(404, "notFound", "No such upload session.")
            return self.put_piece(self.query["upload_id"], session)
        raise DriveError(404, "notFound", "Not Found")

    def put_piece(self, upload_id, session):
        s = self.store
        rng = self.headers.get("Content-Range", "")
        m = re.match(r"bytes (\*|(\d+)-(\d+))/(\*|\d+)", rng)
        if not m:
            raise DriveError(400, "badContent", "Invalid Content-Range")
        total = None if m.group(4) == "*" else int(m.group(4))
        if m.group(1) != "*":
            start = int(m.group(2))
            if start > session["received"]:
                raise DriveError(400, "badContent", "The piece does not follow what was received.")
            data = self.body()
            with open(session["temp"], "r+b") as f:
                f.truncate(start)
                f.seek(start)
                f.write(data)
            session["received"] = start + len(data)
        else:
            self.body()
        if total is not None and session["received"] >= total:
            return self.finish_upload(upload_id, session, total)
        headers = {}
        if session["received"] > 0:
            headers["Range"] = "bytes=0-%d" % (session["received"] - 1)
        self.send(308, b"", headers)

    def finish_upload(self, upload_id, session, total):
        s = self.store
        meta = session["meta"]
        old = s.items[session["replaces"]]["size"] if session["replaces"] in s.items else 0
        if s.usage() - old + total > s.quota:
            del s.state["uploads"][upload_id]
            os.remove(session["temp"])
            raise DriveError(403, "storageQuotaExceeded", "The user's Drive storage quota has been exceeded.")
        modified = parse_time(meta["modifiedTime"]) if meta.get("modifiedTime") else None
        if session["replaces"]:
            file_id = session["replaces"]
            if file_id not in s.items:
                raise not_found(file_id)
            path = s.path_of(file_id)
            os.replace(session["temp"], path)
            if modified is not None:
                os.utime(path, (modified, modified))
            st = os.stat(path)
            s.items[file_id]["size"], s.items[file_id]["mtime"] = st.st_size, st.st_mtime_ns
            s.change(file_id)
            if meta.get("name") and meta["name"] != s.items[file_id]["name"]:
                s.place(file_id, s.items[file_id]["parent"], meta["name"], False)
        else:
            parent = s.resolve((meta.get("parents") or ["root"])[0])
            name = meta.get("name") or "Untitled"
            file_id = s.create(parent, name, meta.get("mimeType") or mimetypes.guess_type(name)[0]
                               or "application/octet-stream", modified, source=session["temp"])
        del s.state["uploads"][upload_id]
        self.send(200, s.resource(file_id))


def main():
    p = argparse.ArgumentParser(description="Google sign-in and Drive v3 stand-in")
    p.add_argument("--folder", required=True, help="the folder that plays My Drive")
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--state", help="the state file (default: beside the folder)")
    p.add_argument("--quota", type=int, default=15 * 1024 ** 3, help="storage quota in bytes")
    p.add_argument("--rate", type=int, default=0, help="Drive requests allowed a second (0: no limit)")
    p.add_argument("--daily", type=int, default=0, help="Drive requests allowed a day (0: no limit)")
    p.add_argument("--quit-when-gone", help="end once this file is no longer there")
    p.add_argument("--accounts", help="keep the sign-ins in this file, so stand-ins can share one sign-in")
    a = p.parse_args()
    folder = os.path.abspath(a.folder)
    state = a.state or folder.rstrip(os.sep) + ".standin.json"
    Handler.store = Store(folder, state, a.quota, a.accounts)
    Handler.limits = Limits(a.rate, a.daily)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    if a.quit_when_gone:
        def watch():
            while os.path.exists(a.quit_when_gone):
                time.sleep(0.5)
            server.shutdown()
        threading.Thread(target=watch, daemon=True).start()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
