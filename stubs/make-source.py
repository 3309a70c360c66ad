#!/usr/bin/env python3
"""Stand-in for the update source: makes a folder with manifest.json, files/ with a few small
shard files and client.zip holding the given client exe. Sizes and sha256 are computed from the
files. Usage: make-source.py OUT_DIR CLIENT_EXE SERVER_PORT"""
import hashlib, json, os, sys, zipfile

out, client, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
os.makedirs(os.path.join(out, "files"), exist_ok=True)

def entry(path):
    data = open(path, "rb").read()
    return {"size": len(data), "sha256": hashlib.sha256(data).hexdigest()}

files = []
for i, name in enumerate(["map0.mul", "statics0.mul", "hues.mul"]):
    path = os.path.join(out, "files", name)
    with open(path, "wb") as f:
        f.write(bytes((i * 31 + n) % 256 for n in range(4096 * (i + 1))))
    files.append(dict(name=name, **entry(path)))

with zipfile.ZipFile(os.path.join(out, "client.zip"), "w") as z:
    z.write(client, "ClassicUO.exe")

manifest = {
    "server": {"name": "DrataVan Test Shard", "ip": "127.0.0.1", "port": port},
    "clientVersion": "7.0.117.33",
    "client": dict(version="1.0.0", file="client.zip", **entry(os.path.join(out, "client.zip"))),
    "files": files,
}
with open(os.path.join(out, "manifest.json"), "w") as f:
    json.dump(manifest, f, indent=2)
