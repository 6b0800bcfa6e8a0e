#!/usr/bin/env bash
# Stand-in for Windows' machine identity, not part of the product: DeviceFingerprint.Create reads
# HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, which Windows writes at install time. Mono
# emulates HKLM as folders of values.xml files under $MONO_REGISTRY_PATH/LocalMachine (default
# /etc/mono/registry, so run as root); this writes that value from /etc/machine-id, so the same
# machine keeps the same GUID. Run it once before Setup registers a device under Mono.
set -euo pipefail
id=$(tr -d '[:space:]' < /etc/machine-id)
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}"
key="$root/LocalMachine/software/microsoft/cryptography"
mkdir -p "$key"
tmp=$(mktemp "$key/values.XXXXXX")
printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$guid" > "$tmp"
mv "$tmp" "$key/values.xml"
echo "MachineGuid $guid -> $key/values.xml"
