#!/usr/bin/env python3
"""Stand-in for melvalia-server.exe, the A11 body-camera server of MelvaLia Viewer.

The real server commands the cameras over CMSV6 (ports 6608/6603). This stand-in only serves
the viewer's local HTTP API on 127.0.0.1:<--api-port>, checking X-API-Key against
$MELVALIA_API_KEY, and reports what a state file written by a person says. The file is re-read
whenever it changes; an unparsable (e.g. half-written) file keeps the previous state. Path:
$MELVALIA_SERVER_STATE, default ./melvalia-server.json; a missing file = no devices, no alarms.
Relative paths inside it are relative to its folder. Every key except a device's id is optional:

  {"devices": [{"id": "A11-0001", "address": "192.0.2.50", "online": true, "status": "",
                "frames": ["a.jpg", "b.jpg"],  # JPEGs; the current one changes every 0.5 s
                "audio": "cam.pcm",            # s16le 16 kHz mono, looped for live listening
                "ptt": null,                   # text shown while the camera talks, e.g. "Говорит"
                "call": null,                  # id of an incoming call (write a new id for a new call)
                "callAudio": null,             # PCM played once when the call is answered (else audio)
                "battery": 80, "lastSeen": null,  # lastSeen: ISO 8601 with offset, or null
                "streaming": true}],           # initial streaming flag (start/stop change it)
   "groupAudio": {"group": 1, "file": "group.pcm"},  # played once if the viewer listens to group 1
   "alarms": [{"id": "al-1", "deviceId": "A11-0001", "type": "emergency", "severity": "critical",
               "timestamp": "2026-12-10T09:15:00+03:00", "seen": false, "clipStatus": "ready",
               "clipPath": "clip1.mp4", "clipPercent": null, "latitude": 55.75, "longitude": 37.61}],
   "talkFolder": "talk"}                       # where the viewer's talk audio (.aac) is saved

Streaming and recording flags, groups, alarm read marks and finished calls live in memory only.
"""
import argparse, hmac, itertools, json, os, re, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

RATE, CHUNK = 32000, 1280  # s16le 16 kHz mono: bytes per second, bytes per 40 ms
STATE_PATH = os.path.abspath(os.environ.get("MELVALIA_SERVER_STATE") or "melvalia-server.json")
BASE = os.path.dirname(STATE_PATH)
API_KEY = os.environ.get("MELVALIA_API_KEY", "")
DEV_DEFAULTS = {"address": "", "online": True, "status": "", "frames": [], "audio": None, "ptt": None,
                "call": None, "callAudio": None, "battery": None, "lastSeen": None, "streaming": True}
LOCK, STOP, UPLOADS, CACHE = threading.RLock(), threading.Event(), itertools.count(1), {}


def log(msg):
    with LOCK:  # whole lines, even from concurrent request threads
        print(time.strftime("%H:%M:%S"), msg, flush=True)


def resolve(p):
    return os.path.normpath(os.path.join(BASE, p)) if isinstance(p, str) and p else None


def lst(v):
    return v if isinstance(v, list) else []


def read_cached(path):
    """(mtime_ns, bytes) of a file, cached until its mtime changes; None if missing/unreadable."""
    try:
        m = os.stat(path).st_mtime_ns
        if CACHE.get(path, (None,))[0] != m:
            with open(path, "rb") as f:
                CACHE[path] = (m, f.read())
        return CACHE[path]
    except (OSError, TypeError):
        return None


def pcm(path):
    data = (read_cached(path) or (0, b""))[1]
    return data[:len(data) & ~1]  # whole samples only


