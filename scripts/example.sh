#!/usr/bin/env bash
# Starts MariaDB and the stand-in servers, runs the example, and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh >/dev/null
dotnet build ZenlaTia.slnx -v q -nologo >/dev/null
dotnet stubs/Servers/bin/Debug/net10.0/Stubs.Servers.dll --urls http://127.0.0.1:5089 & standin=$!
trap 'kill $standin' EXIT
for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/5089) 2>/dev/null && break; sleep 1; done
dotnet example/bin/Debug/net10.0/Example.dll
