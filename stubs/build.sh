#!/usr/bin/env bash
# Builds the native stand-ins (see README.md) with gcc into stubs/out/.
# .NET on Linux looks a DllImport("x.dll") up as libx.dll.so (among other names), beside the app and on
# LD_LIBRARY_PATH.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
for lib in fwpuclnt iphlpapi kernel32; do
  out="out/lib$lib.dll.so"
  [ "$out" -nt "native/$lib.c" ] && [ "$out" -nt native/stub.h ] && continue
  gcc -std=gnu11 -O2 -Wall -Wextra -Wno-format-truncation -shared -fPIC -o "$out" "native/$lib.c" -lpthread
done
