#!/usr/bin/env bash
# Builds every part and runs all tests against a local OpenSSH server that this script starts and stops.
set -e
cd "$(dirname "$0")/.."
dotnet build RIFT.slnx -nologo -v q
source tests/ssh-server.sh start
trap 'bash tests/ssh-server.sh stop' EXIT
dotnet test tests/RIFT.Tests/RIFT.Tests.csproj --no-build -nologo "$@"
