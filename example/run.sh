#!/usr/bin/env bash
# Starts the example against the stand-ins: builds, starts the subsystem stand-in (stubs/WsaClient,
# its log in the working folder) and runs the example from a working folder that holds adb.exe as a
# link to Debian's adb, with stubs/bin on PATH. Usage: bash example/run.sh [APK]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
apk=${1:+$(realpath "$1")}
dotnet build "$root/Blackreef.slnx" -nologo -v q -clp:ErrorsOnly
work=$(mktemp -d)
ln -s "$(command -v adb)" "$work/adb.exe"
mkdir -p "$work/sdcard/Download" "$work/sdcard/Pictures"
echo "A file on the device" > "$work/sdcard/Download/read me.txt"
export WSA_REGISTRY_ROOT="$work/registry" PATH="$root/stubs/bin:$PATH"
"$root/stubs/WsaClient/bin/Debug/net10.0/WsaClient" "$work/sdcard" > "$work/wsaclient.log" &
trap 'kill $!; adb kill-server >/dev/null 2>&1 || true' EXIT
until grep -q listening "$work/wsaclient.log"; do sleep 0.1; done
cd "$work" && "$root/example/bin/Debug/net10.0/Example" ${apk:+"$apk"}
