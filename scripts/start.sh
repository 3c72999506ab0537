#!/usr/bin/env bash
# Installs what is needed, builds the service and its stand-ins (Taskrunner, BuildRunner, MSGraph)
# and starts the service in console mode (Enter stops it).
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
for project in src/Scheduler.csproj stubs/*/*.csproj; do
  dotnet build "$project" -nologo -v q -clp:ErrorsOnly
done
cd src/bin/Debug/net48
exec mono Pegasus.Scheduler.exe console
