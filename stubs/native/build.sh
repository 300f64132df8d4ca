#!/usr/bin/env bash
# Stand-in build for the Windows DLLs the project P/Invokes (kernel32, user32, dwmapi, wtsapi32,
# shlwapi, wfapi64/wfapi): compiles the C stand-ins in stubs/native/ into stubs/out/native/ and
# writes stubs/out/mono.config (the system /etc/mono/config plus <dllmap>s to those libraries).
# Use: MONO_CONFIG=<repo>/stubs/out/mono.config LD_LIBRARY_PATH=<repo>/stubs/out/native mono X.exe
set -euo pipefail

src="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
repo="$(cd "$src/../.." && pwd)"
out="$repo/stubs/out/native"
config="$repo/stubs/out/mono.config"
system_config=/etc/mono/config
mkdir -p "$out"

cflags=(-std=gnu11 -O2 -g -Wall -Wextra -fPIC -shared -fvisibility=hidden -Wl,--no-undefined)

# lib <name> <sources...> [-l<lib>...]
lib() {
    local name="$1"
    shift
    echo "gcc -> $out/lib$name.so"
    gcc "${cflags[@]}" -Wl,-soname,"lib$name.so" -o "$out/lib$name.so" \
        -I"$src" "$@" || { echo "build.sh: gcc failed for lib$name.so" >&2; exit 1; }
}

cd "$src"
lib kernel32 kernel32.c -ldl
lib wtsapi32 wtsapi32.c hostdata.c
lib shlwapi  shlwapi.c hostdata.c
lib wfapi64  wfapi.c hostdata.c
ln -sfn libwfapi64.so "$out/libwfapi.so"
lib user32   user32.c x11win.c -lX11 -lXRes -lpthread
lib dwmapi   dwmapi.c x11win.c -lX11 -lXRes -lpthread

# mono.config: the system entries, with our maps added before </configuration>.
[[ -r "$system_config" ]] || { echo "build.sh: cannot read $system_config" >&2; exit 1; }
grep -q '</configuration>' "$system_config" || { echo "build.sh: no </configuration> in $system_config" >&2; exit 1; }
xml_path() { sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g' -e 's/"/\&quot;/g' <<<"$1"; }
o="$(xml_path "$out")"
maps="	<!-- Native stand-ins built by stubs/native/build.sh -->
	<dllmap dll=\"i:kernel32.dll\" target=\"$o/libkernel32.so\" os=\"!windows\"/>
	<dllmap dll=\"i:user32.dll\" target=\"$o/libuser32.so\" os=\"!windows\"/>
	<dllmap dll=\"i:dwmapi.dll\" target=\"$o/libdwmapi.so\" os=\"!windows\"/>
	<dllmap dll=\"i:wtsapi32.dll\" target=\"$o/libwtsapi32.so\" os=\"!windows\"/>
	<dllmap dll=\"i:shlwapi.dll\" target=\"$o/libshlwapi.so\" os=\"!windows\"/>
	<dllmap dll=\"i:wfapi64.dll\" target=\"$o/libwfapi64.so\" os=\"!windows\"/>
	<dllmap dll=\"i:wfapi.dll\" target=\"$o/libwfapi.so\" os=\"!windows\"/>"
awk -v maps="$maps" '/<\/configuration>/ && !done { print maps; done = 1 } { print }' \
    "$system_config" >"$config.tmp"
mv "$config.tmp" "$config"
echo "wrote $config"
