#!/usr/bin/env bash
# Installs what is needed, builds the service and starts it in console mode (Enter stops it).
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build src/Scheduler.csproj -nologo -v q -clp:ErrorsOnly
cd src/bin/Debug/net48
exec mono Pegasus.Scheduler.exe console
