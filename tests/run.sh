#!/bin/bash
# README's test command: setup, build, then the xunit tests under Mono (exits non-zero on a failure).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
source "$root/stubs/setup.sh"
dotnet build "$root/tests/MSMeterDue.Tests.csproj" -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$root/tests/bin/Debug/net48"
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" MSMeterDue.Tests.dll -xml "$MD_VAR/results.xml" "$@"
rc=$?
set -e
/usr/bin/python3 - "$MD_VAR/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))
PY
exit $rc
