#!/usr/bin/env python3
"""家长网页控制台的替身（本仓库没有这个服务器）。

只提供 FocusLock_Password.exe /pair 用到的配对：
  POST /api/pair     {"code": "123456", "deviceName": "PC"} -> 200 {"deviceId": "..."}
                     配对码不对或已用过 -> 403 {"error": "..."}
  GET  /api/devices  -> 200 [{"deviceId": "...", "deviceName": "..."}, ...]
持有一个 6 位配对码：用 --code 给出，不给则随机生成并在启动时打印；一个配对码只配对一台设备。
启动：python3 stubs/parent_console.py --port 8765 [--host 127.0.0.1] [--code 123456]
"""
import argparse
import json
import random
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

state = {"code": None, "used": False, "devices": []}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/api/devices":
            self.reply(200, state["devices"])
        else:
            self.reply(404, {"error": "not found"})

    def do_POST(self):
        if self.path != "/api/pair":
            self.reply(404, {"error": "not found"})
            return
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            self.reply(400, {"error": "请求格式错误"})
            return
        if state["used"] or str(request.get("code", "")) != state["code"]:
            self.reply(403, {"error": "配对码无效或已被使用"})
            return
        state["used"] = True
        device = {"deviceId": uuid.uuid4().hex, "deviceName": str(request.get("deviceName", ""))}
        state["devices"].append(device)
        self.reply(200, device)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--code", default="%06d" % random.randrange(1000000))
    args = parser.parse_args()
    state["code"] = args.code
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("parent console stand-in on http://%s:%d, pairing code %s" % (args.host, args.port, args.code), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
