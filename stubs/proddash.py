# A stand-in for a ProdDash server, for trying the viewer without one: python3 proddash.py PORT NAME...
# GET /api/modules answers {"modules": [NAME...]}, as ProdDash does, and GET / is a page titled with the
# first NAME that lists them all. It listens on 127.0.0.1 only.
import html
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, names = int(sys.argv[1]), sys.argv[2:]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/modules":
            self.answer("application/json", json.dumps({"modules": names}))
        elif self.path == "/":
            items = "".join(f"<li>{html.escape(n)}</li>" for n in names)
            title = html.escape(names[0] if names else "ProdDash")
            self.answer("text/html; charset=utf-8",
                        f"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1><ul>{items}</ul></body></html>")
        else:
            self.send_error(404)

    def answer(self, kind, text):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
