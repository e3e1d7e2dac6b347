"""Stand-in for the replay site's sign-in and upload service (https://replay-service.example):
not the real service; used by the tests on this machine.

Start: python3 stubs/site.py [port] [uploads-folder]
Binds 127.0.0.1 (port 4000 by default); uploads go to a new temp folder unless one is given.
Prints "listening <port>" once it listens, then runs until killed.
There is no browser here, so a login request is approved at its first poll.
"""
import datetime, gzip, hashlib, hmac, json, os, re, secrets, sys, tempfile, threading, uuid, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOGIN = "/api/recordings/login/"
EXPIRED = "로그인이 만료되었거나 연결이 해제되었습니다. 다시 로그인해주세요."
UNREADABLE = "기록 파일을 읽지 못했습니다."
HEX64 = re.compile(r"[0-9a-f]{64}")
GUID = re.compile(r"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}")
CODE = re.compile(r"Bearer wcr1\.([^.\s]+)\.([^.\s]+)")
ACCOUNT = {"ownerId": str(uuid.uuid4()), "name": "검증 계정"}
UPLOADS = None
logins, devices, lock = {}, {}, threading.Lock()


class Failure(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status, self.message = status, message


def sha(text):
    return hashlib.sha256(text.encode()).hexdigest()


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(moment):
    return moment.isoformat(timespec="milliseconds").replace("+00:00", "Z")


def fields(body):
    try:
        data = json.loads(body or b"{}")
    except ValueError:
        data = None
    if not isinstance(data, dict):
        raise Failure(400, "요청 형식이 올바르지 않습니다.")
    return data


def start(handler, body):
    data = fields(body)
    hashes = data.get("pollHash"), data.get("credentialHash")
    if not all(isinstance(h, str) and HEX64.fullmatch(h) for h in hashes):
        raise Failure(400, "로그인 요청 형식이 올바르지 않습니다.")
    login = {"id": str(uuid.uuid4()), "pollHash": hashes[0], "credentialHash": hashes[1],
             "confirmation": f"{secrets.randbelow(10**6):06d}", "expires": now() + datetime.timedelta(minutes=10),
             "state": "pending"}
    with lock:
        logins[login["id"]] = login
    return {"id": login["id"], "verificationUrl": "https://replay-service.example/recorder/connect?request=" + login["id"],
            "confirmation": login["confirmation"], "expiresAt": iso(login["expires"])}


def find_login(body):
    data = fields(body)
    login = logins.get(data.get("id")) if isinstance(data.get("id"), str) else None
    if login is None:
        raise Failure(404, "로그인 요청을 찾지 못했습니다.")
    secret = data.get("secret")
    if not isinstance(secret, str) or not hmac.compare_digest(sha(secret), login["pollHash"]):
        raise Failure(403, "로그인 요청을 확인하지 못했습니다.")
    return login


def poll(handler, body):
    login = find_login(body)
    with lock:
        if login["state"] != "pending" or now() >= login["expires"]:
            return {"state": "expired"}
        device = {"id": str(uuid.uuid4()), "credentialHash": login["credentialHash"], "revoked": False,
                  "expiresAt": iso(now() + datetime.timedelta(days=30))}
        devices[device["id"]] = device
        login["state"] = "completed"
    return {"state": "ready", "deviceId": device["id"], **ACCOUNT, "expiresAt": device["expiresAt"]}


def cancel(handler, body):
    login = find_login(body)
    with lock:
        login["state"] = "cancelled"
    return {"ok": True}


def device_of(handler):
    match = CODE.fullmatch(handler.headers.get("Authorization") or "")
    device = devices.get(match.group(1)) if match else None
    if device is None or device["revoked"] or not hmac.compare_digest(sha(match.group(2)), device["credentialHash"]):
        raise Failure(401, EXPIRED)
    return device


def account(handler, body):
    return {**ACCOUNT, "expiresAt": device_of(handler)["expiresAt"]}


def logout(handler, body):
    device = device_of(handler)
    with lock:
        device["revoked"] = True
    return {"ok": True}


def upload(handler, body):
    device_of(handler)
    try:
        recording = json.loads(gzip.decompress(body))
        header, frames = recording["header"], recording["frames"]
        events = recording.get("events")
        if not (isinstance(header["id"], str) and GUID.fullmatch(header["id"]) and isinstance(frames, list)):
            raise ValueError
    except (OSError, EOFError, zlib.error, ValueError, KeyError, TypeError, AttributeError):
        raise Failure(400, UNREADABLE)
    target = os.path.join(UPLOADS, header["id"] + ".wcr.json.gz")
    temp = target + "." + secrets.token_hex(4) + ".part"
    with open(temp, "wb") as f:
        f.write(body)
    os.replace(temp, target)
    return {"id": header["id"], "ownerId": ACCOUNT["ownerId"], "frames": len(frames),
            "events": len(events) if isinstance(events, list) else 0}


ROUTES = {("POST", LOGIN + "start"): start, ("POST", LOGIN + "poll"): poll, ("DELETE", LOGIN + "poll"): cancel,
          ("GET", LOGIN + "account"): account, ("DELETE", LOGIN + "account"): logout,
          ("POST", "/api/recordings/upload"): upload}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self):
        try:
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length) if length > 0 else b""
            route = ROUTES.get((self.command, self.path.split("?")[0]))
            if route is None:
                raise Failure(404, "요청한 주소를 찾지 못했습니다.")
            status, result = 200, route(self, body)
        except Failure as e:
            status, result = e.status, {"error": e.message}
        except ValueError:
            status, result = 400, {"error": "요청 형식이 올바르지 않습니다."}
        data = json.dumps(result, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_DELETE = do_PUT = do_PATCH = answer


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 4000
    UPLOADS = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else tempfile.mkdtemp(prefix="site-uploads-")
    os.makedirs(UPLOADS, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("listening", server.server_address[1], flush=True)
    server.serve_forever()
