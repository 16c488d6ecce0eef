#!/usr/bin/env python3
"""Stand-in for the launcher's mod and news site: serves the files of a folder as they are, over
HTTPS on 127.0.0.1, with a self-signed certificate for localhost that it makes at its first start.

Usage: python3 stubs/site/serve.py FOLDER PORT
"""
import functools
import http.server
import os
import ssl
import subprocess
import sys

if len(sys.argv) != 3:
    sys.exit("usage: serve.py FOLDER PORT")
folder, port = sys.argv[1], int(sys.argv[2])
here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, "localhost.crt"), os.path.join(here, "localhost.key")
if not os.path.exists(cert):
    # Both names, so https://localhost and https://127.0.0.1 pass the launcher's certificate check.
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving %s at https://localhost:%d/ (certificate %s)" % (folder, port, cert), flush=True)
server.serve_forever()
