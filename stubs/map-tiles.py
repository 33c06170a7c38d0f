#!/usr/bin/env python3
"""Stand-in for the OpenStreetMap tile server that AlarmMap asks for the map around an alarm.

These machines have no internet. This serves GET /{z}/{x}/{y}.png on 127.0.0.1:<port> (argument,
default 8330) with a 256x256 PNG drawn for that tile: a light background whose shade follows x and
y, with grid lines every 8 + 4 * (z % 8) pixels. Any other path, or a tile outside zoom z, is 404.
The viewer finds it through MELVALIA_MAP_TILES=http://127.0.0.1:8330/{z}/{x}/{y}.png.
"""
import re, struct, sys, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SIZE = 256


def chunk(kind, data):
    return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))


def tile_png(z, x, y):
    step = 8 + 4 * (z % 8)
    back = bytes((244 - x % 24, 240 - y % 24, 228))
    line = bytes((178, 190, 206))
    row = b"".join(line if c % step == 0 else back for c in range(SIZE))
    rows = b"".join(b"\0" + (line * SIZE if r % step == 0 else row) for r in range(SIZE))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", SIZE, SIZE, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        m = re.fullmatch(r"/(\d+)/(\d+)/(\d+)\.png", self.path)
        z, x, y = map(int, m.groups()) if m else (0, 0, 0)
        if not m or z > 30 or x >= 1 << z or y >= 1 << z:
            self.send_error(404)
            return
        body = tile_png(z, x, y)
        self.send_response(200)
        self.send_header("Content-Type", "image/png")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8330
    print(f"map-tiles stand-in on 127.0.0.1:{port}", file=sys.stderr, flush=True)
    ThreadingHTTPServer.allow_reuse_address = ThreadingHTTPServer.daemon_threads = True
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
