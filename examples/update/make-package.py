#!/usr/bin/env python3
"""Stands in for the update server's publishing step: zips a build folder (LorbeLia.exe at the top,
or LorbeLia.app for the Mac program; file modes kept) and writes manifest.json beside it, for
`python3 -m http.server` to serve.

usage: make-package.py BUILD_DIR OUT_DIR VERSION_CODE VERSION_NAME [NOTES] [--mandatory]"""
import hashlib, json, os, sys, zipfile

args = [a for a in sys.argv[1:] if a != "--mandatory"]
if len(args) < 4:
    sys.exit(__doc__)
build, out, code, name = args[:4]
if not any(os.path.isfile(os.path.join(build, p)) for p in ("LorbeLia.exe", "LorbeLia.app/Contents/MacOS/LorbeLia")):
    sys.exit("no LorbeLia.exe or LorbeLia.app in " + build)
os.makedirs(out, exist_ok=True)
pkg = f"LorbeLia-{name}.zip"
with zipfile.ZipFile(os.path.join(out, pkg), "w", zipfile.ZIP_DEFLATED) as z:
    for root, _, files in os.walk(build):
        for f in files:
            z.write(os.path.join(root, f), os.path.relpath(os.path.join(root, f), build))
with open(os.path.join(out, pkg), "rb") as f:
    sha = hashlib.sha256(f.read()).hexdigest()
manifest = {"version_code": int(code), "version_name": name, "notes": args[4] if len(args) > 4 else "",
            "mandatory": "--mandatory" in sys.argv, "url": pkg, "sha256": sha}
with open(os.path.join(out, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)
print(json.dumps(manifest, ensure_ascii=False))
