# Stand-in for the program's local service, which is not part of this project, written from the
# window's side of the exchange alone: it serves a plain page on 127.0.0.1, replies with one JSON
# line on stdout, logs to stderr, and stops on the line "stop" or when stdin ends.
import argparse
import http.server
import json
import os
import sys
import threading

parser = argparse.ArgumentParser()
parser.add_argument("--data-dir", required=True)
examples = os.path.join(parser.parse_args().data_dir, "examples")
os.makedirs(examples, exist_ok=True)


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"<!doctype html><title>DataGate</title><p>DataGate is running locally.</p>"
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


# Port 0 lets the system pick a free port; request logs go to stderr.
server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Page)
threading.Thread(target=server.serve_forever, daemon=True).start()
url = "http://127.0.0.1:%d/" % server.server_address[1]
print(json.dumps({"url": url, "example_directory": examples, "package_version": "0.6.0rc1"}), flush=True)
print("serving " + url, file=sys.stderr, flush=True)
for line in sys.stdin:
    if line.strip() == "stop":
        break
server.shutdown()
print("stopped", file=sys.stderr, flush=True)
