#!/usr/bin/env python3
"""Stand-in for Apple Music's web service (the amp-api host) and the web player page that gives
out the developer token (music.apple.com), for Explorer Native's Apple Music folders. Apple's own
can't be reached from here, so this server answers the calls the program's AppleMusicClient makes,
on 127.0.0.1, from a library and a catalogue kept in a JSON data file (music.json beside it by
default, copied on first start to out/stubs/applemusic/music.json, which it then changes). Point
the program at it with the settings AppleMusicWebService and AppleMusicWebPlayer, e.g.
`Program.exe --do setting apple-music-web-service http://127.0.0.1:8791` and the same for
apple-music-web-player, then sign in with one of the data file's "userTokens" (Preferences, Apple
Music).

What it does, all from the data file and its input:
- GET / is a page naming its script bundle; the bundle holds a developer token (a JWT signed with
  the data file's "developerSecret"). Every /v1 call must carry that token as its bearer and a
  media-user-token the data file lists, or it is answered 401 as Apple answers a refused sign-in.
- The account call says the storefront and whether the subscription is active.
- Library lists (recently added, playlists, albums, artists, songs), recently played, stations,
  an album's, a playlist's or an artist's children, and searches are computed from the data and
  paged by limit and offset, with "next" links and "meta.total".
- Ratings, adding to and removing from the library, adding to a playlist and making a playlist
  change the data file, so the next start sees them.
- A station's next songs are the station's own list (or, for a song's station "ra.<id>", songs by
  the same artist and then the rest), taken round from where the last call stopped.
- A song marked "unavailable" has no playParams, as Apple gives none for a song that can't be
  played; the WebView2 stand-in then reports it unplayable.

Python 3, standard library only. Start: python3 stubs/applemusic/apple_standin.py [--port 8791]
[--data FILE] [--seed FILE] [--quiet]; it prints the address it listens on, then serves until stopped. With
--address-file FILE it also writes the address there, and stops by itself once that file is
deleted (which is how the tests, started under Wine, start and stop it).
"""
import argparse
import base64
import hashlib
import hmac
import json
import os
import re
import secrets
import shutil
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))


class NotThere(Exception):
    pass


class Refused(Exception):
    pass


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def now_iso():
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())