class State:
    def __init__(self):
        self.key = self.bad = None
        self.devices, self.alarms, self.group_audio, self.talk = {}, [], {}, resolve("talk")
        self.streaming, self.initial, self.recording = {}, {}, {}  # initial: last "streaming" in the file
        self.finished, self.read, self.played = set(), set(), set()  # (device, call), alarm ids, (file, mtime)
        self.groups, self.members = [{"id": 1, "name": "Основная", "listen": True, "speak": True}], {}

    def refresh(self):
        """Re-read the state file if its mtime/size changed."""
        with LOCK:
            try:
                st = os.stat(STATE_PATH)
                key = (st.st_mtime_ns, st.st_size)
            except OSError:
                key = None
            if key == self.key or (key and key == self.bad): return self
            try:
                if key:
                    with open(STATE_PATH, encoding="utf-8-sig") as f:
                        data = json.load(f)
                self.apply(data if key else {})
                self.key = key
                log(f"state {STATE_PATH}: {len(self.devices)} device(s), {len(self.alarms)} alarm(s)")
            except (OSError, ValueError, AttributeError) as e:
                self.bad = key
                log(f"state file unreadable, keeping the previous state: {e}")
        return self

    def apply(self, data):
        devs = {}
        for raw in lst(data.get("devices")):
            if not isinstance(raw, dict) or raw.get("id") is None: continue
            d = {**DEV_DEFAULTS, **raw, "id": str(raw["id"])}
            d["frames"] = [resolve(f) for f in lst(d["frames"]) if isinstance(f, str) and f]
            d["audio"], d["callAudio"] = resolve(d["audio"]), resolve(d["callAudio"])
            d["call"] = None if d["call"] in (None, "") else str(d["call"])
            devs[d["id"]] = d
        for did, d in devs.items():  # a new device, or a changed "streaming" value, sets the flag
            if self.initial.get(did) != bool(d["streaming"]):
                self.streaming[did] = self.initial[did] = bool(d["streaming"])
        self.devices = devs
        self.alarms = [a for a in lst(data.get("alarms")) if isinstance(a, dict) and a.get("id") is not None]
        self.group_audio = data.get("groupAudio") if isinstance(data.get("groupAudio"), dict) else {}
        self.talk = resolve(data.get("talkFolder") or "talk")

    def call(self, d):
        return d["call"] if d["call"] and (d["id"], d["call"]) not in self.finished else None

    def group(self, gid):
        return next((g for g in self.groups if g["id"] == gid), None)

    def device_json(self, d):
        on, g = bool(d["online"]), self.group(self.members.get(d["id"], 1))
        return {"id": d["id"], "address": str(d["address"]), "online": on,
                "streaming": on and self.streaming.get(d["id"], False), "status": str(d["status"] or ""),
                "pttStatus": d["ptt"], "incomingCallId": self.call(d), "groupId": g["id"] if g else 0,
                "groupName": g["name"] if g else "", "groupSpeak": bool(g and g["speak"]),
                "recording": self.recording.get(d["id"], False), "battery": d["battery"], "lastSeen": d["lastSeen"]}

    def alarm_json(self, a):
        aid = str(a["id"])
        keys = ("deviceId", "type", "severity", "timestamp", "clipStatus", "clipPercent", "latitude", "longitude")
        return {"id": aid, **{k: a.get(k) for k in keys}, "seen": bool(a.get("seen")) or aid in self.read,
                "clipPath": resolve(a.get("clipPath"))}


def groups_error(body):
    """Russian error text for an invalid PUT /api/groups body, or None."""
    if not isinstance(body, dict) or not isinstance(body.get("members") or {}, dict):
        return "Ожидается JSON-объект {\"groups\": [...], \"members\": {...}}"
    if not isinstance(body.get("groups"), list) or not body["groups"]:
        return "Список групп не может быть пустым"
    ids = set()
    for g in body["groups"]:
        gid = g.get("id") if isinstance(g, dict) else None
        if type(gid) is not int or not 1 <= gid <= 255:
            return f"Недопустимый номер группы: {gid!r} (нужно целое число от 1 до 255)"
        if not isinstance(g.get("name"), str) or not g["name"].strip() or len(g["name"]) > 64:
            return f"Название группы {gid} должно содержать от 1 до 64 символов"
        if type(g.get("listen")) is not bool or type(g.get("speak")) is not bool:
            return f"У группы {gid} поля listen и speak должны быть true или false"
        if gid in ids:
            return f"Номер группы {gid} повторяется"
        ids.add(gid)
    if 1 not in ids:
        return "Группа 1 обязательна"
    for dev, gid in (body.get("members") or {}).items():
        if type(gid) is not int or (gid != 0 and gid not in ids):
            return f"Устройство {dev}: группы {gid!r} не существует"
    return None


ST = State()


