#!/usr/bin/env bash
# Builds the portable folder from the projects, in the layout the launcher, Setup and the
# Updater check: the launcher and TorvaRix.ServerGuard.Portable.Setup.exe at the top, and in
# runtime/ the Agent (its .NET apphost in one file, started by the name
# TorvaRix.ServerGuard.Agent.exe; one file, because its net10.0 Core.dll cannot sit beside the
# net48 one the Tray and Updater load), the Tray, the Updater and appsettings.json.
# With a third argument it also zips the folder as a portable release package (the layout at the
# zip's top, as PortableUpdater expects) and writes release.json beside it for stubs/central.
# RUNTIME_FILES (space-separated paths) are copied into runtime/ last, e.g. an appsettings.json
# pointed at stubs/central and the update public key it wrote.
#   [RUNTIME_FILES="..."] build/portable.sh OUT_DIR [VERSION] [PACKAGE_ZIP]
set -euo pipefail
cd "$(dirname "$0")/.."
out=$(realpath -m "${1:?usage: build/portable.sh OUT_DIR [VERSION] [PACKAGE_ZIP]}")
version=${2:-1.0.0}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
publish() { dotnet publish "$1" -c Release -p:Version="$version" -o "$work/$2" "${@:3}" >/dev/null; }
publish TorvaRix.ServerGuard.Portable/TorvaRix.ServerGuard.Portable.csproj portable
publish TorvaRix.ServerGuard.Setup/TorvaRix.ServerGuard.Setup.csproj setup
publish TorvaRix.ServerGuard.Tray/TorvaRix.ServerGuard.Tray.csproj tray
publish TorvaRix.ServerGuard.Updater/TorvaRix.ServerGuard.Updater.csproj updater
publish TorvaRix.ServerGuard.Agent/TorvaRix.ServerGuard.Agent.csproj agent \
  -r linux-x64 --self-contained false -p:PublishSingleFile=true

rm -rf "$out"
mkdir -p "$out/runtime"
for file in "$work"/setup/TorvaRix.ServerGuard.Setup.exe*; do
  mv "$file" "${file/ServerGuard.Setup.exe/ServerGuard.Portable.Setup.exe}"
done
cp -r "$work/setup/." "$work/portable/." "$out/"
cp -r "$work/tray/." "$work/updater/." "$out/runtime/"
cp "$work/agent/TorvaRix.ServerGuard.Agent" "$out/runtime/TorvaRix.ServerGuard.Agent.exe"
cp "$work/agent/appsettings.json" "$out/runtime/"
[ -z "${RUNTIME_FILES:-}" ] || cp $RUNTIME_FILES "$out/runtime/"
find "$out" -name '*.pdb' -delete
echo "portable folder: $out"

if [ -n "${3:-}" ]; then
  package=$(realpath -m "$3")
  mkdir -p "$(dirname "$package")"
  rm -f "$package"
  (cd "$out" && zip -qr "$package" .)
  printf '{"appVersion": "%s", "packageFile": "%s"}\n' "$version" "$(basename "$package")" \
    > "$(dirname "$package")/release.json"
  echo "release package: $package (release.json beside it)"
fi
