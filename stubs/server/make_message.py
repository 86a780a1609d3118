#!/usr/bin/env python3
"""Stand-in for the management server's part: zips the built EDR module stand-in as the feature zip
and writes the configuration message (a JSON T_Config[]) for a toggle into a folder.

usage: python3 stubs/server/make_message.py FOLDER on|off
Writes FOLDER/msp-lwt-edr-module.zip and FOLDER/message-on.json or FOLDER/message-off.json.
"""
import hashlib
import json
import pathlib
import sys
import zipfile

folder, toggle = pathlib.Path(sys.argv[1]).resolve(), sys.argv[2]
module = pathlib.Path(__file__).resolve().parent.parent / "EdrModule/bin/Debug/net48/msp-lwt-edr-module.exe"
folder.mkdir(parents=True, exist_ok=True)
feature_zip = folder / "msp-lwt-edr-module.zip"
with zipfile.ZipFile(feature_zip, "w", zipfile.ZIP_DEFLATED) as archive:
    archive.write(module, module.name)
data = feature_zip.read_bytes()

windows_module = {
    "FileName": feature_zip.name, "Architecture": "64", "Version": "1.0.0", "OS": "Windows",
    "Sha256checksum": hashlib.sha256(data).hexdigest().upper(), "Sha1checksum": hashlib.sha1(data).hexdigest(),
    "SizeInBytes": len(data), "DownloadUrl": feature_zip.as_uri(),
}
integration = {"version": "1", "integration": "edr", "modules": [windows_module]}
install_config = {"agent_version": "23.4.1", "console_url": "https://console.test"}
uninstall_config = {"passphrase": "uninstall-passphrase"}


def entry(key, value):
    return {"Key1": key, "Values": [value]}


message = [{"Key1": "MSP_LWT_S1", "Values": ["MSP_LWT_S1"], "ComplexValues": [
    entry("MSP_LWT_S1", "true" if toggle == "on" else "false"),
    entry("LWT_S1_CFG", json.dumps(integration)),
    entry("LWT_S1_AGENT_INSTALL_CONFIG", json.dumps(install_config)),
    entry("LWT_S1_AGENT_UNINSTALL_CONFIG", json.dumps(uninstall_config)),
    entry("LWT_S1_AGENT_CHECK_STATUS", "false"),
]}]
message_file = folder / ("message-%s.json" % toggle)
message_file.write_text(json.dumps(message, indent=1))
print(message_file)
