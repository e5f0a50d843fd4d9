#!/usr/bin/env python3
"""Stands in for Firefox and the LorbeLia-Firefox extension: finds the native-messaging host the way
Firefox does (the registry key on Windows, the per-user manifest folder elsewhere), starts it with the
manifest's path and the extension id, and sends a match, a fill (of the first login found) and a save
as length-prefixed JSON. Fill and save wait until they are confirmed or refused in LorbeLia.

usage: firefox-standin.py [URL] [USERNAME] [PASSWORD]"""
import json, os, struct, subprocess, sys

HOST, EXTENSION = "lorbelia", "firefox@lorbelia.example"
defaults = ["https://example.com/login", "demo@example.com", "Demo-pass-123"]
url, username, password = sys.argv[1:4] + defaults[len(sys.argv[1:4]):]

if os.name == "nt":
    import winreg
    manifest_path = winreg.QueryValue(winreg.HKEY_CURRENT_USER, "Software\\Mozilla\\NativeMessagingHosts\\" + HOST)
else:
    folder = "Library/Application Support/Mozilla/NativeMessagingHosts" if sys.platform == "darwin" else ".mozilla/native-messaging-hosts"
    manifest_path = os.path.join(os.path.expanduser("~"), folder, HOST + ".json")
if not os.path.isfile(manifest_path):
    sys.exit("not registered: turn on 设置 ▸ 浏览器扩展 ▸ Firefox 本机连接 (" + manifest_path + ")")
with open(manifest_path, encoding="utf-8") as f:
    manifest = json.load(f)
if manifest.get("name") != HOST or manifest.get("type") != "stdio" or EXTENSION not in manifest.get("allowed_extensions", []):
    sys.exit("Firefox would refuse this manifest: " + manifest_path)

host = subprocess.Popen([manifest["path"], manifest_path, EXTENSION], stdin=subprocess.PIPE, stdout=subprocess.PIPE)

def ask(message):
    body = json.dumps(message).encode("utf-8")
    host.stdin.write(struct.pack("=I", len(body)) + body)  # native byte order, as Firefox writes it
    host.stdin.flush()
    head = host.stdout.read(4)
    if len(head) < 4:
        sys.exit("the host closed the connection")
    reply = json.loads(host.stdout.read(struct.unpack("=I", head)[0]))
    print(message["type"], "->", json.dumps(reply, ensure_ascii=False))
    return reply

found = ask({"id": 1, "type": "match", "url": url})
logins = found.get("logins") or [{"entry": ""}]
ask({"id": 2, "type": "fill", "url": url, "entry": logins[0]["entry"]})
ask({"id": 3, "type": "save", "url": url, "username": username, "password": password})
host.stdin.close()  # Firefox closes the port: the relay ends
host.wait()
