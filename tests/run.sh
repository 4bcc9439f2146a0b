#!/bin/sh
# Builds the solution, then runs every test project under Mono inside a private network namespace
# where only loopback exists and tests/hosts stands for /etc/hosts.
set -e
cd "$(dirname "$0")/.."
dotnet build SyreRia.slnx
unshare --net --mount sh -c 'ip link set lo up && mount --bind tests/hosts /etc/hosts && dotnet test SyreRia.slnx --no-build'
