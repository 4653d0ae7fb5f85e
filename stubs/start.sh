#!/usr/bin/env bash
# Starts SyviVo.exe from its build output beside the shipped launcher-config.json, with the
# stand-ins: the game server stand-in on UpstreamPort and the update folder served over HTTP
# on the Manifest URL's port. Needs a DISPLAY (else: xvfb-run -a bash stubs/start.sh).
# Arguments are passed on to SyviVo.exe. The stand-ins are stopped when the launcher exits.
set -e
cd "$(dirname "$0")/.."
for p in src stubs/GameServer stubs/TorvevexLegendsBeta; do dotnet build -v q --nologo "$p" >/dev/null; done
read -r UP HTTP < <(python3 -c 'import json,urllib.parse as u; c=json.load(open("src/launcher-config.json")); print(c.get("UpstreamPort") or 3724, u.urlparse(c["Manifest"]).port)')
python3 stubs/make-update.py stubs/bin/update stubs/TorvevexLegendsBeta/bin/Debug/net48/TorvevexLegendsBeta.exe
mono stubs/GameServer/bin/Debug/net48/GameServer.exe "$UP" &
SERVER=$!
python3 -m http.server "$HTTP" --bind 127.0.0.1 --directory stubs/bin/update >/dev/null 2>&1 &
HTTPD=$!
trap 'kill $SERVER $HTTPD 2>/dev/null' EXIT
cd src/bin/Debug/net48
mono SyviVo.exe "$@"
