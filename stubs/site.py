#!/usr/bin/env python3
"""Stand-in for the game's site, which isn't reachable here: builds the game stand-in, packs it as
a build's archive (SpaceSimulator/ holding the exe and a data file), writes the manifest
SpaceSimulator.json beside it and serves that folder on 127.0.0.1.
Usage: stubs/site.py BUILD PORT [FOLDER]   (FOLDER defaults to $TMPDIR/spacesim-site)"""
import functools, hashlib, http.server, json, os, subprocess, sys, tempfile, zipfile

build, port = sys.argv[1], int(sys.argv[2])
folder = sys.argv[3] if len(sys.argv) > 3 else os.path.join(tempfile.gettempdir(), 'spacesim-site')
os.makedirs(folder, exist_ok=True)
exe = os.path.join(folder, 'SpaceSimulator.exe')
subprocess.run(['mcs', '-out:' + exe, os.path.join(os.path.dirname(os.path.abspath(__file__)), 'SpaceSimulator.cs')], check=True)
name = 'SpaceSimulator-' + build + '.zip'
with zipfile.ZipFile(os.path.join(folder, name), 'w', zipfile.ZIP_DEFLATED) as z:
    z.write(exe, 'SpaceSimulator/SpaceSimulator.exe')
    z.writestr('SpaceSimulator/SpaceSimulator.pck', 'game data of build ' + build + '\n')
os.remove(exe)
data = open(os.path.join(folder, name), 'rb').read()
with open(os.path.join(folder, 'SpaceSimulator.json'), 'w') as f:
    json.dump({'build': build, 'file': name, 'size': len(data), 'sha256': hashlib.sha256(data).hexdigest()}, f)
print(f'build {build}: http://127.0.0.1:{port}/SpaceSimulator.json', flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()
