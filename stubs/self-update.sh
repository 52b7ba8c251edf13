#!/usr/bin/env bash
# Runs the launcher's self-update for real against the stand-in content host on 127.0.0.1: the
# launcher is packed with Velopack (vpk) as 1.0.0 and 2.0.0, the host publishes a release whose
# signed launcher manifest names 2.0.0, and the 1.0.0 AppImage downloads, checks and applies it and
# starts again as 2.0.0. The host keeps serving until this script is stopped.
# Needs mksquashfs (Debian's squashfs-tools). What it makes lives in .run/ (PORT, default 8080, picks the port),
# but for the AppImage's packages, which Velopack keeps in /var/tmp/velopack/DalvaFen.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run/self-update
port=${PORT:-8080}
vpk=$root/.run/tools/vpk

[ -x "$vpk" ] || dotnet tool install vpk --version 1.2.161 --tool-path "$root/.run/tools" >/dev/null
dotnet build "$root/stubs/ContentHost" -v quiet -nologo >/dev/null
host() { dotnet run --no-build --project "$root/stubs/ContentHost" -- "$@"; }

# Velopack keeps the AppImage's downloaded packages in /var/tmp/velopack/DalvaFen; an earlier run's would be applied at start.
rm -rf "$run" /var/tmp/velopack/DalvaFen && mkdir -p "$run"
cp -r "$root/stubs/sample/release1" "$run/input"
sed -i 's/"version": "1.0.0"/"version": "2.0.0"/' "$run/input/release.json"
for stub in Game Patcher; do
  dotnet publish "$root/stubs/$stub" -c Release --use-current-runtime --self-contained false \
    -p:PublishSingleFile=true -o "$run/bin/$stub" -v quiet -nologo >/dev/null
done
cp "$run/bin/Game/Game" "$run/input/program/Wow.exe"
cp "$run/bin/Patcher/Patcher" "$run/input/kit/wow-patcher.exe"
# The first publish makes the signing key and the launcher.json each packed launcher carries.
host publish "$run/input" "$run/host" --port "$port" --data-root "$run/data"
for version in 1.0.0 2.0.0; do
  dotnet publish "$root/DalvaFen" -c Release --use-current-runtime --self-contained -p:Version=$version \
    -o "$run/app$version" -v quiet -nologo >/dev/null
  cp "$run/host/launcher.json" "$run/app$version/"
  "$vpk" pack -u DalvaFen -v $version -p "$run/app$version" -e DalvaFen -o "$run/packed$version" >/dev/null
done
host publish "$run/input" "$run/host" --port "$port" --data-root "$run/data" --launcher "$run/packed2.0.0"

host serve "$run/host" --port "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
APPIMAGE_EXTRACT_AND_RUN=1 "$run/packed1.0.0/DalvaFen.AppImage"
wait $server
