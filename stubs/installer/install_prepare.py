# Stand-in for the product's install helper, which is not in this repository. It reads the
# install plan as JSON from stdin and checks it against the unpacked payload; it installs nothing.
import json
import os
import sys

plan = json.load(sys.stdin)
if plan.get("schema") != 1:
    print("LANVORO-FEHLER: Unbekanntes Planschema: %r" % plan.get("schema"))
    sys.exit(1)
missing = [name for name in plan["files"] if not os.path.isfile(os.path.join(plan["payload"], name))]
if missing:
    print("LANVORO-FEHLER: Datei fehlt im Paket: " + missing[0])
    sys.exit(1)
print("LANVORO-STATUS: %d Dateien fuer Rolle %s geprueft" % (len(plan["files"]), plan["role"]))
