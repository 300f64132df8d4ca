#!/usr/bin/env bash
# Builds the four parts, the tests and the stand-ins in stubs/; "./build.sh test" then runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build NetHealth.slnx -c Release -nologo -v quiet
bash stubs/native/build.sh
[ "${1:-}" = test ] || exit 0

source stubs/env.sh
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results="$(mktemp)"
status=0
xvfb-run -a mono "$runner" tests/NetHealth.Tests/bin/Release/NetHealth.Tests.dll -noappdomain -xml "$results" || status=$?
# One closing line: N passed, N failed
python3 - "$results" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%d passed, %d failed" % (int(a.get("passed")), int(a.get("failed")) + int(a.get("errors", 0))))
PY
rm -f "$results"
exit $status
