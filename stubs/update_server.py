#!/usr/bin/env python3
"""Stand-in for the update server that LanvoLix asks, which cannot be had here; it replaces it.

It serves a release folder that the user makes:
  VERSION          its first line is the version offered
  the other files  the "main" files, which LanvoLix downloads into its own folder
  Console/         the "Console" files, which LanvoLix downloads into its Console/ folder
The reply to GET /api/v6/?action=checkUpdate is computed from that folder, and the files are sent
under /api/v6/setups/ and /api/v6/setups/Console/.

LanvoLix reaches it as an HTTP proxy (http_proxy and https_proxy), so the addresses in its code stay
as they are. It serves HTTPS alone: each CONNECT tunnel is answered with TLS under the certificate
given, which LanvoLix must trust, and a plain HTTP request is refused.

Usage: python3 stubs/update_server.py RELEASE_FOLDER CERT_FILE KEY_FILE [PORT]
       (on 127.0.0.1; port 8080 by default)
"""
import json
import os
import ssl
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def files(folder):
    if not os.path.isdir(folder):
        return []
    return sorted(name for name in os.listdir(folder) if os.path.isfile(os.path.join(folder, name)))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls = False

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.tls = True

    def do_GET(self):
        if not self.tls:
            self.send_error(403, "Plain HTTP is not served")
            return
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        if path == "/api/v6/" and urllib.parse.parse_qs(url.query).get("action") == ["checkUpdate"]:
            reply = {"main": [name for name in files(release) if name != "VERSION"],
                     "Console": files(os.path.join(release, "Console"))}
            version_file = os.path.join(release, "VERSION")
            if os.path.isfile(version_file):
                with open(version_file) as f:
                    reply["version"] = f.readline().strip()
            self.send(json.dumps(reply).encode(), "application/json")
        elif path.startswith("/api/v6/setups/"):
            file = os.path.realpath(os.path.join(release, path[len("/api/v6/setups/"):]))
            if not file.startswith(release + os.sep) or not os.path.isfile(file):
                self.send_error(404)
                return
            with open(file, "rb") as f:
                self.send(f.read(), "application/octet-stream")
        else:
            self.send_error(404)

    def send(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    release = os.path.realpath(sys.argv[1])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    port = int(sys.argv[4]) if len(sys.argv) > 4 else 8080
    print(f"Update server stand-in for {release} on 127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
