#!/usr/bin/env python3
"""Sustituto de la API de Transfiriendo (token y glosas/devoluciones), solo en 127.0.0.1.

Uso: python3 stubs/transfiriendo.py PUERTO CLIENT_ID CLIENT_SECRET [EXPIRES_IN]
  POST /token   (form: grant_type=client_credentials, client_id, client_secret) -> access_token
  POST otra ruta con "Authorization: Bearer <token>" y cuerpo JSON -> recibo de la petición
"""
import json, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT, CLIENT_ID, CLIENT_SECRET = int(sys.argv[1]), sys.argv[2], sys.argv[3]
EXPIRES_IN = int(sys.argv[4]) if len(sys.argv) > 4 else 3600
tokens = {}  # token -> momento en que expira


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, data):
        body = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if self.path == "/token":
            form = {k: v[0] for k, v in parse_qs(body).items()}
            if form.get("grant_type") != "client_credentials":
                return self.reply(400, {"error": "unsupported_grant_type", "error_description": "grant_type must be client_credentials"})
            if form.get("client_id") != CLIENT_ID or form.get("client_secret") != CLIENT_SECRET:
                return self.reply(401, {"error": "invalid_client", "error_description": "client authentication failed"})
            token = secrets.token_hex(16)
            tokens[token] = time.time() + EXPIRES_IN
            return self.reply(200, {"access_token": token, "token_type": "Bearer", "expires_in": EXPIRES_IN})
        scheme, _, token = self.headers.get("Authorization", "").partition(" ")
        if scheme != "Bearer" or tokens.get(token, 0) < time.time():
            return self.reply(401, {"error": "invalid_token"})
        try:
            data = json.loads(body)
            receipt = {"recibido": True, "referencia": data["referencia"]["numero"],
                       "documentos": [{"numero_factura": d["numero_factura"], "detalles": len(d["detalle"])}
                                      for d in data["documento"]]}
        except (ValueError, KeyError, TypeError):
            return self.reply(400, {"error": "invalid_request"})
        return self.reply(200, receipt)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
