#!/usr/bin/env python3
"""Stand-in for the Closure Compiler externs repository, which can't be reached from here.

Run as `python3 stubs/externs_server.py PORT FOLDER`: an HTTP server on 127.0.0.1 that answers a GET
whose path ends in /contrib/externs/NAME with the file NAME from FOLDER, and 404 otherwise. Point the
program at it as a proxy (http_proxy=http://127.0.0.1:PORT): the request then carries the full URL.
"""
import http.server
import os
import sys

FOLDER = sys.argv[2]
MARK = "/contrib/externs/"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        name = path[path.rfind(MARK) + len(MARK):] if MARK in path else ""
        file = os.path.join(FOLDER, name)
        if not name or "/" in name or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
