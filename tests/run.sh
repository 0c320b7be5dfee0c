#!/bin/bash
# Builds the program and its tests, creates the test database anew on the local PostgreSQL, runs the xunit tests
# under Mono and ends with a line "N passed, N failed". Exits non-zero when the build breaks or a test fails.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/dorrador.Tests.csproj -v q -nologo -clp:NoSummary
bash db/create.sh --reset
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_IOMAP=all
set +e
mono "$pkgs/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/dorrador.Tests.dll -noshadow -parallel none -xml tests/bin/results.xml
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
t = p = f = 0
try:
    for a in ET.parse("tests/bin/results.xml").getroot().iter("assembly"):
        p += int(a.get("passed", 0)); f += int(a.get("failed", 0)) + int(a.get("errors", 0))
except Exception:
    f = 1
print(f"{p} passed, {f} failed")
PY
exit $rc
