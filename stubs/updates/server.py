#!/usr/bin/env python3
# Stand-in for the update server: shop.example (NorneRia, "utility") and support-shop.example
# (PelneLin, "support") over HTTPS with the run's stand-in certificate. Its state is a folder
# (SITE): releases.json names per app the published version, host and file; /app/version.json
# lists them with the download URL and the file's SHA-256, computed on each request (an entry's
# own "sha256" is published as given instead, like a stale hash after a re-upload), and
# /app/<file> serves the file. Requests are logged to SITE/requests.log.
import hashlib, http.server, json, os, ssl, sys

SITE, ADDR, CERT, KEY = sys.argv[1:5]


def catalogue():
    with open(os.path.join(SITE, "releases.json"), encoding="utf-8") as f:
        rel = json.load(f)
    out = {}
    for app, r in rel.items():
        sha = r.get("sha256")
        if sha is None:
            try:
                with open(os.path.join(SITE, r["file"]), "rb") as f:
                    sha = hashlib.sha256(f.read()).hexdigest()
            except OSError:
                sha = ""
        out[app] = {"version": r["version"], "url": "https://%s/app/%s" % (r["host"], r["file"]), "sha256": sha}
    return out


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        name = path[len("/app/"):] if path.startswith("/app/") else ""
        body, kind = None, "application/octet-stream"
        if path == "/app/version.json":
            body, kind = json.dumps(catalogue(), indent=2).encode("utf-8"), "application/json"
        elif name and "/" not in name and os.path.isfile(os.path.join(SITE, name)):
            with open(os.path.join(SITE, name), "rb") as f:
                body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        with open(os.path.join(SITE, "requests.log"), "a") as f:
            f.write("%s %s %s\n" % (self.log_date_time_string(), self.headers.get("Host", ""), fmt % args))


srv = http.server.ThreadingHTTPServer((ADDR, 443), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(CERT, KEY)
srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
srv.serve_forever()
