#!/bin/sh
# Builds the solution, then runs every test project under Mono, one after the other, inside a private network
# namespace where only loopback exists, tests/hosts stands for /etc/hosts and tests/resolv.conf names a DNS server
# on 127.0.0.1 (tests start dnsmasq there when they need one). What the programs write to the
# machine's common application data (/usr/share) and to the user's ~/.config goes to a temporary folder instead.
set -e
cd "$(dirname "$0")/.."
dotnet build SyreRia.slnx
t=$(mktemp -d)
mkdir -p "$t/up" "$t/work" "$t/config"
unshare --net --mount sh -c "ip link set lo up && mount --bind tests/hosts /etc/hosts && mount --bind tests/resolv.conf /etc/resolv.conf \
	&& mount -t overlay overlay -o lowerdir=/usr/share,upperdir=$t/up,workdir=$t/work /usr/share \
	&& XDG_CONFIG_HOME=$t/config dotnet test SyreRia.slnx --no-build -m:1 $*"
rm -rf "$t"
