"""Stand-in for the League of Legends client's local API (LCU):
not the real service; used by the tests on this machine.

Start: python3 stubs/league_client.py <folder> [<replay.rofl>]
Binds 127.0.0.1 on a free port, then writes <folder>/lockfile ("LeagueClient:<pid>:<port>:<password>:http").
State lives in <folder>/state.json, read at every request (tests may rewrite it; missing keys take the
defaults) and written back when the server changes it. Replays go to <folder>/Replays.
Every request needs HTTP Basic auth riot:<password>. Runs until killed (the lockfile is removed on SIGTERM/SIGINT).
"""
import base64, contextlib, copy, hmac, json, os, re, secrets, shutil, signal, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

if len(sys.argv) < 2 or (len(sys.argv) > 2 and not os.path.isfile(sys.argv[2])):
    sys.exit("usage: python3 stubs/league_client.py <folder> [<existing replay.rofl>]")
FOLDER = os.path.abspath(sys.argv[1])
ROFL = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else None
STATE, LOCKFILE, REPLAYS = (os.path.join(FOLDER, name) for name in ("state.json", "lockfile", "Replays"))
PASSWORD = secrets.token_urlsafe(16)
AUTH = "Basic " + base64.b64encode(("riot:" + PASSWORD).encode()).decode()
DEFAULTS = {
    "configuration": {"isLoggedIn": True, "isPlayingGame": False, "isPlayingReplay": False, "isPatching": False,
                      "isReplaysEnabled": True, "gameVersion": "16.19.823.0722"},
    "session": None, "summoner": {"puuid": str(uuid.uuid4()), "gameName": "Stand-in"},
    "region": {"region": "KR", "locale": "ko_KR"}, "metadata": {}, "watches": []}
lock = threading.Lock()


class Failure(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status, self.message = status, message


def write_atomically(path, data):
    temp = f"{path}.{secrets.token_hex(4)}.tmp"
    with open(temp, "wb") as f:
        f.write(data)
    os.replace(temp, path)


def load():
    for attempt in range(20):  # a test may be halfway through rewriting the file
        try:
            with open(STATE, encoding="utf-8") as f:
                state = json.load(f)
            if isinstance(state, dict):
                return {**copy.deepcopy(DEFAULTS), **state}
        except FileNotFoundError:
            return copy.deepcopy(DEFAULTS)
        except (OSError, ValueError):
            pass
        time.sleep(0.05)
    raise Failure(500, "state.json is not readable")


def save(state):
    write_atomically(STATE, json.dumps(state, ensure_ascii=False, indent=2).encode())


def metadata(state, game):
    if game not in state["metadata"]:
        raise Failure(404, f"No replay metadata for game {game}")
    return state["metadata"][game]


def create(state, body, game):
    state["metadata"][game] = {"gameId": int(game), "state": "download", "downloadProgress": 0}
    save(state)


def download(state, body, game):
    entry = metadata(state, game)
    if ROFL:
        region = str((state["region"] or {}).get("region", "KR")).upper()
        target = os.path.join(REPLAYS, f"{region}-{game}.rofl")
        shutil.copyfile(ROFL, target + ".part")
        os.replace(target + ".part", target)
        entry.update(state="watch", downloadProgress=100)
    else:
        entry["state"] = "lost"
    save(state)


def watch(state, body, game):
    metadata(state, game)
    state["watches"].append({"gameId": int(game), "componentType": body.get("componentType")})
    save(state)


def session(state, body):
    if state["session"] is None:
        raise Failure(404, "No active delegate")
    return state["session"]


ROUTES = [
    ("GET", r"/lol-replays/v1/configuration", lambda state, body: state["configuration"]),
    ("GET", r"/lol-replays/v1/rofls/path", lambda state, body: REPLAYS),
    ("GET", r"/lol-replays/v1/metadata/(\d+)", lambda state, body, game: metadata(state, game)),
    ("POST", r"/lol-replays/v2/metadata/(\d+)/create", create),
    ("POST", r"/lol-replays/v1/rofls/(\d+)/download", download),
    ("POST", r"/lol-replays/v1/rofls/(\d+)/watch", watch),
    ("GET", r"/lol-gameflow/v1/session", session),
    ("GET", r"/lol-summoner/v1/current-summoner", lambda state, body: state["summoner"]),
    ("GET", r"/riotclient/region-locale", lambda state, body: state["region"]),
]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def respond(self, status, result):
        data = b"" if status == 204 else json.dumps(result, ensure_ascii=False).encode()
        self.send_response(status)
        if data:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self):
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length > 0 else b""
            if not hmac.compare_digest((self.headers.get("Authorization") or "").encode(), AUTH.encode()):
                raise Failure(401, "Unauthorized")
            body = json.loads(raw) if raw.strip() else {}
            body = body if isinstance(body, dict) else {}
            path = self.path.split("?")[0]
            for method, pattern, action in ROUTES:
                match = re.fullmatch(pattern, path)
                if match and method == self.command:
                    with lock:
                        result = action(load(), body, *match.groups())
                    return self.respond(204 if result is None else 200, result)
            raise Failure(404, f"Invalid URI: {self.command} {path}")
        except Failure as e:
            self.respond(e.status, {"errorCode": "RPC_ERROR", "httpStatus": e.status, "message": e.message})
        except ValueError:
            self.respond(400, {"errorCode": "RPC_ERROR", "httpStatus": 400, "message": "Malformed request"})

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = answer


if __name__ == "__main__":
    os.makedirs(REPLAYS, exist_ok=True)
    with lock:
        if not os.path.exists(STATE):
            save(DEFAULTS)
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    write_atomically(LOCKFILE, f"LeagueClient:{os.getpid()}:{server.server_address[1]}:{PASSWORD}:http".encode())
    signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        with contextlib.suppress(OSError):
            with open(LOCKFILE, encoding="utf-8") as f:
                ours = f.read().split(":")[3] == PASSWORD
            if ours:
                os.remove(LOCKFILE)
