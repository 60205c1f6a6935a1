#!/usr/bin/env python3
"""Stand-in of the gateway: the server that a site's tunnels end at. The real one is a server that
commands other machines and is not rebuilt here; this plain script only speaks what the client needs.

    python3 stubs/gateway/gateway.py --state DIR [--port 4443] [--notify FILE]

DIR is the controller stand-in's state folder: ca.pem, gateway.pem, gateway.key and secret (the
HMAC key of the tokens is its stripped text as ASCII bytes). Python 3.11 or later, standard library.

What it does:
- TLS 1.2+ server on 127.0.0.1:PORT with gateway.pem/gateway.key; a client certificate issued by
  ca.pem is required. Each connection is one tunnel, served on its own thread.
- Tunnel frames are [type:1][subtype:1][length:2, big-endian][payload].
- Control frames (0xfa), as Proxy/VpnProxySite.cs reads and writes them: JSON-RPC (7) with a
  compression byte (0 none, 2 zlib), also reassembled from FRAGMENT (8); PING (2) is answered with
  PONG (3). Requests `login` and `update-tokens` ({claimsToken, untrustedClaimsToken,
  entitlementToken, version}) are answered `true` once both tokens are HS256 JWTs signed with the
  secret and not expired, the entitlement token's claimsTokenId is the claims token's tokenId and
  the unsigned untrusted claims token, when sent, is readable; otherwise with the error code
  0 NoSession, 1 ServerError, 2 InvalidMessage, 3 ClaimsTokenInvalid, 4 EntitlementTokenInvalid,
  5 ClaimsTokenExpired, 6 EntitlementTokenExpired or 9 UntrustedClaimsTokenInvalid.
  After the first accepted login of a tunnel it sends RULES (4) then READY (0). It never sends
  FRAGMENT: a message that does not fit in one frame is not sent.
- After each accepted `login` it sends, in order, the JSON-RPC notifications listed in the
  --notify file (a JSON array, read anew at each login). An entry's "delay" (seconds) is waited
  before that entry and is not sent. A string value "$claimsTokenId" or "$entitlementTokenId" in an
  entry is replaced by the id of the token the tunnel logged in with, so that token notifications
  name a token the client holds.
- Data frames (0xfb): OPEN (1) [stream id:4]["host:port"] opens a TCP connection that DATA (2)
  [stream id:4][bytes] frames are relayed over, both ways; CLOSE (3) [stream id:4] from either side
  ends it (a failed connect is answered with CLOSE).
- Logs each tunnel, login and stream to stdout.
"""

import argparse
import base64
import hashlib
import hmac
import json
import os
import select
import socket
import ssl
import struct
import sys
import threading
import time
import zlib
from datetime import datetime, timezone

CTRL, DATA = 0xFA, 0xFB
READY, PING, PONG, RULES, JSONRPC, FRAGMENT = 0, 2, 3, 4, 7, 8
OPEN, STREAM_DATA, CLOSE = 1, 2, 3
UNCOMPRESSED, ZLIB = 0, 2
MAX_PAYLOAD = 0xFFFF

NO_SESSION, SERVER_ERROR, INVALID_MESSAGE = 0, 1, 2
CLAIMS_INVALID, ENTITLEMENT_INVALID, CLAIMS_EXPIRED, ENTITLEMENT_EXPIRED = 3, 4, 5, 6
UNTRUSTED_INVALID = 9
TOKEN_NAMES = ("claimsToken", "entitlementToken", "untrustedClaimsToken")

_log_lock = threading.Lock()


def log(peer, text):
    with _log_lock:
        print(f"{datetime.now():%Y-%m-%d %H:%M:%S} [{peer}] {text}", flush=True)


