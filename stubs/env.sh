# Sourced by build.sh and stubs/run.sh: what Mono needs to run NetHealth here with the stand-ins.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export MONO_CONFIG="$stubs/out/mono.config"         # dllmaps to the native stand-ins
export LD_LIBRARY_PATH="$stubs/out/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$stubs/out/wmi"                   # System.Management stand-in
export MONO_IOMAP=all                               # the code's backslash paths
export TEMP="${TEMP:-${TMPDIR:-/tmp}}"              # %TEMP% in the app settings
