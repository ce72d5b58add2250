#!/usr/bin/env python3
"""Stand-in for the parents' portal and the school website, which can't be had here.

The reader services reach both through WebClient with http_proxy pointing here, so a request comes
either as a proxy receives it (absolute URL) or directly; the host is ignored.

  GET  /parentlogin/jsondownload{fees,busfees,partialfees,partialbusfees}.php?ORGID=&datefrom=&dateto=
       the records of that feed and ORGID paid from datefrom to dateto (dd-Mon-yyyy, both included;
       an empty datefrom has no lower end), each followed by "|"
  POST /AdministrativeTools/uploadonline{fees,busfees}.php?ORGID=
       the multipart file is saved as <uploads>/<ORGID>/<its file name>

Payments file: one JSON object a line,
  {"feed": "fees", "orgid": "ORG1", "paid": "2026-12-10", "record": "<comma-separated fields>"}
read anew at each request.

python3 stubs/portal.py --port 8080 --payments FILE --uploads DIR
"""
import argparse
import datetime
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

FEEDS = {"jsondownloadfees.php": "fees", "jsondownloadbusfees.php": "busfees",
         "jsondownloadpartialfees.php": "partialfees", "jsondownloadpartialbusfees.php": "partialbusfees"}
UPLOADS = ("uploadonlinefees.php", "uploadonlinebusfees.php")


def parse_date(text):
    return datetime.datetime.strptime(text, "%d-%b-%Y").date() if text else None


def records(payments, feed, orgid, date_from, date_to):
    found = []
    if not os.path.exists(payments):
        return found
    with open(payments, encoding="utf-8") as f:
        for line in f:
            if not line.strip():
                continue
            row = json.loads(line)
            paid = datetime.date.fromisoformat(row["paid"])
            if row["feed"] == feed and row["orgid"] == orgid and (date_from is None or paid >= date_from) \
                    and (date_to is None or paid <= date_to):
                found.append(row["record"])
    return found


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b""):
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        folder, _, name = url.path.rpartition("/")
        return folder, name, query

    def do_GET(self):
        folder, name, query = self.route()
        if folder != "/parentlogin" or name not in FEEDS:
            return self.answer(404)
        try:
            found = records(self.server.payments, FEEDS[name], query.get("ORGID", ""),
                            parse_date(query.get("datefrom", "")), parse_date(query.get("dateto", "")))
        except ValueError as e:
            return self.answer(400, str(e).encode())
        self.answer(200, "".join(r + "|" for r in found).encode("utf-8"))

    def do_POST(self):
        folder, name, query = self.route()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if folder != "/AdministrativeTools" or name not in UPLOADS:
            return self.answer(404)
        boundary = re.search(r'boundary=("?)([^";]+)\1', self.headers.get("Content-Type", ""))
        if not boundary:
            return self.answer(400)
        for part in body.split(b"--" + boundary.group(2).encode()):
            head, _, data = part.partition(b"\r\n\r\n")
            filename = re.search(rb'filename="([^"]*)"', head)
            if filename:
                target = os.path.join(self.server.uploads, os.path.basename(query.get("ORGID", "")))
                os.makedirs(target, exist_ok=True)
                name = os.path.basename(filename.group(1).decode("utf-8").replace("\\", "/"))
                with open(os.path.join(target, name), "wb") as f:
                    f.write(data[:-2] if data.endswith(b"\r\n") else data)
        self.answer(200)

    def log_message(self, fmt, *args):
        sys.stderr.write("portal: %s\n" % (fmt % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--payments", required=True)
    parser.add_argument("--uploads", required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.payments, server.uploads = args.payments, args.uploads
    server.serve_forever()


if __name__ == "__main__":
    main()
