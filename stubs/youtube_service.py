#!/usr/bin/env python3
"""Stand-in for Google's sign-in and the YouTube Data API v3, on 127.0.0.1, for the YouTubeLibrary stand-in.

Usage: youtube_service.py PORT DATA_DIR [CHANNEL_TITLE | --no-channel]
Sign-in is approved at once. Refresh tokens are kept in DATA_DIR/refresh_tokens.json, so a stored sign-in
survives a restart; access tokens live in memory. Each upload is stored as DATA_DIR/videos/ID.mp4 with its
metadata in ID.json.
"""
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

PORT, DATA = int(sys.argv[1]), sys.argv[2]
CHANNEL = sys.argv[3] if len(sys.argv) > 3 else "My Channel"
CATEGORIES = [("1", "Film & Animation", True), ("10", "Music", True), ("18", "Short Movies", False),
              ("22", "People & Blogs", True), ("27", "Education", True), ("28", "Science & Technology", True)]
REFRESH_FILE = os.path.join(DATA, "refresh_tokens.json")
codes, access_tokens, uploads = {}, set(), {}


def refresh_tokens():
    return set(json.load(open(REFRESH_FILE))) if os.path.exists(REFRESH_FILE) else set()


def save_refresh_tokens(tokens):
    json.dump(sorted(tokens), open(REFRESH_FILE, "w"))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        # Read whole even when refused, so the connection is ready for the next request.
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def signed_in(self):
        if self.headers.get("Authorization", "")[len("Bearer "):] in access_tokens:
            return True
        self.reply(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
        return False

    def new_access_token(self):
        token = "at-" + secrets.token_hex(16)
        access_tokens.add(token)
        return token

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/o/oauth2/v2/auth":
            code = secrets.token_hex(8)
            codes[code] = (query["client_id"], query["redirect_uri"])
            answer = {"code": code, **({"state": query["state"]} if "state" in query else {})}
            self.reply(302, headers=[("Location", query["redirect_uri"] + "?" + urlencode(answer))])
        elif url.path == "/youtube/v3/channels":
            items = [] if CHANNEL == "--no-channel" else [{"id": "UC" + CHANNEL.encode().hex(), "snippet": {"title": CHANNEL}}]
            self.signed_in() and self.reply(200, {"kind": "youtube#channelListResponse", "items": items})
        elif url.path == "/youtube/v3/videoCategories":
            items = [{"id": i, "snippet": {"title": t, "assignable": a}} for i, t, a in CATEGORIES]
            self.signed_in() and self.reply(200, {"items": items})
        else:
            self.reply(404, {"error": "not found"})

    def do_POST(self):
        url, body = urlsplit(self.path), self.body()
        if url.path == "/token":
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            tokens = refresh_tokens()
            if form.get("grant_type") == "authorization_code" and \
                    codes.pop(form.get("code"), None) == (form.get("client_id"), form.get("redirect_uri")):
                refresh = "rt-" + secrets.token_hex(16)
                save_refresh_tokens(tokens | {refresh})
                self.reply(200, {"access_token": self.new_access_token(), "refresh_token": refresh,
                                 "expires_in": 3600, "token_type": "Bearer"})
            elif form.get("grant_type") == "refresh_token" and form.get("refresh_token") in tokens:
                self.reply(200, {"access_token": self.new_access_token(), "expires_in": 3600, "token_type": "Bearer"})
            else:
                self.reply(400, {"error": "invalid_grant"})
        elif url.path == "/revoke":
            token = parse_qs(body.decode()).get("token", [""])[0]
            tokens = refresh_tokens()
            access_tokens.discard(token)
            save_refresh_tokens(tokens - {token})
            self.reply(200 if token in tokens else 400, {})
        elif url.path == "/upload/youtube/v3/videos":
            if not self.signed_in():
                return
            upload_id = secrets.token_hex(8)
            uploads[upload_id] = {"metadata": json.loads(body), "data": bytearray()}
            location = "http://127.0.0.1:%d%s?upload_id=%s" % (PORT, url.path, upload_id)
            self.reply(200, headers=[("Location", location)])
        else:
            self.reply(404, {"error": "not found"})

    def do_PUT(self):
        upload_id, body = parse_qs(urlsplit(self.path).query).get("upload_id", [""])[0], self.body()
        if upload_id not in uploads:
            return self.reply(404, {"error": "no such upload"})
        if not self.signed_in():
            return
        upload = uploads[upload_id]
        first, total = self.headers["Content-Range"].split(" ")[1].split("/")
        if int(first.split("-")[0]) != len(upload["data"]):
            return self.reply(400, {"error": "piece out of order"})
        upload["data"] += body
        if len(upload["data"]) < int(total):
            return self.reply(308, headers=[("Range", "bytes=0-%d" % (len(upload["data"]) - 1))])
        del uploads[upload_id]
        video = dict(upload["metadata"], id=upload_id, kind="youtube#video")
        folder = os.path.join(DATA, "videos")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, upload_id + ".mp4"), "wb") as f:
            f.write(upload["data"])
        json.dump(video, open(os.path.join(folder, upload_id + ".json"), "w"))
        self.reply(200, video)

    def log_message(self, *args):
        pass


os.makedirs(DATA, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
