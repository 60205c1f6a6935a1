#!/usr/bin/env python3
"""Stand-in of the controller: the server that commands the other machines (it signs users in and
tells the client which sites and gateways it may use). The real one is not rebuilt here; this plain
script answers only what the client calls, from a JSON data file and the request.

    python3 stubs/controller/controller.py --state DIR [--port 8443] [--data FILE]

FILE defaults to data.json beside this script. Python 3.8 or later, standard library; keys and
certificates are made with the `openssl` command (OpenSSL 3).

What it does:
- On first start it makes in DIR (and reuses later): ca.key, ca.pem (the CA), server.key, server.pem
  (its HTTPS certificate, SAN IP:127.0.0.1, DNS:localhost and DNS:127.0.0.1, the last one because
  Mono checks an IP address host against the DNS names only), gateway.key, gateway.pem (the gateway
  stand-in's certificate, same names, serverAuth), secret (64 hex characters; the HMAC key of every
  token is its stripped text as ASCII bytes) and, for each user of a certificate identity provider,
  user-<name>.p12 (key and clientAuth certificate issued by the CA, empty password, PBE-SHA1-3DES and
  a SHA1 MAC so that Mono can import it).
- Prints one setup URL per identity provider:
  evsatix://127.0.0.1:<port>/<base64url of {"caFingerprint":..,"identityProviderName":..}>.
- Serves HTTPS on 127.0.0.1:<port>: the REST API under /api (Accept
  application/vnd.torlavio.client-v4+json required, another version gets 406), see the README's
  "Protocols the client speaks". Claims and entitlement tokens are JWTs signed HS256 with the
  secret; VPN certificates are issued by the CA for the posted public key.
- Stands in for the external identity providers the data file names: SAML (/saml/login: a login
  form, then a page that posts SAMLResponse, an HMAC-signed assertion, to the RelayState URL) and
  OIDC (/oidc/authorize: a login form, then a redirect to redirect_uri with a code; /oidc/token:
  authorization_code and refresh_token grants giving id, access and refresh tokens).
- MFA as the data file says per user: TOTP codes (RFC 6238, checked for real), RADIUS challenge
  and code, push approved or refused after a short wait, FIDO2 challenge (the answer's clientData
  challenge is compared; there is no device to check a signature with). Enrolments, RADIUS states,
  OIDC codes and FIDO2 challenges live in memory; on-boarding cookies are signed, so they outlive a
  restart. The data file is read again when it changes.
- Claims tokens carry {tokenId, distinguishedName "CN=<user>", expires, plainClaims {username,
  identityProvider, and the user's "claims"}}. The new claims token of a refresh or of a gateway
  remedy keeps the tokenId, so the entitlement tokens issued for it stay valid, and a remedy adds
  plainClaims.otp or plainClaims.reauthenticated {<claimSuffix or "default">: time}.
"""

import argparse
import base64
import hashlib
import hmac
import html
import ipaddress
import json
import os
import re
import secrets
import ssl
import struct
import subprocess
import sys
import tempfile
import threading
import time
import traceback
import uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlencode, urlsplit

API_VERSION = 4
ACCEPT = re.compile(r"application/vnd\.torlavio\.client-v(\d+)\+json")
CREDENTIAL_TYPES = ("localdatabase", "ldap", "radius", "credentials")
CERTIFICATE_TYPES = ("certificate", "ldapcertificate")
CA_NAME = "Controller Stand-in CA"
EXTERNAL_LIFETIME = timedelta(minutes=5)  # SAML assertions, OIDC codes, RADIUS states, FIDO2 challenges


# ---------------------------------------------------------------------------------------------
# Small helpers: base64url, times, JWTs, TOTP


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def now():
    return datetime.now(timezone.utc).replace(microsecond=0)


