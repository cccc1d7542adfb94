#!/usr/bin/env python3
"""Stand-in for the VPN's API (the connect sessions the service's keepalive beats for) and for its
WireGuard server's peer, on 127.0.0.1.

HTTP (port: first argument, default 0 = any free one; the URL is printed and written to
$VELDALIA_STUB_DIR/api.url):
  POST   /api/v1/connect                 opens a session: connection id, control token, tunnel
                                         address, DNS, server key, endpoint, preshared key.
                                         The account (Bearer token) holds VELDALIA_STUB_SEATS seats
                                         (default 1): a connect past them takes the oldest seat, and a
                                         connect from the same device (X-Device-Id / device_id)
                                         replaces that device's session.
  POST   /api/v1/connect/{id}/heartbeat  X-Connection-Token: 200 while the session lives; 403
                                         device_replaced once another device took the seat; 404
                                         session_replaced / session_ended once replaced or ended;
                                         plain 404 when unknown; 401 on a wrong token.
  DELETE /api/v1/connect/{id}            with X-Connection-Token: the service's teardown (gone);
                                         with only a Bearer token: ended from the account.
UDP (the server_endpoint handed out): answers the wireguard.exe stand-in's handshake initiations
for the public keys of live sessions, and echoes keepalives of peers that handshook.
"""
import base64, json, os, re, secrets, socket, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SEATS = int(os.environ.get("VELDALIA_STUB_SEATS") or 1)
lock = threading.Lock()
sessions = {}          # id -> session dict
peers = {}             # UDP address -> session id, after a handshake
server_key = base64.b64encode(secrets.token_bytes(32)).decode()
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(("127.0.0.1", 0))


def live(s):
    return s["ended"] is None


def end(s, how):
    s["ended"] = how


class Api(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("api: " + fmt % args + "\n")

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(n) or b"{}")
            return data if isinstance(data, dict) else {}
        except ValueError:
            return {}

    def account(self):
        auth = self.headers.get("Authorization") or ""
        return auth[7:] if auth.startswith("Bearer ") else None

    def do_POST(self):
        if self.path == "/api/v1/connect":
            return self.connect(self.body())
        m = re.fullmatch(r"/api/v1/connect/([^/]+)/heartbeat", self.path)
        if not m:
            return self.reply(404, {"error": "Not found"})
        self.body()
        with lock:
            s = sessions.get(m.group(1))
            if s is None:
                return self.reply(404, {"error": "Connection not found"})
            if self.headers.get("X-Connection-Token") != s["token"]:
                return self.reply(401, {"error": "Invalid connection token"})
            if s["ended"] == "device_replaced":
                return self.reply(403, {"error": "Your session is now in use on another device",
                                        "code": "device_replaced"})
            if s["ended"] == "session_replaced":
                return self.reply(404, {"error": "This device opened a newer session", "code": "session_replaced"})
            if s["ended"] == "session_ended":
                return self.reply(404, {"error": "The session was ended from your account", "code": "session_ended"})
            s["beats"] += 1
            return self.reply(200, {"ok": True, "expires_in": 300})

    def connect(self, req):
        account = self.account() or "anonymous"
        device = self.headers.get("X-Device-Id") or req.get("device_id") or ""
        with lock:
            held = sorted((s for s in sessions.values() if live(s) and s["account"] == account), key=lambda s: s["n"])
            for s in held:
                if device and s["device"] == device:
                    end(s, "session_replaced")
            held = [s for s in held if live(s)]
            for s in held[: max(0, len(held) - SEATS + 1)]:
                end(s, "device_replaced")
            n = len(sessions) + 1
            s = {"id": secrets.token_hex(8), "token": secrets.token_urlsafe(24), "account": account, "device": device,
                 "public_key": req.get("public_key") or "", "n": n, "ended": None, "beats": 0,
                 "tunnel_ip": f"10.66.{n // 250}.{n % 250 + 2}/32"}
            sessions[s["id"]] = s
        self.reply(200, {"connection_id": s["id"], "control_token": s["token"], "tunnel_ip": s["tunnel_ip"],
                         "dns": "10.66.0.1", "server_public_key": server_key,
                         "server_endpoint": "127.0.0.1:%d" % udp.getsockname()[1],
                         "preshared_key": base64.b64encode(secrets.token_bytes(32)).decode()})

    def do_DELETE(self):
        m = re.fullmatch(r"/api/v1/connect/([^/]+)", self.path)
        if not m:
            return self.reply(404, {"error": "Not found"})
        with lock:
            s = sessions.get(m.group(1))
            if s is None:
                return self.reply(404, {"error": "Connection not found"})
            token = self.headers.get("X-Connection-Token")
            if token is not None:
                if token != s["token"]:
                    return self.reply(401, {"error": "Invalid connection token"})
                del sessions[s["id"]]
            elif self.account() in (s["account"], "admin"):
                if live(s):
                    end(s, "session_ended")
            else:
                return self.reply(401, {"error": "Not signed in"})
        self.send_response(204)
        self.send_header("Content-Length", "0")
        self.end_headers()


def wireguard_peer():
    """Initiation (148 bytes, type 1, the peer's public key at 8) -> response (92 bytes, type 2);
    keepalive (32 bytes, type 4) -> keepalive, for live sessions only."""
    while True:
        data, addr = udp.recvfrom(2048)
        with lock:
            if data[:1] == b"\x01" and len(data) == 148:
                key = base64.b64encode(data[8:40]).decode()
                s = next((s for s in sessions.values() if live(s) and s["public_key"] in (key, "")), None)
                if s is None:
                    continue
                peers[addr] = s["id"]
                sender = struct.unpack("<I", data[4:8])[0]
                udp.sendto(struct.pack("<III", 2, secrets.randbits(32), sender) + bytes(80), addr)
            elif data[:1] == b"\x04" and len(data) == 32:
                s = sessions.get(peers.get(addr, ""))
                if s is not None and live(s):
                    udp.sendto(data, addr)


if __name__ == "__main__":
    http = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Api)
    url = "http://127.0.0.1:%d" % http.server_address[1]
    state = os.environ.get("VELDALIA_STUB_DIR") or "/tmp/veldalia-stubs"
    os.makedirs(state, exist_ok=True)
    with open(os.path.join(state, "api.url"), "w") as f:
        f.write(url + "\n")
    print(url, flush=True)
    threading.Thread(target=wireguard_peer, daemon=True).start()
    http.serve_forever()