class TokenError(Exception):
    def __init__(self, code, text):
        super().__init__(text)
        self.code = code


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def read_jwt(token):
    """Splits a JWT into (header, payload as bytes, signed part, signature); raises ValueError."""
    if not isinstance(token, str):
        raise ValueError("not a string")
    parts = token.split(".")
    if len(parts) != 3:
        raise ValueError("not a JWT")
    header = json.loads(b64url_decode(parts[0]))
    if not isinstance(header, dict):
        raise ValueError("header is not an object")
    payload = b64url_decode(parts[1])
    if header.get("zip") == "DEF":
        payload = zlib.decompress(payload, -15)
    return header, payload, (parts[0] + "." + parts[1]).encode("ascii"), b64url_decode(parts[2])


def read_claims(payload):
    claims = json.loads(payload.decode("utf-8"))
    if not isinstance(claims, dict):
        raise ValueError("payload is not an object")
    return claims


def check_signed(token, secret, what, invalid, expired):
    try:
        header, payload, signed, signature = read_jwt(token)
        if header.get("alg") != "HS256":
            raise ValueError(f"alg is {header.get('alg')!r}, not HS256")
        if not hmac.compare_digest(hmac.new(secret, signed, hashlib.sha256).digest(), signature):
            raise ValueError("bad signature")
        claims = read_claims(payload)
        expires = datetime.fromisoformat(claims.get("expires") or "")
        if expires.tzinfo is None:
            expires = expires.replace(tzinfo=timezone.utc)
    except (ValueError, TypeError, zlib.error) as e:
        raise TokenError(invalid, f"{what} token invalid: {e}")
    if expires <= datetime.now(timezone.utc):
        raise TokenError(expired, f"{what} token expired at {claims['expires']}")
    return claims


def check_tokens(tokens, secret):
    claims = check_signed(tokens["claimsToken"], secret, "claims", CLAIMS_INVALID, CLAIMS_EXPIRED)
    entitlement = check_signed(tokens["entitlementToken"], secret, "entitlement",
                               ENTITLEMENT_INVALID, ENTITLEMENT_EXPIRED)
    if not claims.get("tokenId") or entitlement.get("claimsTokenId") != claims.get("tokenId"):
        raise TokenError(ENTITLEMENT_INVALID,
                         f"entitlement token belongs to claims token {entitlement.get('claimsTokenId')!r}, "
                         f"not {claims.get('tokenId')!r}")
    if tokens["untrustedClaimsToken"] is not None:
        try:
            header, payload, _, _ = read_jwt(tokens["untrustedClaimsToken"])
            if header.get("alg") != "none":
                raise ValueError(f"alg is {header.get('alg')!r}, not none")
            read_claims(payload)
        except (ValueError, zlib.error) as e:
            raise TokenError(UNTRUSTED_INVALID, f"untrusted claims token invalid: {e}")
    return claims, entitlement


def substitute(value, ids):
    if isinstance(value, str):
        return ids.get(value, value)
    if isinstance(value, list):
        return [substitute(v, ids) for v in value]
    if isinstance(value, dict):
        return {k: substitute(v, ids) for k, v in value.items()}
    return value


class Stream:
    def __init__(self, sid, target):
        self.sid, self.target = sid, target
        self.sock = None
        self.pending = []      # client data that came before the connection was made
        self.closed = False
        self.lock = threading.Lock()


