#!/usr/bin/env python3
"""Stand-in for the game's update server (not the real one): writes <folder>/manifest.json
from the files under <folder> and serves the folder over HTTP on 127.0.0.1.

    python3 stubs/update-server.py <folder> [port=8080] [version=1.0]
"""
import functools
import hashlib
import http.server
import json
import os
import sys


def write_manifest(folder, version):
    files = []
    for dirpath, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(dirpath, name)
            rel = os.path.relpath(full, folder).replace(os.sep, "/")
            if rel == "manifest.json":
                continue
            with open(full, "rb") as f:
                sha = hashlib.file_digest(f, "sha256").hexdigest()
            files.append({"path": rel, "size": os.path.getsize(full), "sha256": sha})
    with open(os.path.join(folder, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump({"version": version, "files": files}, f, indent=2)
    return files


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    folder = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    version = sys.argv[3] if len(sys.argv) > 3 else "1.0"
    files = write_manifest(folder, version)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    print(f"{len(files)} files, version {version}: http://127.0.0.1:{port}/manifest.json", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
