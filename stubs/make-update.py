#!/usr/bin/env python3
"""Stand-in for the update server's content: builds the update package and its manifest.
Usage: make-update.py OUTDIR CLIENT_EXE [VERSION]
Writes OUTDIR/client-update.zip, holding the client stand-in with a server.txt and a servers.txt
that point at the game server stand-in (UpstreamHost/UpstreamPort of src/launcher-config.json),
and OUTDIR/manifest.json with version, packageUrl, sha256 of that zip and notes.
Serve OUTDIR with: python3 -m http.server PORT --bind 127.0.0.1 --directory OUTDIR"""
import hashlib, json, os, sys, zipfile

out, client = sys.argv[1], sys.argv[2]
version = sys.argv[3] if len(sys.argv) > 3 else "1.0.1"
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "launcher-config.json"), encoding="utf-8") as f:
    cfg = json.load(f)
entry = "<%s><%d>" % (cfg["UpstreamHost"], cfg.get("UpstreamPort") or 3724)
os.makedirs(out, exist_ok=True)
package = os.path.join(out, "client-update.zip")
with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as z:
    z.write(client, "TorvevexLegendsBeta.exe")
    z.writestr("server.txt", entry + "Torvevex\n")
    z.writestr("servers.txt", entry + "Torvevex\n" + entry + "Torvevex PvP\n")
with open(package, "rb") as f:
    sha = hashlib.sha256(f.read()).hexdigest()
manifest = {"version": version, "packageUrl": "client-update.zip", "sha256": sha,
            "notes": "Cliente de prueba " + version + "."}
with open(os.path.join(out, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, indent=2)
print("manifest.json: version %s, sha256 %s" % (version, sha))
