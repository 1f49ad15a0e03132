#!/usr/bin/env python3
"""Stand-in for Ollama (a local LLM server, not rebuilt here): a small HTTP server on 127.0.0.1
answering the routes TinyShell's lab calls, in Ollama's JSON shapes.

  GET  /api/tags  -> {"models": [...]}: one model, "stub-echo".
  POST /api/chat  -> the reply is computed from the request: the last user message with its words
                     in reverse order, then the model name, the system prompt's length in characters
                     and the number of messages, e.g. "world hello (stub-echo, system 0 chars, 1 messages)".
                     An unknown model answers 404 {"error": "model 'x' not found"}, as Ollama does.

Usage: python3 ollama_stub.py [port]   (default 11434)
"""
import json
import sys
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = ["stub-echo"]


def now():
    return datetime.now(timezone.utc).isoformat()


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.rstrip("/") == "/api/tags":
            self.send_json(200, {"models": [{"name": m, "model": m, "modified_at": now(), "size": 0} for m in MODELS]})
        else:
            self.send_json(404, {"error": "404 page not found"})

    def do_POST(self):
        if self.path.rstrip("/") != "/api/chat":
            return self.send_json(404, {"error": "404 page not found"})
        started = time.monotonic_ns()
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError as e:
            return self.send_json(400, {"error": "invalid JSON: %s" % e})
        model = req.get("model") or ""
        if model not in MODELS and model.split(":")[0] not in MODELS:
            return self.send_json(404, {"error": "model '%s' not found" % model})
        messages = req.get("messages") or []
        system = "".join(m.get("content", "") for m in messages if m.get("role") == "system")
        user = next((m.get("content", "") for m in reversed(messages) if m.get("role") == "user"), "")
        reply = "%s (%s, system %d chars, %d messages)" % (
            " ".join(reversed(user.split())), model, len(system), len(messages))
        done = {"model": model, "created_at": now(), "done": True, "done_reason": "stop",
                "total_duration": time.monotonic_ns() - started, "prompt_eval_count": len(user.split()),
                "eval_count": len(reply.split())}
        self.send_json(200, dict(done, message={"role": "assistant", "content": reply}))

    def log_message(self, fmt, *args):
        sys.stderr.write("ollama-stub: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("ollama stand-in listening on http://127.0.0.1:%d" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
