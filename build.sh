#!/usr/bin/env bash
# Builds the add-in (Connector), the setup program, the tests and the stand-ins; "test" then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/Connector.Tests/Connector.Tests.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/GroupwareServer/GroupwareServer.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/Outlook/Program/OutlookProgram.csproj -nologo -v q -clp:ErrorsOnly
[ "${1:-}" = "test" ] || exit 0
out=tests/Connector.Tests/bin/Debug/net48
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
rc=0
xvfb-run -a mono "$runner" "$out/Connector.Tests.dll" -noshadow -xml "$out/results.xml" || rc=$?
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as E
a = E.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), a.get("failed"), a.get("skipped")))
PY
exit $rc
