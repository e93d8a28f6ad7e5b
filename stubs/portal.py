#!/usr/bin/env python3
"""Stand-in for the portal at portal.lanroom.example, written from what LANBridge calls.
Usage: portal.py ROOM INVITE... : HTTPS on 127.0.0.1:443 with setup's certificate, state in memory.
POST /api/join, GET or POST /api/state, POST /api/leave, GET /downloads/<file>."""
import json, os, secrets, ssl, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, HTTPServer

here = os.path.dirname(os.path.abspath(__file__))
room, invites = sys.argv[1], set(sys.argv[2:])
prefix = '10.77.0.'  # .1 is the server
wg = lambda *args, given=None: subprocess.run(('wg',) + args, input=given, capture_output=True, text=True, check=True).stdout.strip()
server_key = wg('pubkey', given=wg('genkey') + '\n')
devices = {}  # token -> {name, ip, services, seen}


class Portal(BaseHTTPRequestHandler):
    def answer(self, code, data=None, body=None, kind='application/json; charset=utf-8'):
        body = body if body is not None else json.dumps(data, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def device(self):
        token = self.headers.get('Authorization', '').removeprefix('Bearer ')
        if token not in devices:
            self.answer(401, {'error': 'Устройство не зарегистрировано или отозвано'})
        return devices.get(token), token

    def state(self, device):
        device['seen'] = now = time.time()
        self.answer(200, {'room': room, 'devices': [{'name': d['name'], 'ip': d['ip'], 'online': now - d['seen'] < 45,
                                                      'services': d['services']} for d in devices.values()]})

    def do_GET(self):
        file = os.path.join(here, 'downloads', self.path.removeprefix('/downloads/'))
        if self.path == '/api/state':
            device, _ = self.device()
            if device:
                self.state(device)
        elif self.path.startswith('/downloads/') and '/' not in self.path[11:] and os.path.isfile(file):
            with open(file, 'rb') as f:
                self.answer(200, body=f.read(), kind='application/octet-stream')
        else:
            self.answer(404, {'error': 'Не найдено'})

    def do_POST(self):
        data = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if self.path == '/api/join':
            used = {d['ip'] for d in devices.values()}
            free = [prefix + str(i) for i in range(2, 255) if prefix + str(i) not in used]
            if data.get('invite') not in invites:
                return self.answer(403, {'error': 'Приглашение неизвестно или уже использовано'})
            if not free:
                return self.answer(409, {'error': 'В комнате нет свободных адресов'})
            invites.remove(data['invite'])
            token = secrets.token_urlsafe(24)
            devices[token] = {'name': data.get('name', ''), 'ip': free[0], 'services': [], 'seen': 0}
            self.answer(200, {'token': token, 'ip': free[0], 'subnet': prefix + '0/24', 'server_key': server_key,
                              'endpoint': 'portal.lanroom.example:51820'})
            return
        device, token = self.device()
        if device and self.path == '/api/state':
            device['services'] = data.get('services', [])
            self.state(device)
        elif device and self.path == '/api/leave':
            del devices[token]
            self.answer(200, {})
        elif device:
            self.answer(404, {'error': 'Не найдено'})


server = HTTPServer(('127.0.0.1', 443), Portal)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(here, 'certs/portal.crt'), os.path.join(here, 'certs/portal.key'))
server.socket = tls.wrap_socket(server.socket, server_side=True)
print('portal: room', room, 'on https://portal.lanroom.example', flush=True)
server.serve_forever()
