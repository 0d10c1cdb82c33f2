#!/usr/bin/env python3
"""Stands in for the release publisher of the standalone launcher: builds, from the game stand-in
(the stubs/Services build output, its apphost copied under the executable name), the game zip
split into 64 KiB blocks named by SHA-256, the manifest, and launcher.json for a launcher build.
The archive also holds BUILD (the build number) and data.pak, random bytes standing in for the
game's assets (--data-size, 2 MiB by default), so a download spans many blocks.

usage: make-release.py OUT GAME_BUILD LAUNCHER_BUILD [--installed-size BYTES] [--data-size BYTES]
Serve OUT with: python3 -m http.server --bind 127.0.0.1 PORT --directory OUT
The release endpoint is then http://127.0.0.1:PORT/manifest.json"""
import argparse, hashlib, io, json, os, pathlib, shutil, zipfile

ROOT = pathlib.Path(__file__).resolve().parent
SOURCE = ROOT / "Services/bin/Debug/net10.0"
EXECUTABLE = "alsanor-game"
BLOCK = 64 * 1024

parser = argparse.ArgumentParser()
parser.add_argument("out", type=pathlib.Path)
parser.add_argument("build", type=int)
parser.add_argument("launcher_build", type=int)
parser.add_argument("--installed-size", type=int)
parser.add_argument("--data-size", type=int, default=2 * 1024 * 1024)
args = parser.parse_args()
if not (SOURCE / "alsanor-stubs").is_file():
    parser.error(f"build stubs/Services first: {SOURCE}/alsanor-stubs is missing")

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
    for path in sorted(p for p in SOURCE.rglob("*") if p.is_file()):
        archive.write(path, path.relative_to(SOURCE).as_posix())
    archive.write(SOURCE / "alsanor-stubs", EXECUTABLE)
    archive.writestr("BUILD", f"{args.build}\n")
    archive.writestr("data.pak", os.urandom(args.data_size))
    installed = sum(info.file_size for info in archive.infolist())
data = buffer.getvalue()

shutil.rmtree(args.out / "blocks", ignore_errors=True)
(args.out / "blocks").mkdir(parents=True)
blocks = []
for start in range(0, len(data), BLOCK):
    chunk = data[start:start + BLOCK]
    blocks.append(hashlib.sha256(chunk).hexdigest())
    (args.out / "blocks" / blocks[-1]).write_bytes(chunk)
(args.out / "manifest.json").write_text(json.dumps({
    "build": args.build, "executable": EXECUTABLE, "size": len(data),
    "installedSize": args.installed_size if args.installed_size is not None else installed,
    "blocks": blocks}, indent=1))

# The launcher build is downloaded and verified by the self-updater stand-in; its bytes are the
# same archive, under the build's own name.
launcher = f"launcher-{args.launcher_build}.zip"
(args.out / launcher).write_bytes(data)
(args.out / "launcher.json").write_text(json.dumps({
    "buildSequence": args.launcher_build, "displayVersion": f"0.9.{args.launcher_build}",
    "sourceRevision": hashlib.sha1(f"launcher {args.launcher_build}".encode()).hexdigest(),
    "file": launcher, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}, indent=1))
print(f"release {args.build}: {len(blocks)} blocks, {len(data)} bytes; launcher {args.launcher_build}")
