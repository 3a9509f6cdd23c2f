#!/bin/sh
# Starts Azimuth Mapper here, under Mono on the current DISPLAY: builds the exe, builds the native
# stand-in for user32.dll and winmm.dll (stubs/native) beside it, maps those two names to it with a
# Mono dllmap config, and runs the program with this script's arguments.
# The stand-in wheel is the file named by AZIMUTH_WHEEL (format at the top of stubs/native/azimuth_native.c).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Debug/net48
src=$root/stubs/native/azimuth_native.c
lib=$out/libazimuth_native.so

# Quiet: the build's output shows only when it fails.
if ! log=$(dotnet build "$root/src/AzimuthMapper.csproj" -nologo -v q 2>&1); then
    printf '%s\n' "$log" >&2
    exit 1
fi
if [ ! -f "$lib" ] || [ "$src" -nt "$lib" ]; then
    gcc -shared -fPIC -O2 -o "$lib" "$src" -lX11 -lXRes -lpthread
fi
cat > "$out/AzimuthMapper.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <dllmap dll="user32.dll" target="$lib" />
  <dllmap dll="winmm.dll" target="$lib" />
</configuration>
XML
exec mono "$out/AzimuthMapper.exe" "$@"