class Music:
    """The data file, read once and written back after every change."""

    def __init__(self, path):
        self.path = path
        self.lock = threading.RLock()
        with open(path, encoding="utf-8") as f:
            self.data = json.load(f)
        self.cursors = {}
        if not self.data.get("developerSecret"):
            self.data["developerSecret"] = secrets.token_hex(16)
            self.save()

    def save(self):
        part = self.path + ".part"
        with open(part, "w", encoding="utf-8") as f:
            json.dump(self.data, f, indent=1, ensure_ascii=False)
        os.replace(part, self.path)

    # -------------------------------------------------------- the developer token

    def developer_token(self):
        issued = int(time.time())
        head = b64url(json.dumps({"alg": "HS256", "typ": "JWT", "kid": "STANDIN"}).encode())
        body = b64url(json.dumps({"iss": "STANDIN", "iat": issued, "exp": issued + 180 * 86400,
                                  "root_https_origin": ["apple.com"]}).encode())
        return head + "." + body + "." + self.sign(head + "." + body)

    def sign(self, text):
        return b64url(hmac.new(self.data["developerSecret"].encode(), text.encode(), hashlib.sha256).digest())

    def bundle_name(self):
        return "index-" + hashlib.sha256(self.data["developerSecret"].encode()).hexdigest()[:8] + ".js"

    def check(self, authorization, user_token):
        parts = authorization[len("Bearer "):].split(".") if authorization.startswith("Bearer ") else []
        if len(parts) != 3 or not hmac.compare_digest(self.sign(parts[0] + "." + parts[1]), parts[2]):
            raise Refused()
        try:
            if json.loads(b64url_decode(parts[1])).get("exp", 0) < time.time():
                raise Refused()
        except ValueError:
            raise Refused()
        if user_token not in self.data.get("userTokens", []):
            raise Refused()

    # -------------------------------------------------------- lookups

    def find(self, kind, ident):
        for entry in self.data.get(kind, []):
            if entry["id"] == ident:
                return entry
        raise NotThere()

    def artist_of(self, album):
        try:
            return self.find("artists", album.get("artistId", ""))
        except NotThere:
            return {"id": "", "name": ""}

    def library_song(self, ident):
        for entry in self.data["library"]["songs"]:
            if entry["id"] == ident:
                return entry
        raise NotThere()

    def library_id_of(self, song_id):
        for entry in self.data["library"]["songs"]:
            if entry["song"] == song_id:
                return entry["id"]
        return None

    def library_playlist(self, ident):
        for entry in self.data["library"]["playlists"]:
            if entry["id"] == ident:
                return entry
        raise NotThere()

    # -------------------------------------------------------- resources, as Apple writes them

    def song(self, song, library=None):
        album = self.find("albums", song["albumId"])
        artist = self.artist_of(album)
        attributes = {
            "name": song["name"], "artistName": artist["name"], "albumName": album["name"],
            "durationInMillis": int(song["seconds"] * 1000), "releaseDate": album.get("releaseDate", ""),
            "trackNumber": song.get("trackNumber", 0), "discNumber": song.get("discNumber", 1),
            "genreNames": [album.get("genre", "Music")],
        }
        if library is not None:
            attributes["dateAdded"] = library["dateAdded"]
            attributes["playParams"] = {"id": library["id"], "kind": "song", "isLibrary": True, "catalogId": song["id"]}
            return {"id": library["id"], "type": "library-songs", "attributes": attributes}
        if not song.get("unavailable"):
            attributes["playParams"] = {"id": song["id"], "kind": "song"}
        attributes["url"] = "https://music.apple.com/%s/song/%s" % (self.data["storefront"], song["id"])
        return {"id": song["id"], "type": "songs", "attributes": attributes}

    def song_by_id(self, ident):
        if ident.startswith("i."):
            entry = self.library_song(ident)
            return self.song(self.find("songs", entry["song"]), entry)
        return self.song(self.find("songs", ident))

    def album(self, album, library=False):
        artist = self.artist_of(album)
        tracks = [s for s in self.data["songs"] if s["albumId"] == album["id"]]
        attributes = {"name": album["name"], "artistName": artist["name"], "releaseDate": album.get("releaseDate", ""),
                      "trackCount": len(tracks)}
        if library:
            added = [e["dateAdded"] for e in self.data["library"]["songs"] if self.find("songs", e["song"])["albumId"] == album["id"]]
            attributes["dateAdded"] = max(added) if added else ""
            return {"id": "l." + album["id"], "type": "library-albums", "attributes": attributes}
        return {"id": album["id"], "type": "albums", "attributes": attributes}

    def artist(self, artist, library=False):
        if library:
            return {"id": "r." + artist["id"], "type": "library-artists", "attributes": {"name": artist["name"]}}
        return {"id": artist["id"], "type": "artists", "attributes": {"name": artist["name"]}}

    def playlist(self, playlist):
        if playlist["id"].startswith("p."):
            return {"id": playlist["id"], "type": "library-playlists", "attributes": {
                "name": playlist["name"], "canEdit": bool(playlist.get("canEdit")),
                "dateAdded": playlist.get("dateAdded", ""), "lastModifiedDate": playlist.get("lastModifiedDate", "")}}
        return {"id": playlist["id"], "type": "playlists", "attributes": {
            "name": playlist["name"], "curatorName": playlist.get("curatorName", ""),
            "lastModifiedDate": playlist.get("lastModifiedDate", "")}}

    def station(self, station):
        return {"id": station["id"], "type": "stations", "attributes": {"name": station["name"], "isLive": bool(station.get("isLive"))}}

    def anything(self, ident):
        """A recently played entry: an album, a playlist (the catalogue's or the library's) or a station."""
        for kind, make in (("albums", self.album), ("playlists", self.playlist), ("stations", self.station)):
            try:
                return make(self.find(kind, ident))
            except NotThere:
                pass
        return self.playlist(self.library_playlist(ident))

    # -------------------------------------------------------- the library

    def library_songs(self):
        entries = sorted(self.data["library"]["songs"], key=lambda e: e["dateAdded"], reverse=True)
        return [self.song(self.find("songs", e["song"]), e) for e in entries]

    def library_album_ids(self):
        seen = []
        for entry in sorted(self.data["library"]["songs"], key=lambda e: e["dateAdded"], reverse=True):
            album = self.find("songs", entry["song"])["albumId"]
            if album not in seen:
                seen.append(album)
        return seen

    def library_albums(self):
        return [self.album(self.find("albums", a), library=True) for a in self.library_album_ids()]

    def library_artists(self):
        seen = []
        for album in self.library_album_ids():
            artist = self.find("albums", album).get("artistId", "")
            if artist and artist not in seen:
                seen.append(artist)
        artists = [self.find("artists", a) for a in seen]
        return [self.artist(a, library=True) for a in sorted(artists, key=lambda a: a["name"].lower())]

    def library_playlists(self):
        return [self.playlist(p) for p in self.data["library"]["playlists"]]

    def recently_added(self):
        albums = self.library_albums()
        playlists = self.library_playlists()
        return sorted(albums + playlists, key=lambda r: r["attributes"].get("dateAdded", ""), reverse=True)

    def library_album_tracks(self, ident):
        album = ident[2:] if ident.startswith("l.") else ident
        self.find("albums", album)
        entries = [e for e in self.data["library"]["songs"] if self.find("songs", e["song"])["albumId"] == album]
        songs = [(self.find("songs", e["song"]), e) for e in entries]
        songs.sort(key=lambda p: (p[0].get("discNumber", 1), p[0].get("trackNumber", 0)))
        return [self.song(s, e) for s, e in songs]

    def library_artist_albums(self, ident):
        artist = ident[2:] if ident.startswith("r.") else ident
        self.find("artists", artist)
        return [self.album(self.find("albums", a), library=True) for a in self.library_album_ids()
                if self.find("albums", a).get("artistId") == artist]

    def playlist_tracks(self, playlist):
        tracks = []
        for ident in playlist.get("tracks", playlist.get("songs", [])):
            try:
                tracks.append(self.song_by_id(ident))
            except NotThere:
                pass
        return tracks

    # -------------------------------------------------------- stations

    def station_songs(self, ident):
        if ident.startswith("ra.") and not any(s["id"] == ident for s in self.data.get("stations", [])):
            seed = self.find("songs", ident[3:])
            artist = self.find("albums", seed["albumId"]).get("artistId")
            same = [s for s in self.data["songs"] if s["id"] != seed["id"] and self.find("albums", s["albumId"]).get("artistId") == artist]
            rest = [s for s in self.data["songs"] if s["id"] != seed["id"] and s not in same]
            return same + rest
        station = self.find("stations", ident)
        if station.get("isLive"):
            raise NotThere()
        return [self.find("songs", s) for s in station.get("songs", [])]

    def next_tracks(self, ident, limit):
        songs = self.station_songs(ident)
        if not songs:
            return []
        at = self.cursors.get(ident, 0)
        picked = [songs[(at + n) % len(songs)] for n in range(min(limit, len(songs)))]
        self.cursors[ident] = (at + len(picked)) % len(songs)
        return [self.song(s) for s in picked]

    # -------------------------------------------------------- search

    def search(self, term, types):
        words = term.lower().split()

        def hit(*texts):
            joined = " ".join(texts).lower()
            return all(w in joined for w in words)

        found = {}
        if "songs" in types:
            found["songs"] = [self.song(s) for s in self.data["songs"]
                              if hit(s["name"], self.find("albums", s["albumId"])["name"], self.artist_of(self.find("albums", s["albumId"]))["name"])]
        if "albums" in types:
            found["albums"] = [self.album(a) for a in self.data["albums"] if hit(a["name"], self.artist_of(a)["name"])]
        if "artists" in types:
            found["artists"] = [self.artist(a) for a in self.data["artists"] if hit(a["name"])]
        if "playlists" in types:
            found["playlists"] = [self.playlist(p) for p in self.data.get("playlists", []) if hit(p["name"], p.get("curatorName", ""))]
        if "stations" in types:
            found["stations"] = [self.station(s) for s in self.data.get("stations", []) if hit(s["name"])]
        return found

    # -------------------------------------------------------- lyrics

    def lyrics(self, ident):
        song = self.find("songs", ident)
        lines = song.get("lyrics") or []
        if not lines:
            raise NotThere()
        parts, part = [], []
        for line in lines + [""]:
            if line:
                part.append(line)
            elif part:
                parts.append(part)
                part = []
        at, body = 0.0, []
        for part in parts:
            ps = []
            for line in part:
                ps.append('<p begin="%.1fs" end="%.1fs">%s</p>' % (at, at + 3, escape(line)))
                at += 3
            body.append("<div>" + "".join(ps) + "</div>")
        ttml = ('<tt xmlns="http://www.w3.org/ns/ttml" xml:lang="en"><body dur="%.1fs">%s</body></tt>' % (at, "".join(body)))
        return {"data": [{"id": ident, "type": "lyrics", "attributes": {"ttml": ttml}}]}


