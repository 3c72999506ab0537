#!/usr/bin/env bash
# Installs what is needed, builds the service, its stand-ins and tests, and runs all tests under Mono.
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build tests/Scheduler.Tests/Scheduler.Tests.csproj -nologo -v q -clp:ErrorsOnly
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
results=$(mktemp)
status=0
mono "$runner" tests/Scheduler.Tests/bin/Debug/net48/Scheduler.Tests.dll -noshadow -xml "$results" "$@" || status=$?
python3 -c "import sys,xml.etree.ElementTree as E; a=E.parse(sys.argv[1]).getroot().find('assembly'); print(a.get('passed'), 'passed,', a.get('failed'), 'failed')" "$results" || true
exit $status
