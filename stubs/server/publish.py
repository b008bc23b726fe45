#!/usr/bin/env python3
"""Stand-in for the BelveRix update server: publishes a folder of game files as an update.

Writes OUT/manifest.json in the format that Manifest.Parse reads, and one blob a distinct content
under OUT/files/ (named by its SHA-256; a gzipped copy, with "gz" and "gzsize", for files of at
least --gz-from bytes). Each file's URLs are the blob's absolute path, or BASE/files/NAME for each
--base-url given, for OUT served with `python3 -m http.server --bind 127.0.0.1`. With --setup the
updater given is placed beside the manifest as BelveRixSetup.exe and its hash published as
"updater". Hashes and sizes are always computed from the files."""
import argparse, gzip, hashlib, json, os, shutil


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("src", help="game folder to publish")
    ap.add_argument("out", help="folder that receives manifest.json and files/")
    ap.add_argument("--version", type=int, required=True)
    ap.add_argument("--base", type=int, default=0)
    ap.add_argument("--base-url", action="append", default=[], help="http://127.0.0.1:PORT/... serving OUT")
    ap.add_argument("--gz-from", type=int, default=1024, help="smallest file size sent gzipped")
    ap.add_argument("--setup", help="updater exe published as BelveRixSetup.exe")
    a = ap.parse_args()

    blobs = os.path.join(a.out, "files")
    os.makedirs(blobs, exist_ok=True)
    files = []
    for top, dirs, names in os.walk(a.src):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(top, name)
            with open(full, "rb") as f:
                data = f.read()
            entry = {"path": os.path.relpath(full, a.src).replace(os.sep, "/"), "size": len(data), "sha256": sha256(data)}
            blob = entry["sha256"]
            if len(data) >= a.gz_from:
                data = gzip.compress(data, mtime=0)
                blob += ".gz"
                entry.update(gz=True, gzsize=len(data))
            with open(os.path.join(blobs, blob), "wb") as f:
                f.write(data)
            entry["urls"] = [u.rstrip("/") + "/files/" + blob for u in a.base_url] or [os.path.abspath(os.path.join(blobs, blob))]
            files.append(entry)

    manifest = {"version": a.version, "base": a.base, "files": files}
    if a.setup:
        shutil.copyfile(a.setup, os.path.join(a.out, "BelveRixSetup.exe"))
        with open(a.setup, "rb") as f:
            manifest["updater"] = sha256(f.read())
    with open(os.path.join(a.out, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, indent=1)


if __name__ == "__main__":
    main()