def page(items, query, path, default_limit):
    """One page of a list by limit and offset, with the link to the next and the total."""
    limit = max(1, min(300, int(query.get("limit", [default_limit])[0])))
    offset = max(0, int(query.get("offset", ["0"])[0]))
    reply = {"data": items[offset:offset + limit], "meta": {"total": len(items)}}
    if offset + limit < len(items):
        kept = [k + "=" + quote(v[0], safe="[]-,") for k, v in query.items() if k not in ("offset", "limit")]
        reply["next"] = path + "?" + "&".join(kept + ["offset=%d" % (offset + limit)])
    return reply


class Handler(BaseHTTPRequestHandler):
    music = None
    quiet = False
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if not self.quiet:
            super().log_message(fmt, *args)

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def do_PUT(self):
        self.answer("PUT")

    def do_DELETE(self):
        self.answer("DELETE")

    def send(self, status, body=None, kind="application/json"):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode("utf-8"))
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        raw = self.raw
        try:
            return json.loads(raw) if raw else {}
        except ValueError:
            return {}

    def user_token(self):
        token = self.headers.get("media-user-token") or ""
        if not token:
            match = re.search(r"(?:^|;\s*)media-user-token=([^;]+)", self.headers.get("Cookie") or "")
            token = match.group(1) if match else ""
        return token.strip()

    def answer(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        self.raw = self.rfile.read(length) if length else b""  # read whole, so a kept-alive connection stays in step
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        path = url.path
        music = self.music
        try:
            with music.lock:
                if method == "GET" and path in ("", "/"):
                    page_text = ('<!DOCTYPE html><html><head><meta charset="utf-8"><title>Apple Music</title>'
                                 '<script type="module" crossorigin src="/assets/%s"></script></head>'
                                 '<body></body></html>' % music.bundle_name())
                    return self.send(200, page_text.encode(), "text/html")
                if method == "GET" and path == "/assets/" + music.bundle_name():
                    script = 'const e="%s";export{e as developerToken};\n' % music.developer_token()
                    return self.send(200, script.encode(), "text/javascript")
                if not path.startswith("/v1/"):
                    return self.send(404, {"errors": [{"status": "404", "title": "Not Found"}]})
                music.check(self.headers.get("Authorization") or "", self.user_token())
                return self.route(method, path, query)
        except Refused:
            return self.send(401, {"errors": [{"status": "401", "title": "Unauthorized"}]})
        except (NotThere, KeyError):
            return self.send(404, {"errors": [{"status": "404", "title": "Resource Not Found"}]})
        except ValueError:
            return self.send(400, {"errors": [{"status": "400", "title": "Bad Request"}]})

    def route(self, method, path, query):
        music = self.music
        data = music.data
        sf = data["storefront"]
        parts = path.strip("/").split("/")[1:]   # after "v1"

        if method == "GET" and parts == ["me", "account"]:
            return self.send(200, {"meta": {"subscription": {"active": bool(data.get("subscriptionActive", True)), "storefront": sf}}})

        # ---- the catalogue
        if len(parts) >= 3 and parts[0] == "catalog":
            if parts[1] != sf:
                raise NotThere()
            rest = parts[2:]
            if method == "GET" and rest == ["search"]:
                term = query.get("term", [""])[0]
                types = query.get("types", ["songs,albums,artists,playlists,stations"])[0].split(",")
                results = {}
                for kind, items in music.search(term, types).items():
                    if items:
                        results[kind] = page(items, {"term": [term], "types": [kind], "limit": query.get("limit", ["25"]),
                                                     "offset": query.get("offset", ["0"])}, path, 25)
                        results[kind].pop("meta", None)
                return self.send(200, {"results": results})
            if method == "GET" and rest == ["stations"]:
                stations = data.get("stations", [])
                if query.get("filter[identity]", [""])[0] == "personal":
                    chosen = [music.find("stations", data["personalStation"])] if data.get("personalStation") else []
                elif query.get("filter[featured]", [""])[0] == "apple-music-live-radio":
                    chosen = [s for s in stations if s.get("isLive")]
                else:
                    ids = query.get("ids", [""])[0].split(",")
                    chosen = [s for s in stations if s["id"] in ids]
                return self.send(200, {"data": [music.station(s) for s in chosen]})
            if method == "GET" and len(rest) == 2 and rest[0] == "songs":
                song = music.song(music.find("songs", rest[1]))
                include = query.get("include", [""])[0].split(",")
                relate = query.get("relate", [""])[0].split(",")
                relationships = {}
                catalog = music.find("songs", rest[1])
                album = music.find("albums", catalog["albumId"])
                if "albums" in include:
                    relationships["albums"] = {"data": [music.album(album)]}
                if "artists" in include:
                    artist = music.artist_of(album)
                    relationships["artists"] = {"data": [music.artist(artist)] if artist["id"] else []}
                if "library" in relate:
                    own = music.library_id_of(rest[1])
                    relationships["library"] = {"data": [music.song_by_id(own)] if own else []}
                if relationships:
                    song["relationships"] = relationships
                return self.send(200, {"data": [song]})
            if method == "GET" and len(rest) == 3 and rest[0] == "songs" and rest[2] == "lyrics":
                return self.send(200, music.lyrics(rest[1]))
            if method == "GET" and len(rest) == 3 and rest[0] == "albums" and rest[2] == "tracks":
                music.find("albums", rest[1])
                songs = sorted((s for s in data["songs"] if s["albumId"] == rest[1]),
                               key=lambda s: (s.get("discNumber", 1), s.get("trackNumber", 0)))
                return self.send(200, page([music.song(s) for s in songs], query, path, 300))
            if method == "GET" and len(rest) == 3 and rest[0] == "playlists" and rest[2] == "tracks":
                return self.send(200, page(music.playlist_tracks(music.find("playlists", rest[1])), query, path, 100))
            if method == "GET" and len(rest) == 3 and rest[0] == "artists" and rest[2] == "albums":
                music.find("artists", rest[1])
                albums = [music.album(a) for a in data["albums"] if a.get("artistId") == rest[1]]
                return self.send(200, page(albums, query, path, 100))
            raise NotThere()

        # ---- the person's own
        if parts[:1] != ["me"]:
            raise NotThere()
        rest = parts[1:]
        library = data["library"]

        if method == "GET" and rest == ["recent", "played"]:
            return self.send(200, page([music.anything(i) for i in data.get("recentlyPlayed", [])], query, path, 10))
        if method == "GET" and rest == ["recent", "radio-stations"]:
            return self.send(200, page([music.station(music.find("stations", i)) for i in data.get("recentStations", [])], query, path, 10))
        if method == "POST" and len(rest) == 3 and rest[:2] == ["stations", "next-tracks"]:
            return self.send(200, {"data": music.next_tracks(rest[2], int(query.get("limit", ["10"])[0]))})

        if rest[:2] == ["ratings", "songs"]:
            ratings = data.setdefault("ratings", {})
            if method == "GET" and len(rest) == 2:
                ids = [i for i in query.get("ids", [""])[0].split(",") if i]
                return self.send(200, {"data": [{"id": i, "type": "ratings", "attributes": {"value": ratings[i]}}
                                                 for i in ids if i in ratings]})
            if len(rest) == 3:
                music.find("songs", rest[2])
                if method == "PUT":
                    value = int(self.body().get("attributes", {}).get("value", 1))
                    ratings[rest[2]] = value
                    music.save()
                    return self.send(200, {"data": [{"id": rest[2], "type": "ratings", "attributes": {"value": value}}]})
                if method == "DELETE":
                    ratings.pop(rest[2], None)
                    music.save()
                    return self.send(204)
            raise NotThere()

        if method == "POST" and rest == ["library"]:
            ids = [i for i in query.get("ids[songs]", [""])[0].split(",") if i]
            if not ids:
                raise ValueError()
            for ident in ids:
                music.find("songs", ident)
                if music.library_id_of(ident) is None:
                    library["songs"].append({"id": "i." + ident, "song": ident, "dateAdded": now_iso()})
            music.save()
            return self.send(202)

        if rest[:1] != ["library"]:
            raise NotThere()
        rest = rest[1:]
        lists = {"recently-added": (music.recently_added, 10), "playlists": (music.library_playlists, 100),
                 "albums": (music.library_albums, 100), "artists": (music.library_artists, 100), "songs": (music.library_songs, 100)}
        if method == "GET" and len(rest) == 1 and rest[0] in lists:
            make, limit = lists[rest[0]]
            return self.send(200, page(make(), query, path, limit))
        if rest[:1] == ["songs"] and len(rest) >= 2:
            entry = music.library_song(rest[1])
            if method == "GET" and len(rest) == 2:
                return self.send(200, {"data": [music.song_by_id(rest[1])]})
            if method == "GET" and len(rest) == 3 and rest[2] == "albums":
                return self.send(200, {"data": [music.album(music.find("albums", music.find("songs", entry["song"])["albumId"]), library=True)]})
            if method == "GET" and len(rest) == 3 and rest[2] == "artists":
                artist = music.artist_of(music.find("albums", music.find("songs", entry["song"])["albumId"]))
                return self.send(200, {"data": [music.artist(artist, library=True)] if artist["id"] else []})
            if method == "DELETE" and len(rest) == 2:
                library["songs"].remove(entry)
                for playlist in library["playlists"]:
                    if rest[1] in playlist.get("tracks", []):
                        playlist["tracks"] = [t for t in playlist["tracks"] if t != rest[1]]
                        playlist["lastModifiedDate"] = now_iso()
                music.save()
                return self.send(204)
            raise NotThere()
        if method == "GET" and len(rest) == 3 and rest[0] == "albums" and rest[2] == "tracks":
            return self.send(200, page(music.library_album_tracks(rest[1]), query, path, 300))
        if method == "GET" and len(rest) == 3 and rest[0] == "artists" and rest[2] == "albums":
            return self.send(200, page(music.library_artist_albums(rest[1]), query, path, 100))
        if method == "POST" and rest == ["playlists"]:
            sent = self.body()
            name = str(sent.get("attributes", {}).get("name", "")).strip()
            if not name:
                raise ValueError()
            tracks = [t["id"] for t in sent.get("relationships", {}).get("tracks", {}).get("data", [])]
            for ident in tracks:
                music.song_by_id(ident)
            made = {"id": "p." + secrets.token_hex(6), "name": name, "canEdit": True,
                    "dateAdded": now_iso(), "lastModifiedDate": now_iso(), "tracks": tracks}
            library["playlists"].append(made)
            music.save()
            return self.send(201, {"data": [music.playlist(made)]})
        if len(rest) == 3 and rest[0] == "playlists" and rest[2] == "tracks":
            playlist = music.library_playlist(rest[1])
            if method == "GET":
                return self.send(200, page(music.playlist_tracks(playlist), query, path, 100))
            if method == "POST":
                if not playlist.get("canEdit"):
                    return self.send(403, {"errors": [{"status": "403", "title": "Forbidden"}]})
                for track in self.body().get("data", []):
                    music.song_by_id(track["id"])
                    playlist.setdefault("tracks", []).append(track["id"])
                playlist["lastModifiedDate"] = now_iso()
                music.save()
                return self.send(204)
        raise NotThere()


def main():
    parser = argparse.ArgumentParser(description="Stand-in for Apple Music's web service.")
    parser.add_argument("--port", type=int, default=8791, help="0 picks a free port")
    parser.add_argument("--data", default=os.path.join(HERE, "..", "..", "out", "stubs", "applemusic", "music.json"),
                        help="the library and catalogue, changed as asked; made from --seed when it is not there")
    parser.add_argument("--seed", default=os.path.join(HERE, "music.json"), help="what a new data file starts as")
    parser.add_argument("--address-file", help="write the address here; stop once the file is deleted")
    parser.add_argument("--quiet", action="store_true", help="don't log each request")
    args = parser.parse_args()
    Handler.quiet = args.quiet
    if not os.path.exists(args.data):
        os.makedirs(os.path.dirname(os.path.abspath(args.data)), exist_ok=True)
        shutil.copyfile(args.seed, args.data)
    Handler.music = Music(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    address = "http://127.0.0.1:%d" % server.server_address[1]
    print("listening on " + address, flush=True)
    if args.address_file:
        with open(args.address_file + ".part", "w", encoding="utf-8") as f:
            f.write(address)
        os.replace(args.address_file + ".part", args.address_file)

        def stop_when_gone():
            while os.path.exists(args.address_file):
                time.sleep(0.5)
            server.shutdown()
        threading.Thread(target=stop_when_gone, daemon=True).start()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
