#!/usr/bin/env python3
"""Stand-in for the coordination server (not the real one): serves the signed release list and the downloads.

    python3 stubs/server.py [--port 8790] --releases DIR

DIR holds <id>/<version>/<file>. Every answer is computed from DIR when it is asked for: sha256, size,
URL (from the Host header) and the Ed25519 signature with the seed in release-key.hex beside this file.
"""
import argparse, hashlib, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

FILES = {"tunewise": "Tunewise.zip", "uninstaller": "LorvitorUninstaller.zip",
         "setup": "LorvitorSetup.exe", "crosshair-setup": "CrosshairLorvitorSetup.exe"}
SEED = bytes.fromhex(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "release-key.hex")).read().strip())
KEY = Ed25519PrivateKey.from_private_bytes(SEED)


def version_key(v):
    try:
        return tuple(int(x) for x in v.split("."))
    except ValueError:
        return ()


def newest(releases, app_id):
    folder = os.path.join(releases, app_id)
    if not os.path.isdir(folder):
        return None
    versions = [v for v in os.listdir(folder) if os.path.isfile(os.path.join(folder, v, FILES[app_id]))]
    return max(versions, key=version_key) if versions else None


def app_list(releases, host):
    apps = {}
    for app_id, name in FILES.items():
        version = newest(releases, app_id)
        if version is None:
            continue
        data = open(os.path.join(releases, app_id, version, name), "rb").read()
        sha = hashlib.sha256(data).hexdigest()
        url = "http://%s/dl/%s/%s/%s" % (host, app_id, version, name)
        sig = KEY.sign(("lorvitor-app|%s|%s|%s|%s" % (app_id, version, sha, url)).encode()).hex()
        apps[app_id] = {"id": app_id, "version": version, "url": url, "sha256": sha,
                        "size": len(data), "sig": sig, "notes": ""}
    return {"apps": apps, "crosshair": {"version": newest(releases, "crosshair-setup") or ""}}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if parts == ["v1", "apps"]:
            body, kind = json.dumps(app_list(self.server.releases, self.headers["Host"])).encode(), "application/json"
        elif len(parts) == 4 and parts[0] == "dl" and FILES.get(parts[1]) == parts[3] and ".." not in parts[2] \
                and os.path.isfile(os.path.join(self.server.releases, *parts[1:])):
            body, kind = open(os.path.join(self.server.releases, *parts[1:]), "rb").read(), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8790)
    p.add_argument("--releases", required=True)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.releases = os.path.abspath(a.releases)
    print("serving %s on http://127.0.0.1:%d" % (server.releases, a.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
