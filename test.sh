#!/usr/bin/env bash
# Builds the program and the tests, then runs every test under mono inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/MelviRo.Maxxforce.Tests.csproj -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/MelviRo.Maxxforce.Tests.dll -noshadow -xml tests/bin/results.xml "$@"
code=$?
set -e
python3 - tests/bin/results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), a.get("failed"), a.get("skipped")))
PY
exit $code
