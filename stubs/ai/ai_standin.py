#!/usr/bin/env python3
"""Stand-in for the four AI providers Explorer Native can describe pictures with: Anthropic
(Claude), Google (Gemini), OpenAI and OpenRouter. A vision model can't be had here, so this
server answers each provider's calls in that provider's own form, on 127.0.0.1, under one prefix
per provider (/claude, /gemini, /openai, /openrouter). Point the program at it with the setting
AiServer, e.g. `Program.exe --do setting ai-server http://127.0.0.1:8790`.

What it does, all from its input and the files beside it:
- keys.txt lists the keys it takes (and those whose account is out of credit); any other key is
  refused as that provider refuses one.
- models.json lists each provider's models, and OpenRouter's list with its prices.
- A picture it is sent is decoded (PNG, GIF, baseline or progressive JPEG; WebP by its header)
  and described plainly: its size, its shape and its main colours, with token counts worked
  out from the request and, for OpenRouter, the cost from the prices.

Python 3, standard library only. Start: python3 stubs/ai/ai_standin.py [--port 8790]
[--keys FILE] [--models FILE] [--quiet]; it prints the address it listens on, then serves until
stopped. With --address-file FILE it also writes the address there, and stops by itself once that
file is deleted (which is how the tests, started under Wine, start and stop it).
"""
import argparse
import base64
import colorsys
import json
import math
import os
import re
import struct
import sys
import threading
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))


# ---------------------------------------------------------------- pictures

def picture_type(data):
    if data[:3] == b"\xff\xd8\xff":
        return "image/jpeg"
    if data[:8] == b"\x89PNG\r\n\x1a\n":
        return "image/png"
    if data[:4] == b"GIF8":
        return "image/gif"
    if data[:4] == b"RIFF" and data[8:12] == b"WEBP":
        return "image/webp"
    return None


