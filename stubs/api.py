#!/usr/bin/env python3
"""Stand-in for the vendor's licence and update API, for tests on this machine (not the real server).

As a licence server it always refuses: ativar.php never hands out a serial and verificar.php
always asks for the activation to be revoked. versao.php offers the version given on the command
line, and the installer file given is served under its own name.

Usage: python3 stubs/api.py PORT VERSION INSTALLER_FILE   (listens on 127.0.0.1)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORTA = int(sys.argv[1])
VERSAO = sys.argv[2]
INSTALADOR = sys.argv[3]
NOME_INSTALADOR = os.path.basename(INSTALADOR)


class Api(BaseHTTPRequestHandler):
    def responder(self, status, corpo, tipo="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def json(self, dados):
        self.responder(200, json.dumps(dados).encode("utf-8"))

    def do_POST(self):
        tamanho = int(self.headers.get("Content-Length") or 0)
        try:
            pedido = json.loads(self.rfile.read(tamanho) or b"{}")
        except ValueError:
            pedido = {}
        email = pedido.get("email", "")
        if self.path == "/ativar.php":
            self.json({"ok": False, "serial": None,
                       "mensagem": f"Nenhuma compra aprovada encontrada para {email}."})
        elif self.path == "/verificar.php":
            self.json({"ok": False, "revogar": True,
                       "mensagem": f"Licença de {email} não encontrada."})
        else:
            self.responder(404, b"", "text/plain")

    def do_GET(self):
        if self.path == "/versao.php":
            self.json({"versao": VERSAO, "notas": f"Versão {VERSAO}: melhorias e correções.",
                       "obrigatoria": False, "url": f"http://127.0.0.1:{PORTA}/{NOME_INSTALADOR}"})
        elif self.path == "/" + NOME_INSTALADOR:
            with open(INSTALADOR, "rb") as arquivo:
                self.responder(200, arquivo.read(), "application/octet-stream")
        else:
            self.responder(404, b"", "text/plain")


ThreadingHTTPServer(("127.0.0.1", PORTA), Api).serve_forever()