def iso(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_iso(text):
    """ISO 8601 in UTC, fractions of a second allowed ("o" format of .NET included)."""
    match = re.fullmatch(r"(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(?:\.\d+)?(Z|[+-]00:?00)?", text or "")
    if not match:
        return None
    return datetime.strptime(match.group(1), "%Y-%m-%dT%H:%M:%S").replace(tzinfo=timezone.utc)


def jwt_sign(payload, key):
    signed = b64url(b'{"alg":"HS256","typ":"JWT"}') + "." + b64url(json.dumps(payload, separators=(",", ":")).encode())
    return signed + "." + b64url(hmac.new(key, signed.encode("ascii"), hashlib.sha256).digest())


def jwt_verify(token, key):
    """The payload of a JWT signed HS256 with key, or None."""
    try:
        header, payload, signature = (token or "").split(".")
        if json.loads(b64url_decode(header)).get("alg") != "HS256":
            return None
        expected = hmac.new(key, f"{header}.{payload}".encode("ascii"), hashlib.sha256).digest()
        if not hmac.compare_digest(expected, b64url_decode(signature)):
            return None
        claims = json.loads(b64url_decode(payload))
        return claims if isinstance(claims, dict) else None
    except (ValueError, UnicodeError, AttributeError):
        return None


def unsigned_jwt_payload(token):
    """Payload of the client's unsigned (alg none) untrusted claims token; ValueError if unreadable."""
    parts = token.split(".")
    if len(parts) < 2:
        raise ValueError("not a JWT")
    if json.loads(b64url_decode(parts[0])).get("alg") != "none":
        raise ValueError("the untrusted claims token is not an unsigned JWT")
    return json.loads(b64url_decode(parts[1]))


def totp(secret_b32, moment, step=30, digits=6):
    """RFC 6238 code (HMAC-SHA1) of a base32 secret at a Unix time."""
    key = base64.b32decode(secret_b32.upper() + "=" * (-len(secret_b32) % 8))
    mac = hmac.new(key, struct.pack(">Q", int(moment // step)), hashlib.sha1).digest()
    offset = mac[-1] & 0x0F
    return "%0*d" % (digits, (struct.unpack(">I", mac[offset:offset + 4])[0] & 0x7FFFFFFF) % 10 ** digits)


def totp_matches(secret_b32, code):
    moment = time.time()
    return any(hmac.compare_digest(totp(secret_b32, moment + drift * 30), code or "") for drift in (-1, 0, 1))


def is_loopback_url(url):
    parts = urlsplit(url or "")
    if parts.scheme not in ("http", "https") or not parts.hostname:
        return False
    if parts.hostname == "localhost":
        return True
    try:
        return ipaddress.ip_address(parts.hostname).is_loopback
    except ValueError:
        return False


class Reply(Exception):
    """An HTTP answer other than success, raised from anywhere in a request."""

    def __init__(self, status, body, headers=None):
        super().__init__(status)
        self.status, self.body, self.headers = status, body, headers or {}


def error(message, **extra):
    return dict({"id": str(uuid.uuid4()), "message": message}, **extra)


def refused(message, failure_type=None):
    body = error(message)
    if failure_type:
        body["failureType"] = failure_type
    return Reply(401, body)


# ---------------------------------------------------------------------------------------------
# Certificates (openssl command)


class Pki:
    def __init__(self, state):
        self.state = state

    def path(self, name):
        return os.path.join(self.state, name)

    @staticmethod
    def openssl(*args, stdin=None):
        done = subprocess.run(("openssl",) + args, input=stdin, capture_output=True, stdin=None if stdin else subprocess.DEVNULL)
        if done.returncode != 0:
            raise RuntimeError(f"openssl {args[0]} failed: {done.stderr.decode(errors='replace').strip()}")
        return done.stdout

    def ensure(self, certificate_users):
        os.makedirs(self.state, exist_ok=True)
        if not (os.path.exists(self.path("ca.key")) and os.path.exists(self.path("ca.pem"))):
            self.openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", self.path("ca.key"),
                         "-out", self.path("ca.pem"), "-days", "3650", "-subj", "/CN=" + CA_NAME,
                         "-addext", "basicConstraints=critical,CA:TRUE",
                         "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        for name, cn in (("server", "controller"), ("gateway", "gateway")):
            if not (os.path.exists(self.path(name + ".key")) and os.path.exists(self.path(name + ".pem"))):
                self.issue_tls(name, cn)
        if not os.path.exists(self.path("secret")):
            with open(self.path("secret"), "w", encoding="ascii") as f:
                f.write(secrets.token_hex(32) + "\n")
        for user in certificate_users:
            if not os.path.exists(self.path(f"user-{user}.p12")):
                self.issue_user_p12(user)
        for name in ("ca.key", "server.key", "gateway.key", "secret"):
            os.chmod(self.path(name), 0o600)

    def sign(self, work, public_key, subject, days, extensions):
        with open(os.path.join(work, "ext.cnf"), "w", encoding="ascii") as f:
            f.write("[x]\n" + "\n".join(extensions) + "\n")
        return self.openssl("x509", "-new", "-force_pubkey", public_key, "-subj", subject,
                            "-CA", self.path("ca.pem"), "-CAkey", self.path("ca.key"),
                            "-set_serial", "0x" + secrets.token_hex(8), "-days", str(days),
                            "-extfile", os.path.join(work, "ext.cnf"), "-extensions", "x")

    def issue_tls(self, name, cn):
        with tempfile.TemporaryDirectory() as work:
            key, public = self.path(name + ".key"), os.path.join(work, "pub.pem")
            self.openssl("genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048", "-out", key)
            self.openssl("pkey", "-in", key, "-pubout", "-out", public)
            pem = self.sign(work, public, "/CN=" + cn, 825, [
                "basicConstraints=critical,CA:FALSE", "keyUsage=critical,digitalSignature,keyEncipherment",
                "extendedKeyUsage=serverAuth", "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1",
                "subjectKeyIdentifier=hash", "authorityKeyIdentifier=keyid"])
            with open(self.path(name + ".pem"), "wb") as f:
                f.write(pem)

    def issue_user_p12(self, user):
        with tempfile.TemporaryDirectory() as work:
            key, public, cert = (os.path.join(work, n) for n in ("key.pem", "pub.pem", "cert.pem"))
            # Mono's X509 store drops the private key of an RSA key whose private exponent has fewer than
            # 2040 bits (about one key in fifteen): such keys are made again.
            exponent = 0
            while exponent.bit_length() < 2040:
                self.openssl("genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048", "-out", key)
                text = self.openssl("pkey", "-in", key, "-text", "-noout").decode()
                exponent = int(re.sub(r"[\s:]", "", text.split("privateExponent:")[1].split("prime1:")[0]), 16)
            self.openssl("pkey", "-in", key, "-pubout", "-out", public)
            with open(cert, "wb") as f:
                f.write(self.sign(work, public, "/CN=" + user, 825, [
                    "basicConstraints=critical,CA:FALSE", "keyUsage=critical,digitalSignature",
                    "extendedKeyUsage=clientAuth",
                    f"subjectAltName=otherName:msUPN;UTF8:{user}@users.localhost,email:{user}@users.localhost",
                    "subjectKeyIdentifier=hash", "authorityKeyIdentifier=keyid"]))
            self.openssl("pkcs12", "-export", "-inkey", key, "-in", cert, "-name", user, "-passout", "pass:",
                         "-keypbe", "PBE-SHA1-3DES", "-certpbe", "PBE-SHA1-3DES", "-macalg", "sha1",
                         "-out", self.path(f"user-{user}.p12"))

    def der_of(self, pem_file):
        return self.openssl("x509", "-in", pem_file, "-outform", "DER")

    def contract(self, pem):
        """CertificateContract of a PEM certificate."""
        with tempfile.TemporaryDirectory() as work:
            pem_file = os.path.join(work, "c.pem")
            with open(pem_file, "wb") as f:
                f.write(pem)
            der = self.der_of(pem_file)
            fields = {}
            for line in self.openssl("x509", "-in", pem_file, "-noout", "-serial", "-subject", "-issuer",
                                     "-startdate", "-enddate", "-nameopt", "RFC2253").decode().splitlines():
                name, _, value = line.partition("=")
                fields[name.strip()] = value.strip()
            public = self.openssl("x509", "-in", pem_file, "-noout", "-pubkey").decode()
        times = {}
        for name in ("notBefore", "notAfter"):
            moment = datetime.strptime(fields[name].replace(" GMT", ""), "%b %d %H:%M:%S %Y")
            times[name] = iso(moment.replace(tzinfo=timezone.utc))
        return {"version": 3, "serial": fields["serial"].lower(), "issuer": fields["issuer"],
                "validFrom": times["notBefore"], "validTo": times["notAfter"], "subject": fields["subject"],
                "subjectPublicKey": "".join(l for l in public.splitlines() if not l.startswith("-----")),
                "certificate": base64.b64encode(der).decode("ascii"), "certificatePem": pem.decode("ascii")}

    def ca_contract(self):
        with open(self.path("ca.pem"), "rb") as f:
            return self.contract(f.read())

    def ca_fingerprint(self):
        return hashlib.sha256(self.der_of(self.path("ca.pem"))).hexdigest()

    def issue_vpn(self, public_key, user, days):
        """CertificateContract of a clientAuth certificate for CN=user and the posted public key."""
        text = (public_key or "").strip()
        if not text.startswith("-----BEGIN"):
            try:
                body = base64.b64encode(base64.b64decode(text, validate=True)).decode()
            except ValueError:
                raise Reply(400, error("publicKey is neither PEM nor base64 DER."))
            text = "-----BEGIN PUBLIC KEY-----\n" + "\n".join(body[i:i + 64] for i in range(0, len(body), 64)) + "\n-----END PUBLIC KEY-----"
        with tempfile.TemporaryDirectory() as work:
            public = os.path.join(work, "pub.pem")
            with open(public, "w", encoding="ascii", errors="replace") as f:
                f.write(text + "\n")
            try:
                self.openssl("pkey", "-pubin", "-in", public, "-noout")
            except RuntimeError:
                raise Reply(400, error("publicKey is not a public key."))
            subject = "/CN=" + re.sub(r"([/+=,\\])", r"\\\1", user)
            pem = self.sign(work, public, subject, days, [
                "basicConstraints=critical,CA:FALSE", "keyUsage=critical,digitalSignature,keyEncipherment",
                "extendedKeyUsage=clientAuth", "subjectKeyIdentifier=hash", "authorityKeyIdentifier=keyid"])
        return self.contract(pem)

    def verify_signed_data(self, signed):
        """CN of the certificate that signed the data (RSA PKCS#1 v1.5, SHA-512) and chains to the
        CA with clientAuth, or None."""
        try:
            data = base64.b64decode(signed.get("data") or "", validate=True)
            signature = base64.b64decode(signed.get("signature") or "", validate=True)
            der = base64.b64decode(signed.get("certificate") or "", validate=True)
        except (ValueError, AttributeError):
            return None
        with tempfile.TemporaryDirectory() as work:
            files = {n: os.path.join(work, n) for n in ("data", "sig", "cert.der", "cert.pem", "pub.pem")}
            for name, content in (("data", data), ("sig", signature), ("cert.der", der)):
                with open(files[name], "wb") as f:
                    f.write(content)
            try:
                self.openssl("x509", "-inform", "DER", "-in", files["cert.der"], "-out", files["cert.pem"])
                self.openssl("verify", "-CAfile", self.path("ca.pem"), "-purpose", "sslclient", files["cert.pem"])
                self.openssl("x509", "-in", files["cert.pem"], "-noout", "-pubkey", "-out", files["pub.pem"])
                self.openssl("dgst", "-sha512", "-verify", files["pub.pem"], "-signature", files["sig"], files["data"])
                subject = self.openssl("x509", "-in", files["cert.pem"], "-noout", "-subject", "-nameopt", "RFC2253").decode()
            except RuntimeError:
                return None
        signed_at = parse_iso(data.decode("utf-8", errors="replace"))
        if signed_at is None or abs(now() - signed_at) > EXTERNAL_LIFETIME:
            return None
        match = re.search(r"(?:^|[=,])\s*CN=((?:\\.|[^,\\])*)", subject.partition("=")[2])
        return re.sub(r"\\(.)", r"\1", match.group(1)).strip() if match else None


# ---------------------------------------------------------------------------------------------
# The data file


class Data:
    """The JSON data file, read again when its modification time changes."""

    def __init__(self, path):
        self.path, self.mtime, self.doc = path, None, {}
        self.lock = threading.Lock()
        self.reload()

    def reload(self):
        with self.lock:
            mtime = os.stat(self.path).st_mtime
            if mtime != self.mtime:
                try:
                    with open(self.path, encoding="utf-8") as f:
                        self.doc = json.load(f)
                except ValueError as e:
                    if self.mtime is None:
                        raise
                    print(f"data file {self.path} not read, keeping the previous one: {e}", file=sys.stderr, flush=True)
                self.mtime = mtime
            return self.doc

    @property
    def settings(self):
        return self.doc.get("settings", {})

    def providers(self):
        return self.doc.get("identityProviders", [])

    def provider(self, name=None, provider_id=None):
        for provider in self.providers():
            if (name is not None and provider.get("name") == name) or \
                    (provider_id is not None and str(provider.get("id", "")).lower() == provider_id.lower()):
                return provider
        return None

    def user(self, name):
        return next((user for user in self.doc.get("users", []) if user.get("name") == name), None)

    def certificate_users(self):
        names = {p["name"] for p in self.providers() if str(p.get("type", "")).lower() in CERTIFICATE_TYPES}
        return [u["name"] for u in self.doc.get("users", []) if names & set(u.get("providers", []))]

    def scripts(self):
        return self.doc.get("deviceScripts", [])


# ---------------------------------------------------------------------------------------------
# The controller: every decision, with the data file and the request as its only inputs


class Controller:
    def __init__(self, state, data_path, port):
        self.data = Data(data_path)
        self.pki = Pki(state)
        self.pki.ensure(self.data.certificate_users())
        with open(self.pki.path("secret"), encoding="ascii") as f:
            self.key = f.read().strip().encode("ascii")
        self.base = f"https://127.0.0.1:{port}"
        self.lock = threading.Lock()
        self.enrolled = set()          # users whose TOTP or FIDO2 enrolment is done
        self.radius_states = {}        # state -> (user, expiry)
        self.fido2_challenges = {}     # challenge -> (user, expiry)
        self.oidc_codes = {}           # code -> dict(user, provider, client_id, redirect_uri, expiry)
        self.licensed = set()          # users that have received entitlements

    # --- settings and small lookups

    def setting(self, name, default):
        return self.data.settings.get(name, default)

    def url(self, value):
        """URLs in the data file that start with "/" are on this server."""
        return self.base + value if isinstance(value, str) and value.startswith("/") else value

    def provider_contract(self, provider):
        answer = {"name": provider["name"], "default": bool(provider.get("default", False)), "type": provider["type"]}
        for name in ("redirectUrl", "tokenUrl", "authUrl"):
            if provider.get(name):
                answer[name] = self.url(provider[name])
        for name in ("clientId", "scope", "certificatePriorities"):
            if provider.get(name) is not None:
                answer[name] = provider[name]
        return answer

    def setup_urls(self, port):
        fingerprint = self.pki.ca_fingerprint()
        for provider in self.data.providers():
            config = json.dumps({"caFingerprint": fingerprint, "identityProviderName": provider["name"]}, separators=(",", ":"))
            yield provider["name"], f"evsatix://127.0.0.1:{port}/{b64url(config.encode())}"

    def allowed(self, user, provider):
        return user is not None and provider["name"] in user.get("providers", [])

    def totp_secret(self, user):
        """The user's TOTP secret: from the data file, else derived from the token secret."""
        given = (user.get("mfa") or {}).get("secret")
        if given:
            return given
        return base64.b32encode(hmac.new(self.key, b"totp:" + user["name"].encode(), hashlib.sha1).digest()).decode().rstrip("=")

    def remember(self, table, key, value):
        """Adds a pending RADIUS state, FIDO2 challenge or OIDC code, dropping the expired ones."""
        with self.lock:
            moment = now()
            for old in [k for k, v in table.items() if (v["expiry"] if isinstance(v, dict) else v[1]) <= moment]:
                del table[old]
            table[key] = value

    def is_enrolled(self, user):
        return bool((user.get("mfa") or {}).get("enrolled")) or user["name"] in self.enrolled

    # --- tokens

    def issue_claims(self, user, provider_name, token_id=None, plain=None):
        plain_claims = dict(plain or {})
        plain_claims.update(user.get("claims", {}))
        plain_claims.update({"username": user["name"], "identityProvider": provider_name})
        return jwt_sign({
            "tokenId": token_id or str(uuid.uuid4()),
            "distinguishedName": "CN=" + user["name"],
            "expires": iso(now() + timedelta(minutes=self.setting("claimsTokenMinutes", 60))),
            "plainClaims": plain_claims,
        }, self.key)

    def claims_of(self, headers):
        """The claims token of the Authorization header and its user; 401 otherwise."""
        auth = headers.get("Authorization", "")
        if not auth.startswith("Bearer "):
            raise refused("No claims token.")
        payload = jwt_verify(auth[7:].strip(), self.key)
        if not payload or "distinguishedName" not in payload or not isinstance(payload.get("plainClaims"), dict):
            raise refused("The claims token is not valid.")
        expires = parse_iso(payload.get("expires"))
        if expires is None or expires <= now():
            raise refused("The claims token has expired.")
        user = self.data.user(payload["plainClaims"].get("username"))
        if user is None:
            raise refused("The user of the claims token is unknown.")
        return payload, user

    def onboarding_cookie(self, user, provider, device_id):
        days = self.setting("onBoardingCookieDays", 30)
        return jwt_sign({"use": "onboarding", "username": user["name"], "provider": provider["name"],
                         "deviceId": device_id, "expires": iso(now() + timedelta(days=days))}, self.key)

    def cookie_accepted(self, cookie, user, provider, device_id):
        payload = jwt_verify(cookie, self.key) if cookie else None
        if not payload or payload.get("use") != "onboarding":
            return False
        expires = parse_iso(payload.get("expires"))
        return (payload.get("username"), payload.get("provider"), payload.get("deviceId")) == \
            (user["name"], provider["name"], device_id) and expires is not None and expires > now()

    # --- first factors

    def saml_response(self, user, provider_name):
        issued = now()
        assertion_id = "_" + uuid.uuid4().hex
        not_after = iso(issued + EXTERNAL_LIFETIME)
        signed = f"{assertion_id}|{user}|{provider_name}|{iso(issued)}|{not_after}"
        mac = hmac.new(self.key, signed.encode(), hashlib.sha256).hexdigest()
        esc = html.escape
        xml = (f'<samlp:Response xmlns:samlp="urn:oasis:names:tc:SAML:2.0:protocol" '
               f'xmlns:saml="urn:oasis:names:tc:SAML:2.0:assertion" ID="_{uuid.uuid4().hex}" IssueInstant="{iso(issued)}">'
               f'<saml:Issuer>{esc(self.base)}/saml</saml:Issuer>'
               f'<saml:Assertion ID="{assertion_id}" IssueInstant="{iso(issued)}">'
               f'<saml:Subject><saml:NameID>{esc(user)}</saml:NameID></saml:Subject>'
               f'<saml:Conditions NotBefore="{iso(issued)}" NotOnOrAfter="{not_after}">'
               f'<saml:AudienceRestriction><saml:Audience>{esc(provider_name)}</saml:Audience></saml:AudienceRestriction>'
               f'</saml:Conditions></saml:Assertion><SignatureValue>{mac}</SignatureValue></samlp:Response>')
        return base64.b64encode(xml.encode()).decode("ascii")

    def saml_user(self, response, provider):
        """NameID of a SAMLResponse this server signed for the provider and still valid, or None."""
        try:
            xml = base64.b64decode(response, validate=True).decode("utf-8")
        except (ValueError, UnicodeError):
            return None

        def one(pattern):
            found = re.findall(pattern, xml)
            return html.unescape(found[0]) if len(found) == 1 else None

        assertion_id = one(r'<saml:Assertion ID="([^"]*)"')
        issued = one(r'<saml:Assertion ID="[^"]*" IssueInstant="([^"]*)"')
        user = one(r"<saml:NameID>([^<]*)</saml:NameID>")
        audience = one(r"<saml:Audience>([^<]*)</saml:Audience>")
        not_after = one(r'NotOnOrAfter="([^"]*)"')
        mac = one(r"<SignatureValue>([0-9a-f]{64})</SignatureValue>")
        if None in (assertion_id, issued, user, audience, not_after, mac) or audience != provider["name"]:
            return None
        expected = hmac.new(self.key, f"{assertion_id}|{user}|{audience}|{issued}|{not_after}".encode(), hashlib.sha256).hexdigest()
        expires = parse_iso(not_after)
        if not hmac.compare_digest(expected, mac) or expires is None or expires <= now():
            return None
        return user

    def oidc_token(self, use, user, provider, minutes):
        issued = int(time.time())
        claims = {"iss": self.base + "/oidc", "sub": user, "aud": provider["clientId"], "iat": issued,
                  "exp": issued + minutes * 60, "token_use": use}
        if use == "id":
            claims["preferred_username"] = user
        if use == "refresh":
            claims["jti"] = str(uuid.uuid4())
        return jwt_sign(claims, self.key)

    def oidc_claims(self, token, use, provider):
        claims = jwt_verify(token, self.key)
        if not claims or claims.get("token_use") != use or claims.get("aud") != provider.get("clientId") \
                or not isinstance(claims.get("exp"), int) or claims["exp"] <= time.time():
            return None
        return claims

    def oidc_user(self, id_token, access_token, provider):
        id_claims = self.oidc_claims(id_token, "id", provider)
        if id_claims is None:
            return None
        if access_token is not None:
            access = self.oidc_claims(access_token, "access", provider)
            if access is None or access.get("sub") != id_claims.get("sub"):
                return None
        return id_claims.get("sub")

    def first_factor(self, login, failure_type="Login"):
        """The user and provider a LoginContract signs in; 404, 303 or 401 otherwise."""
        provider = self.data.provider(name=login.get("providerName"))
        if provider is None:
            raise Reply(404, error(f"No identity provider named {login.get('providerName')!r}."))
        kind = str(provider.get("type", "")).lower()
        if kind in CREDENTIAL_TYPES:
            user = self.data.user(login.get("username"))
            if user is None or not user.get("password") or \
                    not hmac.compare_digest(user["password"].encode(), (login.get("password") or "").encode()):
                raise refused("Wrong user name or password.", failure_type)
        elif kind == "saml":
            if not login.get("samlResponse"):
                raise Reply(303, error("Sign in at the SAML identity provider first."), {"Location": self.url(provider.get("redirectUrl", ""))})
            user = self.data.user(self.saml_user(login["samlResponse"], provider))
            if user is None:
                raise refused("The SAML response is not valid.", failure_type)
        elif kind == "oidc":
            if not login.get("idToken") or not login.get("accessToken"):
                raise Reply(303, error("Sign in at the OIDC identity provider first."), {"Location": self.url(provider.get("authUrl", ""))})
            user = self.data.user(self.oidc_user(login["idToken"], login["accessToken"], provider))
            if user is None:
                raise refused("The OIDC tokens are not valid.", failure_type)
        elif kind in CERTIFICATE_TYPES:
            signed = login.get("signedData")
            user = self.data.user(self.pki.verify_signed_data(signed)) if isinstance(signed, dict) else None
            if user is None:
                raise refused("The signed data or its certificate is not valid.", failure_type)
        else:
            raise Reply(500, error(f"Identity provider type {provider.get('type')!r} is not known here."))
        if not self.allowed(user, provider):
            raise refused(f"{user['name']} may not sign in with {provider['name']}.", failure_type)
        return user, provider

    # --- second factors

    def seed(self, user, mfa):
        """OtpInitializationResponseContract for the user's MFA."""
        kind = str(mfa.get("type", "totp")).lower()
        if kind == "push":
            return {"type": "push", "sendPassword": bool(mfa.get("sendPassword", False)), "timeout": int(mfa.get("timeout", 30))}
        if kind == "radius":
            state = secrets.token_hex(16)
            self.remember(self.radius_states, state, (user["name"], now() + EXTERNAL_LIFETIME))
            return {"type": "radius", "responseMessage": mfa.get("message", "Enter the code of your RADIUS token."),
                    "state": state, "timeout": int(mfa.get("timeout", 60)), "inputType": "text"}
        if kind == "fido2":
            challenge = b64url(secrets.token_bytes(32))
            self.remember(self.fido2_challenges, challenge, (user["name"], now() + EXTERNAL_LIFETIME))
            registering = not self.is_enrolled(user)
            options = {"challenge": challenge, "rp": {"id": "127.0.0.1", "name": "Controller stand-in"}, "timeout": 60000}
            if registering:
                options.update({"type": "webauthn.create", "user": {"id": b64url(user["name"].encode()), "name": user["name"], "displayName": user["name"]},
                                "pubKeyCredParams": [{"type": "public-key", "alg": -7}, {"type": "public-key", "alg": -257}]})
            else:
                options.update({"type": "webauthn.get", "userVerification": "preferred"})
            return {"type": "fido2", "challenge": json.dumps(options), "registrationFlow": registering}
        # Any other type is a code from an authenticator app (TOTP).
        answer = {"type": "totp", "inputType": "numeric"}
        if not self.is_enrolled(user):
            secret = self.totp_secret(user)
            label = f"{self.setting('issuer', 'Controller stand-in')}:{user['name']}"
            answer["secret"] = secret
            answer["otpAuthUrl"] = "otpauth://totp/" + label.replace(" ", "%20") + "?" + urlencode(
                {"secret": secret, "issuer": self.setting("issuer", "Controller stand-in"), "algorithm": "SHA1", "digits": 6, "period": 30})
        return answer

    def check_second_factor(self, user, mfa, otp, state):
        """Nothing when the answer is right; 401 otherwise."""
        kind = str(mfa.get("type", "totp")).lower()
        otp = otp or ""
        if kind == "push":
            expected = user.get("password", "") if mfa.get("sendPassword") else "push"
            if not hmac.compare_digest(otp.encode(), expected.encode()):
                raise refused("The push request was not sent.", "Otp")
            time.sleep(float(mfa.get("delaySeconds", self.setting("pushDelaySeconds", 2))))
            if str(mfa.get("answer", "approve")).lower() != "approve":
                raise refused("The push request was refused.", "Otp")
        elif kind == "radius":
            with self.lock:
                owner = self.radius_states.pop(state or "", None)
            if owner is None or owner[0] != user["name"] or owner[1] <= now():
                raise refused("Unknown or expired RADIUS state.", "Otp")
            if not hmac.compare_digest(otp.encode(), str(mfa.get("code", "")).encode()):
                raise refused("Wrong RADIUS code.", "Otp")
        elif kind == "fido2":
            try:
                answer = json.loads(otp)
                client_data = answer.get("clientDataJSON") or answer.get("response", {}).get("clientDataJSON")
                challenge = json.loads(b64url_decode(client_data))["challenge"] if client_data else answer["challenge"]
            except (ValueError, KeyError, TypeError, AttributeError):
                raise refused("The FIDO2 answer is not readable.", "Otp")
            with self.lock:
                owner = self.fido2_challenges.pop(challenge, None)
            if owner is None or owner[0] != user["name"] or owner[1] <= now():
                raise refused("The FIDO2 answer is not for a challenge of this user.", "Otp")
            with self.lock:
                self.enrolled.add(user["name"])
        else:
            if not re.fullmatch(r"\d{6}", otp) or not totp_matches(self.totp_secret(user), otp):
                raise refused("Wrong code.", "Otp")
            with self.lock:
                self.enrolled.add(user["name"])

    def remedy_mfa(self, user):
        """A gateway remedy asks for the user's MFA; a user without one uses a TOTP code."""
        return user.get("mfa") or {"type": "totp"}

    # --- answers

    def authentication_answer(self, user, claims_token, cookie=None):
        auth = self.data.doc.get("authentication", {})
        checksums = [{"name": s["name"], "filename": s["filename"],
                      "checksumSha256": hashlib.sha256(base64.b64decode(s["file"])).hexdigest()} for s in self.data.scripts()]
        answer = {"claimsToken": claims_token, "onDemandClaims": auth.get("onDemandClaims", []),
                  "customScriptChecksums": checksums, "dnsServers": auth.get("dnsServers", []),
                  "dnsSearchDomains": auth.get("dnsSearchDomains", []),
                  "blockLocalDnsRequests": bool(auth.get("blockLocalDnsRequests", False)),
                  "enforceWindowsNetworkProfileAsDomain": bool(auth.get("enforceWindowsNetworkProfileAsDomain", False)),
                  "inactivityTimeoutMinutes": int(auth.get("inactivityTimeoutMinutes", 0))}
        if user.get("passwordWarning"):
            answer["passwordWarning"] = user["passwordWarning"]
        if cookie:
            answer["onBoardingCookie"] = cookie
        return answer

    def authenticate(self, login):
        user, provider = self.first_factor(login)
        mfa = user.get("mfa")
        if mfa and not self.cookie_accepted(login.get("onBoardingCookie"), user, provider, login.get("deviceId")):
            default = "%RADIUS_MESSAGE%" if str(mfa.get("type")).lower() == "radius" else "Additional authentication is required."
            raise Reply(412, error("Additional authentication is required.", otpRequired=True,
                                   otpMessage=mfa.get("otpMessage", default), username=user["name"]))
        return self.authentication_answer(user, self.issue_claims(user, provider["name"]))

    def onboarding_seed(self, login):
        user, _ = self.first_factor(login)
        if not user.get("mfa"):
            raise Reply(400, error(f"{user['name']} has no additional authentication."))
        return self.seed(user, user["mfa"])

    def onboarding_otp(self, login):
        user, provider = self.first_factor(login)
        if not user.get("mfa"):
            raise Reply(400, error(f"{user['name']} has no additional authentication."))
        otp = login.get("otp") or {}
        self.check_second_factor(user, user["mfa"], otp.get("otp"), otp.get("state"))
        cookie = self.onboarding_cookie(user, provider, login.get("deviceId"))
        return self.authentication_answer(user, self.issue_claims(user, provider["name"]), cookie)

    def refresh(self, claims, user):
        # Same tokenId: the entitlement tokens issued for this claims token stay valid with it.
        plain = claims["plainClaims"]
        return {"claimsToken": self.issue_claims(user, plain.get("identityProvider", ""), claims["tokenId"], plain)}

    def entitlements(self, claims, user, body):
        untrusted = (body or {}).get("untrustedClaimsToken")
        if untrusted:
            try:
                unsigned_jwt_payload(untrusted)
            except (ValueError, UnicodeError) as e:
                raise Reply(400, error(f"Unreadable untrusted claims token: {e}"))
        limit = int(self.setting("licensedUsers", 0))
        with self.lock:
            if limit and user["name"] not in self.licensed and len(self.licensed) >= limit:
                raise Reply(402, error("The user licence limit has been reached."))
            self.licensed.add(user["name"])
        sites = []
        issued = now()
        expires = iso(issued + timedelta(minutes=self.setting("entitlementTokenMinutes", 60)))
        for site in self.data.doc.get("sites", []):
            granted = [e for e in site.get("entitlements", []) if {"*", user["name"]} & set(e.get("users", []))]
            if not granted:
                continue
            token = jwt_sign({
                "tokenId": str(uuid.uuid4()), "issued": iso(issued), "expires": expires,
                "claimsTokenId": claims["tokenId"],
                "allocatedIp": user.get("allocatedIp", {}),
                "gatewayIds": [g.get("id", g["name"]) for g in site.get("gateways", [])],
                "entitlements": [{k: v for k, v in e.items() if k != "users" and not k.startswith("_")} for e in granted],
            }, self.key)
            sites.append({
                "tokenVersion": site.get("tokenVersion", 1), "apiVersion": site.get("apiVersion", 1),
                "id": site["id"], "name": site["name"], "shortName": site.get("shortName", site["name"]),
                "description": site.get("description", ""), "vpnProtocol": site.get("vpnProtocol", "tls"),
                "gateways": [{"name": g["name"], "host": g["host"], "weight": g.get("weight", 100)} for g in site.get("gateways", [])],
                "routing": site.get("routing", {"routes": [], "excludedRoutes": [], "entitlementBasedRouting": False}),
                "entitlementToken": token,
            })
        answer = {k: v for k, v in self.data.doc.get("authorization", {}).items() if not k.startswith("_")}
        if "clientUpdateUrl" in answer:
            answer["clientUpdateUrl"] = self.url(answer["clientUpdateUrl"])
        if isinstance(answer.get("proxyAutoConfig"), dict) and answer["proxyAutoConfig"].get("url"):
            answer["proxyAutoConfig"] = dict(answer["proxyAutoConfig"], url=self.url(answer["proxyAutoConfig"]["url"]))
        answer["sites"] = sites
        return answer

    def remedy_seed(self, claims, user, body):
        password = (body or {}).get("userPassword")
        if password is not None and user.get("password") and \
                not hmac.compare_digest(password.encode(), user["password"].encode()):
            raise refused("Wrong password.")
        return self.seed(user, self.remedy_mfa(user))

    def remedy_otp(self, claims, user, body):
        body = body or {}
        self.check_second_factor(user, self.remedy_mfa(user), body.get("otp"), body.get("state"))
        plain = dict(claims["plainClaims"])
        plain.setdefault("otp", {})[body.get("claimSuffix") or "default"] = iso(now())
        return {"claimsToken": self.issue_claims(user, plain.get("identityProvider", ""), claims["tokenId"], plain)}

    def remedy_password(self, claims, user, body):
        body = body or {}
        plain = dict(claims["plainClaims"])
        provider = self.data.provider(provider_id=body["providerId"]) if body.get("providerId") else \
            self.data.provider(name=plain.get("identityProvider"))
        if provider is None:
            raise Reply(404, error("Unknown identity provider."))
        kind = str(provider.get("type", "")).lower()
        if body.get("samlResponse") and kind == "saml":
            who = self.saml_user(body["samlResponse"], provider)
        elif body.get("idToken") and kind == "oidc":
            who = self.oidc_user(body["idToken"], None, provider)
        elif isinstance(body.get("signedData"), dict) and kind in CERTIFICATE_TYPES:
            who = self.pki.verify_signed_data(body["signedData"])
        elif body.get("password") is not None:
            who = user["name"] if user.get("password") and hmac.compare_digest(body["password"].encode(), user["password"].encode()) else None
        else:
            raise Reply(400, error("Nothing to check the user with."))
        if who != user["name"]:
            raise refused("The credentials are not the signed-in user's.")
        plain.setdefault("reauthenticated", {})[body.get("claimSuffix") or "default"] = iso(now())
        return {"claimsToken": self.issue_claims(user, plain.get("identityProvider", ""), claims["tokenId"], plain)}

    def device_scripts(self, claims, user, body):
        if not isinstance(body, list):
            raise Reply(400, error("Expected a JSON array of script names."))
        return {"data": [{"name": s["name"], "filename": s["filename"], "file": s["file"]}
                         for s in self.data.scripts() if s["name"] in body]}

    def next_ca(self, claims, user, body):
        path = self.setting("nextCa", None)
        if not path:
            raise Reply(404, error("There is no next CA."))
        with open(os.path.join(self.pki.state, path), "rb") as f:
            return self.pki.contract(f.read())

    def vpn_certificate(self, claims, user, body):
        return self.pki.issue_vpn((body or {}).get("publicKey"), user["name"], int(self.setting("vpnCertificateDays", 7)))

    # --- external identity providers (browser side)

    def oidc_provider(self, client_id):
        return next((p for p in self.data.providers() if str(p.get("type", "")).lower() == "oidc" and p.get("clientId") == client_id), None)

    def external_login(self, form, provider):
        user = self.data.user(form.get("username"))
        if user is None or not user.get("password") or not self.allowed(user, provider) or \
                not hmac.compare_digest(user["password"].encode(), form.get("password", "").encode()):
            return None
        return user

    def oidc_code(self, user, provider, client_id, redirect_uri):
        code = secrets.token_urlsafe(24)
        self.remember(self.oidc_codes, code, {"user": user["name"], "provider": provider["name"], "client_id": client_id,
                                              "redirect_uri": redirect_uri, "expiry": now() + EXTERNAL_LIFETIME})
        return code

    def oidc_tokens(self, form):
        """Token endpoint answer (status, JSON)."""
        provider = self.oidc_provider(form.get("client_id"))
        if provider is None:
            return 401, {"error": "invalid_client"}
        grant = form.get("grant_type")
        if grant == "authorization_code":
            with self.lock:
                code = self.oidc_codes.pop(form.get("code", ""), None)
            if code is None or code["expiry"] <= now() or code["client_id"] != form.get("client_id") \
                    or code["redirect_uri"] != form.get("redirect_uri"):
                return 400, {"error": "invalid_grant", "error_description": "unknown, used or expired code"}
            user = code["user"]
        elif grant == "refresh_token":
            claims = self.oidc_claims(form.get("refresh_token"), "refresh", provider)
            if claims is None:
                return 400, {"error": "invalid_grant", "error_description": "refresh token not valid"}
            user = claims["sub"]
        else:
            return 400, {"error": "unsupported_grant_type"}
        if not self.allowed(self.data.user(user), provider):
            return 400, {"error": "invalid_grant", "error_description": "user not allowed"}
        minutes = int(self.setting("oidcTokenMinutes", 10))
        return 200, {"token_type": "Bearer", "expires_in": minutes * 60, "scope": form.get("scope") or provider.get("scope", "openid"),
                     "id_token": self.oidc_token("id", user, provider, minutes),
                     "access_token": self.oidc_token("access", user, provider, minutes),
                     "refresh_token": self.oidc_token("refresh", user, provider, int(self.setting("oidcRefreshTokenDays", 30)) * 1440)}


# ---------------------------------------------------------------------------------------------
# HTTP


def page(title, body):
    return (f"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{html.escape(title)}</title></head>"
            f"<body><h1>{html.escape(title)}</h1>{body}</body></html>")


def login_form(title, action, hidden, message=None):
    fields = "".join(f'<input type="hidden" name="{html.escape(k)}" value="{html.escape(v)}">' for k, v in hidden.items())
    note = f"<p><b>{html.escape(message)}</b></p>" if message else ""
    return page(title, f'{note}<form method="post" action="{html.escape(action)}">{fields}'
                       '<p>User <input name="username" autofocus></p><p>Password <input type="password" name="password"></p>'
                       '<p><button type="submit">Sign in</button></p></form>')


class Handler(BaseHTTPRequestHandler):
    server_version = "controller-stand-in"
    controller = None  # set in main

    # --- plumbing

    def send(self, status, body, content_type="application/json", headers=None):
        data = (json.dumps(body) if content_type == "application/json" else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type + ("; charset=utf-8" if "charset" not in content_type else ""))
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def body_bytes(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length > 1 << 20:
            raise Reply(400, error("Request too large."))
        return self.rfile.read(length) if length else b""

    def json_body(self):
        raw = self.body_bytes()
        if not raw.strip():
            return None
        try:
            return json.loads(raw)
        except ValueError:
            raise Reply(400, error("The body is not JSON."))

    def form_body(self):
        return dict(parse_qsl(self.body_bytes().decode("utf-8", errors="replace"), keep_blank_values=True))

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        ctl = self.controller
        parts = urlsplit(self.path)
        path, query = parts.path.rstrip("/") or "/", dict(parse_qsl(parts.query, keep_blank_values=True))
        try:
            ctl.data.reload()
            if path.startswith("/api/"):
                self.api(method, path)
            elif path == "/saml/login":
                self.saml(method, query)
            elif path == "/oidc/authorize":
                self.oidc_authorize(method, query)
            elif path == "/oidc/token" and method == "POST":
                status, answer = ctl.oidc_tokens(self.form_body())
                self.send(status, answer)
            else:
                self.send(404, error(f"Nothing at {method} {path}."))
        except Reply as r:
            self.send(r.status, r.body, headers=r.headers)
        except Exception as e:  # a fault of this stand-in: report it as a server error
            traceback.print_exc()
            self.send(500, error(f"Internal error: {e}"))

    # --- REST API

    def api(self, method, path):
        ctl = self.controller
        versions = [int(v) for v in ACCEPT.findall(self.headers.get("Accept", ""))]
        if API_VERSION not in versions:
            raise Reply(406, error(f"API version {versions or 'none'} is not supported.",
                                   minSupportedVersion=API_VERSION, maxSupportedVersion=API_VERSION))
        public = {
            ("GET", "/api/certificates/ca"): lambda body: ctl.pki.ca_contract(),
            ("GET", "/api/identity-providers"): lambda body: {"data": [ctl.provider_contract(p) for p in ctl.data.providers()]},
            ("POST", "/api/authentication"): lambda body: ctl.authenticate(self.login(body)),
            ("POST", "/api/authentication/otp/seed"): lambda body: ctl.onboarding_seed(self.login(body)),
            ("POST", "/api/authentication/otp"): lambda body: ctl.onboarding_otp(self.login(body)),
        }
        authenticated = {
            ("GET", "/api/certificates/ca/next"): ctl.next_ca,
            ("POST", "/api/certificates/vpn"): ctl.vpn_certificate,
            ("POST", "/api/authentication/refresh"): lambda claims, user, body: ctl.refresh(claims, user),
            ("POST", "/api/entitlements"): ctl.entitlements,
            ("POST", "/api/otp/seed"): ctl.remedy_seed,
            ("POST", "/api/otp"): ctl.remedy_otp,
            ("POST", "/api/password"): ctl.remedy_password,
            ("POST", "/api/device-scripts"): ctl.device_scripts,
        }
        body = self.json_body() if method == "POST" else None
        match = re.fullmatch(r"/api/identity-providers/([0-9A-Fa-f-]{36})", path)
        if method == "GET" and match:
            provider = ctl.data.provider(provider_id=match.group(1))
            if provider is None:
                raise Reply(404, error("No identity provider with this id."))
            self.send(200, ctl.provider_contract(provider))
        elif (method, path) in public:
            self.send(200, public[(method, path)](body))
        elif (method, path) in authenticated:
            claims, user = ctl.claims_of(self.headers)
            self.send(200, authenticated[(method, path)](claims, user, body))
        else:
            raise Reply(404, error(f"Nothing at {method} {path}."))

    @staticmethod
    def login(body):
        if not isinstance(body, dict):
            raise Reply(400, error("Expected a LoginContract."))
        return body

    # --- SAML identity provider

    def saml(self, method, query):
        ctl = self.controller
        fields = query if method == "GET" else dict(query, **self.form_body())
        provider = ctl.data.provider(name=fields.get("provider"))
        relay = fields.get("RelayState", "")
        if provider is None or str(provider.get("type", "")).lower() != "saml":
            return self.send(404, page("SAML sign-in", "<p>No SAML provider of that name.</p>"), "text/html")
        if not is_loopback_url(relay):
            return self.send(400, page("SAML sign-in", "<p>RelayState must be a loopback http(s) URL.</p>"), "text/html")
        hidden = {"provider": provider["name"], "RelayState": relay}
        title = f"Sign in ({provider['name']}, SAML)"
        if method == "GET":
            return self.send(200, login_form(title, "/saml/login", hidden), "text/html")
        user = ctl.external_login(fields, provider)
        if user is None:
            return self.send(401, login_form(title, "/saml/login", hidden, "Wrong user name or password."), "text/html")
        response = ctl.saml_response(user["name"], provider["name"])
        self.send(200, page("Signed in", f'<form id="saml" method="post" action="{html.escape(relay)}">'
                                          f'<input type="hidden" name="SAMLResponse" value="{response}">'
                                          f'<input type="hidden" name="RelayState" value="{html.escape(relay)}">'
                                          '<button type="submit">Continue</button></form>'
                                          '<script>document.getElementById("saml").submit();</script>'), "text/html")

    # --- OIDC identity provider

    def oidc_authorize(self, method, query):
        ctl = self.controller
        fields = query if method == "GET" else dict(query, **self.form_body())
        provider = ctl.oidc_provider(fields.get("client_id"))
        redirect_uri = fields.get("redirect_uri", "")
        if provider is None or not is_loopback_url(redirect_uri):
            return self.send(400, page("OIDC sign-in", "<p>Unknown client_id or a redirect_uri that is not a loopback URL.</p>"), "text/html")
        state = {"state": fields["state"]} if fields.get("state") else {}
        if fields.get("response_type") != "code":
            sep = "&" if "?" in redirect_uri else "?"
            return self.send(302, "", "text/plain", {"Location": redirect_uri + sep + urlencode(dict({"error": "unsupported_response_type"}, **state))})
        hidden = {k: fields[k] for k in ("response_type", "client_id", "redirect_uri", "scope", "state", "prompt") if fields.get(k)}
        title = f"Sign in ({provider['name']}, OIDC)"
        if method == "GET":
            return self.send(200, login_form(title, "/oidc/authorize", hidden), "text/html")
        user = ctl.external_login(fields, provider)
        if user is None:
            return self.send(401, login_form(title, "/oidc/authorize", hidden, "Wrong user name or password."), "text/html")
        code = ctl.oidc_code(user, provider, fields["client_id"], redirect_uri)
        sep = "&" if "?" in redirect_uri else "?"
        self.send(302, "", "text/plain", {"Location": redirect_uri + sep + urlencode(dict({"code": code}, **state))})


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, address, context):
        self.context = context
        super().__init__(address, Handler)

    def finish_request(self, request, client_address):
        # The TLS handshake runs on the request's own thread, so a slow client blocks no other.
        request.settimeout(30)
        try:
            tls = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError):
            return
        try:
            Handler(tls, client_address, self)
        finally:
            try:
                tls.close()
            except OSError:
                pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in of the controller server (see the top of this file).")
    parser.add_argument("--state", required=True, help="folder of the CA, certificates, keys and token secret")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    args = parser.parse_args()

    controller = Controller(os.path.abspath(args.state), args.data, args.port)
    Handler.controller = controller
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(controller.pki.path("server.pem"), controller.pki.path("server.key"))
    server = Server(("127.0.0.1", args.port), context)
    print(f"controller stand-in on https://127.0.0.1:{args.port}, state in {controller.pki.state}", flush=True)
    for name, url in controller.setup_urls(args.port):
        print(f"setup URL ({name}): {url}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
