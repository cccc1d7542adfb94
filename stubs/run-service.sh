#!/usr/bin/env bash
# Starts VeldaLia.Service on this Linux machine against the stand-ins in stubs/: builds the native
# ones, builds the service into stubs/out/service with the split-tunnel driver package beside it,
# starts the API stand-in on 127.0.0.1 and runs the service with VELDALIA_API_URL pointed at it,
# stubs/tools (wireguard.exe, wg.exe, sc.exe) on PATH and stubs/out on LD_LIBRARY_PATH.
# The stand-ins keep their state in $VELDALIA_STUB_DIR (default /tmp/veldalia-stubs).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export VELDALIA_STUB_DIR=${VELDALIA_STUB_DIR:-/tmp/veldalia-stubs}
mkdir -p "$VELDALIA_STUB_DIR"
bash "$root/stubs/build.sh"
dotnet build "$root/VeldaLia.Service/VeldaLia.Service.csproj" -o "$root/stubs/out/service" -nologo -v q "-clp:ErrorsOnly;NoSummary"
mkdir -p "$root/stubs/out/service/driver"
cp "$root/stubs/driver/VeldaLiaSplitTunnel.sys" "$root/stubs/out/service/driver/"

rm -f "$VELDALIA_STUB_DIR/api.url"
python3 "$root/stubs/api/api.py" "${VELDALIA_STUB_API_PORT:-0}" 2>"$VELDALIA_STUB_DIR/api.log" >/dev/null &
api=$!
trap 'kill $api 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$VELDALIA_STUB_DIR/api.url" ] && break; sleep 0.1; done
export VELDALIA_API_URL=$(cat "$VELDALIA_STUB_DIR/api.url")
echo "API stand-in: $VELDALIA_API_URL (log: $VELDALIA_STUB_DIR/api.log)"
export PATH="$root/stubs/tools:$PATH"
export LD_LIBRARY_PATH="$root/stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet "$root/stubs/out/service/VeldaLia.Service.dll" "$@"
