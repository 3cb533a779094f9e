#!/usr/bin/env bash
# Builds every part and runs all tests against a local OpenSSH server that this script starts and stops.
set -e
cd "$(dirname "$0")/.."
dotnet build RIFT.slnx -nologo -v q
[ -f /usr/include/openssl/evp.h ] || (apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y gcc libssl-dev) >/dev/null
gcc -shared -fPIC -O2 -o stubs/dpapi/crypt32.dll.so stubs/dpapi/crypt32.c -lcrypto
gcc -shared -fPIC -O2 -o stubs/dpapi/kernel32.dll.so stubs/dpapi/kernel32.c
export LD_LIBRARY_PATH="$PWD/stubs/dpapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
source tests/ssh-server.sh start
trap 'bash tests/ssh-server.sh stop' EXIT
dotnet test tests/RIFT.Tests/RIFT.Tests.csproj --no-build -nologo "$@"