class Tunnel:
    def __init__(self, tls, peer, secret, notify):
        self.tls, self.peer, self.secret, self.notify = tls, peer, secret, notify
        self.ssl_lock = threading.Lock()     # held around every call on the TLS socket
        self.write_lock = threading.Lock()   # one frame written at a time
        self.streams = {}
        self.streams_lock = threading.Lock()
        self.session = None
        self.ready_sent = False
        self.fragment = None
        self.closed = False

    # --- TLS socket (non-blocking; waits happen outside the lock) ---

    def recv(self):
        while True:
            with self.ssl_lock:
                try:
                    return self.tls.recv(65536)
                except (ssl.SSLWantReadError, ssl.SSLWantWriteError):
                    pass
                except (OSError, ssl.SSLError):
                    return b""
            select.select([self.tls], [], [], 1.0)

    def send_frame(self, ftype, subtype, payload=b""):
        data = memoryview(struct.pack(">BBH", ftype, subtype, len(payload)) + payload)
        with self.write_lock:
            while data and not self.closed:
                with self.ssl_lock:
                    try:
                        data = data[self.tls.send(data):]
                        continue
                    except (ssl.SSLWantReadError, ssl.SSLWantWriteError):
                        pass
                    except (OSError, ssl.SSLError):
                        self.closed = True
                        break
                select.select([self.tls], [self.tls], [], 1.0)
            return not data

    def send_json(self, message):
        raw = json.dumps(message, separators=(",", ":")).encode("utf-8")
        compression, body = UNCOMPRESSED, raw
        if len(raw) > 100:
            packed = zlib.compress(raw)
            # the client inflates into a buffer of 64 times the packed size
            if len(packed) < len(raw) <= 64 * len(packed):
                compression, body = ZLIB, packed
        if 1 + len(body) > MAX_PAYLOAD:
            log(self.peer, f"message of {len(raw)} bytes does not fit in one frame: not sent")
            return False
        return self.send_frame(CTRL, JSONRPC, bytes([compression]) + body)

    # --- frames from the client ---

    def run(self):
        buf = bytearray()
        while True:
            chunk = self.recv()
            if not chunk:
                break
            buf += chunk
            while len(buf) >= 4 and len(buf) >= 4 + (buf[2] << 8 | buf[3]):
                end = 4 + (buf[2] << 8 | buf[3])
                ftype, subtype, payload = buf[0], buf[1], bytes(buf[4:end])
                del buf[:end]
                if ftype == CTRL:
                    self.control(subtype, payload)
                elif ftype == DATA:
                    self.data(subtype, payload)
                else:
                    log(self.peer, f"ignored frame type {ftype:#x}")
        self.closed = True
        with self.streams_lock:
            streams = list(self.streams.values())
        for stream in streams:
            self.end_stream(stream, "tunnel closed", send_close=False)
        with self.ssl_lock:
            self.tls.close()
        log(self.peer, "tunnel closed")

    def control(self, subtype, payload):
        if subtype == PING:
            self.send_frame(CTRL, PONG, payload)
        elif subtype == PONG:
            pass
        elif subtype == JSONRPC:
            if len(payload) < 2:
                log(self.peer, "empty JSON-RPC frame")
            else:
                self.jsonrpc(payload[0], payload[1:])
        elif subtype == FRAGMENT:
            if len(payload) < 7:
                log(self.peer, "short FRAGMENT frame")
                self.fragment = None
                return
            inner, compression, rest = payload[0], payload[1], struct.unpack(">I", payload[2:6])[0]
            if self.fragment is None:
                self.fragment = (inner, compression, bytearray())
            elif self.fragment[:2] != (inner, compression):
                log(self.peer, "FRAGMENT out of order: dropped")
                self.fragment = None
                return
            self.fragment[2].extend(payload[6:])
            if rest == 0:
                inner, compression, data = self.fragment
                self.fragment = None
                if inner == JSONRPC:
                    self.jsonrpc(compression, bytes(data))
                else:
                    log(self.peer, f"ignored fragmented subtype {inner}")
        else:
            log(self.peer, f"ignored control subtype {subtype}")

    def jsonrpc(self, compression, data):
        try:
            if compression == ZLIB:
                data = zlib.decompress(data)
            elif compression != UNCOMPRESSED:
                raise ValueError(f"unknown compression {compression}")
            message = json.loads(data.decode("utf-8"))
        except (ValueError, zlib.error) as e:
            log(self.peer, f"unreadable JSON-RPC message: {e}")
            return
        if not isinstance(message, dict) or "method" not in message or "id" not in message:
            log(self.peer, f"ignored JSON-RPC message {str(message)[:200]}")
            return
        method, rid = message["method"], message["id"]
        if method in ("login", "update-tokens"):
            self.login(method, rid, message.get("params"))
        else:
            self.send_json({"jsonrpc": "2.0", "id": rid,
                            "error": {"code": -32601, "message": f"method {method!r} not found"}})

    def login(self, method, rid, params):
        try:
            if not isinstance(params, dict):
                raise TokenError(INVALID_MESSAGE, "params is not an object")
            given = {name: params.get(name) for name in TOKEN_NAMES}
            for name, value in given.items():
                if value is not None and not isinstance(value, str):
                    raise TokenError(INVALID_MESSAGE, f"{name} is not a string")
            if method == "login":
                if not given["claimsToken"] or not given["entitlementToken"]:
                    raise TokenError(INVALID_MESSAGE, "login needs claimsToken and entitlementToken")
                tokens = given
            else:
                if self.session is None:
                    raise TokenError(NO_SESSION, "update-tokens before login")
                tokens = {name: given[name] if given[name] is not None else self.session[name]
                          for name in TOKEN_NAMES}
            claims, entitlement = check_tokens(tokens, self.secret)
        except TokenError as e:
            log(self.peer, f"{method} (id {rid}) refused: error {e.code}: {e}")
            self.send_json({"jsonrpc": "2.0", "id": rid, "error": {"code": e.code, "message": str(e)}})
            return
        except Exception as e:
            log(self.peer, f"{method} (id {rid}) failed: {e!r}")
            self.send_json({"jsonrpc": "2.0", "id": rid, "error": {"code": SERVER_ERROR, "message": str(e)}})
            return

        self.session = dict(tokens, claimsTokenId=claims["tokenId"], entitlementTokenId=entitlement.get("tokenId"))
        user = (claims.get("plainClaims") or {}).get("username") or claims.get("distinguishedName")
        log(self.peer, f"{method} (id {rid}) accepted: user {user!r}, claims token {claims['tokenId']}, "
                       f"entitlement token {entitlement.get('tokenId')}, version {params.get('version')}")
        self.send_json({"jsonrpc": "2.0", "id": rid, "result": True})
        if method == "login":
            if not self.ready_sent:
                self.ready_sent = True
                self.send_frame(CTRL, RULES)
                self.send_frame(CTRL, READY)
            if self.notify:
                ids = {"$claimsTokenId": self.session["claimsTokenId"],
                       "$entitlementTokenId": self.session["entitlementTokenId"]}
                threading.Thread(target=self.send_notifications, args=(ids,), daemon=True).start()

    def send_notifications(self, ids):
        try:
            with open(self.notify, encoding="utf-8") as f:
                entries = json.load(f)
            if not isinstance(entries, list):
                raise ValueError("not a JSON array")
        except (OSError, ValueError) as e:
            log(self.peer, f"notify file {self.notify}: {e}")
            return
        for entry in entries:
            if not isinstance(entry, dict) or not isinstance(entry.get("method"), str):
                log(self.peer, f"notify file: skipped entry {str(entry)[:100]}")
                continue
            entry = substitute(dict(entry), ids)
            delay = entry.pop("delay", 0)
            if isinstance(delay, (int, float)) and delay > 0:
                time.sleep(delay)
            if self.closed or not self.send_json(entry):
                return
            log(self.peer, f"sent notification {entry['method']}")

    # --- data plane ---

    def data(self, subtype, payload):
        if len(payload) < 4:
            log(self.peer, f"short data frame (subtype {subtype})")
            return
        sid = struct.unpack(">I", payload[:4])[0]
        with self.streams_lock:
            stream = self.streams.get(sid)
            if subtype == OPEN and stream is None:
                stream = self.streams[sid] = Stream(sid, payload[4:].decode("ascii", "replace"))
                threading.Thread(target=self.relay, args=(stream,), daemon=True).start()
                return
        if stream is None:
            log(self.peer, f"data frame (subtype {subtype}) for unknown stream {sid}")
        elif subtype == OPEN:
            log(self.peer, f"stream {sid} opened twice")
        elif subtype == STREAM_DATA:
            with stream.lock:
                if stream.closed:
                    return
                if stream.sock is None:
                    stream.pending.append(payload[4:])
                    return
                sock = stream.sock
            try:
                sock.sendall(payload[4:])
            except OSError as e:
                self.end_stream(stream, f"write failed: {e}", send_close=True)
        elif subtype == CLOSE:
            self.end_stream(stream, "closed by client", send_close=False)
        else:
            log(self.peer, f"ignored data subtype {subtype}")

    def relay(self, stream):
        host, _, port = stream.target.rpartition(":")
        try:
            sock = socket.create_connection((host.strip("[]"), int(port)), timeout=10)
            sock.settimeout(None)
        except (OSError, ValueError) as e:
            self.end_stream(stream, f"connect failed: {e}", send_close=True)
            return
        with stream.lock:
            if stream.closed:
                sock.close()
                return
            log(self.peer, f"stream {stream.sid} opened to {stream.target}")
            stream.sock = sock
            try:
                for chunk in stream.pending:
                    sock.sendall(chunk)
            except OSError:
                pass
            stream.pending = []
        while True:
            try:
                chunk = sock.recv(MAX_PAYLOAD - 4)
            except OSError:
                chunk = b""
            if not chunk or not self.send_frame(DATA, STREAM_DATA, struct.pack(">I", stream.sid) + chunk):
                break
        self.end_stream(stream, "closed by destination", send_close=True)

    def end_stream(self, stream, why, send_close):
        with stream.lock:
            if stream.closed:
                return
            stream.closed = True
            sock = stream.sock
        with self.streams_lock:
            if self.streams.get(stream.sid) is stream:
                del self.streams[stream.sid]
        if sock is not None:
            try:
                sock.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            sock.close()
        if send_close:
            self.send_frame(DATA, CLOSE, struct.pack(">I", stream.sid))
        log(self.peer, f"stream {stream.sid} to {stream.target} closed ({why})")


