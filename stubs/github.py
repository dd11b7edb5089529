# Stand-in for GitHub's releases API: the latest release of a repository and the download of its assets.
# Usage: python3 stubs/github.py PORT RELEASES_DIR (each sub-folder is a release named by its tag, holding its assets)
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

RELEASES = sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.headers.get("User-Agent"):
            return self.answer(403, b'{"message": "Request forbidden by administrative rules."}')
        parts = self.path.strip("/").split("/")
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            tags = [t for t in os.listdir(RELEASES) if os.path.isdir(os.path.join(RELEASES, t))]
            if not tags:
                return self.answer(404, b'{"message": "Not Found"}')
            tag = max(tags, key=lambda t: (os.path.getmtime(os.path.join(RELEASES, t)), t))
            assets = [{"browser_download_url": f"http://{self.headers['Host']}/download/{tag}/{name}"}
                      for name in sorted(os.listdir(os.path.join(RELEASES, tag)))]
            return self.answer(200, json.dumps({"tag_name": tag, "assets": assets}).encode())
        path = os.path.join(RELEASES, *parts[1:])
        if len(parts) == 3 and parts[0] == "download" and ".." not in parts and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b'{"message": "Not Found"}')

    def answer(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