def png_pixels(data):
    """(width, height, [(r, g, b)] samples) of a PNG; samples are None for interlaced ones."""
    pos, idat, palette, trns = 8, [], None, None
    width = height = depth = ctype = interlace = 0
    while pos + 8 <= len(data):
        length, kind = struct.unpack(">I4s", data[pos:pos + 8])
        body = data[pos + 8:pos + 8 + length]
        pos += 12 + length
        if kind == b"IHDR":
            width, height, depth, ctype, _, _, interlace = struct.unpack(">IIBBBBB", body)
        elif kind == b"PLTE":
            palette = [tuple(body[i:i + 3]) for i in range(0, len(body) - 2, 3)]
        elif kind == b"tRNS":
            trns = body
        elif kind == b"IDAT":
            idat.append(body)
        elif kind == b"IEND":
            break
    if interlace:
        return width, height, None
    channels = {0: 1, 2: 3, 3: 1, 4: 2, 6: 4}[ctype]
    bits = channels * depth
    stride = (width * bits + 7) // 8
    bpp = max(1, bits // 8)
    raw = zlib.decompress(b"".join(idat))
    prev = bytearray(stride)
    rows = []
    for y in range(height):
        f = raw[y * (stride + 1)]
        line = bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        if f == 1:
            for i in range(bpp, stride):
                line[i] = (line[i] + line[i - bpp]) & 255
        elif f == 2:
            for i in range(stride):
                line[i] = (line[i] + prev[i]) & 255
        elif f == 3:
            for i in range(stride):
                left = line[i - bpp] if i >= bpp else 0
                line[i] = (line[i] + ((left + prev[i]) >> 1)) & 255
        elif f == 4:
            for i in range(stride):
                a = line[i - bpp] if i >= bpp else 0
                b = prev[i]
                c = prev[i - bpp] if i >= bpp else 0
                p = a + b - c
                pa, pb, pc = abs(p - a), abs(p - b), abs(p - c)
                line[i] = (line[i] + (a if pa <= pb and pa <= pc else b if pb <= pc else c)) & 255
        rows.append(line)
        prev = line
    step = max(1, int(math.sqrt(width * height / 40000)))
    samples = []
    for y in range(0, height, step):
        line = rows[y]
        for x in range(0, width, step):
            if depth < 8:
                per = 8 // depth
                byte = line[x // per]
                v = (byte >> (8 - depth * (x % per + 1))) & ((1 << depth) - 1)
                if ctype == 3:
                    samples.append(palette[v])
                else:
                    g = v * 255 // ((1 << depth) - 1)
                    samples.append((g, g, g))
                continue
            size = bpp
            px = line[x * size:(x + 1) * size]
            if depth == 16:
                px = px[0::2]
            if ctype == 0:
                samples.append((px[0],) * 3)
            elif ctype == 2:
                samples.append(tuple(px[:3]))
            elif ctype == 3:
                if trns is not None and px[0] < len(trns) and trns[px[0]] == 0:
                    continue
                samples.append(palette[px[0]])
            elif ctype == 4:
                if px[1] > 0:
                    samples.append((px[0],) * 3)
            else:
                if px[3] > 0:
                    samples.append(tuple(px[:3]))
    return width, height, samples


def gif_pixels(data):
    """(width, height, samples) of a GIF's first frame, from its palette indexes."""
    width, height, flags = struct.unpack("<HHB", data[6:11])
    pos = 13
    palette = []
    if flags & 0x80:
        n = 2 << (flags & 7)
        palette = [tuple(data[pos + i * 3:pos + i * 3 + 3]) for i in range(n)]
        pos += 3 * n
    transparent = None
    while pos < len(data):
        block = data[pos]
        pos += 1
        if block == 0x21:
            label = data[pos]
            pos += 1
            if label == 0xF9 and data[pos] >= 4 and data[pos + 1] & 1:
                transparent = data[pos + 4]
            while data[pos]:
                pos += data[pos] + 1
            pos += 1
        elif block == 0x2C:
            w, h, f = struct.unpack("<4xHHB", data[pos:pos + 9])
            pos += 9
            if f & 0x80:
                n = 2 << (f & 7)
                palette = [tuple(data[pos + i * 3:pos + i * 3 + 3]) for i in range(n)]
                pos += 3 * n
            minimum = data[pos]
            pos += 1
            chunks = []
            while data[pos]:
                chunks.append(data[pos + 1:pos + 1 + data[pos]])
                pos += data[pos] + 1
            counts = lzw_counts(b"".join(chunks), minimum, w * h)
            samples = []
            for index, count in counts.items():
                if index == transparent or index >= len(palette):
                    continue
                samples.extend([palette[index]] * count)
            return width, height, samples
        else:
            break
    return width, height, []


def lzw_counts(data, minimum, most):
    """How often each palette index occurs in a GIF frame's LZW data."""
    clear, end = 1 << minimum, (1 << minimum) + 1
    table = [bytes([i]) for i in range(clear)] + [b"", b""]
    size, bitpos, previous = minimum + 1, 0, None
    counts, total = {}, 0
    bits = int.from_bytes(data, "little")
    limit = len(data) * 8
    while bitpos + size <= limit and total < most:
        code = (bits >> bitpos) & ((1 << size) - 1)
        bitpos += size
        if code == clear:
            table = table[:end + 1]
            size, previous = minimum + 1, None
            continue
        if code == end:
            break
        if code < len(table):
            entry = table[code]
            if previous is not None:
                table.append(previous + entry[:1])
        elif previous is not None:
            entry = previous + previous[:1]
            table.append(entry)
        else:
            break
        for b in entry:
            counts[b] = counts.get(b, 0) + 1
        total += len(entry)
        previous = entry
        if len(table) == (1 << size) and size < 12:
            size += 1
    return counts


class Bits:
    """Reads the entropy-coded bytes of a JPEG scan, a bit at a time."""

    def __init__(self, data):
        self.data, self.pos, self.buf, self.n = data, 0, 0, 0

    def fill(self, need):
        while self.n < need:
            b = self.data[self.pos] if self.pos < len(self.data) else 0
            self.pos += 1
            self.buf = (self.buf << 8) | b
            self.n += 8

    def take(self, count):
        if count == 0:
            return 0
        self.fill(count)
        self.n -= count
        value = self.buf >> self.n
        self.buf &= (1 << self.n) - 1
        return value

    def symbol(self, table):
        self.fill(16)
        length, value = table[(self.buf >> (self.n - 16)) & 0xFFFF]
        if length == 0:
            raise ValueError("bad Huffman code")
        self.n -= length
        self.buf &= (1 << self.n) - 1
        return value


def huffman_table(counts, symbols):
    table = [(0, 0)] * 65536
    code, k = 0, 0
    for length in range(1, 17):
        for _ in range(counts[length - 1]):
            first = code << (16 - length)
            span = 1 << (16 - length)
            table[first:first + span] = [(length, symbols[k])] * span
            code += 1
            k += 1
        code <<= 1
    return table


def extend(value, size):
    return value - (1 << size) + 1 if size and value < (1 << (size - 1)) else value


def jpeg_pixels(data):
    """(width, height, samples) of a JPEG, each sample the average colour of one 8 by 8 block,
    from the blocks' DC coefficients alone."""
    pos = 2
    quant, dc_tables, ac_tables = {}, {}, {}
    comps, width, height, progressive, restart = [], 0, 0, False, 0
    dcs = {}
    while pos + 4 <= len(data):
        if data[pos] != 0xFF:
            pos += 1
            continue
        marker = data[pos + 1]
        pos += 2
        if marker in (0xD8, 0x01) or 0xD0 <= marker <= 0xD7:
            continue
        if marker == 0xD9:
            break
        length = struct.unpack(">H", data[pos:pos + 2])[0]
        body = data[pos + 2:pos + length]
        pos += length
        if marker == 0xDB:
            i = 0
            while i < len(body):
                precision, tq = body[i] >> 4, body[i] & 15
                quant[tq] = struct.unpack(">H", body[i + 1:i + 3])[0] if precision else body[i + 1]
                i += 1 + (128 if precision else 64)
        elif marker in (0xC0, 0xC1, 0xC2):
            progressive = marker == 0xC2
            _, height, width, n = struct.unpack(">BHHB", body[:6])
            for c in range(n):
                cid, hv, tq = body[6 + c * 3:9 + c * 3]
                comps.append({"id": cid, "h": hv >> 4, "v": hv & 15, "tq": tq})
        elif 0xC3 <= marker <= 0xCF and marker not in (0xC4, 0xC8, 0xCC):
            return width, height, None
        elif marker == 0xC4:
            i = 0
            while i < len(body):
                tc, th = body[i] >> 4, body[i] & 15
                counts = list(body[i + 1:i + 17])
                symbols = list(body[i + 17:i + 17 + sum(counts)])
                (ac_tables if tc else dc_tables)[th] = huffman_table(counts, symbols)
                i += 17 + sum(counts)
        elif marker == 0xDD:
            restart = struct.unpack(">H", body[:2])[0]
        elif marker == 0xDA:
            n = body[0]
            scan = []
            for c in range(n):
                cid, tables = body[1 + c * 2:3 + c * 2]
                comp = next(x for x in comps if x["id"] == cid)
                scan.append((comp, tables >> 4, tables & 15))
            ss, se, ahal = body[1 + n * 2:4 + n * 2]
            end = pos
            while end + 1 < len(data) and not (data[end] == 0xFF and data[end + 1] != 0 and not 0xD0 <= data[end + 1] <= 0xD7):
                end += 1
            if ss == 0 and ahal >> 4 == 0:
                decode_dc_scan(data[pos:end], scan, comps, width, height, dc_tables, ac_tables,
                               se if not progressive else 0, ahal & 15, restart, dcs)
            pos = end
    if not comps or not dcs:
        return width, height, None
    hmax = max(c["h"] for c in comps)
    vmax = max(c["v"] for c in comps)
    luma = comps[0]
    rows_y = math.ceil(height * luma["v"] / vmax / 8)
    cols_y = math.ceil(width * luma["h"] / hmax / 8)
    step = max(1, int(math.sqrt(rows_y * cols_y / 40000)))
    samples = []
    for by in range(0, rows_y, step):
        for bx in range(0, cols_y, step):
            values = []
            for c in comps[:3]:
                grid = dcs.get(c["id"], {})
                key = (by * c["v"] // luma["v"], bx * c["h"] // luma["h"])
                dc = grid.get(key, 0) * quant.get(c["tq"], 1)
                values.append(max(0, min(255, dc / 8 + 128)))
            if len(comps) == 1:
                samples.append((int(values[0]),) * 3)
            elif len(comps) == 3:
                y, cb, cr = values[0], values[1] - 128, values[2] - 128
                samples.append(tuple(int(max(0, min(255, v))) for v in
                                     (y + 1.402 * cr, y - 0.344136 * cb - 0.714136 * cr, y + 1.772 * cb)))
            else:
                return width, height, None
    return width, height, samples


def decode_dc_scan(raw, scan, comps, width, height, dc_tables, ac_tables, se, al, restart, dcs):
    # Byte stuffing out, restart markers kept apart: each interval starts its predictions at 0.
    intervals, current, i = [], bytearray(), 0
    while i < len(raw):
        b = raw[i]
        if b == 0xFF and i + 1 < len(raw):
            nxt = raw[i + 1]
            if nxt == 0:
                current.append(0xFF)
                i += 2
                continue
            if 0xD0 <= nxt <= 0xD7:
                intervals.append(bytes(current))
                current = bytearray()
                i += 2
                continue
        current.append(b)
        i += 1
    intervals.append(bytes(current))
    hmax = max(c["h"] for c in comps)
    vmax = max(c["v"] for c in comps)
    if len(scan) == 1:
        comp = scan[0][0]
        units = [((y, x),) for y in range(math.ceil(math.ceil(height * comp["v"] / vmax) / 8))
                 for x in range(math.ceil(math.ceil(width * comp["h"] / hmax) / 8))]
        layout = [[(comp, 0, 0)]]
    else:
        mcus_y, mcus_x = math.ceil(height / (8 * vmax)), math.ceil(width / (8 * hmax))
        units = [(my, mx) for my in range(mcus_y) for mx in range(mcus_x)]
        layout = None
    per_interval = restart or len(units)
    for start in range(0, len(units), per_interval):
        bits = Bits(intervals[min(start // per_interval, len(intervals) - 1)])
        prediction = {c["id"]: 0 for c, _, _ in scan}
        for unit in units[start:start + per_interval]:
            for comp, td, ta in scan:
                if layout is not None:
                    blocks = [unit[0]]
                else:
                    my, mx = unit
                    blocks = [(my * comp["v"] + v, mx * comp["h"] + h) for v in range(comp["v"]) for h in range(comp["h"])]
                for at in blocks:
                    size = bits.symbol(dc_tables[td])
                    prediction[comp["id"]] += extend(bits.take(size), size)
                    dcs.setdefault(comp["id"], {})[at] = prediction[comp["id"]] << al
                    k = 1
                    while k <= se:
                        rs = bits.symbol(ac_tables[ta])
                        r, s = rs >> 4, rs & 15
                        if s == 0:
                            if r != 15:
                                break
                            k += 16
                            continue
                        k += r
                        bits.take(s)
                        k += 1


def webp_size(data):
    chunk = data[12:16]
    if chunk == b"VP8X":
        return 1 + int.from_bytes(data[24:27], "little"), 1 + int.from_bytes(data[27:30], "little")
    if chunk == b"VP8L":
        bits = int.from_bytes(data[21:25], "little")
        return 1 + (bits & 0x3FFF), 1 + (bits >> 14 & 0x3FFF)
    if chunk == b"VP8 ":
        return int.from_bytes(data[26:28], "little") & 0x3FFF, int.from_bytes(data[28:30], "little") & 0x3FFF
    return 0, 0


def colour_name(rgb):
    r, g, b = (v / 255 for v in rgb)
    h, s, v = colorsys.rgb_to_hsv(r, g, b)
    if v < 0.18:
        return "black"
    if s < 0.18:
        return "white" if v > 0.88 else "light grey" if v > 0.65 else "grey" if v > 0.35 else "dark grey"
    deg = h * 360
    if deg < 15 or deg >= 340:
        name = "red" if v > 0.45 or s < 0.6 else "dark red"
        return "pink" if s < 0.45 and v > 0.7 else name
    if deg < 45:
        return "brown" if v < 0.6 else "orange"
    if deg < 70:
        return "olive" if v < 0.55 else "yellow"
    if deg < 160:
        return "green"
    if deg < 200:
        return "cyan"
    if deg < 255:
        return "blue"
    if deg < 290:
        return "purple"
    return "pink" if v > 0.6 else "purple"


def look_at(data):
    """What can be told about a picture: its type, size and colour shares, best first."""
    kind = picture_type(data)
    if kind is None:
        raise ValueError("not a picture")
    if kind == "image/png":
        w, h, samples = png_pixels(data)
    elif kind == "image/gif":
        w, h, samples = gif_pixels(data)
    elif kind == "image/jpeg":
        w, h, samples = jpeg_pixels(data)
    else:
        (w, h), samples = webp_size(data), None
    shares = []
    brightness = None
    if samples:
        counts = {}
        for px in samples:
            name = colour_name(px)
            counts[name] = counts.get(name, 0) + 1
        total = len(samples)
        shares = sorted(((n, c * 100 // total) for n, c in counts.items()), key=lambda x: -x[1])
        brightness = sum(0.299 * r + 0.587 * g + 0.114 * b for r, g, b in samples) / total / 255
    return {"type": kind.split("/")[1].upper(), "width": w, "height": h, "colours": shares, "brightness": brightness}


def shape(w, h):
    if w == h:
        return "square"
    return "landscape" if w > h else "portrait"


def describe(look, question, file_name, asked_before):
    w, h, colours = look["width"], look["height"], look["colours"]
    main = [c for c in colours if c[1] >= 10][:3] or colours[:1]
    if main:
        mostly = "mostly " + main[0][0] + (
            ", with " + " and ".join(n for n, _ in main[1:]) if len(main) > 1 else "")
    else:
        mostly = "in colours I couldn't work out"
    q = question.lower()
    if "one or two sentences" in q:
        return f"A {shape(w, h)} picture, {w} by {h} pixels, {mostly}."
    if "describe" in q and not asked_before:
        parts = [f"This is {file_name or 'a picture'}, a {shape(w, h)} {look['type']} picture {w} pixels wide and {h} high."]
        if colours:
            parts.append("It is " + mostly + ".")
            parts.append("By share of the picture: " + ", ".join(f"{n} {p}%" for n, p in colours[:5]) + ".")
        if look["brightness"] is not None:
            b = look["brightness"]
            parts.append("Overall it is " + ("bright" if b > 0.66 else "dark" if b < 0.33 else "neither bright nor dark") + ".")
        parts.append("I can't make out any text in it.")
        return "\n".join(parts)
    if any(word in q for word in ("colour", "color")):
        if not colours:
            return "I couldn't work out its colours."
        return "Its colours, by share of the picture: " + ", ".join(f"{n} {p}%" for n, p in colours) + "."
    if any(word in q for word in ("size", "big", "pixel", "wide", "tall", "high")):
        return f"It is {w} pixels wide and {h} pixels high, so it is {shape(w, h)}."
    if any(word in q for word in ("bright", "dark", "light")):
        b = look["brightness"]
        if b is None:
            return "I couldn't tell how bright it is."
        return f"Its average brightness is {round(b * 100)} out of 100."
    return f"You asked: {question.strip()} All I can tell you is that it is a {shape(w, h)} picture, {w} by {h} pixels, {mostly}."


def tokens_of(text):
    return max(1, math.ceil(len(text) / 4))


# ---------------------------------------------------------------- the providers

class Refusal(Exception):
    def __init__(self, status, body):
        super().__init__(status)
        self.status, self.body = status, body


class Handler(BaseHTTPRequestHandler):
    server_version = "AiStandIn/1"
    keys = {}
    models = {}
    quiet = False

    def log_message(self, fmt, *args):
        if not self.quiet:
            sys.stderr.write("ai stand-in: " + (fmt % args) + "\n")

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/", 1)
        provider, rest = parts[0], "/" + (parts[1] if len(parts) > 1 else "")
        query = parse_qs(url.query)
        try:
            body = None
            if method == "POST":
                raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
                try:
                    body = json.loads(raw or b"{}")
                except ValueError:
                    raise Refusal(400, self.error(provider, 400, "The request body is not valid JSON."))
            handler = getattr(self, provider + "_" + method.lower(), None)
            if handler is None:
                raise Refusal(404, {"error": {"message": "No such provider here: " + provider}})
            status, answer = handler(rest, query, body)
        except Refusal as r:
            status, answer = r.status, r.body
        data = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    # ---- keys

    def key_state(self, provider, key):
        """None for an unknown key, else "good" or "out-of-credit"."""
        return self.keys.get(provider, {}).get(key)

    def bearer(self):
        value = self.headers.get("Authorization") or ""
        return value[7:].strip() if value.startswith("Bearer ") else None

    def error(self, provider, status, message, kind=None):
        if provider == "claude":
            return {"type": "error", "error": {"type": kind or "invalid_request_error", "message": message}}
        if provider == "gemini":
            return {"error": {"code": status, "message": message, "status": kind or "INVALID_ARGUMENT"}}
        if provider == "openai":
            return {"error": {"message": message, "type": kind or "invalid_request_error", "param": None, "code": kind}}
        return {"error": {"message": message, "code": status}}

    # ---- Anthropic

    def claude_key(self):
        if self.headers.get("anthropic-version") is None:
            raise Refusal(400, self.error("claude", 400, "anthropic-version: header is required"))
        key = self.headers.get("x-api-key")
        if not key:
            raise Refusal(401, self.error("claude", 401, "x-api-key header is required", "authentication_error"))
        state = self.key_state("claude", key)
        if state is None:
            raise Refusal(401, self.error("claude", 401, "invalid x-api-key", "authentication_error"))
        return state

    def claude_get(self, path, query, body):
        self.claude_key()
        if path != "/v1/models":
            raise Refusal(404, self.error("claude", 404, "Not found", "not_found_error"))
        data = [{"type": "model", "id": m["id"], "display_name": m["name"], "created_at": "2025-01-01T00:00:00Z"}
                for m in self.models["claude"]]
        return 200, {"data": data, "has_more": False, "first_id": data[0]["id"], "last_id": data[-1]["id"]}

    def claude_post(self, path, query, body):
        state = self.claude_key()
        if path != "/v1/messages":
            raise Refusal(404, self.error("claude", 404, "Not found", "not_found_error"))
        bad = lambda m: Refusal(400, self.error("claude", 400, m))
        model = body.get("model")
        if not isinstance(body.get("max_tokens"), int):
            raise bad("max_tokens: Field required")
        messages = body.get("messages")
        if not messages or messages[0].get("role") != "user" or messages[-1].get("role") != "user":
            raise bad("messages: the first and last message must have the user role")
        if model not in [m["id"] for m in self.models["claude"]]:
            raise Refusal(404, self.error("claude", 404, "model: " + str(model), "not_found_error"))
        if state == "out-of-credit":
            raise bad("Your credit balance is too low to access the Anthropic API. Please go to Plans & Billing to upgrade or purchase credits.")
        picture, cached_picture, texts = None, False, [body.get("system") or ""]
        for m in messages:
            for part in m.get("content") if isinstance(m.get("content"), list) else [{"type": "text", "text": m.get("content")}]:
                if part.get("type") == "image":
                    source = part.get("source") or {}
                    if source.get("type") != "base64" or source.get("media_type") not in ("image/jpeg", "image/png", "image/gif", "image/webp"):
                        raise bad("messages: image source must be base64 with a supported media_type")
                    picture = base64.b64decode(source.get("data") or "")
                    if picture_type(picture) != source["media_type"]:
                        raise bad("messages: Image does not match the provided media type " + source["media_type"])
                    cached_picture = part.get("cache_control", {}).get("type") == "ephemeral"
                elif part.get("type") == "text":
                    texts.append(part.get("text") or "")
        look = self.look(picture, "claude")
        answer, cut = self.answer(look, messages, body.get("system") or "", body["max_tokens"])
        picture_tokens = math.ceil(look["width"] * look["height"] / 750) if look else 0
        prompt = picture_tokens + sum(tokens_of(t) for t in texts)
        usage = {"input_tokens": prompt, "output_tokens": tokens_of(answer),
                 "cache_creation_input_tokens": 0, "cache_read_input_tokens": 0}
        if cached_picture:
            # The picture and what comes before it are cached by the first question and read back after.
            usage["input_tokens"] = prompt - picture_tokens
            usage["cache_read_input_tokens" if len(messages) > 1 else "cache_creation_input_tokens"] = picture_tokens
        return 200, {"id": "msg_standin_%d" % int(time.time() * 1000), "type": "message", "role": "assistant",
                     "model": model, "content": [{"type": "text", "text": answer}],
                     "stop_reason": "max_tokens" if cut else "end_turn", "stop_sequence": None, "usage": usage}

    # ---- OpenAI and OpenRouter's chat

    def openai_key(self):
        key = self.bearer()
        state = self.key_state("openai", key) if key else None
        if state is None:
            message = ("Incorrect API key provided: %s***. You can find your API key at https://platform.openai.com/account/api-keys."
                       % (key or "")[:6]) if key else "You didn't provide an API key."
            raise Refusal(401, self.error("openai", 401, message, "invalid_api_key"))
        return state

    def openai_get(self, path, query, body):
        self.openai_key()
        if path != "/v1/models":
            raise Refusal(404, self.error("openai", 404, "Not found"))
        return 200, {"object": "list", "data": [{"id": m["id"], "object": "model", "created": 1700000000, "owned_by": "openai"}
                                                for m in self.models["openai"]]}

    def openai_post(self, path, query, body):
        state = self.openai_key()
        if path != "/v1/chat/completions":
            raise Refusal(404, self.error("openai", 404, "Not found"))
        if body.get("model") not in [m["id"] for m in self.models["openai"]]:
            raise Refusal(404, self.error("openai", 404, "The model `%s` does not exist or you do not have access to it." % body.get("model"), "model_not_found"))
        if state == "out-of-credit":
            raise Refusal(429, self.error("openai", 429, "You exceeded your current quota, please check your plan and billing details.",
                                          "insufficient_quota"))
        return 200, self.chat("openai", body, body.get("max_completion_tokens") or body.get("max_tokens") or 4096, None)

    def chat(self, provider, body, most, price):
        messages = body.get("messages") or []
        bad = lambda m: Refusal(400, self.error(provider, 400, m))
        if not messages or messages[-1].get("role") != "user":
            raise bad("messages: the last message must have the user role")
        picture, texts, system, turns = None, [], "", []
        for m in messages:
            content = m.get("content")
            if m.get("role") == "system":
                system = content if isinstance(content, str) else ""
            parts = content if isinstance(content, list) else [{"type": "text", "text": content or ""}]
            text = ""
            for part in parts:
                if part.get("type") == "image_url":
                    url = (part.get("image_url") or {}).get("url") or ""
                    found = re.match(r"data:(image/(?:jpeg|png|gif|webp));base64,(.*)$", url, re.S)
                    if not found:
                        raise bad("Invalid image URL: expected a base64 data URL of a supported image type.")
                    picture = base64.b64decode(found.group(2))
                    if picture_type(picture) != found.group(1):
                        raise bad("Invalid image: the data does not match " + found.group(1))
                elif part.get("type") == "text":
                    text += part.get("text") or ""
                    texts.append(part.get("text") or "")
            if m.get("role") in ("user", "assistant"):
                turns.append({"role": m["role"], "content": text})
        look = self.look(picture, provider)
        answer, cut = self.answer(look, turns, system, most)
        picture_tokens = 85 + 170 * math.ceil(look["width"] / 512) * math.ceil(look["height"] / 512) if look else 0
        prompt = picture_tokens + sum(tokens_of(t) for t in texts)
        cached = picture_tokens if len(turns) > 1 else 0
        completion = tokens_of(answer)
        usage = {"prompt_tokens": prompt, "completion_tokens": completion, "total_tokens": prompt + completion,
                 "prompt_tokens_details": {"cached_tokens": cached}}
        if price is not None:
            read = float(price.get("input_cache_read") or price["prompt"])
            usage["cost"] = round((prompt - cached) * float(price["prompt"]) + cached * read
                                  + completion * float(price["completion"]), 10)
        return {"id": "chatcmpl-standin-%d" % int(time.time() * 1000), "object": "chat.completion",
                "created": int(time.time()), "model": body.get("model"),
                "choices": [{"index": 0, "message": {"role": "assistant", "content": answer},
                             "finish_reason": "length" if cut else "stop"}],
                "usage": usage}

    # ---- Google

    def gemini_key(self, query):
        key = self.headers.get("x-goog-api-key") or (query.get("key") or [None])[0]
        if not key:
            raise Refusal(403, self.error("gemini", 403, "Method doesn't allow unregistered callers (callers without established identity). "
                                          "Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED"))
        state = self.key_state("gemini", key)
        if state is None:
            answer = self.error("gemini", 400, "API key not valid. Please pass a valid API key.")
            answer["error"]["details"] = [{"@type": "type.googleapis.com/google.rpc.ErrorInfo", "reason": "API_KEY_INVALID",
                                           "domain": "googleapis.com",
                                           "metadata": {"service": "generativelanguage.googleapis.com"}}]
            raise Refusal(400, answer)
        return state

    def gemini_get(self, path, query, body):
        self.gemini_key(query)
        if path != "/v1beta/models":
            raise Refusal(404, self.error("gemini", 404, "Not found", "NOT_FOUND"))
        return 200, {"models": [{"name": "models/" + m["id"], "version": "001", "displayName": m["name"],
                                 "supportedGenerationMethods": m.get("methods", ["generateContent", "countTokens"])}
                                for m in self.models["gemini"]]}

    def gemini_post(self, path, query, body):
        state = self.gemini_key(query)
        found = re.match(r"^/v1beta/models/([^/:]+):generateContent$", path)
        if not found:
            raise Refusal(404, self.error("gemini", 404, "Not found", "NOT_FOUND"))
        model = found.group(1)
        if model not in [m["id"] for m in self.models["gemini"] if "generateContent" in m.get("methods", ["generateContent"])]:
            raise Refusal(404, self.error("gemini", 404, "models/%s is not found for API version v1beta, or is not supported for generateContent." % model,
                                          "NOT_FOUND"))
        if state == "out-of-credit":
            raise Refusal(429, self.error("gemini", 429, "You exceeded your current quota, please check your plan and billing details.",
                                          "RESOURCE_EXHAUSTED"))
        bad = lambda m: Refusal(400, self.error("gemini", 400, m))
        contents = body.get("contents") or []
        if not contents or contents[-1].get("role", "user") != "user":
            raise bad("contents: the last content must have the user role")
        system = " ".join(p.get("text", "") for p in ((body.get("systemInstruction") or {}).get("parts") or []))
        picture, texts, turns = None, [system], []
        for c in contents:
            text = ""
            for part in c.get("parts") or []:
                inline = part.get("inline_data") or part.get("inlineData")
                if inline is not None:
                    mime = inline.get("mime_type") or inline.get("mimeType")
                    picture = base64.b64decode(inline.get("data") or "")
                    if picture_type(picture) != mime:
                        raise bad("Unable to process input image: it is not of type " + str(mime))
                elif "text" in part:
                    text += part["text"]
                    texts.append(part["text"])
            turns.append({"role": "user" if c.get("role", "user") == "user" else "assistant", "content": text})
        most = (body.get("generationConfig") or {}).get("maxOutputTokens") or 8192
        look = self.look(picture, "gemini")
        answer, cut = self.answer(look, turns, system, most)
        prompt = (258 if look else 0) + sum(tokens_of(t) for t in texts)
        return 200, {"candidates": [{"content": {"parts": [{"text": answer}], "role": "model"},
                                     "finishReason": "MAX_TOKENS" if cut else "STOP", "index": 0}],
                     "usageMetadata": {"promptTokenCount": prompt, "candidatesTokenCount": tokens_of(answer),
                                       "totalTokenCount": prompt + tokens_of(answer)},
                     "modelVersion": model}

    # ---- OpenRouter

    def openrouter_key(self):
        key = self.bearer()
        state = self.key_state("openrouter", key) if key else None
        if state is None:
            raise Refusal(401, self.error("openrouter", 401, "User not found." if key else "No auth credentials found"))
        return state

    def openrouter_get(self, path, query, body):
        if path == "/v1/models":
            data = []
            for m in self.models["openrouter"]:
                pricing = {"prompt": m["prompt"], "completion": m["completion"], "request": "0", "image": "0"}
                for extra in ("input_cache_read", "input_cache_write"):
                    if extra in m:
                        pricing[extra] = m[extra]
                data.append({"id": m["id"], "canonical_slug": m["id"], "name": m["name"], "created": 1700000000,
                             "context_length": 128000,
                             "architecture": {"modality": "+".join(m["input"]) + "->text", "input_modalities": m["input"],
                                              "output_modalities": ["text"]},
                             "pricing": pricing})
            return 200, {"data": data}
        if path == "/v1/key":
            state = self.openrouter_key()
            broke = state == "out-of-credit"
            return 200, {"data": {"label": "sk-or-...", "limit": 10 if broke else None, "usage": 10.0 if broke else 0.25,
                                  "is_free_tier": False, "limit_remaining": 0 if broke else None}}
        raise Refusal(404, self.error("openrouter", 404, "Not Found"))

    def openrouter_post(self, path, query, body):
        state = self.openrouter_key()
        if path != "/v1/chat/completions":
            raise Refusal(404, self.error("openrouter", 404, "Not Found"))
        model = next((m for m in self.models["openrouter"] if m["id"] == body.get("model")), None)
        if model is None:
            raise Refusal(400, self.error("openrouter", 400, "%s is not a valid model ID" % body.get("model")))
        if state == "out-of-credit":
            raise Refusal(402, self.error("openrouter", 402, "Insufficient credits. Add more using https://openrouter.ai/settings/credits"))
        if "image" not in model["input"]:
            raise Refusal(404, self.error("openrouter", 404, "No endpoints found that support image input"))
        return 200, self.chat("openrouter", body, body.get("max_tokens") or 4096,
                              model if (body.get("usage") or {}).get("include") else None)

    # ---- the answer itself

    def look(self, picture, provider):
        if picture is None:
            return None
        try:
            return look_at(picture)
        except Exception as e:  # a picture this server can't read is the request's fault
            raise Refusal(400, self.error(provider, 400, "Could not process image: %s" % e))

    def answer(self, look, turns, system, most):
        question = turns[-1]["content"] if isinstance(turns[-1].get("content"), str) else ""
        if isinstance(turns[-1].get("content"), list):
            question = " ".join(p.get("text", "") for p in turns[-1]["content"] if p.get("type") == "text")
        named = re.search(r"file called (.+?)\. ", system or "")
        if look is None:
            text = "I wasn't sent a picture, so I can't describe one."
        else:
            text = describe(look, question, named.group(1) if named else "", len(turns) > 1)
        if tokens_of(text) > most:
            return text[:most * 4], True
        return text, False


def load_keys(path):
    keys = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            words = line.split()
            if len(words) >= 2 and not words[0].startswith("#"):
                keys.setdefault(words[0], {})[words[1]] = "out-of-credit" if "out-of-credit" in words[2:] else "good"
    return keys


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the AI providers' picture APIs.")
    parser.add_argument("--port", type=int, default=8790, help="0 picks a free port")
    parser.add_argument("--keys", default=os.path.join(HERE, "keys.txt"))
    parser.add_argument("--models", default=os.path.join(HERE, "models.json"))
    parser.add_argument("--address-file", help="write the address here; stop once the file is deleted")
    parser.add_argument("--quiet", action="store_true", help="don't log each request")
    args = parser.parse_args()
    Handler.quiet = args.quiet
    Handler.keys = load_keys(args.keys)
    with open(args.models, encoding="utf-8") as f:
        Handler.models = json.load(f)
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