def serve(context, conn, addr, secret, notify):
    peer = f"{addr[0]}:{addr[1]}"
    try:
        conn.settimeout(30)
        tls = context.wrap_socket(conn, server_side=True)
    except (OSError, ssl.SSLError) as e:
        log(peer, f"TLS handshake failed: {e}")
        conn.close()
        return
    subject = dict(item for rdn in tls.getpeercert().get("subject", ()) for item in rdn)
    log(peer, f"tunnel opened ({tls.version()}, client certificate CN={subject.get('commonName')!r})")
    tls.setblocking(False)
    Tunnel(tls, peer, secret, notify).run()


def main():
    parser = argparse.ArgumentParser(description="Stand-in of the gateway (see the top of this file).")
    parser.add_argument("--state", required=True, help="the controller stand-in's state folder")
    parser.add_argument("--port", type=int, default=4443)
    parser.add_argument("--notify", help="JSON array of notifications to send after each login")
    args = parser.parse_args()

    try:
        with open(os.path.join(args.state, "secret"), encoding="ascii") as f:
            secret = f.read().strip().encode("ascii")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.minimum_version = ssl.TLSVersion.TLSv1_2
        context.load_cert_chain(os.path.join(args.state, "gateway.pem"), os.path.join(args.state, "gateway.key"))
        context.load_verify_locations(os.path.join(args.state, "ca.pem"))
        context.verify_mode = ssl.CERT_REQUIRED
    except (OSError, ValueError, ssl.SSLError) as e:
        sys.exit(f"gateway: cannot use the state folder {args.state!r}: {e}")

    listener = socket.create_server(("127.0.0.1", args.port))
    log("gateway", f"listening on 127.0.0.1:{args.port}" + (f", notifications from {args.notify}" if args.notify else ""))
    try:
        while True:
            conn, addr = listener.accept()
            threading.Thread(target=serve, args=(context, conn, addr, secret, args.notify), daemon=True).start()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
