#!/usr/bin/env python3
"""Stand-in for the approved upload server's Add-Ins/Handler1.ashx (https://uploads.example), not part of this project.

Usage: python3 stubs/handler1_server.py TOKEN FOLDER, with https_proxy and XDG_CONFIG_HOME set as for the program.
It listens on 127.0.0.1 at the port of https_proxy, as that proxy: it answers CONNECT itself and goes on over TLS
with a certificate for uploads.example, made with openssl and added to Mono's store in XDG_CONFIG_HOME by cert-sync.
POST /Add-Ins/Handler1.ashx with the header X-Scanner-Token: TOKEN stores the multipart field "file" in FOLDER
and answers with the stored file's name; any other token gets 403 and nothing is stored.
"""
import email.parser
import email.policy
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse

token, folder = sys.argv[1], sys.argv[2]
config = os.environ["XDG_CONFIG_HOME"]
cert, key = os.path.join(config, "uploads.example.pem"), os.path.join(config, "uploads.example.key")
os.makedirs(folder, exist_ok=True)
os.makedirs(config, exist_ok=True)
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                    "-subj", "/CN=uploads.example", "-addext", "subjectAltName=DNS:uploads.example",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


class Handler1(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.request, server_side=True)
        self.setup()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if urllib.parse.urlsplit(self.path).path.lower() != "/add-ins/handler1.ashx":
            return self.answer(404, "Not found.")
        if self.headers.get("X-Scanner-Token") != token:
            return self.answer(403, "Invalid scanner token.")
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        for part in message.iter_parts():
            if part.get_param("name", header="content-disposition") == "file" and part.get_filename():
                name = os.path.basename(part.get_filename())
                with open(os.path.join(folder, name), "wb") as stored:
                    stored.write(part.get_payload(decode=True))
                return self.answer(200, name)
        return self.answer(400, "No file was uploaded.")

    def answer(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


port = urllib.parse.urlsplit(os.environ["https_proxy"]).port
http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler1).serve_forever()
