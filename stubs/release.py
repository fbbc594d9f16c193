"""Stand-in for the release pipeline (not this project's code): makes a signed release.

python3 stubs/release.py LAYOUT VERSION: from the installed layout in LAYOUT (the files that its
client-version.json names), writes www/VERSION/app.zip (without runtime/), www/VERSION/full.zip and
www/latest.json, signed with update-private-key.pem (RSA, SHA-256 over the payload bytes).
"""
import base64
import hashlib
import json
import os
import subprocess
import sys
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def package(layout, manifest, version, target, runtime):
    with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
        for name in manifest["files"]:
            if name.startswith("runtime/") and not runtime:
                continue
            if name == "client-version.json":
                archive.writestr(name, json.dumps(dict(manifest, version=version), indent=2))
            else:
                archive.write(os.path.join(layout, name), name)
    data = open(target, "rb").read()
    kind = os.path.basename(target)
    return {"url": "https://downloads.example/downloads/updates/%s/%s" % (version, kind),
            "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}


def main(layout, version):
    manifest = json.load(open(os.path.join(layout, "client-version.json"), encoding="utf-8"))
    folder = os.path.join(HERE, "www", version)
    os.makedirs(folder, exist_ok=True)
    release = {"schema": 1, "minUpdater": 1, "version": version, "runtime": manifest["runtime"],
               "notes": "稳定性改进。",
               "app": package(layout, manifest, version, os.path.join(folder, "app.zip"), False),
               "full": package(layout, manifest, version, os.path.join(folder, "full.zip"), True)}
    payload = json.dumps(release, ensure_ascii=False).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "update-private-key.pem")],
                               input=payload, capture_output=True, check=True).stdout
    with open(os.path.join(HERE, "www", "latest.json"), "w", encoding="utf-8") as f:
        json.dump({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}, f)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
