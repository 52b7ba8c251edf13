#!/usr/bin/env bash
# Runs the launcher against the stand-in content host on 127.0.0.1.
#   stubs/run.sh              publishes the first sample release (once), serves it and starts the launcher
#   stubs/run.sh publish 2    publishes the second sample release into the same host folder
# Everything it makes lives in .run/ at the repository root (PORT, default 8080, picks the port).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
port=${PORT:-8080}

publish() {
  local release=$1 input=$run/input$1
  for stub in Game Patcher; do
    dotnet publish "$root/stubs/$stub" -c Release --use-current-runtime --self-contained false \
      -p:PublishSingleFile=true -o "$run/bin/$stub" -v quiet -nologo >/dev/null
  done
  rm -rf "$input" && cp -r "$root/stubs/sample/release$release" "$input"
  cp "$run/bin/Game/Game" "$input/program/Wow.exe"
  cp "$run/bin/Patcher/Patcher" "$input/kit/wow-patcher.exe"
  dotnet run --project "$root/stubs/ContentHost" -- publish "$input" "$run/host" --port "$port" --data-root "$run/data"
}

if [ "${1:-}" = publish ]; then
  publish "${2:-2}"
  exit 0
fi

[ -f "$run/host/launcher.json" ] || publish 1
dotnet build "$root/stubs/ContentHost" -v quiet -nologo >/dev/null
dotnet run --no-build --project "$root/stubs/ContentHost" -- serve "$run/host" --port "$port" &
host=$!
trap 'kill $host 2>/dev/null' EXIT
dotnet run --project "$root/DalvaFen" -- --config "$run/host/launcher.json"