class Handler(BaseHTTPRequestHandler):
    protocol_version, server_version, timeout = "HTTP/1.1", "melvalia-server-stub", 120
    frame_log = {}  # device -> last logged frame result; frames are polled every ~20 ms

    def log_message(self, *args):  # do_GET prints one line per request instead
        pass

    def do_GET(self):
        u = urlsplit(self.path)
        self.query, self.body_done, self.note = parse_qs(u.query), False, ""
        parts = [unquote(p) for p in u.path.strip("/").split("/")]
        try:
            code = self.route(self.command, parts)
        except OSError as e:  # the client went away
            code, self.close_connection = f"aborted ({e.__class__.__name__})", True
        except Exception as e:
            log(f"{self.command} {self.path} failed: {e!r}")
            code = self.reply(500, f"internal error: {e}")
        if len(parts) == 4 and parts[3] == "frame":  # log only when a camera's picture appears/goes
            kind = "picture" if code in (200, 304) else code
            if self.frame_log.get(parts[2]) == kind: return
            self.frame_log[parts[2]] = kind
        log(f"{self.command} {self.path} -> {code} {self.note}".rstrip())

    do_POST = do_PUT = do_DELETE = do_GET

    def reply(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=None):
        if not isinstance(body, (bytes, str)):
            body, ctype = json.dumps(body, ensure_ascii=False), "application/json; charset=utf-8"
        body = body.encode() if isinstance(body, str) else body
        self.send_response(code)
        for k, v in (headers or {}).items(): self.send_header(k, v)
        if not self.body_done and (self.headers.get("Transfer-Encoding")
                                   or self.headers.get("Content-Length", "0") != "0"):
            self.close_connection = True  # request body left unread: the connection can't be reused
            self.send_header("Connection", "close")
        if code not in (204, 304):
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body if code not in (204, 304) else b"")
        return code

    def body_chunks(self):
        """Yield the request body as it arrives (chunked or Content-Length); OSError if cut off."""
        def read(n=0):  # up to n bytes, or a line if n == 0
            b = self.rfile.read1(min(n, 65536)) if n else self.rfile.readline(1024)
            if not b: raise ConnectionAbortedError("request body cut off")
            return b
        def part(left):
            while left > 0:
                b = read(left)
                left -= len(b)
                yield b
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            yield from part(int(self.headers.get("Content-Length") or 0))
        else:
            while size := int(read().split(b";")[0].strip(), 16):
                yield from part(size)
                read()  # the CRLF after the chunk data
            while read() not in (b"\r\n", b"\n"): pass  # trailers up to the blank line
        self.body_done = True

    def read_json(self):
        try:
            return json.loads(b"".join(self.body_chunks()) or b"null")
        except ValueError:  # bad JSON or bad chunk framing
            return None

    def stream(self, source, loop, alive=lambda: True):
        """Send PCM at real-time pace, ended by closing the connection; loop calls source() again."""
        data = source()
        if not data: return self.reply(200, b"", "audio/pcm"), 0
        self.close_connection = True
        self.send_response(200)
        self.send_header("Content-Type", "audio/pcm")
        self.send_header("Connection", "close")
        self.end_headers()
        t0, sent, pos = time.monotonic(), 0, 0
        while not STOP.is_set() and alive():
            if pos >= len(data):
                if not loop: break
                pos, data = 0, source() or data
            self.wfile.write(data[pos:pos + CHUNK])
            sent += min(CHUNK, len(data) - pos)
            pos += CHUNK
            self.note = f"{sent} bytes sent"
            time.sleep(max(0.0, t0 + sent / RATE - time.monotonic()))
        return 200, sent

    def route(self, m, p):
        if not API_KEY or not hmac.compare_digest(self.headers.get("X-API-Key", "").encode(), API_KEY.encode()):
            return self.reply(401, "invalid API key")
        st = ST.refresh()
        if m == "GET" and p == ["health"]:
            return self.reply(200, "ok")
        if m == "POST" and p == ["shutdown"]:
            code = self.reply(200, "bye")
            STOP.set()  # ends the audio streams; exit once this reply and their log lines are out
            threading.Thread(target=lambda: (time.sleep(0.2), self.server.shutdown()), daemon=True).start()
            return code
        if m == "GET" and p == ["api", "devices"]:
            return self.reply(200, [st.device_json(d) for d in st.devices.values()])
        if m == "GET" and p == ["api", "alarms"]:
            return self.reply(200, [st.alarm_json(a) for a in st.alarms])
        if m == "POST" and len(p) == 4 and p[:2] == ["api", "alarms"] and p[3] == "read":
            if not any(str(a["id"]) == p[2] for a in st.alarms): return self.reply(404, f"unknown alarm {p[2]}")
            st.read.add(p[2])
            return self.reply(200, "ok")
        if m == "GET" and p == ["api", "groups"]:
            return self.reply(200, {"groups": st.groups, "members": st.members})
        if m == "PUT" and p == ["api", "groups"]:
            body = self.read_json()
            self.note = groups_error(body) or ""
            if self.note: return self.reply(400, self.note)
            with LOCK:
                st.groups = [{k: g[k] for k in ("id", "name", "listen", "speak")} for g in body["groups"]]
                st.members = {str(k): v for k, v in (body.get("members") or {}).items()}
            return self.reply(200, "ok")
        if m == "GET" and p == ["api", "group-audio"]:
            g, path = st.group(st.group_audio.get("group")), resolve(st.group_audio.get("file"))
            c = read_cached(path) if g and g["listen"] else None
            with LOCK:
                if not c or (path, c[0]) in st.played:
                    return self.reply(200, b"", "audio/pcm")
                st.played.add((path, c[0]))
            code, sent = self.stream(lambda: pcm(path), loop=False)
            self.note = f"group {g['id']}: played {sent} bytes of {path}"
            return code
        if len(p) == 4 and p[:2] == ["api", "devices"]:
            d = st.devices.get(p[2])
            return self.device(m, d, p[3], st) if d else self.reply(404, f"unknown device {p[2]}")
        return self.reply(404, "not found")

    def device(self, m, d, action, st):
        did, session = d["id"], (self.query.get("session") or [None])[0]
        if m == "GET" and action == "frame":
            if not (d["online"] and st.streaming.get(did) and d["frames"]): return self.reply(204)
            i = int(time.monotonic() / 0.5) % len(d["frames"])
            c = read_cached(d["frames"][i])
            if not c: return self.reply(204)
            tag = f'"{i}-{c[0] // 1_000_000}"'
            if tag in [t.strip() for t in self.headers.get("If-None-Match", "").split(",")]:
                return self.reply(304, headers={"ETag": tag})
            return self.reply(200, c[1], "image/jpeg", {"ETag": tag, "Cache-Control": "no-cache"})
        if m == "POST" and action in ("start", "stop"):
            st.streaming[did] = action == "start"
            return self.reply(200, "ok")
        if m == "POST" and action in ("record-start", "record-stop"):
            body = self.read_json() if action == "record-start" else None
            st.recording[did] = action == "record-start"
            self.note = f"folder {body.get('folder')!r}" if isinstance(body, dict) else ""
            return self.reply(200, "ok")
        if m == "POST" and action == "call-reject":
            st.finished.add((did, session))
            return self.reply(200, "ok")
        if m == "POST" and action in ("talk", "call-talk"):
            return self.talk(d, action)
        if m != "GET" or action != "audio": return self.reply(404, "not found")
        if not d["online"]: return self.reply(503, f"device {did} is offline")
        if session is None:  # live audio, looped until the client leaves or the camera goes offline
            alive = lambda: bool(st.refresh().devices.get(did, {}).get("online"))
            code, sent = self.stream(lambda: pcm(st.devices.get(did, d)["audio"]), loop=True, alive=alive)
            self.note = f"live audio, {sent} bytes"
            return code
        if session != st.call(d): return self.reply(404, f"no call {session} from {did}")
        try:
            code, sent = self.stream(lambda: pcm(d["callAudio"]) or pcm(d["audio"]), loop=False)
        finally:
            st.finished.add((did, session))  # the call is over, however its audio ended
        self.note = f"call {session}: {sent} bytes, call finished"
        return code

    def talk(self, d, kind):
        os.makedirs(ST.talk, exist_ok=True)
        name = f"{kind}-{re.sub(r'[^A-Za-z0-9._-]', '_', d['id'])}-{time.strftime('%Y%m%d-%H%M%S')}"
        path, n = os.path.join(ST.talk, f"{name}-{next(UPLOADS)}.aac"), 0
        with open(path, "wb") as f:
            try:
                for b in self.body_chunks():  # keep whatever arrives, even if the client aborts
                    f.write(b)
                    f.flush()
                    n += len(b)
            finally:
                self.note = f"saved {n} bytes to {path}"
        return self.reply(200, "ok")


def main():
    ap = argparse.ArgumentParser(description="HTTP stand-in for melvalia-server.exe")
    for opt, default in (("--host", ""), ("--ffmpeg", ""), ("--control-port", 6608),
                         ("--media-port", 6603), ("--api-port", 8310)):
        ap.add_argument(opt, default=default, type=type(default))
    a, _ = ap.parse_known_args()
    ThreadingHTTPServer.allow_reuse_address = ThreadingHTTPServer.daemon_threads = True
    srv = ThreadingHTTPServer(("127.0.0.1", a.api_port), Handler)
    log(f"melvalia-server stand-in: API on 127.0.0.1:{a.api_port}, host {a.host}, CMSV6 ports "
        f"{a.control_port}/{a.media_port} not opened" + ("" if API_KEY else "; MELVALIA_API_KEY is empty!"))
    ST.refresh()
    srv.serve_forever(poll_interval=0.2)
    srv.server_close()
    log("shut down")
    os._exit(0)  # don't wait for streaming threads


if __name__ == "__main__":
    main()
