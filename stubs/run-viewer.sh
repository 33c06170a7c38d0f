#!/usr/bin/env bash
# Builds MelvaLia Viewer and the stand-ins, lays them out beside the viewer as the real files would be,
# starts the map tile stand-in and the viewer. State files of the stand-ins live in $MELVALIA_STATE (default stubs/state). Arguments go to the viewer.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
make -s -C "$root/stubs"
dotnet build "$root/src/MelvaLia.Viewer/MelvaLia.Viewer.csproj" -c Release -nologo -v q
app="$root/src/MelvaLia.Viewer/bin/Release/net8.0"
cp -a "$root"/stubs/out/{melvalia-server.exe,winmm.dll,cfgmgr32.dll,ffmpeg.exe} "$app/"
cp -a "$root"/stubs/out/{libusbctrl.dll,cfgmgr32.dll} "$app/usb/"
state=$(mkdir -p "${MELVALIA_STATE:-$root/stubs/state}" && cd "${MELVALIA_STATE:-$root/stubs/state}" && pwd)
export MELVALIA_SERVER_STATE="$state/melvalia-server.json" MELVALIA_WINMM_OUT="$state/winmm-out.pcm" \
  MELVALIA_USB_DEVICES="$state/usb-devices.txt" MELVALIA_A11_MEMORY="$state/a11-memory.bin"
python3 "$root/stubs/map-tiles.py" 8330 2>"$state/map-tiles.log" &
tiles=$!
trap 'kill "$tiles" 2>/dev/null' EXIT
export MELVALIA_MAP_TILES="http://127.0.0.1:8330/{z}/{x}/{y}.png"
"$app/MelvaLia.Viewer" "$@"
